using System;
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    /// <summary>
    /// Connects to one camera and grabs its frames into caller buffers. A grab returns at once;
    /// the buffer's completion event is signaled with the result when the frame is in.
    /// </summary>
    internal class CyGrabber : CyParameterRepository
    {
        [DllImport("CyComLib64.dll")]
        private static extern IntPtr CyGrabber_Init();

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_Connect(IntPtr aHandle, IntPtr aConfig, uint aFlags);

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_Disconnect(IntPtr aHandle);

        [DllImport("CyComLib64.dll")]
        private static extern IntPtr CyGrabber_GetDevice(IntPtr aHandle);

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_StartContinuous(IntPtr aHandle, uint aPort, uint aFrameCount, uint aFlags);

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_StopContinuous(IntPtr aHandle, uint aPort);

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_GrabUserBuffer(IntPtr aHandle, uint aPort, IntPtr aUserBuffer, uint aFlags);

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_Grab(IntPtr aHandle, uint aPort, IntPtr aBuffer, uint aSize, IntPtr aEvent, uint aFlags);

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_AbortGrab(IntPtr aHandle, uint aPort);

        [DllImport("CyComLib64.dll")]
        private static extern uint CyGrabber_SaveConfig(IntPtr aHandle);

        public static CyGrabber Create()
        {
            var grabber = new CyGrabber();
            grabber.Attach(CyGrabber_Init());
            return grabber;
        }

        /// <summary>
        /// Connects to the device that the config's current entry names.
        /// </summary>
        public uint Connect(CyConfig config, uint aFlags = 0)
        {
            return CyGrabber_Connect(Handle, config.Handle, aFlags);
        }

        public uint Disconnect()
        {
            return CyGrabber_Disconnect(Handle);
        }

        /// <summary>
        /// The connected device; it lives as long as the connection.
        /// </summary>
        public CyDevice GetDevice()
        {
            var device = new CyDevice();
            device.Attach(CyGrabber_GetDevice(Handle), false);
            return device;
        }

        public uint StartContinuous(uint aPort, uint aFrameCount, uint aFlags)
        {
            return CyGrabber_StartContinuous(Handle, aPort, aFrameCount, aFlags);
        }

        public uint StopContinuous(uint aPort = 0)
        {
            return CyGrabber_StopContinuous(Handle, aPort);
        }

        public uint Grab(uint aPort, CyUserBuffer aBuffer, uint aFlags = 0)
        {
            return CyGrabber_GrabUserBuffer(Handle, aPort, aBuffer.Handle, aFlags);
        }

        /// <summary>
        /// The memory must stay fixed until the event is signaled or the grab is aborted.
        /// </summary>
        public uint Grab(uint aPort, IntPtr aBuffer, uint aSize, CyResultEvent aEvent, uint aFlags = 0)
        {
            return CyGrabber_Grab(Handle, aPort, aBuffer, aSize, aEvent.Handle, aFlags);
        }

        /// <summary>
        /// Ends every pending grab; their events are signaled with ABORTED.
        /// </summary>
        public uint AbortGrab(uint aPort)
        {
            return CyGrabber_AbortGrab(Handle, aPort);
        }

        /// <summary>
        /// Applies the parameters set without force.
        /// </summary>
        public uint SaveConfig()
        {
            return CyGrabber_SaveConfig(Handle);
        }
    }
}

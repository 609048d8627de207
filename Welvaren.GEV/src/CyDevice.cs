/*
 * Gives managed access to a native device's serial port: configuring a port, sending command bytes
 * from an array or a pointer, reading answers, clearing the answer queue and turning off the
 * system serial port. It can also register a native callback. Every method returns the native
 * result code unchanged. CyDeviceOperations builds its register reads and writes on these calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    class CyDevice : CyParameterRepository
    {
        /// <summary>
        /// Callback shape for RegisterCallback2. CameraBase.DeviceResetCallback has the same
        /// signature.
        /// </summary>
        public delegate uint CyDeviceCallback2(IntPtr aContext, uint aCallbackId, uint aTimeStamp, uint aStatus);

        [DllImport("CyComLib64.dll", CharSet = CharSet.Ansi)]
        static extern uint CyDevice_ConfigPort(IntPtr aHandle, uint aPort, string aConfig);

        /// <summary>
        /// aSize is passed by reference. It holds the byte count wanted on entry and is read back
        /// as the count received, which CyDeviceOperations compares against what it expects.
        /// </summary>
        [DllImport("CyComLib64.dll")]
        static extern uint CyDevice_ReceiveAnswer(IntPtr aHandle, uint aPort, byte[] aDst, ref uint aSize, uint aInfo, byte aTermination);

        [DllImport("CyComLib64.dll")]
        static extern uint CyDevice_ResetAnswerQueue(IntPtr aHandle, uint aPort);

        [DllImport("CyComLib64.dll")]
        static extern uint CyDevice_SendCommand(IntPtr aHandle, uint aPort, [In] byte[] aSrc, uint aSize, uint aInfo);

        /// <summary>
        /// This overload sends from unmanaged memory, while the one above sends from a managed
        /// array.
        /// </summary>
        [DllImport("CyComLib64.dll")]
        static extern uint CyDevice_SendCommand(IntPtr aHandle, uint aPort, [In] IntPtr aSrc, uint aSize, uint aInfo);

        [DllImport("CyComLib64.dll")]
        static extern uint CyDevice_DisableSystemSerialPort(IntPtr aHandle);

        [DllImport("CyComLib64.dll")]
        static extern bool CyDevice_IsSystemSerialPortEnabled(IntPtr aHandle);

        /// <summary>
        /// The native side receives a function pointer for the delegate, so the caller must keep
        /// the delegate reachable for as long as the callback can fire.
        /// </summary>
        [DllImport("CyComLib64.dll")]
        static extern void CyDevice_RegisterCallback2(IntPtr aHandle, uint aId, CyDeviceCallback2 aFunction, IntPtr aContext);

        public uint ConfigPort(uint aPort, string aConfig)
        {
            return CyDevice_ConfigPort(this.Handle, aPort, aConfig);
        }

        public uint ReceiveAnswer(uint aPort, byte[] aDst, ref uint aSize, uint aInfo, byte aTermination)
        {
            return CyDevice_ReceiveAnswer(this.Handle, aPort, aDst, ref aSize, aInfo, aTermination);
        }

        public uint SendCommand(uint aPort, byte[] aSrc, uint aSize, uint aInfo)
        {
            return CyDevice_SendCommand(this.Handle, aPort, aSrc, aSize, aInfo);
        }

        public uint SendCommand(uint aPort, IntPtr aSrc, uint aSize, uint aInfo)
        {
            return CyDevice_SendCommand(this.Handle, aPort, aSrc, aSize, aInfo);
        }

        public uint ResetAnswerQueue(uint aPort)
        {
            return CyDevice_ResetAnswerQueue(this.Handle, aPort);
        }

        public uint DisableSystemSerialPort()
        {
            return CyDevice_DisableSystemSerialPort(this.Handle);
        }

        public bool IsSystemSerialPortEnabled()
        {
            return CyDevice_IsSystemSerialPortEnabled(this.Handle);
        }

        public void RegisterCallback2(uint aId, CyDeviceCallback2 aFunction, IntPtr aContext)
        {
            CyDevice_RegisterCallback2(this.Handle, aId, aFunction, aContext);
        }
    }
}

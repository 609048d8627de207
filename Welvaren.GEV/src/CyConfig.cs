/*
 * Holds a native connection configuration. Create obtains the handle, AddDevice adds a device
 * entry, and the inherited parameter methods then set values on it, as ConnectGrabber does before
 * passing it to CyGrabber.Connect.
 */
using System;
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    class CyConfig : CyParameterRepository
    {
        [DllImport("CyComLib64.dll")]
        static extern IntPtr CyConfig_Init();

        [DllImport("CyComLib64.dll")]
        static extern uint CyConfig_AddDevice(IntPtr handle);

        [DllImport("CyComLib64.dll")]
        static extern uint CyConfig_DeleteDevice(IntPtr handle);

        protected CyConfig(IntPtr handle)
        {
            Attach(handle);
        }

        public static CyConfig Create()
        {
            return new CyConfig(CyConfig_Init());
        }

        public uint AddDevice()
        {
            return CyConfig_AddDevice(this.Handle);
        }

        public uint DeleteDevice()
        {
            return CyConfig_DeleteDevice(this.Handle);
        }
    }
}

/*
 * Wraps a native result event from CyUtilsLib64.dll: an event that also carries a uint result
 * code, which GetResult reads back. The constructor is protected, so instances come only from the
 * two factories. Create makes a new native event and attaches it with true. Attach wraps an
 * existing handle with false, as CyUserBuffer does for a buffer's completion event.
 */
using System;




using System.Runtime.InteropServices;



namespace Welvaren.GEV
{
    internal class CyResultEvent : CyEvent
    {
        [DllImport("CyUtilsLib64.dll", EntryPoint = "CyResultEvent_Init")]
        private static extern IntPtr CyResultEvent_Init(
            [MarshalAs(UnmanagedType.Bool)] bool aManualReset,
            [MarshalAs(UnmanagedType.Bool)] bool aSignaled);
        
        [DllImport("CyUtilsLib64.dll", EntryPoint = "CyResultEvent_Destroy")]
        private static extern void CyResultEvent_Destroy(IntPtr aHandle);

        [DllImport("CyUtilsLib64.dll", EntryPoint = "CyResultEvent_Signal")]
        private static extern uint CyResultEvent_Signal(IntPtr aHandle, uint aResult);

        [DllImport("CyUtilsLib64.dll", EntryPoint = "CyResultEvent_Pulse")]
        private static extern uint CyResultEvent_Pulse(IntPtr aHandle, uint aResult);

        [DllImport("CyUtilsLib64.dll", EntryPoint = "CyResultEvent_Abort")]
        private static extern uint CyResultEvent_Abort(IntPtr aHandle);

        [DllImport("CyUtilsLib64.dll", EntryPoint = "CyResultEvent_GetResult")]
        private static extern uint CyResultEvent_GetResult(IntPtr aHandle);

        #region [Ctor]
        protected CyResultEvent() { }

        /// <summary>
        /// Both flags go straight to the native init; the grab loop passes false, false for its two
        /// completion events.
        /// </summary>
        public static CyResultEvent Create(bool isManualReset, bool isSignaled)
        {
            var ev = new CyResultEvent();
            ev.Attach(CyResultEvent_Init(isManualReset, isSignaled), true);
            return ev;
        }

        public static CyResultEvent Attach(IntPtr aHandle)
        {
            var ev = new CyResultEvent();
            ev.Attach(aHandle, false);
            return ev;
        }
        #endregion

        #region [Methods]
        public uint GetResult()
        {
            return CyResultEvent_GetResult(Handle);
        }

        /// <summary>
        /// Returns the native call's own status code, not the result being stored.
        /// </summary>
        public uint Signal(uint result)
        {
            return CyResultEvent_Signal(Handle, result);
        }
        #endregion
    }
}

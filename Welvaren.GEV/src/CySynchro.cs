/*
 * Gives handle-based objects a timed wait on their native signal that returns a CyResult code such
 * as OK or TIMEOUT; the grab loop waits this way on its result events.
 */
using System;




using System.Runtime.InteropServices;



namespace Welvaren.GEV
{
    internal class CySynchro : CyErrorInterface
    {
        [DllImport("CyUtilsLib64.dll", EntryPoint = "CySynchro_WaitUntilSignaledEx")]
        private static extern uint CySynchro_WaitUntilSignaledEx(IntPtr aHandle, uint aTime);

        #region [Methods]
        public uint WaitUntilSignaled()
        {
            return WaitUntilSignaled(uint.MaxValue);
        }

        public uint WaitUntilSignaled(uint aTime)
        {
            return CySynchro_WaitUntilSignaledEx(Handle, aTime);
        }
        #endregion
    }
}

using System;
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    /// <summary>
    /// Library objects that hold numbered parameters (see CyConfigParams and CyGrabberParams). A
    /// value set without force waits for the object's next SaveConfig where the object has one.
    /// </summary>
    internal class CyParameterRepository : CyErrorInterface
    {
        [DllImport("CyComLib64.dll")]
        private static extern uint CyParameterRepository_SetParameter(IntPtr aHandle, uint aParameter, long aValue, bool aForce);

        [DllImport("CyComLib64.dll", CharSet = CharSet.Ansi)]
        private static extern uint CyParameterRepository_SetParameterString(IntPtr aHandle, uint aParameter, string aValue, bool aForce);

        public uint SetParameter(uint aParameter, long aValue, bool aForce = false)
        {
            return CyParameterRepository_SetParameter(Handle, aParameter, aValue, aForce);
        }

        public uint SetParameter(uint aParameter, string aValue, bool aForce = false)
        {
            return CyParameterRepository_SetParameterString(Handle, aParameter, aValue, aForce);
        }
    }
}

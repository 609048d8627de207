/*
 * Wraps a native adapter handle created from an adapter ID string and released through
 * DestroyHandle, and reads that adapter's IP for a given access mode.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;

namespace Welvaren.GEV
{
    class CyAdapterID : CyObject
    {
        [DllImportAttribute("CyComLib64.dll", EntryPoint = "CyAdapterID_Destroy")]
        static extern void CyAdapterID_Destroy(IntPtr aHandle);

        [DllImportAttribute("CyComLib64.dll", EntryPoint = "CyAdapterID_Init4", CharSet=CharSet.Ansi)]
        static extern IntPtr CyAdapterID_Init4(string aID);

        [DllImportAttribute("CyComLib64.dll", EntryPoint = "CyAdapterID_GetAdapterIP2", CharSet = CharSet.Ansi)]
        static extern int CyAdapterID_GetAdapterIP2(UInt32 aMode, IntPtr aHandle, StringBuilder buffer, int bufferSize);

        public CyAdapterID(string aID)
            : base(CyAdapterID_Init4(aID))
        {
        }

        protected override void DestroyHandle(IntPtr handle)
        {
            CyAdapterID_Destroy(handle);
        }

        public IPAddress GetIP(uint aMode)
        {
            // A capacity of 18 covers a bracketed dotted IPv4 address, whose longest form is 17
            // characters. The native call receives this capacity as its limit.
            var str = new StringBuilder(18);
            CyAdapterID_GetAdapterIP2(aMode, Handle, str, str.Capacity);
            // The text comes back bracketed, so the first and last characters are dropped before
            // parsing. Two characters or fewer means no address, and null is returned.
            if (str.Length > 2)
            {
                string s = str.ToString();
                s = s.Substring(1, s.Length - 2);
                return IPAddress.Parse(s);
            }
            return null;
        }
    }
}

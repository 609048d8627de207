/*
 * Discovers devices through a native finder handle and collects each entry the native side reports
 * through a callback into a list. One overload searches a single access mode. The other tries a
 * fixed list of modes in turn and stops at the first one that finds anything. SetIP wraps the
 * adapter ID in a CyAdapterID for the call and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    class CyDeviceFinder : CyErrorInterface
    {
        /// <summary>
        /// Cdecl so the native finder can call the delegate. Each entry arrives by reference and is
        /// copied into the list, and the delegate returns 0 for every entry.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int CyDeviceFinderCallback(ref CyDeviceEntry entry, IntPtr aContext);

        [DllImport("CyComLib64.dll")]
        static extern IntPtr CyDeviceFinder_Init();

        [DllImport("CyComLib64.dll")]
        static extern uint CyDeviceFinder_SelectDevice(IntPtr handle, ref CyDeviceEntry entry, IntPtr parent);

        [DllImport("CyComLib64.dll", CharSet = CharSet.Ansi)]
        static extern uint CyDeviceFinder_SetIP(IntPtr aHandle, uint aAccessMode, IntPtr aAdapterID, string aMAC, string aIP, string aSubnetMask, string aGateway);

        [DllImport("CyComLib64.dll", CharSet = CharSet.Ansi)]
        static extern uint CyDeviceFinder_Find(IntPtr aHandle, uint aAccessMode, uint aTimeOut, CyDeviceFinderCallback aCallback, IntPtr aContext);

        protected CyDeviceFinder(IntPtr handle)
        {
            Attach(handle);
        }

        public static CyDeviceFinder Create()
        {
            return new CyDeviceFinder(CyDeviceFinder_Init());
        }

        public uint SelectDevice(ref CyDeviceEntry entry)
        {
            return CyDeviceFinder_SelectDevice(this.Handle, ref entry, IntPtr.Zero);
        }

        public uint SetIP(uint aAccessMode, string aAdapterID, string aMAC, string aIP, string aSubnetMask, string aGateway)
        {
            // The adapter handle exists only for the duration of the native call.
            using (var adapter = new CyAdapterID(aAdapterID))
            {
                return CyDeviceFinder_SetIP(this.Handle, aAccessMode, adapter.Handle, aMAC, aIP, aSubnetMask, aGateway);
            }
        }

        public CyDeviceEntry[] EnumerateDevices(uint aAccessMode, uint aTimeOut)
        {
            List<CyDeviceEntry> devList = new List<CyDeviceEntry>();

            CyDeviceFinderCallback cb = (ref CyDeviceEntry dev, IntPtr context) =>
            {
                devList.Add(dev);
                return 0;
            };

            CyDeviceFinder_Find(this.Handle, aAccessMode, aTimeOut, cb, IntPtr.Zero);

            // Keeps the delegate reachable until Find has returned, so it is not collected while
            // native code may still call it.
            GC.KeepAlive(cb);
            return devList.ToArray();
        }

        public CyDeviceEntry[] EnumerateDevices(uint aTimeOut)
        {
            List<CyDeviceEntry> devList = new List<CyDeviceEntry>();

            CyDeviceFinderCallback cb = (ref CyDeviceEntry dev, IntPtr context) =>
            {
                devList.Add(dev);
                return 0;
            };

            // Modes are tried in this order, from EBUS first to GEV_EBUS last.
            foreach (var accessMode in new uint[] {
                CyDeviceAccessModes.EBUS,
                CyDeviceAccessModes.DRV,
                CyDeviceAccessModes.UDP,
                CyDeviceAccessModes.GEV,
                CyDeviceAccessModes.GEV_EBUS
            })
            {
                // Once a mode has found any device, the remaining modes are skipped, so the result
                // holds devices from only one access mode.
                if (devList.Count != 0)
                {
                    break;
                }
                CyDeviceFinder_Find(this.Handle, accessMode, aTimeOut, cb, IntPtr.Zero);
            }

            GC.KeepAlive(cb);
            return devList.ToArray();
        }
    }
}

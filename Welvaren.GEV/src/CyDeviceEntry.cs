/*
 * Describes one device record exchanged with native code. The marshaler copies the fields in
 * declaration order, using the default sequential layout, so the field order, types and sizes must
 * match the native structure exactly.
 */
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    internal struct CyDeviceEntry
    {
        /// <summary>
        /// Each ByValTStr string is an inline buffer of 256 characters. Longer strings are
        /// truncated, and the terminating null counts toward the 256.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DeviceName;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ModelName;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ManufacturerName;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SerialNumber;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DeviceInformation;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DeviceVersion;
        /// <summary>
        /// The byte fields and the uint fields after them are aligned by default packing, so
        /// inserting or resizing any field shifts every later offset.
        /// </summary>
        public byte DeviceID;
        public byte ModuleID;
        public byte SubID;
        public byte VendorID;
        public byte SoftVerMaj;
        public byte SoftVerMin;
        public byte SoftVerSub;
        public uint Mode;
        public byte ProtocolVerMaj;
        public byte ProtocolVerMin;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AdapterID;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AddressIP;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SubnetMask;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Gateway;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AddressMAC;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string MulticastAddress;
        public byte ChannelCount;
        public uint SendingMode;
    }
}

/*
 * Error record laid out for native marshaling. SourceLine and SystemCode are private but still
 * take their slots in the layout.
 */
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    internal struct CyErrorInfo
    {
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Message;
        public uint Result;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SourceFile;
        private uint SourceLine;
        private uint SystemCode;
    }
}

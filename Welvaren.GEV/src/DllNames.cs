/*
 * Native library file names kept as const strings so that DllImport attribute arguments can refer
 * to them.
 */
namespace Welvaren.GEV
{
    internal static class DllNames
    {
        public const string CyComLib = "CyComLib64.dll";

        public const string CyUtilsLib = "CyUtilsLib64.dll";

        public const string CyCamLib = "CyCamLib64.dll";

	    public const string CyDispLib = "CyDispExLib64.dll";
    }
}

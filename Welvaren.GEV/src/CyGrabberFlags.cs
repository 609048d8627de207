/*
 * Each flag is a single distinct bit, from bit 16 to bit 21, so several flags can be OR-ed
 * together.
 */
namespace Welvaren.GEV
{
    internal static class CyGrabberFlags
    {
        public const uint NO_WAIT = 65536;
        public const uint NO_FLUSH = 131072;
        public const uint REUSE_SETTINGS = 262144;
        public const uint GRAB_RECORDING = 524288;
        public const uint NO_ABORT_ON_TIMEOUT = 1048576;
        public const uint NO_TRIGGER = 2097152;
    }
}

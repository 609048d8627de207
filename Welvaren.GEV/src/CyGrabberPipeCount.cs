/*
 * Pipe counts as ints, where the value zero is named CONTINUOUS.
 */
namespace Welvaren.GEV
{
    internal static class CyGrabberPipeCount
    {
        public const int CONTINUOUS = 0;
        public const int ONE = 1;
        public const int TWO = 2;
    }
}

/*
 * Port numbers as unsigned constants. BULK_0 has the same value 4 as USRT_0, so comparing a port
 * number cannot tell those two apart.
 */
namespace Welvaren.GEV
{
    internal static class CyDevicePorts
    {
        public const uint INTERNAL = 0;
        public const uint SERIAL_0 = 1;
        public const uint SERIAL_1 = 2;
        public const uint I2C = 3;
        public const uint USRT_0 = 4;
        public const uint BULK_0 = USRT_0;
        public const uint BUS_0 = 5;
        public const uint BULK_1 = 6;
        public const uint BULK_2 = 7;
        public const uint BULK_3 = 8;
    }
}

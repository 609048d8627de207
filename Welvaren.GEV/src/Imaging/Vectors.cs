/*
 * Small three-component value structs with public fields; only double3 converts, explicitly, to
 * ushort3.
 */
namespace Welvaren.Imaging
{
    public struct double3
    {
        public double X, Y, Z;

        public double3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Each component is truncated toward zero.
        /// </summary>
        public static explicit operator ushort3(double3 value)
        {
            // A component that truncates outside 0 to 65535, or a NaN, gives an unspecified value
            // in an unchecked context.
            return new ushort3((ushort)value.X, (ushort)value.Y, (ushort)value.Z);
        }
    }

    public struct ushort3
    {
        public ushort X, Y, Z;

        public ushort3(ushort x, ushort y, ushort z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public struct byte3
    {
        public byte X, Y, Z;

        public byte3(byte x, byte y, byte z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}

/*
 * Defines named Register16 descriptors for one image sensor. Each is a read-only static field that
 * pairs a register address (0x00 to 0x06) with a display name and a third 16-bit value. Other code
 * can then name the chip version, window origin, window size and blanking registers instead of
 * using raw addresses.
 */
namespace Welvaren.GEV.Chips
{
    /// <summary>
    /// Has no methods or state of its own. Row start is at 0x01 and column start at 0x02 here,
    /// which is the reverse of the MT9V032 table.
    /// </summary>
    static class MT9T001
    {
        /// <summary>
        /// 芯片ID
        /// </summary>
        public static readonly Register16 ChipVersion = new Register16(0x00, "Chip Version", 0x0000);
        /// <summary>
        /// 物理行起始
        /// </summary>
        public static readonly Register16 RowStart = new Register16(0x01, "Row Start", 0x3FE);
        /// <summary>
        /// 物理列起始
        /// </summary>
        public static readonly Register16 ColumnStart = new Register16(0x02, "Column Start", 0x7FE);
        /// <summary>
        /// 图像高度
        /// </summary>
        public static readonly Register16 WindowHeight = new Register16(0x03, "Window Height", 0x3FF);
        /// <summary>
        /// 图像宽度
        /// </summary>
        public static readonly Register16 WindowWidth = new Register16(0x04, "Window Width", 0x7ff);
        /// <summary>
        /// 水平消隐
        /// </summary>
        public static readonly Register16 HorizontalBlanking = new Register16(0x05, "Horizontal Blanking", 0x3FF);
        /// <summary>
        /// 垂直消隐
        /// </summary>
        public static readonly Register16 VerticalBlanking = new Register16(0x06, "Vertical Blanking", 0x3FF);
    }
}

/*
 * Drives an image sensor through an IDataBus<byte, ushort>, where each setting becomes one or more
 * 16-bit writes to byte-addressed registers. Private static helpers cover binning, shutter mode,
 * colour gains, loading defaults, the image window and integration time. Public Register16 fields
 * name the addresses with a display name and a third value. Every helper takes the bus as its
 * first argument and keeps no state, so the caller picks the order. SetImageSize clamps and evens
 * its inputs before it writes anything.
 */
using System;

namespace Welvaren.GEV.Chips
{
    static class MT9V032
    {
        /// <summary>
        /// Each factor is masked to 3 bits and copied into both bits 0-2 and bits 4-6. For example,
        /// 2 becomes 2 + (2 &lt;&lt; 4) = 0x22, and 9 masks to 1, giving 0x11. The X value goes to
        /// 0x22 and the Y value to 0x23.
        /// </summary>
        static void SetBinning(IDataBus<byte, ushort> dataBus, UInt16 xBinning, UInt16 yBinning)
        {
            dataBus.Write(0x22, (ushort)((xBinning & 0x07) + ((xBinning & 0x07) << 4)));
            dataBus.Write(0x23, (ushort)((yBinning & 0x07) + ((yBinning & 0x07) << 4)));
        }

        /// <summary>
        /// Only 0 selects the first branch; any other value takes the rolling branch. In the first
        /// branch, 0x0B is written and then the code waits 10 ms before writing 0x1E.
        /// </summary>
        static void SetShutterType(IDataBus<byte, ushort> dataBus, UInt16 shutterType)
        {
            // Pixel reset type
            if (shutterType == 0)
            {
                dataBus.Write(0x21, 0x0001);
                dataBus.Write(0x0B, 0x0001);
                System.Threading.Thread.Sleep(10);
                dataBus.Write(0x1E, 0x8000);
            }
            // Rolling shutter type
            else
            {
                dataBus.Write(0x21, 0x0000);
                dataBus.Write(0x1E, 0x8300);
            }
        }
        /// <summary>
        /// Only the low 7 bits of each gain survive, so 130 is written as 2. The green gain goes to
        /// both 0x2B and 0x2E, with blue at 0x2C and red at 0x2D.
        /// </summary>
        static void SetColorGains(IDataBus<byte, ushort> dataBus, UInt16 redGain, UInt16 greenGain, UInt16 blueGain)
        {
            dataBus.Write(0x2B, (UInt16)(greenGain & 0x7F));
            dataBus.Write(0x2C, (UInt16)(blueGain & 0x7F));
            dataBus.Write(0x2D, (UInt16)(redGain & 0x7F));
            dataBus.Write(0x2E, (UInt16)(greenGain & 0x7F));
        }
        /// <summary>
        /// Sets 0x0D to 1, holds it for 20 ms, then returns it to 0, so the register ends cleared.
        /// </summary>
        static void LoadDefault(IDataBus<byte, ushort> dataBus)
        {
            dataBus.Write(0x0D, 0x0001);
            System.Threading.Thread.Sleep(20);
            dataBus.Write(0x0D, 0x0000);
        }
        /// <summary>
        /// Example: width 641, height 481, offsetx 2000, offsety 0. The width clamps and evens to
        /// 640 and the height to 480. offsetx becomes min(2000, 2078 - 640 = 1438) = 1438, and
        /// offsety stays 0. Window registers then receive 479 and 639. Because width is already at
        /// most 2048 and height at most 1536, the two subtractions cannot go negative.
        /// </summary>
        static void SetImageSize(IDataBus<byte, ushort> dataBus, UInt16 width, UInt16 height, UInt16 offsetx, UInt16 offsety)
        {
            // For more safity
            //Row size only even
            width = Math.Min(width, (UInt16)2048);
            height = Math.Min(height, (UInt16)1536);
            width &= 0xFFFE;
            height &= 0xFFFE;

            // Offsets only even
            offsetx = Math.Min(offsetx, (UInt16)(2078 - width));
            offsety = Math.Min(offsety, (UInt16)(1552 - height));
            offsetx &= 0xFFFE;
            offsety &= 0xFFFE;

            // Column start (0x01) takes the X offset and row start (0x02) the Y offset.
            dataBus.Write(0x01, offsetx);
            dataBus.Write(0x02, offsety);
            // Size registers hold the last index, not the count, which is why one is subtracted.
            dataBus.Write(0x03, (UInt16)(height - 1));
            dataBus.Write(0x04, (UInt16)(width - 1));
        }
        static void SetIntTime(IDataBus<byte, ushort> dataBus, UInt16 inttime)
        {
            dataBus.Write(0x09, (UInt16)(inttime & 0xFFFF));
        }

        /// <summary>
        /// Writes the same value to the same register as FrameRestart and as the first branch of
        /// SetShutterType.
        /// </summary>
        static void SoftTrigger(IDataBus<byte, ushort> dataBus)
        {
            dataBus.Write(0x0B, 1);
        }
        static void FrameRestart(IDataBus<byte, ushort> dataBus)
        {
            dataBus.Write(0x0B, 1);
        }

        /// <summary>
        /// 芯片版本寄存器
        /// 寄存器22已弃用
        /// </summary>
        public static readonly Register16 ChipVersion = new Register16(0x00, "Chip Version", 0x0000);
        /// <summary>
        /// 列起始寄存器
        /// 寄存器35已弃用
        /// </summary>
        public static readonly Register16 ColumnStart = new Register16(0x01, "Column Start", 0x3FF);
        /// <summary>
        /// 行起始寄存器
        /// 寄存器34已弃用
        /// </summary>
        public static readonly Register16 RowStart = new Register16(0x02, "Row Start", 0x1FF);
        /// <summary>
        /// 图像高度寄存器
        /// 寄存器33已弃用
        /// </summary>
        public static readonly Register16 WindowHeight = new Register16(0x03, "Window Height", 0x1FF);
        /// <summary>
        /// 图像宽度寄存器
        /// 寄存器42已弃用
        /// </summary>
        public static readonly Register16 WindowWidth = new Register16(0x04, "Window Width", 0x3FF);
        /// <summary>
        /// 水平消隐寄存器
        /// 寄存器30已弃用
        /// </summary>
        public static readonly Register16 HorizontalBlanking = new Register16(0x05, "Horizontal Blanking", 0x3FF);
        /// <summary>
        /// 垂直消隐寄存器
        /// 寄存器31已弃用
        /// </summary>
        public static readonly Register16 VerticalBlanking = new Register16(0x06, "Vertical Blanking", 0x7FFF);
        /// <summary>
        /// 芯片控制寄存器
        /// </summary>
        public static readonly Register16 ChipControl = new Register16(0x07, "Chip Control", 0xFFF);
        /// <summary>
        /// 总共曝光时间寄存器
        /// 寄存器82、57已弃用
        /// </summary>
        public static readonly Register16 TotalShutterWidth = new Register16(0x0B, "Total Shutter Width", 0x7FFF);
        /// <summary>
        /// 芯片重置寄存器
        /// 寄存器111、60已弃用
        /// </summary>
        public static readonly Register16 Reset = new Register16(0x0C, "Reset", 0x0003);
        /// <summary>
        /// 模拟增益寄存器
        /// 寄存器69、58已弃用
        /// </summary>
        public static readonly Register16 AnalogGain = new Register16(0x35, "Analog Gain", 0x7F);
        /// <summary>
        /// 自动增益、自动曝光使能寄存器
        /// 寄存器175已弃用
        /// </summary>
        public static readonly Register16 AGC_AECEnable = new Register16(0xAF, "AGC/AEC Enable", 0x0003);
        /// <summary>
        /// 0x20 is 32 in decimal, which matches the field name.
        /// </summary>
        public static readonly Register16 Reg32 = new Register16(0x20, "Unknown", 0xffff);
    }
}

/*
 * Copies one frame's depth data or 2D data into a caller's flat buffer, row by row. The depth
 * copies first post-process the frame in place and may save it, then read the Z array. The 2D
 * copies read the planar RGB array and the white array. Both kinds map each output pixel to a
 * source pixel through CopySourceIndices, so trim, mirroring and binning behave the same for all
 * of them. Exceptions are caught and traced, so a failure can leave the buffer partly written.
 */
using System;
using System.Diagnostics;
using MPSizectorS_DotNet;
namespace Welvaren.Cameras.Sizector3D
{
    public partial class SizectorCamera
    {
        /// <summary>
        /// Copies the raw Z values, with the same post-processing, saving, trim and mirror as the
        /// float CopyDepthImage.
        /// </summary>
        public void CopyDepthImage(ushort[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            // A frame without data leaves the buffer untouched.
            if (mData.Data == null)
            {
                return;
            }
            try
            {
                // Post-processing changes mData in place, so it must run before the copy reads Z;
                // only this full-resolution path may save the frame.
                PostProcessDepth(mData, true);
                CopyRawDepth(imageBuffer, mData, false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImage Exception:" + ex);
            }
        }

        /// <summary>
        /// Same as CopyDepthImageBinning(float[]), with raw Z values.
        /// </summary>
        public void CopyDepthImageBinning(ushort[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            if (mData.Data == null)
            {
                return;
            }
            try
            {
                // The binning path post-processes the whole frame but never saves it.
                PostProcessDepth(mData, false);
                CopyRawDepth(imageBuffer, mData, true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImageBinning Exception:" + ex);
            }
        }

        /// <summary>
        /// 4 bytes a pixel, R, G, B and the white channel.
        /// </summary>
        public void CopyColorImage(byte[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            Copy2DImage(imageBuffer, mData, false, false);
        }

        /// <summary>
        /// 4 bytes a pixel, each the white channel.
        /// </summary>
        public void CopyGrayImage(byte[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            Copy2DImage(imageBuffer, mData, false, true);
        }

        public void CopyColorImageBinning(byte[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            Copy2DImage(imageBuffer, mData, true, false);
        }

        public void CopyGrayImageBinning(byte[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            Copy2DImage(imageBuffer, mData, true, true);
        }

        /// <summary>
        /// The post-processing of the float depth copies; the frame is saved, as there, on the
        /// full-resolution path only.
        /// </summary>
        void PostProcessDepth(UnmanagedDataFrameFixZMapSimpleStruct mData, bool save)
        {
            // The steps run in a fixed order: front filtering, burr removal, mending, then
            // filtering again, each repeated by its own count; a count of zero skips that loop.
            if (EnableMend)
            {
                for (int i = 0; i < FrontFiltrateCount; i++)
                {
                    Utils.PostProcessFiltrate(mData, FiltrateWinSize, FiltrateNeighborCloseLevel, FiltrateNeighborNumLevel, UseGpu, GpuGridSize, GpuBlockSize, FiltrateMendPointOnly);
                }
                Utils.PostProcessRemoveBurrs(mData, paramWinSize, paramWinSize2, paramSlopeLevel, paramNeighborCloseLevel, paramNeighborNumLevel, paramEdgeSuppressLevel, UseGpu, GpuGridSize, GpuBlockSize);
                for (int i = 0; i < mendCount; i++)
                {
                    Utils.PostProcessMend(mData, mendParamWinSize, mendMethod, UseGpu, GpuGridSize, GpuBlockSize, 3);
                }
                for (int i = 0; i < FiltrateCount; i++)
                {
                    Utils.PostProcessFiltrate(mData, FiltrateWinSize, FiltrateNeighborCloseLevel, FiltrateNeighborNumLevel, UseGpu, GpuGridSize, GpuBlockSize, FiltrateMendPointOnly);
                }
            }
            // Saving needs all three conditions. The folder is created when missing, and the file
            // is named by FrameIndex under SaveImagePath, so a repeated index overwrites the
            // earlier file.
            if (save && EnableSaveImage && (SaveImagePath.Equals("") == false))
            {
                if (System.IO.Directory.Exists(SaveImagePath) == false)
                {
                    System.IO.Directory.CreateDirectory(SaveImagePath);
                }
                mData.SaveDataFrame(SaveImagePath + string.Format("\\Frame{0}.mpdat", FrameIndex), 0f, 0f);
            }
        }

        void CopyRawDepth(ushort[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData, bool binning)
        {
            var sourceImage = mData.Z;
            var sourceIndex = CopySourceIndices(mData, binning);
            for (int i = 0; i < sourceIndex.Length; i++)
            {
                // imageBuffer must hold at least the trimmed pixel count; a shorter one throws
                // part way, which the public callers catch and trace.
                imageBuffer[i] = sourceImage[sourceIndex[i]];
            }
        }

        void Copy2DImage(byte[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData, bool binning, bool gray)
        {
            if (mData.Data == null)
            {
                return;
            }
            try
            {
                var rgb = mData.AuxiliaryRGB;
                var white = mData.AuxiliaryWhite;
                // AuxiliaryRGB is read as three planes of this size, red then green then blue: for
                // 640 x 480, pixel s has green at s + 307200 and blue at s + 614400.
                int plane = mData.FrameInfo.DataInfo.XPixResolution * mData.FrameInfo.DataInfo.YPixResolution;
                var sourceIndex = CopySourceIndices(mData, binning);
                for (int i = 0; i < sourceIndex.Length; i++)
                {
                    int s = sourceIndex[i];
                    byte w = white[s];
                    // Each output pixel takes 4 bytes, so the buffer needs four times the index
                    // count; in gray mode all four bytes are the white value.
                    imageBuffer[4 * i] = gray ? w : rgb[s];
                    imageBuffer[4 * i + 1] = gray ? w : rgb[s + plane];
                    imageBuffer[4 * i + 2] = gray ? w : rgb[s + 2 * plane];
                    imageBuffer[4 * i + 3] = w;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.Copy2DImage Exception:" + ex);
            }
        }

        /// <summary>
        /// For each pixel of the copied image, the source pixel it takes: the defect trim is cut
        /// off and, when LeftToRight is false, each row is mirrored, as in CopyDepthImage. The
        /// binning path first takes every second column and row, as in CopyDepthImageBinning.
        /// </summary>
        int[] CopySourceIndices(UnmanagedDataFrameFixZMapSimpleStruct mData, bool binning)
        {
            int width = mData.FrameInfo.DataInfo.XPixResolution;
            int height = mData.FrameInfo.DataInfo.YPixResolution;
            if (binning)
            {
                // Rounds up, so an odd size keeps its last pixel: with version 2, a width of 1281
                // gives 641.
                width = (width + version - 1) / version;
                height = (height + version - 1) / version;
            }
            // Trims apply only when HasDefect is set; otherwise the whole image is copied.
            int left = HasDefect ? TrimLeft_ForDefect : 0;
            int right = HasDefect ? TrimRight_ForDefect : 0;
            int up = HasDefect ? TrimUp_ForDefect : 0;
            int down = HasDefect ? TrimDown_ForDefect : 0;
            int newWidth = width - left - right;
            int newHeight = height - up - down;
            var sourceIndex = new int[newWidth * newHeight];
            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    // Mirroring reads from the right trim edge leftward: with width 10, left 1 and
                    // right 2, newWidth is 7, so x 0 takes column 7 and x 6 takes column 1.
                    int x0 = LeftToRight ? x + left : width - right - 1 - x;
                    int y0 = y + up;
                    // In the binning case width is already reduced: with version 2 and a full
                    // width of 1280, x0 3 and y0 5 give 6 + 20 * 640 = 12806, which is
                    // full-resolution column 6 of row 10.
                    sourceIndex[x + y * newWidth] = binning ? 2 * x0 + 4 * y0 * width : x0 + y0 * width;
                }
            }
            return sourceIndex;
        }
    }
}

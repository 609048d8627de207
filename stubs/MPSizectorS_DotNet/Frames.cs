// Stand-in for the 3D sensor's SDK (MPSizectorS_DotNet): the frame types and their
// conversions. A frame is a height map of raw Z values (world Z = Z0Pos + raw * ZIncrement;
// raw 0 and 65535 mean no point), three colour planes (all R, then all G, then all B) and
// a white plane, one byte a pixel each.
using System;
using System.IO;

namespace MPSizectorS_DotNet
{
    public struct DataInfoStructType
    {
        public DataFormatType DataFormat;
        public int XPixResolution;
        public int YPixResolution;
    }

    public struct ExternalExposureSettingsStructType
    {
        /// <summary>Bit 1: white plane present; bit 2: colour planes present.</summary>
        public byte ExternalExposureEnable;
    }

    public struct FrameInfoStructType
    {
        public DataInfoStructType DataInfo;
        public PostProcessSettingsStructType PostProcessSettings;
        public DeviceInfoStructType DeviceInfo;
        public ExternalExposureSettingsStructType ExternalExposureSettings;
    }

    /// <summary>Height map with colour and white planes.</summary>
    public abstract class FixZMapFrame
    {
        public FrameInfoStructType FrameInfo;
        public ushort[] Z;
        public byte[] AuxiliaryRGB;
        public byte[] AuxiliaryWhite;

        /// <summary>
        /// Writes the frame to path: a text header line ("MPDAT width height Z0Pos ZIncrement
        /// xOffset yOffset"), then Z as little-endian ushorts, the three colour planes and the
        /// white plane.
        /// </summary>
        public void SaveDataFrame(string path, float xOffset, float yOffset)
        {
            var info = FrameInfo.DataInfo;
            var scale = FrameInfo.PostProcessSettings.PointScaleSetting;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "MPDAT {0} {1} {2} {3} {4} {5}\n", info.XPixResolution, info.YPixResolution, scale.Z0Pos, scale.ZIncrement, xOffset, yOffset)));
                foreach (var z in Z)
                    writer.Write(z);
                writer.Write(AuxiliaryRGB ?? new byte[0]);
                writer.Write(AuxiliaryWhite ?? new byte[0]);
            }
        }
    }

    public class ManagedDataFrameFixZMapSimpleStruct : FixZMapFrame
    {
    }

    public class UnmanagedDataFrameFixZMapSimpleStruct : FixZMapFrame
    {
        /// <summary>The frame's data block; null once the frame has been released.</summary>
        public ushort[] Data
        {
            get { return Z; }
        }
    }

    /// <summary>
    /// A frame as the device hands it over. The frame given to the data callback is valid
    /// only during the callback; GetCopy makes one the caller owns until DestroyCopy.
    /// </summary>
    public class UnmanagedDataFrameUndefinedStruct : FixZMapFrame
    {
        public UnmanagedDataFrameUndefinedStruct GetCopy()
        {
            var copy = (UnmanagedDataFrameUndefinedStruct)MemberwiseClone();
            copy.Z = (ushort[])Z.Clone();
            copy.AuxiliaryRGB = (byte[])AuxiliaryRGB.Clone();
            copy.AuxiliaryWhite = (byte[])AuxiliaryWhite.Clone();
            return copy;
        }

        public void DestroyCopy()
        {
            Z = null;
            AuxiliaryRGB = null;
            AuxiliaryWhite = null;
        }

        /// <summary>The same data seen as a fixed-Z map (no copy).</summary>
        public UnmanagedDataFrameFixZMapSimpleStruct ToUnmanagedFixZMapSimple()
        {
            var map = new UnmanagedDataFrameFixZMapSimpleStruct { Z = Z, AuxiliaryRGB = AuxiliaryRGB, AuxiliaryWhite = AuxiliaryWhite, FrameInfo = FrameInfo };
            map.FrameInfo.DataInfo.DataFormat = DataFormatType.MapFixZSimple;
            return map;
        }

        /// <summary>Heights in world units, one point a pixel.</summary>
        public ManagedDataFrameFloat3DStruct ToManagedFloat3D()
        {
            var scale = FrameInfo.PostProcessSettings.PointScaleSetting;
            var frame = new ManagedDataFrameFloat3DStruct { FrameInfo = FrameInfo, Data = new Point3DFloatStruct[Z.Length] };
            for (int i = 0; i < Z.Length; i++)
            {
                bool valid = Z[i] != 0 && Z[i] != 65535;
                frame.Data[i].IsValid = valid;
                frame.Data[i].Z = valid ? scale.Z0Pos + Z[i] * scale.ZIncrement : float.NaN;
            }
            return frame;
        }
    }

    public struct Point3DFloatStruct
    {
        public float Z;
        public bool IsValid;
    }

    public class ManagedDataFrameFloat3DStruct
    {
        public FrameInfoStructType FrameInfo;
        public Point3DFloatStruct[] Data;

        /// <summary>
        /// Writes a text header line ("MPDAT3D width height xOffset yOffset"), then Z as
        /// little-endian floats (NaN where there is no point).
        /// </summary>
        public void SaveDataFrame(string path, float xOffset, float yOffset)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "MPDAT3D {0} {1} {2} {3}\n", FrameInfo.DataInfo.XPixResolution, FrameInfo.DataInfo.YPixResolution, xOffset, yOffset)));
                foreach (var p in Data)
                    writer.Write(p.Z);
            }
        }
    }
}

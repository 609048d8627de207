// Stand-in for the 3D sensor's SDK (MPSizectorS_DotNet): the enums, settings and
// device-info types the sensor driver and the 3D views use. The vendor library and the
// device are not on this machine; MPSizectorS.cs simulates the device.
namespace MPSizectorS_DotNet
{
    public enum LogMediaType { Debugger }

    public enum DeviceStateType { None, Preview, Exposing, Busy, Calibrating }

    public enum WorkingModeType { WaitingTrigger }

    public enum TriggerSourceType { INTrigger0, INTrigger1, SoftwareTrigger, KeepRunning }

    public enum ExposureModeType { AutoExposureByOnce }

    public enum DataOutModeType { MapFixZSimple, DataFrameUndefined }

    public enum DataFormatType { MapFixZSimple, DATAKIND_FIXZMAP_SIMPLE, Single_Channel_with_External_Exposure }

    public enum MultiHeadConfigType { TwoHead, FourHead }

    /// <summary>Texture sources of the 3D displayer.</summary>
    public enum Auxiliary2DTypeEnum { DATAKIND_TXEXTURE_NONE, DATAKIND_TXEXTURE_RGB, Logarithmic, External_Exposure1 }

    public struct HeadPackStructType
    {
    }

    public struct DeviceInfoStructType
    {
        public uint SensorWidth;
        public uint SensorHeight;
        public uint SensorBinningWidth;
        public uint SensorBinningHeight;
        /// <summary>Pixel count of the full-resolution sensor.</summary>
        public uint SensorResolution;
        public float FWVersion;
        public uint MinimumSDKVersion;
        public MultiHeadConfigType MultiHeadConfig;
        /// <summary>Field of view in X and Y, in world units.</summary>
        public float XMax;
        public float YMax;
    }

    public struct BasicSettingsStructType
    {
        /// <summary>1 holds the device: no frames are made.</summary>
        public byte HoldState;
        public WorkingModeType WorkingMode;
        public TriggerSourceType TriggerSource;
    }

    public struct ExposureBasicSettingStructType
    {
        public ExposureModeType ExposureMode;
        public byte ExposureNumber;
    }

    public struct ExposureSettingsStructType
    {
        public ExposureBasicSettingStructType ExposureBasicSetting;
    }

    /// <summary>World position of a map point: X0Pos + x * XIncrement, and so on for Y and Z.</summary>
    public struct PointScaleSettingStructType
    {
        public float X0Pos;
        public float Y0Pos;
        public float Z0Pos;
        public float XIncrement;
        public float YIncrement;
        public float ZIncrement;
        public float XReserved;
        public float YReserved;
    }

    public struct PostProcessSettingsStructType
    {
        public DataOutModeType DataOutMode;
        public PointScaleSettingStructType PointScaleSetting;
    }

    /// <summary>All device settings; read and written as a whole through MPSizectorS.Settings.</summary>
    public class SettingsStructType
    {
        public BasicSettingsStructType BasicSetings;
        public ExposureSettingsStructType ExposureSettings;
        public PostProcessSettingsStructType PostProcessSettings;

        internal SettingsStructType Copy()
        {
            return (SettingsStructType)MemberwiseClone();
        }
    }
}

// Stand-in for the 3D sensor's SDK (MPSizectorS_DotNet): the sensor handle, simulating the
// one device on a height scene (SimulatedScene). The device is 640 x 480 (binned 320 x 240)
// with two projection heads and firmware 14.2. Frames are made on the device's own thread:
// one per software trigger (trigger source SoftwareTrigger) or input pulse (INTrigger0/1),
// and one every 50 ms in KeepRunning, always only while the device is not held.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MPSizectorS_DotNet
{
    public delegate void LogCallBackDelegate(string log);
    public delegate void DeviceStateChangeCallBackDelegate(DeviceStateType deviceState);
    public delegate void HeadPackCallBackDelegate(HeadPackStructType headPack);
    public delegate void DataCallBackDelegate(DataFormatType dataFormat, UnmanagedDataFrameUndefinedStruct dataFrame);

    /// <summary>What the simulated device looks at.</summary>
    public class SimulatedScene
    {
        /// <summary>
        /// Height in world units that head (0, 1, ...) measures at full-resolution pixel (x, y);
        /// NaN where there is no point. By default a tilted plane, a little higher for head 1.
        /// </summary>
        public Func<int, int, int, double> Height = (head, x, y) => 1.0 + 0.004 * x - 0.002 * y + 0.05 * head;

        /// <summary>Colour at pixel (x, y) as 0xRRGGBB. By default ramps of red along x and green along y.</summary>
        public Func<int, int, int> Color = (x, y) => (((x / 3) & 0xFF) << 16) | (((y / 2) & 0xFF) << 8) | 0x80;

        /// <summary>Too dark: the device logs "Device UnderExposure" with every frame.</summary>
        public bool UnderExposure;

        /// <summary>
        /// Reads a scene file, one statement a line ('#' starts a comment):
        /// "poly c0 c1 ..." heights c0 + c1 x + c2 y + c3 x² + c4 xy + c5 y² + c6 x³ + c7 x²y + c8 xy² + c9 y³
        /// (up to ten terms, pixel coordinates), the same for every head;
        /// "hole x0 y0 x1 y1" no points in that rectangle (inclusive); "underexposure".
        /// </summary>
        public static SimulatedScene Load(string path)
        {
            var scene = new SimulatedScene();
            var poly = new double[10];
            var holes = new List<int[]>();
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "poly" && words.Length >= 2 && words.Length <= 11)
                {
                    for (int i = 1; i < words.Length; i++)
                        poly[i - 1] = double.Parse(words[i], CultureInfo.InvariantCulture);
                }
                else if (words[0] == "hole" && words.Length == 5)
                    holes.Add(new[] { int.Parse(words[1]), int.Parse(words[2]), int.Parse(words[3]), int.Parse(words[4]) });
                else if (words[0] == "underexposure" && words.Length == 1)
                    scene.UnderExposure = true;
                else
                    throw new FormatException(path + ": cannot read \"" + rawLine + "\"");
            }
            scene.Height = (head, x, y) =>
            {
                foreach (var r in holes)
                    if (x >= r[0] && x <= r[2] && y >= r[1] && y <= r[3])
                        return double.NaN;
                return poly[0] + poly[1] * x + poly[2] * y + poly[3] * x * x + poly[4] * x * y + poly[5] * y * y
                    + poly[6] * x * x * x + poly[7] * x * x * y + poly[8] * x * y * y + poly[9] * y * y * y;
            };
            return scene;
        }
    }

    /// <summary>The one simulated device, shared by every MPSizectorS handle.</summary>
    public static class SimulatedDevice
    {
        /// <summary>Environment variable naming a scene file (see SimulatedScene.Load).</summary>
        public const string SceneVariable = "SENSOR3D_SCENE";

        /// <summary>Raw Z value r stands for height Z0Pos + r * ZIncrement.</summary>
        public const float Z0Pos = -10f;
        public const float ZIncrement = 0.0005f;

        internal static readonly object Sync = new object();
        static SimulatedScene scene;

        internal static readonly DeviceInfoStructType Info = new DeviceInfoStructType
        {
            SensorWidth = 640,
            SensorHeight = 480,
            SensorBinningWidth = 320,
            SensorBinningHeight = 240,
            SensorResolution = 640 * 480,
            FWVersion = 14.2f,
            MinimumSDKVersion = 200,
            MultiHeadConfig = MultiHeadConfigType.TwoHead,
            XMax = 64f,
            YMax = 48f,
        };

        /// <summary>The scene in view: the file named by SENSOR3D_SCENE, else the default SimulatedScene.</summary>
        public static SimulatedScene Scene
        {
            get
            {
                lock (Sync)
                {
                    if (scene == null)
                    {
                        var path = Environment.GetEnvironmentVariable(SceneVariable);
                        scene = string.IsNullOrEmpty(path) ? new SimulatedScene() : SimulatedScene.Load(path);
                    }
                    return scene;
                }
            }
            set
            {
                lock (Sync)
                {
                    scene = value;
                }
            }
        }

        /// <summary>The handle that has the device open, or null.</summary>
        public static MPSizectorS Connected { get; internal set; }

        /// <summary>A pulse on input line 0 or 1; true when it triggers a frame.</summary>
        public static bool PulseInput(int line)
        {
            var sensor = Connected;
            return sensor != null && sensor.Trigger(line == 0 ? TriggerSourceType.INTrigger0 : TriggerSourceType.INTrigger1);
        }
    }

    public class MPSizectorS
    {
        const int KeepRunningIntervalMs = 50;

        readonly object sync = new object();
        SettingsStructType settings = DefaultSettings();
        LogCallBackDelegate logCallBack;
        DeviceStateChangeCallBackDelegate deviceStateCallBack;
        DataCallBackDelegate dataCallBack;
        int deviceCount;
        DeviceStateType deviceState = DeviceStateType.None;
        DeviceInfoStructType currentDeviceInfo;
        float[,] correctionParams;
        Thread deviceThread;
        bool running;
        int pendingTriggers;

        public MPSizectorS(LogMediaType logMedia, int logLevel)
        {
        }

        public static uint GetSDKVersion()
        {
            return 300;
        }

        static SettingsStructType DefaultSettings()
        {
            var s = new SettingsStructType();
            s.BasicSetings.HoldState = 1;
            s.BasicSetings.WorkingMode = WorkingModeType.WaitingTrigger;
            s.BasicSetings.TriggerSource = TriggerSourceType.SoftwareTrigger;
            s.ExposureSettings.ExposureBasicSetting.ExposureNumber = 1;
            s.PostProcessSettings.DataOutMode = DataOutModeType.MapFixZSimple;
            s.PostProcessSettings.PointScaleSetting.Z0Pos = SimulatedDevice.Z0Pos;
            s.PostProcessSettings.PointScaleSetting.ZIncrement = SimulatedDevice.ZIncrement;
            return s;
        }

        public void SetLogCallBack(LogCallBackDelegate callBack) { logCallBack = callBack; }
        public void SetDeviceStateChangeCallBack(DeviceStateChangeCallBackDelegate callBack) { deviceStateCallBack = callBack; }
        /// <summary>The simulated heads send no status packs, so the callback is never called.</summary>
        public void SetHeadPackCallBack(HeadPackCallBackDelegate callBack) { }
        public void SetDataCallBack(DataCallBackDelegate callBack) { dataCallBack = callBack; }

        /// <summary>The simulated device does not drop its connection, so there is nothing to reconnect.</summary>
        public void SetAutoReconnect(bool enable)
        {
        }

        public void UpdateDeviceList()
        {
            deviceCount = 1;
        }

        public int GetDeviceCount()
        {
            return deviceCount;
        }

        public DeviceInfoStructType GetDeviceInfo(int index)
        {
            if (index < 0 || index >= deviceCount)
                throw new ArgumentOutOfRangeException("index");
            return SimulatedDevice.Info;
        }

        /// <summary>Fails when the device is already open, through this handle or another.</summary>
        public bool Open(DeviceInfoStructType deviceInfo)
        {
            lock (SimulatedDevice.Sync)
            {
                if (SimulatedDevice.Connected != null)
                    return false;
                SimulatedDevice.Connected = this;
            }
            currentDeviceInfo = deviceInfo;
            correctionParams = new float[HeadCount, 10];
            ProjectionMode = (byte)((1 << HeadCount) - 1);
            running = true;
            deviceThread = new Thread(Run) { IsBackground = true, Name = "Simulated 3D sensor" };
            deviceThread.Start();
            SetState(DeviceStateType.Preview);
            Log("Device connected");
            return true;
        }

        public void Close()
        {
            lock (sync)
            {
                running = false;
                Monitor.PulseAll(sync);
            }
            if (deviceThread != null && deviceThread != Thread.CurrentThread)
                deviceThread.Join();
            lock (SimulatedDevice.Sync)
            {
                if (SimulatedDevice.Connected == this)
                    SimulatedDevice.Connected = null;
            }
            SetState(DeviceStateType.None);
            Log("Device closed");
        }

        public DeviceStateType DeviceState
        {
            get { return deviceState; }
        }

        public DeviceInfoStructType CurrentDeviceInfo
        {
            get { return currentDeviceInfo; }
        }

        int HeadCount
        {
            get { return currentDeviceInfo.MultiHeadConfig == MultiHeadConfigType.FourHead ? 4 : 2; }
        }

        /// <summary>Reads and writes a copy of the whole settings.</summary>
        public SettingsStructType Settings
        {
            get { lock (sync) return settings.Copy(); }
            set { lock (sync) { settings = value.Copy(); Monitor.PulseAll(sync); } }
        }

        public void LoadDefaultSettings()
        {
            Settings = DefaultSettings();
        }

        public byte HoldState
        {
            get { return settings.BasicSetings.HoldState; }
            set { lock (sync) { settings.BasicSetings.HoldState = value; Monitor.PulseAll(sync); } }
        }

        public WorkingModeType WorkingMode
        {
            get { return settings.BasicSetings.WorkingMode; }
            set { lock (sync) settings.BasicSetings.WorkingMode = value; }
        }

        public TriggerSourceType TriggerSource
        {
            get { return settings.BasicSetings.TriggerSource; }
            set { lock (sync) { settings.BasicSetings.TriggerSource = value; Monitor.PulseAll(sync); } }
        }

        public DataOutModeType DataOutMode
        {
            get { return settings.PostProcessSettings.DataOutMode; }
            set { lock (sync) settings.PostProcessSettings.DataOutMode = value; }
        }

        /// <summary>1: frames come at the binned size.</summary>
        public byte BinningState { get; set; }

        /// <summary>Bit mask of the heads that project: bit 0 head 0, bit 1 head 1, ...</summary>
        public byte ProjectionMode { get; set; }

        public uint CorrectionMode { get; set; }

        /// <summary>Stores term index (0..9) of head headIndex's correction; false when out of range.</summary>
        public bool SetCorrectionParam(int headIndex, int index, float value)
        {
            if (correctionParams == null || headIndex < 0 || headIndex >= correctionParams.GetLength(0) || index < 0 || index >= 10)
                return false;
            correctionParams[headIndex, index] = value;
            return true;
        }

        /// <summary>The correction term last stored for a head.</summary>
        public float GetCorrectionParam(int headIndex, int index)
        {
            return correctionParams[headIndex, index];
        }

        /// <summary>True when the frame is on its way; false unless open, not held and on SoftwareTrigger.</summary>
        public bool FireSoftwareTrigger()
        {
            return Trigger(TriggerSourceType.SoftwareTrigger);
        }

        internal bool Trigger(TriggerSourceType source)
        {
            lock (sync)
            {
                if (!running || settings.BasicSetings.HoldState != 0 || settings.BasicSetings.TriggerSource != source)
                    return false;
                pendingTriggers++;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>Takes one frame at once, with the heads that ProjectionMode lights; false when not open.</summary>
        public bool SnapUnmanaged(bool softwareTrigger, ref DataFormatType dataFormat, ref UnmanagedDataFrameUndefinedStruct dataFrame, int timeoutMs)
        {
            if (!running)
                return false;
            dataFormat = DataFormatType.MapFixZSimple;
            dataFrame = Capture();
            return true;
        }

        bool Streaming
        {
            get { return settings.BasicSetings.HoldState == 0 && settings.BasicSetings.TriggerSource == TriggerSourceType.KeepRunning; }
        }

        void Run()
        {
            while (true)
            {
                lock (sync)
                {
                    while (running && pendingTriggers == 0 && !Streaming)
                        Monitor.Wait(sync);
                    if (!running)
                        return;
                    if (pendingTriggers > 0)
                        pendingTriggers--;
                    else
                    {
                        Monitor.Wait(sync, KeepRunningIntervalMs);
                        if (!running || !Streaming)
                            continue;
                    }
                }
                Deliver();
            }
        }

        void Deliver()
        {
            SetState(DeviceStateType.Exposing);
            var frame = Capture();
            SetState(DeviceStateType.Busy);
            if (SimulatedDevice.Scene.UnderExposure)
                Log("Device UnderExposure");
            var callBack = dataCallBack;
            try
            {
                if (callBack != null)
                    callBack(DataFormatType.MapFixZSimple, frame);
            }
            catch (Exception ex)
            {
                Log("Data callback exception: " + ex);
            }
            // The frame belonged to the device and is gone once the callback returns.
            frame.DestroyCopy();
            SetState(DeviceStateType.Preview);
        }

        UnmanagedDataFrameUndefinedStruct Capture()
        {
            bool binned = BinningState == 1;
            int w = (int)(binned ? currentDeviceInfo.SensorBinningWidth : currentDeviceInfo.SensorWidth);
            int h = (int)(binned ? currentDeviceInfo.SensorBinningHeight : currentDeviceInfo.SensorHeight);
            int step = binned ? 2 : 1;
            int plane = w * h;
            int lit = ProjectionMode;
            int heads = HeadCount;
            var scene = SimulatedDevice.Scene;
            var frame = new UnmanagedDataFrameUndefinedStruct { Z = new ushort[plane], AuxiliaryRGB = new byte[3 * plane], AuxiliaryWhite = new byte[plane] };
            frame.FrameInfo.DataInfo.DataFormat = DataFormatType.MapFixZSimple;
            frame.FrameInfo.DataInfo.XPixResolution = w;
            frame.FrameInfo.DataInfo.YPixResolution = h;
            frame.FrameInfo.DeviceInfo = currentDeviceInfo;
            frame.FrameInfo.PostProcessSettings = Settings.PostProcessSettings;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.X0Pos = -currentDeviceInfo.XMax / 2;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.Y0Pos = -currentDeviceInfo.YMax / 2;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.XIncrement = currentDeviceInfo.XMax / 65535;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.YIncrement = currentDeviceInfo.YMax / 65535;
            frame.FrameInfo.ExternalExposureSettings.ExternalExposureEnable = 3;
            double z0 = frame.FrameInfo.PostProcessSettings.PointScaleSetting.Z0Pos;
            double zIncrement = frame.FrameInfo.PostProcessSettings.PointScaleSetting.ZIncrement;
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int i = x + y * w;
                    double sum = 0;
                    int count = 0;
                    for (int head = 0; head < heads; head++)
                    {
                        if ((lit & (1 << head)) == 0)
                            continue;
                        double z = scene.Height(head, x * step, y * step);
                        if (!double.IsNaN(z))
                        {
                            sum += z;
                            count++;
                        }
                    }
                    // Heights outside what 16 bits can hold clip to the first and last valid raw value.
                    frame.Z[i] = count == 0 ? (ushort)0 : (ushort)Math.Max(1, Math.Min(65534, Math.Round((sum / count - z0) / zIncrement)));
                    int rgb = scene.Color(x * step, y * step);
                    frame.AuxiliaryRGB[i] = (byte)(rgb >> 16);
                    frame.AuxiliaryRGB[i + plane] = (byte)(rgb >> 8);
                    frame.AuxiliaryRGB[i + 2 * plane] = (byte)rgb;
                    frame.AuxiliaryWhite[i] = (byte)(((rgb >> 16 & 0xFF) + (rgb >> 8 & 0xFF) + (rgb & 0xFF)) / 3);
                }
            });
            return frame;
        }

        void SetState(DeviceStateType state)
        {
            deviceState = state;
            var callBack = deviceStateCallBack;
            if (callBack != null)
                callBack(state);
        }

        void Log(string message)
        {
            var callBack = logCallBack;
            if (callBack != null)
                callBack(message);
        }
    }
}

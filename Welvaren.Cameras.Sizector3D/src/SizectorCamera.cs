/*
 * Runs one 3D depth sensor through the MPSizectorS SDK as a shared instance and turns its frames
 * into trimmed, optionally mirrored depth, color and gray images. SDK callbacks copy each fixed-Z
 * map frame into a static queue under sizectorCameraLock. A worker started by InitParameters
 * dequeues each frame, runs optional filter, burr and mend passes, and fills one slot in each of
 * three ten-slot rings. The QueryNextFrame methods copy the slot at the read index and then
 * advance it. A calibration path fits a cubic height surface per projection head, stores the
 * coefficients keyed by stage position, and pushes the nearest set to the sensor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MPSizectorS_DotNet;
namespace Welvaren.Cameras.Sizector3D
{
    public partial class SizectorCamera : Disposable
    {
        /// <summary>
        /// MPSizectorS
        /// </summary>
        private MPSizectorS Sensor = null;
        /// <summary>
        /// Copy of Sensor.Settings taken in InitParameters. SoftTrigger, KeepRunning and
        /// HardTriggrt edit its trigger source, and ConfigureParameter writes the whole structure
        /// back, so its other fields keep the values written at initialisation. It stays null when
        /// Open fails, because InitParameters then does not run.
        /// </summary>
        private SettingsStructType settings = null;

        UnmanagedDataFrameFixZMapSimpleStruct mData = null;

        #region 参数定义

        /// <summary>
        /// Eagerly built instance used by the worker loop, by DataHandler and by the Current
        /// property. Building it runs InitCamera, so the device is opened the first time the class
        /// is touched. The field is public and writable, and Current rebuilds it only after it has
        /// been set to null.
        /// </summary>
        public static SizectorCamera current = new SizectorCamera();
        /// <summary>
        /// GPU switch and launch sizes handed to every Utils post-process call in the two depth
        /// copy methods. InitGPU keeps its own flag and does not set these.
        /// </summary>
        bool useGpu = false;
        uint gpuGridSize;
        uint gpuBlockSize;

        /// <summary>
        /// 是否启动图像采集
        /// </summary>
        bool isStartScan = false;

        /// <summary>
        /// 初始化GPU正常
        /// </summary>
        bool isInitGPU = false;

        float angleHeightImage = 0;
        /// <summary>
        /// Output image size. Open sets it from the sensor's full or binning resolution. The
        /// Version setter recomputes it with the divisor and subtracts the trim margins. The 3D
        /// Query methods use it as row count and row length, so it must describe the same trimmed
        /// size as the ring slots.
        /// </summary>
        int imageWidth = 0;
        int imageHeight = 0;
        /// <summary>
        /// Counter behind NextTriggerEnabled rather than a flag: each true assignment adds one, and
        /// each false assignment subtracts one with a floor of zero. StartStream resets it to zero.
        /// </summary>
        int nextTriggerEnabled = 0;
        bool nextGoEnabled = false;

        int currentState = (int)DeviceStateType.Preview;

        /// <summary>
        /// Ring length for every image ring, and also the stride of the per-head coefficients in
        /// calibration, matching the ten terms FitPoly fits. A ring counts as empty when its read
        /// and write indexes are equal. A writer that got ten frames ahead would therefore make a
        /// full ring look empty. Outside calibration the worker pauses at eight pending frames,
        /// which keeps it short of that.
        /// </summary>
        const int imageBufferCount = 10;
        /// <summary>
        /// Read indexes belong to the QueryNextFrame methods and write indexes to the worker, each
        /// wrapping at imageBufferCount. StartStream, StartScan and a ring rebuild all reset both
        /// indexes to zero, which drops any frames not yet read.
        /// </summary>
        int readIndex_image2DColor = 0;
        int writeIndex_image2DColor = 0;

        int readIndex_image2DGray = 0;
        int writeIndex_image2DGray = 0;

        int readIndex_image3DDepth = 0;
        int writeIndex_image3DDepth = 0;

        /// <summary>
        /// The rings themselves. InitImageNew, which the worker calls for every frame, rebuilds a
        /// ring when the frame size changes. Dispose sets every slot to null but leaves the list
        /// counts as they are.
        /// </summary>
        List<byte[]> image2DColorList = new List<byte[]>();
        List<byte[]> image2DGrayList = new List<byte[]>();
        List<float[]> image3DDepthList = new List<float[]>();
        List<ushort[]> ushortimage3DDepthList = new List<ushort[]>();

        /// <summary>
        /// First slot of each ring. Its length is compared with the size of the next frame, and a
        /// mismatch rebuilds the whole ring.
        /// </summary>
        private byte[] image2DColor = null;
        private byte[] image2DGray = null;
        private float[] image3DDepth = null;
        private ushort[] ushortimage3DDepth = null;

        private int cameraState = 0;

        private bool enableMend = false;

        private bool enableSaveImage = false;
        /// <summary>
        /// Static, so once any instance has been disposed, every later Dispose call on any instance
        /// returns at once.
        /// </summary>
        public static bool isDisponsed = false;
        /// <summary>
        /// Selects the depth ring. 0 uses the ushort ring and any other value uses the float ring.
        /// InitImageNew allocates only the selected ring. The float-based Query methods read
        /// image3DDepthList, and the ushort query reads ushortimage3DDepthList.
        /// </summary>
        private int heightDataType = 0;

        /// <summary>
        /// Set in InitCamera whenever the SDK object exists, even when Open failed. While it is
        /// false, Close returns true without doing anything.
        /// </summary>
        private bool isInitOK = false;

        bool isopen = false;
        bool isConnect = false;

        /// <summary>
        /// Result of Open in InitCamera. DataHandler drops every frame while it is false, so a
        /// failed open never feeds the queue.
        /// </summary>
        private bool initOK = false;

        /// <summary>
        /// 滤波参数
        /// </summary>
        private uint winSize = 5;

        /// <summary>
        /// Window and neighbour thresholds for Utils.PostProcessFiltrate. They are exposed as
        /// FiltrateWinSize, FiltrateNeighborCloseLevel and FiltrateNeighborNumLevel. They take
        /// effect only in the EnableMend pipeline of the depth copies.
        /// </summary>
        private uint neighborCloseLevel = 40;
        private uint neighborNumLevel = 60;

        /// <summary>
        /// frontFiltrateCount filter passes run before burr removal and filtrateCount passes run
        /// after mending. A count of zero skips that stage.
        /// </summary>
        private uint filtrateCount = 0;
        private uint frontFiltrateCount = 0;
        bool filtrateMendPointOnly = false;

        /// <summary>
        /// Number of mend passes, plus the window and method handed to Utils.PostProcessMend on
        /// every pass.
        /// </summary>
        private uint mendCount = 3;
        private uint mendParamWinSize = 5;
        private uint mendMethod = 1;

        /// <summary>
        /// Settings handed to Utils.PostProcessRemoveBurrs, which runs once per frame when
        /// EnableMend is set.
        /// </summary>
        private uint paramWinSize = 5;

        uint paramWinSize2 = 2;
        private uint paramSlopeLevel = 50;
        private uint paramNeighborCloseLevel = 50;
        private uint paramNeighborNumLevel = 50;
        private uint paramEdgeSuppressLevel = 50;

        Stopwatch timeWatcher = new Stopwatch();
        Stopwatch TriggerTime = new Stopwatch();

        Stopwatch TriggerTimeDataHandler = new Stopwatch();
        Stopwatch timeWatcherCopyFrame = new Stopwatch();

        /// <summary>
        /// Resolution divisor. When it is 1 the worker takes the full-resolution copy path, and any
        /// other value takes the binning path. Sizes derived from it round up, so a width of 2000
        /// at divisor 3 gives (2000 + 2) / 3 = 667.
        /// </summary>
        int version = 1;

        int pos = 0;

        /// <summary>
        /// When false, the depth copy mirrors each row, so output column 0 takes the rightmost kept
        /// source column.
        /// </summary>
        bool leftToRight = true;
        String saveImagePath = "";
        /// <summary>
        /// Calibration switch. While it is true, the worker runs CorrectDistortion for each
        /// dequeued frame, skips the eight-frame pause and raises the trigger counter itself.
        /// DataHandler stops raising that counter, and Correcting does nothing.
        /// </summary>
        bool enableCorrect = false;
        bool enableSetCorrectParam = false;

        int bufferCount = 1;
        /// <summary>
        /// 标定参数所在的绝对坐标
        /// </summary>
        int pPosX = 0;
        /// <summary>
        /// 标定参数所在的绝对坐标
        /// </summary>
        int pPosY = 0;

        /// <summary>
        /// 错误信息
        /// </summary>
        string errorInformation;

        bool enable3DMode = true;

        /// <summary>
        /// Reset by StartScan and returned as blockID by every QueryNextFrame method.
        /// CopyDepthImage also uses it in the name of the saved frame file.
        /// </summary>
        int frameIndex = 0;
        /// <summary>
        /// Static stop flag shared by all instances and by the single static worker loop.
        /// </summary>
        public static bool isCloseThread = false;

        /// <summary>
        /// 图像采集线程
        /// </summary>
        Thread receiveThread;

        /// <summary>
        /// 当前采集实例
        /// </summary>
        public static object sizectorCameraLock = new object();

        /// <summary>
        /// Static count of fixed-Z map frames seen by DataHandler. It is logged for each frame and
        /// cleared by Reset.
        /// </summary>
        private static int index = 0;

        /// <summary>
        /// Copied SDK frames waiting for the worker. Enqueue and Dequeue both lock
        /// sizectorCameraLock. The worker reads Count without the lock, only to decide whether to
        /// sleep.
        /// </summary>
        public static Queue<UnmanagedDataFrameUndefinedStruct> queueDataFrame = new Queue<UnmanagedDataFrameUndefinedStruct>();

        /// <summary>
        /// 是否欠曝光
        /// </summary>
        bool isUnderExposure = false;
        /// <summary>
        /// Trim margins, in pixels, cut from the left, right, top and bottom of every depth frame
        /// while HasDefect is true. InitParameters overwrites these defaults. The Version setter,
        /// InitImageNew, the copy methods and the calibration sampler each apply the same margins,
        /// so a change made in only one of them breaks the slot size.
        /// </summary>
        bool HasDefect = false;
        int TrimLeft_ForDefect = 70;
        int TrimRight_ForDefect = 238;
        int TrimUp_ForDefect = 5;
        int TrimDown_ForDefect = 5;

        /// <summary>
        /// 标定参数文件保存的文件名
        /// </summary>
        string correctFileName = "";
        string correctFileName2 = "";



        /// <summary>
        /// 标定参数
        /// </summary>
        List<KeyValuePair<int[], float[]>> poseCorrectParams;
        List<KeyValuePair<int[], float[]>> poseCorrectParams2;

        #endregion 参数定义

        /// <summary>
        /// 构造函数 初始化相机实例
        /// </summary>
        public SizectorCamera()
        {
            // Opens the device and, on success, starts the worker. Any failure is only logged, so
            // a constructed object may have no open device.
            InitCamera();
        }

        /// <summary>
        /// 初始化SizectorCamera实例
        /// </summary>
        public static SizectorCamera Current
        {
            get
            {
                // Rebuilds the instance only when the public field has been set to null. Otherwise
                // it returns the instance built at type initialisation.
                if (current == null)
                {
                    current = new SizectorCamera();
                }
                return current;
            }
        }

        /// <summary>
        /// 初始化相机实例
        /// </summary>
        void InitCamera()
        {
            try
            {
                // The null guard turns a second call into a no-op once the SDK object exists.
                // Callbacks are registered before Open, so state changes during opening reach
                // DeviceStateChangeHandler. Any exception, including one from InitParameters, is
                // logged and swallowed.
                if (Sensor == null)
                {
                    Sensor = new MPSizectorS(LogMediaType.Debugger, 3);
                    Sensor.SetLogCallBack(LogHandler);
                    Sensor.SetDeviceStateChangeCallBack(DeviceStateChangeHandler);
                    Sensor.SetHeadPackCallBack(HeadPackHandler);
                    Sensor.SetDataCallBack(DataHandler);
                    // InitParameters, which also starts the worker, runs only when Open returns
                    // true.
                    initOK = Open();

                    if (initOK)
                    {
                        InitParameters();
                    }

                    if (Sensor != null)
                    {
                        isInitOK = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitCamera Exception:" + ex);
            }
        }

        /// <summary>
        /// Initialises the GPU once per instance. After a success, later calls skip Utils.InitGpu
        /// even when they pass another gpuID. A failure leaves the flag false, so the next call
        /// tries again. A false enbleGPU returns the current flag unchanged.
        /// </summary>
        public bool InitGPU(bool enbleGPU, int gpuID)
        {
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitGPU Start gpuID: " + gpuID);

            if (enbleGPU)
            {
                try
                {
                    if (isInitGPU.Equals(false))
                    {
                        Utils.InitGpu(gpuID, true);
                        isInitGPU = true;
                    }
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitGPU Utils.InitGpu OK ");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitGPU Utils.InitGpu Exception: " + ex);
                }
            }
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitGPU End ");
            return isInitGPU;
        }

        /// <summary>
        /// 初始化相机参数
        /// </summary>
        void InitParameters()
        {
            // Reads the settings structure, sets hold, working mode, trigger source, exposure and
            // output format, then writes the whole structure back. An edit to the copy has no
            // effect until that assignment. The output format has to stay MapFixZSimple, because
            // DataHandler queues frames of that format only.
            settings = Sensor.Settings;
            settings.BasicSetings.HoldState = 0;
            settings.BasicSetings.WorkingMode = WorkingModeType.WaitingTrigger;		// 工作模式（在线/采集）
            settings.BasicSetings.TriggerSource = TriggerSourceType.INTrigger0;//触发模式
            settings.ExposureSettings.ExposureBasicSetting.ExposureMode = ExposureModeType.AutoExposureByOnce;	// 曝光模式（手动/单次自动/连续自动）
            settings.ExposureSettings.ExposureBasicSetting.ExposureNumber = 1;			// 多次曝光融合数量
            settings.PostProcessSettings.DataOutMode = DataOutModeType.MapFixZSimple; // 数据输出模式 固定Z值范围的简化Z-Map（WaveScan标准数据格式）

            Sensor.Settings = settings;

            //此段代码用于针对HardDefect分辨率额外审查
            if (Sensor.BinningState == 1 && Sensor.CurrentDeviceInfo.SensorResolution == 16197120)
            {
                // Both branches set HasDefect, so trimming is on after every successful
                // initialisation and only the margins differ. For a 2000-pixel-wide frame, the
                // first branch keeps 2000 − 70 − 238 = 1692 columns and the second keeps 2000 − 5
                // − 5 = 1990.
                HasDefect = true;
                TrimLeft_ForDefect = 70;
                TrimRight_ForDefect = 238;
                TrimUp_ForDefect = 5;
                TrimDown_ForDefect = 5;
            }
            else
            {
                HasDefect = true;
                TrimLeft_ForDefect = 5;
                TrimRight_ForDefect = 5;
                TrimUp_ForDefect = 5;
                TrimDown_ForDefect = 5;
            }

            // Both calibration files sit in a folder named by an environment variable. The
            // two-argument call picks the two-file overload, which appends the second file's
            // entries after the first.
            correctFileName = Environment.ExpandEnvironmentVariables("%HLAOI_ROOT%") + "\\CorrectParams.p";
            correctFileName2 = Environment.ExpandEnvironmentVariables("%HLAOI_ROOT%") + "\\CorrectParams2.p";
            LoadCorrectParams(correctFileName, correctFileName2);

            // The worker thread starts only after a successful open, and only here. If
            // InitParameters never runs, frames are queued but never processed. A Close before
            // this left the stop flag set, so it is cleared for the new worker.
            isCloseThread = false;
            receiveThread = new Thread(() => DoingDataThread());
            receiveThread.Priority = ThreadPriority.AboveNormal;
            receiveThread.Start();
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitParameters OK");
        }

        /// <summary>
        /// Reads calibration entries into a fresh poseCorrectParams list, one entry per line in the
        /// form "x, y &gt; c0, c1, …", skipping blank lines. A missing file leaves the existing
        /// list untouched. A malformed line raises FormatException, which is logged, and the list
        /// keeps the entries read before that line.
        /// </summary>
        private void LoadCorrectParams(string filepath = "CorrectParams.p")
        {
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams Start");
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams filepath:" + filepath);
            if (!System.IO.File.Exists(filepath))
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams not Exists");
                return;
            }

            System.IO.FileStream fs = null;
            try
            {
                fs = System.IO.File.Open(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                System.IO.TextReader reader = new System.IO.StreamReader(fs);
                // The list is replaced before parsing, so an empty file still clears the entries
                // of an earlier load.
                poseCorrectParams = new List<KeyValuePair<int[], float[]>>();
                while (true)
                {
                    var s = reader.ReadLine();
                    Trace.WriteLine(string.Format("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams index{0}:{1}", poseCorrectParams.Count, s));
                    if (s == null)
                        break;
                    if (string.IsNullOrEmpty(s.Trim()))
                        continue;
                    // Example: "100, 200 > 1.5, -0.25" splits into "100, 200 " and " 1.5, -0.25",
                    // giving key {100, 200} and coefficients {1.5, −0.25}. int.Parse and
                    // float.Parse accept the spaces around the numbers. A second ">" or a position
                    // without exactly one comma makes the line invalid.
                    var parts = s.Split('>');
                    if (parts.Length != 2)
                        throw new FormatException();
                    var pos = parts[0].Split(',');
                    if (pos.Length != 2)
                        throw new FormatException();
                    var x = int.Parse(pos[0]);
                    var y = int.Parse(pos[1]);
                    var param_ss = parts[1].Split(',');
                    var params_f = new float[param_ss.Length];
                    for (int i = 0; i < params_f.Length; i++)
                    {
                        params_f[i] = float.Parse(param_ss[i]);
                    }

                    poseCorrectParams.Add(new KeyValuePair<int[], float[]>(new int[] { x, y }, params_f));
                }
                fs.Close();
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams poseCorrectParamsCount:" + poseCorrectParams.Count);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams Exceptipon:" + ex);
            }
            finally
            {
                // A malformed line throws past the Close calls above.
                if (fs != null)
                    fs.Close();
            }
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams End:");
        }

        /// <summary>
        /// Uses the same line format as the single-file overload. When the first file exists, a
        /// second file is read into the same list. If the first file is missing, neither file is
        /// read. The logged index keeps counting across both files. GetPosCorrectParam keeps the
        /// earliest of equal-distance entries, so an entry from the first file wins over one at the
        /// same position from the second.
        /// </summary>
        private void LoadCorrectParams(string filepath = "CorrectParams.p", string filepath2 = "CorrectParams2.p")
        {
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams Start");
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams filepath:" + filepath);
            if (!System.IO.File.Exists(filepath))
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams not Exists");
                return;
            }

            System.IO.FileStream fs = null;
            System.IO.TextReader reader2 = null;
            try
            {
                fs = System.IO.File.Open(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                System.IO.TextReader reader = new System.IO.StreamReader(fs);
                poseCorrectParams = new List<KeyValuePair<int[], float[]>>();
                while (true)
                {
                    var s = reader.ReadLine();
                    Trace.WriteLine(string.Format("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams index{0}:{1}", poseCorrectParams.Count, s));
                    if (s == null)
                        break;
                    if (string.IsNullOrEmpty(s.Trim()))
                        continue;
                    var parts = s.Split('>');
                    if (parts.Length != 2)
                        throw new FormatException();
                    var pos = parts[0].Split(',');
                    if (pos.Length != 2)
                        throw new FormatException();
                    var x = int.Parse(pos[0]);
                    var y = int.Parse(pos[1]);
                    var param_ss = parts[1].Split(',');
                    var params_f = new float[param_ss.Length];
                    for (int i = 0; i < params_f.Length; i++)
                    {
                        params_f[i] = float.Parse(param_ss[i]);
                    }

                    poseCorrectParams.Add(new KeyValuePair<int[], float[]>(new int[] { x, y }, params_f));
                }
                fs.Close();

                // The second file is optional. Without it the list holds just the first file's
                // entries.
                if (System.IO.File.Exists(filepath2) == true)
                {
                    reader2 = new System.IO.StreamReader(System.IO.File.Open(filepath2, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite));
                    while (true)
                    {
                        var s = reader2.ReadLine();
                        Trace.WriteLine(string.Format("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams 2 index{0}:{1}", poseCorrectParams.Count, s));
                        if (s == null)
                            break;
                        if (string.IsNullOrEmpty(s.Trim()))
                            continue;
                        var parts = s.Split('>');
                        if (parts.Length != 2)
                            throw new FormatException();
                        var pos = parts[0].Split(',');
                        if (pos.Length != 2)
                            throw new FormatException();
                        var x = int.Parse(pos[0]);
                        var y = int.Parse(pos[1]);
                        var param_ss = parts[1].Split(',');
                        var params_f = new float[param_ss.Length];
                        for (int i = 0; i < params_f.Length; i++)
                        {
                            params_f[i] = float.Parse(param_ss[i]);
                        }

                        poseCorrectParams.Add(new KeyValuePair<int[], float[]>(new int[] { x, y }, params_f));
                    }
                    reader2.Close();
                }
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams poseCorrectParamsCount:" + poseCorrectParams.Count);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams Exceptipon:" + ex);
            }
            finally
            {
                // A malformed line throws past the Close calls above.
                if (fs != null)
                    fs.Close();
                if (reader2 != null)
                    reader2.Close();
            }
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LoadCorrectParams End:");
        }

        /// <summary>
        /// Writes every entry of poseCorrectParams to correctFileName, replacing the old file. It
        /// does nothing unless the list exists and EnableCorrect is true. Errors after the delete
        /// are only logged, so a failure part-way can leave a shortened file or none at all.
        /// </summary>
        public void SaveParams(string filepath = "CorrectParams.p")
        {
            if (poseCorrectParams == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams poseCorrectParams Is Null");
                return;
            }


            if (EnableCorrect == false)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams enableCorrect Is False");
                return;
            }

            // An empty name is rebuilt from the environment folder, which covers a call made
            // before InitParameters has set it.
            if (correctFileName == "")
            {
                correctFileName = Environment.ExpandEnvironmentVariables("%HLAOI_ROOT%") + "\\CorrectParams.p";
            }
            // The delete is needed because the CreateNew mode below throws when the file already
            // exists.
            if (System.IO.File.Exists(correctFileName) == true)
            {
                System.IO.File.Delete(correctFileName);
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams Path: " + correctFileName + " Delete OK");
            }



            Trace.WriteLine(string.Format("WELVAREN AOI ========> SizectorCamera.SaveParams Path: {0},poseCorrectParams.Count: {1}", correctFileName, poseCorrectParams.Count));
            try
            {
                var fs = System.IO.File.Open(correctFileName, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                System.IO.TextWriter writer = new System.IO.StreamWriter(fs);
                for (int i = 0; i < poseCorrectParams.Count; i++)
                {
                    var kv = poseCorrectParams[i];
                    // Builds "x, y > c0, c1, …", which LoadCorrectParams splits on ">" and ",".
                    // Example: key {100, 200} with {1.5, −0.25} gives "100, 200 > 1.5, -0.25".
                    // Each line is flushed as soon as it is written.
                    string s = kv.Key[0].ToString() + ", " + kv.Key[1].ToString();
                    s += " > ";
                    var params_f = kv.Value;
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams pose "+ i + " Count: "+ params_f.Length);

                    for (int j = 0; j < params_f.Length; j++)
                    {
                        s += params_f[j];
                        if (j < params_f.Length - 1)
                            s += ", ";
                    }
                    Trace.WriteLine(string.Format("WELVAREN AOI ========> SizectorCamera.SaveParams:index{0}: {1}", i, s));
                    writer.WriteLine(s);
                    writer.Flush();
                }

                writer.Close();
                fs.Close();
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams End.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Same steps as SaveParams, but it writes to correctFileName2, and what it writes is the
        /// whole poseCorrectParams list.
        /// </summary>
        public void SaveParams2(string filepath = "CorrectParams2.p")
        {
            if (poseCorrectParams == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams2 poseCorrectParams Is Null");
                return;
            }


            if (EnableCorrect == false)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams2 enableCorrect Is False");
                return;
            }

            if (correctFileName2 == "")
            {
                correctFileName2 = Environment.ExpandEnvironmentVariables("%HLAOI_ROOT%") + "\\CorrectParams2.p";
            }
            if (System.IO.File.Exists(correctFileName2) == true)
            {
                System.IO.File.Delete(correctFileName2);
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams2 Path: " + correctFileName2 + " Delete OK");
            }



            Trace.WriteLine(string.Format("WELVAREN AOI ========> SizectorCamera.SaveParams2 Path: {0},poseCorrectParams.Count: {1}", correctFileName2, poseCorrectParams.Count));
            try
            {
                var fs = System.IO.File.Open(correctFileName2, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                System.IO.TextWriter writer = new System.IO.StreamWriter(fs);
                for (int i = 0; i < poseCorrectParams.Count; i++)
                {
                    var kv = poseCorrectParams[i];
                    string s = kv.Key[0].ToString() + ", " + kv.Key[1].ToString();
                    s += " > ";
                    var params_f = kv.Value;
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams2 pose " + i + " Count: " + params_f.Length);

                    for (int j = 0; j < params_f.Length; j++)
                    {
                        s += params_f[j];
                        if (j < params_f.Length - 1)
                            s += ", ";
                    }
                    Trace.WriteLine(string.Format("WELVAREN AOI ========> SizectorCamera.SaveParams2:index{0}: {1}", i, s));
                    writer.WriteLine(s);
                    writer.Flush();
                }

                writer.Close();
                fs.Close();
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams2 End.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SaveParams2 exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Finds the stored entry nearest to (posX, posY) by Manhattan distance. index receives the
        /// chosen list position, or −1. The result is that entry's coefficients, or null when
        /// nothing is chosen or the list is null or empty. Example: with entries at (0, 0) and
        /// (100, 50), a query at (70, 20) gives distances 90 and 60, so index is 1.
        /// </summary>
        private float[] GetPosCorrectParam(int posX, int posY, out int index, int mode = 1)
        {
            index = -1;
            int closestIndex = -1;
            int closestSum = int.MaxValue;
            if (poseCorrectParams == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.GetPosCorrectParam poseCorrectParams Is Null");
                return null;
            }

            for (int i = 0; i < poseCorrectParams.Count; i++)
            {
                if (poseCorrectParams[i].Key != null)
                {
                    if (poseCorrectParams[i].Key.Length > 1)
                    {
                        // The strict comparison keeps the earliest entry on a tie, so of two
                        // entries at the same position the one loaded or added first is used. Keys
                        // with fewer than two values are skipped.
                        int sum = Math.Abs(poseCorrectParams[i].Key[0] - posX) + Math.Abs(poseCorrectParams[i].Key[1] - posY);
                        if (sum < closestSum)
                        {
                            closestIndex = i;
                            closestSum = sum;
                        }
                    }
                }
            }
            // Mode 1 takes the nearest entry at any distance, while mode 0 takes it only at
            // distance zero. Any other mode leaves index at −1 and returns null.
            if ((mode == 0 && closestSum == 0) || mode == 1)
            {
                index = closestIndex;
            }
            if (index != -1)
            {
                return poseCorrectParams[index].Value;
            }

            return null;
        }

        /// <summary>
        /// Mode-1 nearest lookup that discards the index.
        /// </summary>
        private float[] GetPosCorrectParam(int posX, int posY)
        {
            int index = -1;
            return GetPosCorrectParam(posX, posY, out index);
        }

        /// <summary>
        /// Least-squares fit of a full cubic surface z(x, y), solved through the normal equations.
        /// The ten basis terms, in the order 1, x, y, x², xy, y², x³, x²y, xy², y³, fix the
        /// coefficient layout. CorrectDistortion evaluates that layout by hand and
        /// SetCorrectParamToSensor sends it per head, so the three must change together.
        /// </summary>
        private double[] FitPoly(double[][] xy, double[] z)
        {
            return MathNet.Numerics.Fit.LinearMultiDim(

                xy.ToArray(),
                z.ToArray(),
                MathNet.Numerics.LinearRegression.DirectRegressionMethod.NormalEquations,
                new Func<double[], double>[]{
                    d => 1,
                    d => d[0],
                    d => d[1],
                    d => d[0] * d[0],
                    d => d[0] * d[1],
                    d => d[1] * d[1],
                    d => d[0] * d[0] * d[0],
                    d => d[0] * d[0] * d[1],
                    d => d[0] * d[1] * d[1],
                    d => d[1] * d[1] * d[1],
                }
                );
        }

        /// <summary>
        /// Sends the coefficients of every head to the sensor, then sets its correction mode. A
        /// null array, such as the result of a lookup in an empty list, is ignored. A refused value
        /// is logged and the loop goes on, so the sensor can end up holding a mix of old and new
        /// coefficients.
        /// </summary>
        private void SetCorrectParamToSensor(float[] polyParams_f)
        {
            if (polyParams_f == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SetCorrectParamToSensor polyParams_f Is Null");
                return;
            }

            Trace.WriteLine("WELVAREN AOI ====> SizectorCamera.SetCorrectParamToSensor Start");
            for (int i = 0; i < polyParams_f.Length; i++)
            {
                // Coefficient i belongs to head i / 10 at term i % 10. For example, i = 23 gives
                // head 2, term 3 (the x² term). CorrectDistortion fills the array with the same
                // stride.
                int headIndex = i / imageBufferCount;
                int index = i % imageBufferCount;
                if (!Sensor.SetCorrectionParam(headIndex, index, polyParams_f[i]))
                {
                    Trace.WriteLine(string.Format("WELVAREN AOI ====> SizectorCamera.SetCorrectParamToSensor headIndex:{0}, index:{1}, polyParams_f:{2}", headIndex, index, polyParams_f[i]));
                }
            }
            Sensor.CorrectionMode = 170;
            Trace.WriteLine("WELVAREN AOI ====> SizectorCamera.SetCorrectParamToSensor End");
        }

        /// <summary>
        /// Calibrates one stage position. It snaps a raw frame per projection head, fits a cubic
        /// surface per head, and appends the coefficients under (posX, posY). Firmware below 14
        /// throws before any setting changes, and the worker catches that. The sensor's working
        /// settings are swapped for single software-triggered snaps and restored afterwards.
        /// </summary>
        public void CorrectDistortion(int posX, int posY)
        {
            Trace.WriteLine("WELVAREN AOI ====> SizectorCamera.CorrectDistortion Start");
            if (Sensor.CurrentDeviceInfo.FWVersion < 14)
            {
                throw new InvalidOperationException("WELVAREN AOI ====> SizectorCamera.CorrectDistortion Device firmware not support!");
            }

            // Nothing is measured outside calibration mode.
            if (EnableCorrect == false)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion EnableCorrect Is Fales");
                return;
            }

            // A list left empty because no file was loaded is created here, so the new entry has
            // somewhere to go.
            if (poseCorrectParams == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion poseCorrectParams Is Null");
                poseCorrectParams = new List<KeyValuePair<int[], float[]>>();
            }


            // Settings are saved here so they can be put back after calibration, in the finally
            // block.
            int stepSize = 16;
            uint orgCorrectionMode = Sensor.CorrectionMode;
            byte orgProjectionMode = Sensor.ProjectionMode;
            WorkingModeType orgWorkingMode = Sensor.WorkingMode;
            byte orgBinningState = Sensor.BinningState;
            TriggerSourceType orgTriggerSource = Sensor.TriggerSource;
            DataOutModeType orgDataOutMode = Sensor.DataOutMode;

            // Head count comes from the device configuration: four, two, or otherwise one. The
            // coefficient arrays hold ten values per head, which is 40 for four heads.
            int headNumber = 1;
            if (Sensor.CurrentDeviceInfo.MultiHeadConfig == MultiHeadConfigType.FourHead)
            {
                headNumber = 4;
            }
            else if (Sensor.CurrentDeviceInfo.MultiHeadConfig == MultiHeadConfigType.TwoHead)
            {
                headNumber = 2;
            }

            double[] polyParams = new double[headNumber * imageBufferCount];
            float[] polyParams_f = new float[polyParams.Length];

            try
            {

                // HoldState is raised while output and trigger settings change and released before
                // snapping. It is not among the restored settings, so after a normal run it stays
                // released.
                Sensor.HoldState = 1;
                Thread.Sleep(1);
                // The correction mode is 0 during the snaps. The saved mode comes back in the
                // finally block.
                Sensor.CorrectionMode = 0x0000;
                if (Sensor.CurrentDeviceInfo.FWVersion > 100.7)
                {
                    Sensor.BinningState = 0;
                }
                Sensor.DataOutMode = DataOutModeType.DataFrameUndefined;
                Sensor.WorkingMode = WorkingModeType.WaitingTrigger;
                Sensor.TriggerSource = TriggerSourceType.SoftwareTrigger;
                Sensor.HoldState = 0;

                DataFormatType dataFormat = default(DataFormatType);
                UnmanagedDataFrameUndefinedStruct dataFrame = default(UnmanagedDataFrameUndefinedStruct);

                bool fittingOK = true;
                for (int headIdx = 0; headIdx < headNumber; headIdx++)
                {
                    // Sets one bit per head index, so head 0 uses projection mode 1 and head 2
                    // uses 4. The snap waits up to 5000 ms. A timeout skips every remaining head
                    // and stores nothing, because it reaches the outer catch.
                    Sensor.ProjectionMode = (byte)(1 << headIdx);
                    if (!Sensor.SnapUnmanaged(true, ref dataFormat, ref dataFrame, 5000))
                    {
                        throw new TimeoutException("Snap timeout!");
                    }
                    var dataFrame_managedFloat3D = dataFrame.ToManagedFloat3D();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion headIdx:" + headIdx);
                    List<double[]> xyList = new List<double[]>();
                    List<double> zList = new List<double>();
                    List<double[]> xy_filteredList = new List<double[]>();
                    List<double> z_filteredList = new List<double>();
                   
                    int w = dataFrame_managedFloat3D.FrameInfo.DataInfo.XPixResolution;
                    int h = dataFrame_managedFloat3D.FrameInfo.DataInfo.YPixResolution;
                    // Samples a grid every 16 pixels. A 2000 × 1500 frame gives 125 × 94 grid
                    // points before trimmed and invalid pixels are removed.
                    for (int x = 0; x < w; x += stepSize)
                    {
                        for (int y = 0; y < h; y += stepSize)
                        {
                            // Applies the same margin test as the depth copies, using this raw
                            // frame's own width and height.
                            if ((HasDefect && (((x < TrimLeft_ForDefect) || (x > (w - TrimRight_ForDefect - 1)) || (y < TrimUp_ForDefect) || (y > (h - TrimDown_ForDefect - 1)) ))))
                                continue;
                            int i = x + y * w;
                            var z = dataFrame_managedFloat3D.Data[i].Z;
                            // Invalid pixels are left out of both fits.
                            if (dataFrame_managedFloat3D.Data[i].IsValid)
                            {
                                xyList.Add(new double[] { x, y });
                                zList.Add(z);
                            }
                        }
                    }
                    if (EnableSaveImage == true)
                    {
                        dataFrame_managedFloat3D.SaveDataFrame(posX.ToString() + "_" + posY.ToString() + "_" + headIdx.ToString() + ".mpdat", 0, 0);
                    }
                    // The first fit uses every sampled point and sits outside the inner try. If it
                    // throws, the whole calibration stops and nothing is stored.
                    double[] param = FitPoly(xyList.ToArray(), zList.ToArray());
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion FitPoly points number before filter:" + xyList.Count);
                    // The outlier tolerance is 50 × XMax / (0.6 × width). For XMax = 120 and width
                    // 2000, zoom = 120 / 1200 = 0.1, so points more than 5 away from the first fit
                    // are dropped before the refit.
                    var zoom = (Sensor.CurrentDeviceInfo.XMax / (w *0.6d));
                    for (int i = 0; i < xyList.Count; i++)
                    {
                        var x = xyList[i][0];
                        var y = xyList[i][1];
                        var z = zList[i];
                        var fitZ = param[0] + param[1] * x + param[2] * y + param[3] * x * x + param[4] * x * y + param[5] * y * y + param[6] * x * x * x + param[7] * x * x * y + param[8] * x * y * y + param[9] * y * y * y;
                        if (Math.Abs(z - fitZ) < 50* zoom)
                        {
                            xy_filteredList.Add(new double[] { x, y });
                            z_filteredList.Add(z);
                        }
                        
                    }
                    // A failing refit marks the run as failed, saves the frame as
                    // posX_posY_head.mpdat and moves on to the next head. Later heads still fill
                    // their blocks, but the run stores nothing.
                    try
                    {
                        Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion FitPoly points number after filter:" + xy_filteredList.Count);
                        param = FitPoly(xy_filteredList.ToArray(), z_filteredList.ToArray());
                        // Copies this head's ten coefficients into its block, starting at headIdx
                        // × 10.
                        Array.Copy(param, 0, polyParams, headIdx * imageBufferCount, imageBufferCount);
                        Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion FitPoly:" + headIdx);
                    }
                    catch (Exception ex)
                    {
                        fittingOK = false;
                        dataFrame_managedFloat3D.SaveDataFrame(posX.ToString() + "_" + posY.ToString() + "_" + headIdx.ToString() + ".mpdat", 0, 0);
                        Trace.WriteLine(string.Format("WELVAREN AOI ===> SizectorCamera.CorrectDistortion FitPoly posX;{0} , posY:{1} , headIdx:{2},Exeception:{3}", posX, posY, headIdx, ex));
                    }
                }
                // Coefficients are stored only when every head fitted. The entry is appended, not
                // merged. Calibrating the same position twice leaves two entries, and
                // GetPosCorrectParam returns the earlier one.
                if (fittingOK == true)
                {
                    for (int i = 0; i < polyParams.Length; i++)
                    {
                        polyParams_f[i] = (float)polyParams[i];
                    }

                    int[] pose = new int[] { posX, posY };
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion write new pos correct params: " + posX + ", " + posY);
                    poseCorrectParams.Add(new KeyValuePair<int[], float[]>(pose, polyParams_f)); // 写入新的标定参数               
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion Exception:" + ex);
            }
            finally
            {
                // Puts back the sensor settings saved before calibration, also when a snap or fit
                // failed.
                Sensor.CorrectionMode = orgCorrectionMode;
                Sensor.ProjectionMode = orgProjectionMode;
                Sensor.WorkingMode = orgWorkingMode;
                Sensor.BinningState = orgBinningState;
                Sensor.DataOutMode = orgDataOutMode;
                Sensor.TriggerSource = orgTriggerSource;
            }
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.CorrectDistortion End");
        }

        public void Correcting(int posX, int posY)
        {
            try
            {
                // Does nothing while calibration mode is on. Otherwise it pushes the coefficients
                // of the nearest stored position. With no entries, the lookup yields null and
                // nothing is sent.
                if (enableCorrect == true) return;
                int index = 0;
                // The index from the lookup is logged only when an entry was found.
                SetCorrectParamToSensor(GetPosCorrectParam(posX, posY, out index));
                if (index != -1)
                {
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.Correcting used param index:" + index);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.Correcting Exception:" + ex);
            }
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(Boolean disposing)
        {
            // Loads the SDK default settings, closes the device and the worker, and sets every
            // ring slot to null so the arrays can be reclaimed while the lists keep their counts.
            // A QueryNextFrame call made afterwards meets a null slot, and its catch logs the
            // exception.
            if (isDisponsed)
            {
                return;
            }

            //清理资源
            if (disposing)
            {
                // This code is run when you call Dispose() directly
                // (and not indirectly from a finalizer).
                // Close may already have run and released the sensor.
                if (Sensor != null)
                {
                    Sensor.LoadDefaultSettings();
                }
                Thread.Sleep(100);
                Close();

                int count = image2DGrayList.Count();
                int i = 0;
                for (i = 0; i < count; i++)
                {
                    image2DGrayList[i] = null;
                }

                count = image2DColorList.Count();
                i = 0;
                for (i = 0; i < count; i++)
                {
                    image2DColorList[i] = null;
                }

                count = image3DDepthList.Count();
                i = 0;
                for (i = 0; i < count; i++)
                {
                    image3DDepthList[i] = null;
                }

                count = ushortimage3DDepthList.Count();
                i = 0;
                for (i = 0; i < count; i++)
                {
                    ushortimage3DDepthList[i] = null;
                }


            }

            isDisponsed = true;

            //处理非托管的资源
            base.Dispose(disposing);

        }

        /// <summary>
        /// 析构函数
        /// </summary>
        public void Dispose()
        {
            // Dispose(bool disposing) executes in two distinct scenarios.
            // If disposing equals true, the method has been called directly
            // or indirectly by a user's code. Managed and unmanaged resources
            // can be disposed.
            // If disposing equals false, the method has been called by the
            // runtime from inside the finalizer and you should not reference
            // other objects. Only unmanaged resources can be disposed.
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <returns></returns>
        public string GetError()
        {
            // Returns the same value as ErrorInformation. Close, StartScan, StopScan and the
            // ushort 3D query set it on failure.
            return errorInformation;
        }

        /// <summary>
        /// 启动视频流
        /// </summary>
        public void StartStream()
        {
            //图像采集
            Sensor.SetDataCallBack(DataHandler);
            // 开始图像采集
            Sensor.HoldState = 0;//Ente Online
            // Reattaches DataHandler, which StopStream removes, and releases the hold. It resets
            // every ring index, so frames still unread are dropped, and the trigger counter starts
            // again at zero.
            readIndex_image2DColor = 0;
            writeIndex_image2DColor = 0;
            readIndex_image2DGray = 0;
            writeIndex_image2DGray = 0;
            readIndex_image3DDepth = 0;
            writeIndex_image3DDepth = 0;
            nextTriggerEnabled = 0;
        }
        /// <summary>
        /// 停止实时流
        /// </summary>
        public void StopStream()
        {
            // Detaches the data callback first so no new frame reaches the queue. It then raises
            // the hold and polls every 50 ms, at most 40 times (about 2 s), while the device is
            // busy or exposing. Frames already queued are still processed by the worker.
            Sensor.SetDataCallBack(null);
            // 停止图像采集
            Sensor.HoldState = 1;//Offline
            int i = 0;
            while ((Sensor.DeviceState == DeviceStateType.Busy || Sensor.DeviceState == DeviceStateType.Exposing) && i++ < 40)
            {
                Thread.Sleep(50);
            }

            Thread.Sleep(50);

        }

        /// <summary>
        /// 结果文件复位
        /// </summary>
        public void Reset()
        {
            // Clears the static frame counter logged by DataHandler. It leaves the rings and the
            // queue as they are.
            index = 0;
        }

        /// <summary>
        /// 图像角度
        /// </summary>
        public float AngleHeightImage
        {
            get
            {
                return angleHeightImage;
            }
            set
            {
                angleHeightImage = value;
            }
        }

        /// <summary>
        /// buffer
        /// </summary>
        public int BufferCount
        {
            get
            {
                return bufferCount;
            }
            set
            {
                bufferCount = value;
            }
        }
        /// <summary>
        /// 图像宽度
        /// </summary>
        public int ImageWidth
        {
            get
            {
                return imageWidth;
            }
            set
            {
                imageWidth = value;
            }
        }
        /// <summary>
        /// 图像高度
        /// </summary>
        public int ImageHeight
        {
            get
            {
                return imageHeight;
            }
            set
            {
                imageHeight = value;
            }
        }

        /// <summary>
        /// 图像宽度
        /// </summary>
        public int Width
        {
            get
            {
                return imageWidth;
            }
            set
            {
                imageWidth = value;
            }
        }
        /// <summary>
        /// 图像高度
        /// </summary>
        public int Height
        {
            get
            {
                return imageHeight;
            }
            set
            {
                imageHeight = value;
            }
        }
        /// <summary>
        /// 是否欠曝光
        /// </summary>
        public bool IsUnderExposure
        {
            get
            {
                return isUnderExposure;
            }
            set
            {
                isUnderExposure = value;
            }
        }
        /// <summary>
        /// 高度数据类型
        /// </summary>
        public int HeightDataType
        {
            get
            {
                return heightDataType;
            }
            set
            {
                heightDataType = value;
            }
        }
        /// <summary>
        /// 图像分辨率
        /// </summary>
        public int Version
        {
            get
            {
                return version;
            }
            set
            {
                // Stores the divisor and recomputes ImageWidth and ImageHeight. With binning on,
                // the binning resolution is used and the divisor is ignored. Otherwise the sensor
                // size is divided rounding up, and then the margins come off. Example: width 5000,
                // divisor 2, margins 70 and 238 give (5000 + 1) / 2 = 2500, then 2500 − 308 =
                // 2192.
                version = value;
                if (version != value)
                {
                    version = value;
                }

                if (Sensor.BinningState == 1)
                {
                    imageHeight = (int)Sensor.CurrentDeviceInfo.SensorBinningHeight;
                    imageWidth = (int)Sensor.CurrentDeviceInfo.SensorBinningWidth;
                }
                else
                {
                    imageHeight = (int)((Sensor.CurrentDeviceInfo.SensorHeight + version - 1) / version);
                    imageWidth = (int)((Sensor.CurrentDeviceInfo.SensorWidth + version - 1) / version);
                }
               
                if (HasDefect==true)
                {
                    imageWidth -= TrimLeft_ForDefect + TrimRight_ForDefect;
                    imageHeight -= TrimUp_ForDefect + TrimDown_ForDefect;
                }
            }
        }

        /// <summary>
        /// 许可触发
        /// </summary>
        public bool NextTriggerEnabled
        {
            get
            {
                // True while the counter is above zero. Example: two frames set it true (count 2)
                // and one consumer sets it false (count 1), so it still reads true.
                if (nextTriggerEnabled > 0)
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (value)
                {
                    nextTriggerEnabled += 1;
                }
                else
                {
                    nextTriggerEnabled -= 1;
                    if (nextTriggerEnabled < 0)
                        nextTriggerEnabled = 0;
                }
            }
        }

        public int RetentionFrameCount
        {
            get
            {
                // Unread frames per ring, wrapped to the ten slots. Write 2 and read 8 give (2 +
                // 10 − 8) % 10 = 4. The largest of the three counts is returned, and the worker
                // pauses at 8.
                int depthCount = (writeIndex_image3DDepth + imageBufferCount - readIndex_image3DDepth) % imageBufferCount;
                int colorCount = (writeIndex_image2DColor + imageBufferCount - readIndex_image2DColor) % imageBufferCount;
                int grayCount = (writeIndex_image2DGray + imageBufferCount - readIndex_image2DGray) % imageBufferCount;
                return Math.Max(depthCount, Math.Max(colorCount, grayCount));
            }
        }

        public bool NextGoEnabled
        {
            get
            {
                return nextGoEnabled;
            }
            set
            {
                nextGoEnabled = value;
            }
        }
        /// <summary>
        /// 相机状态
        /// </summary>
        public int CameraState
        {
            get
            {
                return cameraState;
            }
            set
            {
                cameraState = value;
            }
        }
        /// <summary>
        /// 是否打开
        /// </summary>
        public bool Isopen
        {
            get
            {
                return isopen;
            }
            set
            {
                isopen = value;
            }
        }
        /// <summary>
        /// 是否
        /// </summary>
        public bool IsConnect
        {
            get
            {
                return isConnect;
            }
            set
            {
                isConnect = value;
            }
        }
        /// <summary>
        /// 是否2D色图采集
        /// </summary>
        public bool Is2DColorImage
        {
            get
            {
                // A ring holds an unread frame when its indexes differ. The matching
                // QueryNextFrame method uses the same test.
                if (readIndex_image2DColor != writeIndex_image2DColor)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 是否2D灰图采集
        /// </summary>
        public bool Is2DGrayImage
        {
            get
            {
                if (readIndex_image2DGray != writeIndex_image2DGray)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 是否3D数据
        /// </summary>
        public bool Is3DImage
        {
            get
            {
                if (readIndex_image3DDepth != writeIndex_image3DDepth)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorInformation
        {
            get
            {
                return errorInformation;
            }
            set
            {
                errorInformation = value;
            }
        }

        public bool SoftTriggerOneOnce()
        {
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SoftTriggerOneOnce Start");
            // Fires a software trigger only after StartScan has set IsStartScan. It returns the
            // SDK's result, or false when scanning is off or the sensor is gone.
            if (IsStartScan == false)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SoftTriggerOneOnce IsStartScan = false");
                return false;
            }
            if (Sensor != null)
            {
                var b = Sensor.FireSoftwareTrigger();
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SoftTriggerOneOnce FireSoftwareTrigger = " + b);
                return b;
            }
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.SoftTriggerOneOnce End");
            return false;
        }


        public int FrameIndex
        {
            get
            {
                return frameIndex;
            }
            set
            {
                frameIndex = value;
            }
        }

        public uint MendCount
        {
            get
            {
                return mendCount;
            }
            set
            {
                mendCount = value;
            }
        }

        public uint MendParamWinSize
        {
            get
            {
                return mendParamWinSize;
            }
            set
            {
                mendParamWinSize = value;
            }
        }

        public uint MendMethod
        {
            get
            {
                return mendMethod;
            }
            set
            {
                mendMethod = value;
            }
        }

        public uint ParamWinSize
        {
            get
            {
                return paramWinSize;
            }
            set
            {
                paramWinSize = value;
            }
        }

        public uint ParamWinSize2
        {
            get { return paramWinSize2; }
            set
            {
                paramWinSize2 = value;
            }
        }

        public uint ParamSlopeLevel
        {
            get
            {
                return paramSlopeLevel;
            }
            set
            {
                paramSlopeLevel = value;
            }
        }

        public uint ParamNeighborCloseLevel
        {
            get
            {
                return paramNeighborCloseLevel;
            }
            set
            {
                paramNeighborCloseLevel = value;
            }
        }

        public uint ParamNeighborNumLevel
        {
            get
            {
                return paramNeighborNumLevel;
            }
            set
            {
                paramNeighborNumLevel = value;
            }
        }

        public uint ParamEdgeSuppressLevel
        {
            get
            {
                return paramEdgeSuppressLevel;
            }
            set
            {
                paramEdgeSuppressLevel = value;
            }
        }

        public bool UseGpu
        {
            get
            {
                return useGpu;
            }
            set
            {
                useGpu = value;
            }
        }

        public uint GpuGridSize
        {
            get
            {
                return gpuGridSize;
            }
            set
            {
                gpuGridSize = value;
            }
        }

        public uint GpuBlockSize
        {
            get
            {
                return gpuBlockSize;
            }
            set
            {
                gpuBlockSize = value;
            }
        }

        public bool EnableMend
        {
            get
            {
                return enableMend;
            }
            set
            {
                enableMend = value;
            }
        }

        public bool FiltrateMendPointOnly
        {
            get
            {
                return filtrateMendPointOnly;
            }
            set
            {
                filtrateMendPointOnly = value;
            }
        }

        public bool LeftToRight
        {
            get
            {
                return leftToRight;
            }
            set
            {
                leftToRight = value;
            }
        }

        public bool EnableSaveImage
        {
            get
            {
                return enableSaveImage;
            }
            set
            {
                enableSaveImage = value;
            }
        }

        public string SaveImagePath
        {
            get
            {
                return saveImagePath;
            }
            set
            {
                saveImagePath = value;
            }
        }

        public uint FiltrateCount
        {
            get
            {
                return filtrateCount;
            }
            set
            {
                filtrateCount = value;
            }
        }

        public uint FrontFiltrateCount
        {
            get
            {
                return frontFiltrateCount;
            }
            set
            {
                frontFiltrateCount = value;
            }
        }

        public uint FiltrateWinSize
        {
            get
            {
                return winSize;
            }
            set
            {
                winSize = value;
            }
        }

        public uint FiltrateNeighborCloseLevel
        {
            get
            {
                return neighborCloseLevel;
            }
            set
            {
                neighborCloseLevel = value;
            }
        }

        public uint FiltrateNeighborNumLevel
        {
            get
            {
                return neighborNumLevel;
            }
            set
            {
                neighborNumLevel = value;
            }
        }

        /// <summary>
        /// With this on, the worker calibrates at PositionX, PositionY for each dequeued frame.
        /// SaveParams and SaveParams2 also require it.
        /// </summary>
        public bool EnableCorrect
        {
            get
            {
                return enableCorrect;
            }
            set
            {
                enableCorrect = value;
            }
        }

        /// <summary>
        /// DataHandler sets this true for every queued frame.
        /// </summary>
        public bool EnableSetCorrectParam
        {
            get
            {
                return enableSetCorrectParam;
            }
            set
            {
                enableSetCorrectParam = value;
            }
        }
        /// <summary>
        /// 标定参数所在的绝对坐标
        /// </summary>
        public int PositionY
        {
            // The worker reads PositionX and PositionY when it dequeues a frame in calibration
            // mode, so they must name the stage position before that frame is handled.
            get
            {
                return pPosY;
            }
            set
            {
                pPosY = value;
            }
        }
        /// <summary>
        /// 标定参数所在的绝对坐标
        /// </summary>
        public int PositionX
        {
            get
            {
                return pPosX;
            }
            set
            {
                pPosX = value;
            }
        }

        /// <summary>
        /// 日志处理
        /// </summary>
        /// <param name="Log"></param>
        void LogHandler(string Log)
        {
            // Filters each SDK log line. A line containing "Device UnderExposure" sets
            // IsUnderExposure, which stays true until a caller sets it false. Exceptions are
            // logged so the SDK callback does not fail.
            try
            {
                // 过滤指定信息

                if (Utils.FilterLog(Log, true, false, false, false, false, false, false) != null)
                {
                    // 响应相关Log
                    string strFilteredMessage = Utils.FilterLog(Log, true, false, false, false, false, false, false);

                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LogHandler:" + strFilteredMessage);

                    if (strFilteredMessage.IndexOf("Device UnderExposure") != -1)
                    {
                        IsUnderExposure = true;
                        Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.LogHandler IsUnderExposure = true");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera. LogHandler Exception:" + ex);
            }
        }


        /// <summary>
        /// 状态切换处理
        /// </summary>
        /// <param name="DeviceState"></param>
        void DeviceStateChangeHandler(DeviceStateType DeviceState)
        {
            try
            {
                // Copies the exposing, busy, calibrating and none states into CameraState. Any
                // other state leaves it as it was, and DataHandler sets Preview when a frame
                // arrives. Busy also sets NextGoEnabled, which stays true until a caller clears
                // it.
                if (DeviceState == DeviceStateType.Exposing)
                {
                    CameraState = (int)DeviceStateType.Exposing;
                }
                if (DeviceState == DeviceStateType.Busy)
                {
                    CameraState = (int)DeviceStateType.Busy;
                    NextGoEnabled = true;
                }
                if (DeviceState == DeviceStateType.Calibrating)
                {
                    CameraState = (int)DeviceStateType.Calibrating;
                }
                if (DeviceState == DeviceStateType.None)
                {
                    CameraState = (int)DeviceStateType.None;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.DeviceStateChangeHandler Exception:" + ex);
            }
        }

        // 设备Head状态
        void HeadPackHandler(HeadPackStructType HeadPack)
        {
            // 此处处理设备HeadPack数据
        }

        private double CalculateRotatePosX(int XStart, int YStart, double CentreX, double CentreY, double Angle)
        {
            // Rotates (XStart, YStart) about the centre by Angle degrees and returns the new X,
            // and CalculateRotatePosY returns the matching Y. Angle 0 returns the input exactly.
            // Example: (10, 0) rotated about (0, 0) by 90° gives x = 10·cos 90° ≈ 0 and y = 10·sin
            // 90° = 10.
            if (Angle == 0)
            {
                return XStart;
            }
            // Folds the angle into 0–360. In C#, −90 % 360 is −90, so 360 is added to give 270,
            // which has the same sine and cosine.
            Angle %= 360.0;
            if (Angle < 0.0)
            {
                Angle = 360.0 + Angle;
            }
            return ((XStart - CentreX) * Math.Cos(Angle / 180.0 * Math.PI) - (YStart - CentreY) * Math.Sin(Angle / 180.0 * Math.PI) + CentreX);
        }

        private double CalculateRotatePosY(int XStart, int YStart, double CentreX, double CentreY, double Angle)
        {
            if (Angle == 0)
            {
                return YStart;
            }
            Angle %= 360.0;
            if (Angle < 0.0)
            {
                Angle = 360.0 + Angle;
            }
            return ((XStart - CentreX) * Math.Sin(Angle / 180.0 * Math.PI) + (YStart - CentreY) * Math.Cos(Angle / 180.0 * Math.PI) + CentreY);
        }

        /// <summary>
        /// 数据拷贝
        /// 暂不支持32-bit OS
        /// </summary>
        /// <param name="imageBuffer"></param>
        /// <param name="mData"></param>
        public unsafe void CopyDepthImage(float[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            // Turns one fixed-Z map into heights in imageBuffer, after optional in-place
            // post-processing of mData. A frame without data is ignored and the buffer keeps its
            // old contents. The buffer must hold at least the output size, trimmed when HasDefect
            // is set. An exception is logged and can leave the buffer partly filled, while the
            // worker still advances its write index.
            if (mData.Data == null)
            {
                return;
            }
            int width = mData.FrameInfo.DataInfo.XPixResolution;
            int height = mData.FrameInfo.DataInfo.YPixResolution;

            Stopwatch allWatch = new Stopwatch();
            allWatch.Restart();

            try
            {
                //处理图像
                if (EnableMend)
                {
                    // Runs the passes in order: FrontFiltrateCount filter passes, one burr
                    // removal, mendCount mend passes, then FiltrateCount filter passes. All of
                    // them change mData in place. The conversion below reads mData.Z afterwards,
                    // so the output and any saved .mpdat file carry the processed heights.
                    timeWatcher.Restart();
                    for (int i = 0; i < FrontFiltrateCount; i++)
                    {
                        Utils.PostProcessFiltrate(mData, FiltrateWinSize, FiltrateNeighborCloseLevel, FiltrateNeighborNumLevel, UseGpu, GpuGridSize, GpuBlockSize, FiltrateMendPointOnly);
                    }
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ===> SizectorCamera.CopyDepthImage front PostProcessFiltrate time:" + timeWatcher.ElapsedMilliseconds + ",FiltrateCount:" + FiltrateCount);

                    timeWatcher.Restart();
                    // Burr removal runs exactly once per frame, whatever the pass counts.
                    Utils.PostProcessRemoveBurrs(mData, paramWinSize, paramWinSize2, paramSlopeLevel, paramNeighborCloseLevel, paramNeighborNumLevel, paramEdgeSuppressLevel, UseGpu, GpuGridSize, GpuBlockSize);
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ===> SizectorCamera.CopyDepthImage RemoveBurrs time:" + timeWatcher.ElapsedMilliseconds);

                    timeWatcher.Restart();
                    for (int i = 0; i < mendCount; i++)
                    {
                        Utils.PostProcessMend(mData, mendParamWinSize, mendMethod, UseGpu, GpuGridSize, GpuBlockSize, 3);
                    }
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ===> SizectorCamera.CopyDepthImage Mend time:" + timeWatcher.ElapsedMilliseconds + ",mendCount:" + mendCount);

                    timeWatcher.Restart();
                    for (int i = 0; i < FiltrateCount; i++)
                    {
                        Utils.PostProcessFiltrate(mData, FiltrateWinSize, FiltrateNeighborCloseLevel, FiltrateNeighborNumLevel, UseGpu, GpuGridSize, GpuBlockSize, FiltrateMendPointOnly);
                    }
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ===> SizectorCamera.CopyDepthImage PostProcessFiltrate time:" + timeWatcher.ElapsedMilliseconds + ",FiltrateCount:" + FiltrateCount);
                }

                var sourceImage = mData.Z;

                // The zero position and the step come from this frame's own settings, so every
                // frame is scaled by its own values.
                var height0Position = mData.FrameInfo.PostProcessSettings.PointScaleSetting.Z0Pos;
                var heightIncrement = mData.FrameInfo.PostProcessSettings.PointScaleSetting.ZIncrement;
                //标定参数由客户端根据指令处理，所以不关心俯仰角度，逻辑上与海星处理的不一样
                float angle = AngleHeightImage;

                #region 保存数据
                // Saves the processed frame as Frame{FrameIndex}.mpdat in SaveImagePath, creating
                // the folder first. An empty path turns saving off even when EnableSaveImage is
                // set.
                if (EnableSaveImage.Equals(true) && (SaveImagePath.Equals("") == false))
                {
                    if (System.IO.Directory.Exists(SaveImagePath) == false)
                    {
                        System.IO.Directory.CreateDirectory(SaveImagePath);
                    }

                    var savePath = SaveImagePath + string.Format("\\Frame{0}.mpdat", FrameIndex);
                    mData.SaveDataFrame(savePath, 0f, 0f);
                }
                #endregion
                timeWatcher.Restart();
                {
                    // The array is pinned for the mirrored branch. A lambda cannot use a fixed
                    // local, so the parallel branch indexes the array itself.
                    fixed (float* imageBuffer_ = imageBuffer)
                    {
                        if (LeftToRight.Equals(true))
                        {
                            //采集前进方向从左到右
                            int newWidth = width - TrimLeft_ForDefect - TrimRight_ForDefect;
                            // Columns run in parallel. Each column writes only its own output
                            // cells, so the tasks do not overlap.
                            Parallel.For(0, width, ix =>
                            {
                                int x = ix;
                                for (int y = 0; y < height; y++)
                                {
                                    var index0 = x + y * width;
                                    var index1 = index0;
                                    if ((HasDefect && (((x < TrimLeft_ForDefect) || (x > (width - TrimRight_ForDefect - 1)) || (y < TrimUp_ForDefect) || (y > (height - TrimDown_ForDefect - 1)))) ))
                                        continue;
                                    // Packs the kept pixels into a tightly sized image, at output
                                    // index (x − left) + (y − top) × newWidth. With width 2000,
                                    // left 70 and right 238, newWidth is 1692, so (70, 5) maps to
                                    // 0, (71, 5) to 1, and (70, 6) to 1692.
                                    if (HasDefect)
                                        index1 = x - TrimLeft_ForDefect + (y - TrimUp_ForDefect) * newWidth;
                                    // Raw 0 and 65535 become NaN. Other values become Z0 + raw ×
                                    // increment; for example, Z0 = −10, increment 0.001 and raw
                                    // 12000 give 2.0.
                                    if (sourceImage[index0] == 0 || sourceImage[index0] == 65535)
                                    {
                                        imageBuffer[index1] = float.NaN;
                                    }
                                    else
                                    {
                                        imageBuffer[index1] = height0Position + sourceImage[index0] * heightIncrement;
                                    }
                                }
                            });
                        }
                        else
                        {
                            //采集前进方向从右到左
                            int index0 = 0;
                            int index1 = 0;

                            for (int y = 0; y < (height); ++y)
                            {
                                for (int x = 0; x < (width); ++x)
                                {
                                    index0 = (y * width) + x;
                                    // Without trimming, each row is reversed: x = 0 lands at
                                    // column width − 1.
                                    index1 = (y * width) + (width - 1 - x);
                                    if ((HasDefect && (((x < TrimLeft_ForDefect) || (x > (width - TrimRight_ForDefect - 1)) || (y < TrimUp_ForDefect) || (y > (height - TrimDown_ForDefect - 1)))) ))
                                        continue;
                                    // With trimming, the mirrored column is width − right − 1 − x.
                                    // The leftmost kept column, x = left, lands at newWidth − 1,
                                    // and the rightmost kept one lands at 0.
                                    if (HasDefect)
                                        index1 = (y - TrimUp_ForDefect) * (width - TrimLeft_ForDefect - TrimRight_ForDefect) + (width - TrimRight_ForDefect - 1 - x);
                                    if (sourceImage[index0] == 0 || sourceImage[index0] == 65535)
                                    {
                                        imageBuffer_[index1] = float.NaN;
                                    }
                                    else
                                    {
                                        imageBuffer_[index1] = height0Position + sourceImage[index0] * heightIncrement;
                                    }
                                }
                            }
                        }
                    }
                }
                timeWatcher.Stop();
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImage time:" + timeWatcher.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImage Exception:" + ex);
            }
            allWatch.Stop();
            Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImage Sumtime:" + allWatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// 图像数据拷贝(Binning 模式下图像拷贝)
        /// Trims and mirrors as CopyDepthImage does.
        /// </summary>
        /// <param name="imageBuffer"></param>
        /// <param name="mData">Binning 数据</param>
        public unsafe void CopyDepthImageBinning(float[] imageBuffer, UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            // Binning variant. The output size is the frame resolution divided by the divisor,
            // rounding up. Post-processing and the NaN and height rules match CopyDepthImage, but
            // every cell is copied sequentially and no frame is saved to disk.
            if (mData.Data == null)
            {
                return;
            }
            // At divisor 2, a 2000 × 1500 frame gives a 1000 × 750 output grid before trimming.
            int width = (mData.FrameInfo.DataInfo.XPixResolution + version - 1) / version;
            int height = (mData.FrameInfo.DataInfo.YPixResolution + version - 1) / version;
            Stopwatch allWatch = new Stopwatch();
            allWatch.Restart();

            try
            {
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImageBinning Start");
                //处理图像
                if (EnableMend)
                {
                    timeWatcher.Restart();

                    for (int i = 0; i < FrontFiltrateCount; i++)
                    {
                        Utils.PostProcessFiltrate(mData, FiltrateWinSize, FiltrateNeighborCloseLevel, FiltrateNeighborNumLevel, UseGpu, GpuGridSize, GpuBlockSize, FiltrateMendPointOnly);
                    }
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImageBinning front PostProcessFiltrate time:" + timeWatcher.ElapsedMilliseconds + ",FrontFiltrateCount:" + FiltrateCount);

                    timeWatcher.Restart();
                    Utils.PostProcessRemoveBurrs(mData, paramWinSize, paramWinSize2, paramSlopeLevel, paramNeighborCloseLevel, paramNeighborNumLevel, paramEdgeSuppressLevel, UseGpu, GpuGridSize, GpuBlockSize);
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> CopyImageSizectorCamera.CopyDepthImageBinning RemoveBurrs time:" + timeWatcher.ElapsedMilliseconds);

                    timeWatcher.Restart();
                    for (int i = 0; i < mendCount; i++)
                    {
                        Utils.PostProcessMend(mData, mendParamWinSize, mendMethod, UseGpu, GpuGridSize, GpuBlockSize, 3);
                    }
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImageBinning Mend time:" + timeWatcher.ElapsedMilliseconds + ",mendCount:" + mendCount);

                    timeWatcher.Restart();
                    for (int i = 0; i < FiltrateCount; i++)
                    {
                        Utils.PostProcessFiltrate(mData, FiltrateWinSize, FiltrateNeighborCloseLevel, FiltrateNeighborNumLevel, UseGpu, GpuGridSize, GpuBlockSize, FiltrateMendPointOnly);
                    }
                    timeWatcher.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImageBinning PostProcessFiltrate time:" + timeWatcher.ElapsedMilliseconds + ",FiltrateCount:" + FiltrateCount);
                }

                var sourceImage = mData.Z;

                var height0Position = mData.FrameInfo.PostProcessSettings.PointScaleSetting.Z0Pos;
                var heightIncrement = mData.FrameInfo.PostProcessSettings.PointScaleSetting.ZIncrement;
         
                float angle = AngleHeightImage;

                timeWatcher.Restart();
                {
                    fixed (float* imageBuffer_ = imageBuffer)
                    {
                        if (LeftToRight.Equals(true))
                        {
                            for (int x0 = 0; x0 < width; x0++)
                            {
                                for (int y0 = 0; y0 < height; y0++)
                                {
                                    int index0 = x0 + y0 * width;
                                    // The binning copy reads every second column and every second
                                    // row of a source that is twice as wide. For example, output
                                    // (3, 1) reads source index 6 + 4·width, which is column 6 of
                                    // source row 2. The defect trim is then cut off as in
                                    // CopyDepthImage.
                                    int index1 = 2 * x0 + 4 * y0 * width;
                                    if ((HasDefect && (((x0 < TrimLeft_ForDefect) || (x0 > (width - TrimRight_ForDefect - 1)) || (y0 < TrimUp_ForDefect) || (y0 > (height - TrimDown_ForDefect - 1))))))
                                        continue;
                                    if (HasDefect)
                                        index0 = x0 - TrimLeft_ForDefect + (y0 - TrimUp_ForDefect) * (width - TrimLeft_ForDefect - TrimRight_ForDefect);
                                    if (sourceImage[index1] == 0 || sourceImage[index1] == 65535)
                                    {
                                        imageBuffer_[index0] = float.NaN;
                                    }
                                    else
                                    {
                                        imageBuffer_[index0] = height0Position + sourceImage[index1] * heightIncrement;
                                    }
                                }
                            }
                        }
                        else
                        {
                            for (int x0 = 0; x0 < width; x0++)
                            {
                                for (int y0 = 0; y0 < height; y0++)
                                {
                                    int index0 = x0 + y0 * width;
                                    // The mirrored binning copy reads source column 2·(width − x0
                                    // − 1), so output column 0 takes the rightmost kept column.
                                    int index1 = 2 * (width - x0 - 1) + 4 * y0 * width;
                                    // In the mirrored branch the margins swap roles. Output
                                    // columns below right or above width − left − 1 are skipped,
                                    // and the kept ones shift left by right. With width 1000, left
                                    // 70 and right 238, columns 238 to 929 are kept and x0 = 238
                                    // lands at index 0 of its row.
                                    if ((HasDefect && (((x0 < TrimRight_ForDefect) || (x0 > (width - TrimLeft_ForDefect - 1)) || (y0 < TrimUp_ForDefect) || (y0 > (height - TrimDown_ForDefect - 1))))))
                                        continue;
                                    if (HasDefect)
                                        index0 = x0 - TrimRight_ForDefect + (y0 - TrimUp_ForDefect) * (width - TrimLeft_ForDefect - TrimRight_ForDefect);

                                    if (sourceImage[index1] == 0 || sourceImage[index1] == 65535)
                                    {
                                        imageBuffer_[index0] = float.NaN;
                                    }
                                    else
                                    {
                                        imageBuffer_[index0] = height0Position + sourceImage[index1] * heightIncrement;
                                    }
                                }
                            }
                        }
                    }
                }
                timeWatcher.Stop();
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImageBinning time:" + timeWatcher.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImage Exception:" + ex);
            }
            allWatch.Stop();
            Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImage Sum time:" + allWatch.ElapsedMilliseconds);
            Trace.WriteLine("WELVAREN AOI ========> CopyImage SizectorCamera.CopyDepthImageBinning End");
        }

        public unsafe void InitImageNew(UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            // Sizes every ring for the next frame: the frame resolution divided by the divisor,
            // rounding up, minus the trim margins. Example: 2000 × 1500 at divisor 1 with margins
            // 70, 238, 5 and 5 gives 1692 × 1490 = 2 521 080 pixels. Color and gray slots hold
            // four bytes per pixel, and only the depth ring chosen by HeightDataType is checked.
            if (mData.Data == null)
            {
                Trace.WriteLine("WELVAREN AOI ====> SizectorCamera.InitImage mData.Data Is Null");
                return;
            }

            int width = (mData.FrameInfo.DataInfo.XPixResolution + version - 1) / version;
            int height = (mData.FrameInfo.DataInfo.YPixResolution + version - 1) / version;

            if (HasDefect)
            {
                width = width - TrimLeft_ForDefect - TrimRight_ForDefect;
                height = height - TrimUp_ForDefect - TrimDown_ForDefect;
            }

            int size = width * height;
            try
            {
                #region 图像处理
                {
                    // Only the total length is compared, so a change of shape that keeps the same
                    // pixel count rebuilds nothing.
                    if (image2DGray == null || image2DGray.Length != size * 4)
                    {
                        image2DGrayList.Clear();
                        image2DGray = new byte[size * 4];
                        image2DGrayList.Add(image2DGray);
                        for (int i = 1; i < imageBufferCount; i++)
                        {
                            byte[] buffer = new byte[size * 4];
                            image2DGrayList.Add(buffer);
                        }

                        // The old slots are discarded with the list, so their unread frames are
                        // gone and the indexes restart at 0.
                        readIndex_image2DGray = 0;
                        writeIndex_image2DGray = 0;
                    }

                    if (image2DColor == null || image2DColor.Length != size * 4)
                    {
                        image2DColorList.Clear();
                        image2DColor = new byte[size * 4];
                        image2DColorList.Add(image2DColor);
                        for (int i = 1; i < imageBufferCount; i++)
                        {
                            byte[] buffer = new byte[size * 4];
                            image2DColorList.Add(buffer);
                        }

                        readIndex_image2DColor = 0;
                        writeIndex_image2DColor = 0;
                    }

                    // Both depth rings share one pair of indexes, and whichever ring is rebuilt
                    // resets them.
                    if (HeightDataType == 0)
                    {
                        if (ushortimage3DDepth == null || ushortimage3DDepth.Length != size)
                        {
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  ushortimage3DDepth width :" + width + ",height:" + height);
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  ushortimage3DDepth Size:" + size);
                            ushortimage3DDepthList.Clear();
                            ushortimage3DDepth = new ushort[size];
                            ushortimage3DDepthList.Add(ushortimage3DDepth);
                            for (int i = 1; i < imageBufferCount; i++)
                            {
                                ushort[] buffer = new ushort[size];
                                ushortimage3DDepthList.Add(buffer);
                            }

                            readIndex_image3DDepth = 0;
                            writeIndex_image3DDepth = 0;
                        }
                    }
                    else
                    {
                        if (image3DDepth == null || image3DDepth.Length != size)
                        {
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  image3DDepth width :" + width + ",height:" + height);
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  image3DDepth");
                            image3DDepthList.Clear();
                            image3DDepth = new float[size];
                            image3DDepthList.Add(image3DDepth);
                            for (int i = 1; i < imageBufferCount; i++)
                            {
                                float[] buffer = new float[size];
                                image3DDepthList.Add(buffer);
                            }

                            readIndex_image3DDepth = 0;
                            writeIndex_image3DDepth = 0;
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  Exception:" + ex);
            }
        }

        public unsafe void InitImage(UnmanagedDataFrameFixZMapSimpleStruct mData)
        {
            // Sizes the rings by the same rules as InitImageNew, but fills each list with 30
            // entries instead of ten. The worker calls InitImageNew.
            if (mData.Data == null)
            {
                Trace.WriteLine("WELVAREN AOI ====> SizectorCamera.InitImage mData.Data Is Null");
                return;
            }

            int width = (mData.FrameInfo.DataInfo.XPixResolution + version - 1) / version;
            int height = (mData.FrameInfo.DataInfo.YPixResolution + version - 1) / version;

            if (HasDefect)
            {
                width = width - TrimLeft_ForDefect - TrimRight_ForDefect;
                height = height - TrimUp_ForDefect - TrimDown_ForDefect;
            }

            int size = width * height;
            try
            {
                #region 图像处理
                {
                    if (image2DGray == null || image2DGray.Length != size * 4)
                    {
                        image2DGrayList.Clear();
                        image2DGray = new byte[size * 4];
                        image2DGrayList.Add(image2DGray);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);
                        image2DGrayList.Add(new byte[size * 4]);


                        readIndex_image2DGray = 0;
                        writeIndex_image2DGray = 0;
                    }

                    if (image2DColor == null || image2DColor.Length != size * 4)
                    {
                        image2DColorList.Clear();
                        image2DColor = new byte[size * 4];
                        image2DColorList.Add(image2DColor);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);
                        image2DColorList.Add(new byte[size * 4]);

                        readIndex_image2DColor = 0;
                        writeIndex_image2DColor = 0;
                    }

                    if (HeightDataType == 0)
                    {
                        if (ushortimage3DDepth == null || ushortimage3DDepth.Length != size)
                        {
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  ushortimage3DDepth width :" + width + ",height:" + height);
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  ushortimage3DDepth Size:" + size);
                            ushortimage3DDepthList.Clear();
                            ushortimage3DDepth = new ushort[size];
                            ushortimage3DDepthList.Add(ushortimage3DDepth);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushort[] ushortimage3DDepth_9 = new ushort[size];
                            ushortimage3DDepthList.Add(ushortimage3DDepth_9);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushortimage3DDepthList.Add(new ushort[size]);
                            ushort[] ushortimage3DDepth_29 = new ushort[size];
                            ushortimage3DDepthList.Add(ushortimage3DDepth_9);


                            readIndex_image3DDepth = 0;
                            writeIndex_image3DDepth = 0;
                        }
                    }
                    else
                    {
                        if (image3DDepth == null || image3DDepth.Length != size)
                        {
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  image3DDepth width :" + width + ",height:" + height);
                            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  image3DDepth");
                            image3DDepthList.Clear();
                            image3DDepth = new float[size];
                            image3DDepthList.Add(image3DDepth);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);
                            image3DDepthList.Add(new float[size]);

                            readIndex_image3DDepth = 0;
                            writeIndex_image3DDepth = 0;
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.InitImage  Exception:" + ex);
            }
        }

        /// <summary>
        /// 图像采集线程
        /// </summary>
        /// <param name="DataFrame"></param>
        public static void ReceiveDataThread(UnmanagedDataFrameUndefinedStruct DataFrame)
        {
            // Runs on the SDK's callback thread despite its name. The frame is copied with GetCopy
            // so it outlives the callback, and the worker frees the copy with DestroyCopy after
            // processing.
            lock (sizectorCameraLock)
            {
                queueDataFrame.Enqueue(DataFrame.GetCopy());
            }
        }

        /// <summary>
        ///  处理图像线程
        /// </summary>
        public static void DoingDataThread()
        {
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.DoingDataThread  Start");
            // isCloseThread is static. Once Close sets it, this worker exits and no worker
            // restarts until InitParameters clears it and starts a new one.
            while (isCloseThread.Equals(false))
            {
                // This static loop works only on the static current instance, whichever instance
                // started it. An empty queue costs a 50 ms sleep per check.
                if (queueDataFrame.Count <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                // Outside calibration, eight unread frames in any ring pause intake for 200 ms,
                // which keeps the writer from lapping the readers of a ten-slot ring. Example:
                // write 9 and read 1 give 8, so the worker waits until a Query call advances the
                // read index.
                if ((current.EnableCorrect.Equals(false)) && (current.RetentionFrameCount >= 8))
                {
                    Trace.WriteLine("WELVAREN AOI ========>SizectorCamera.DoingDataThread  SizectorCamera.current.RetentionFrameCount= " + current.RetentionFrameCount);
                    Thread.Sleep(200);
                    continue;
                }
                // In calibration mode the worker raises the trigger counter itself and runs
                // CorrectDistortion, which snaps its own frames. The dequeued frame is still
                // converted and copied afterwards.
                if (current.EnableCorrect)
                {
                    Trace.WriteLine("WELVAREN AOI ========>SizectorCamera.DoingDataThread  NextTriggerEnabled = true");
                    current.NextTriggerEnabled = true;
                    Trace.WriteLine("WELVAREN AOI ========>SizectorCamera.DoingDataThread CorrectDistortion Position(X,Y): " + current.PositionX + "," + current.PositionY + ",FrameIndex=" + current.FrameIndex);
                    current.TriggerTime.Restart();
                    try
                    {
                        // Exceptions from calibration, such as the firmware check, are logged here
                        // so the loop keeps running.
                        current.CorrectDistortion(current.PositionX, current.PositionY);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("WELVAREN AOI ========>SizectorCamera.DoingDataThread CorrectDistortion Exception" + ex);
                    }
                    current.TriggerTime.Stop();
                    Trace.WriteLine("WELVAREN AOI ========>SizectorCamera.DoingDataThread CorrectDistortion time: " + current.TriggerTime.ElapsedMilliseconds);
                }

                Trace.WriteLine("WELVAREN AOI ========>SizectorCamera.DoingDataThread queueDataFrame.Count =" + queueDataFrame.Count);
                UnmanagedDataFrameUndefinedStruct DataFrame;
                current.TriggerTime.Restart();
                // Dequeue holds the same lock as Enqueue in ReceiveDataThread.
                lock (sizectorCameraLock)
                {
                    DataFrame = queueDataFrame.Dequeue();
                }
                current.TriggerTime.Stop();
                try
                {
                    //开始图像采集
                    UnmanagedDataFrameFixZMapSimpleStruct mData = DataFrame.ToUnmanagedFixZMapSimple();
                    // Sizing runs before each copy, so a change of resolution, divisor or
                    // HeightDataType takes effect on this frame.
                    current.InitImageNew(mData);
                    current.TriggerTime.Restart();
                    // Divisor 1 takes the full-resolution copies and any other value the binning
                    // copies. If a step throws outside its own catch, this catch skips the rest of
                    // the frame's copies and the write indexes they would have advanced.
                    if (current.Version == 1)
                    {
                        Trace.WriteLine("WELVAREN AOI ========>SizectorCamera.DoingDataThread HeightDataType:" + current.HeightDataType);
                        if (current.HeightDataType.Equals(0))
                        {
                            current.CopyDepthImage(current.ushortimage3DDepthList.ElementAt<ushort[]>(current.writeIndex_image3DDepth), mData);
                        }
                        else
                        {
                            current.CopyDepthImage(current.image3DDepthList.ElementAt<float[]>(current.writeIndex_image3DDepth), mData);
                        }
                        // The write index moves after the copy returns, so the slot counts as
                        // unread only once its copy has finished.
                        current.writeIndex_image3DDepth += 1;
                        current.writeIndex_image3DDepth %= imageBufferCount;

                        current.CopyColorImage(current.image2DColorList.ElementAt<byte[]>(current.writeIndex_image2DColor), mData);
                        current.writeIndex_image2DColor += 1;
                        current.writeIndex_image2DColor %= imageBufferCount;

                        current.CopyGrayImage(current.image2DGrayList.ElementAt<byte[]>(current.writeIndex_image2DGray), mData);
                        current.writeIndex_image2DGray += 1;
                        current.writeIndex_image2DGray %= imageBufferCount;
                    }
                    else
                    {
                        if (current.HeightDataType.Equals(0))
                        {
                            current.CopyDepthImageBinning(current.ushortimage3DDepthList.ElementAt<ushort[]>(current.writeIndex_image3DDepth), mData);
                        }
                        else
                        {
                            current.CopyDepthImageBinning(current.image3DDepthList.ElementAt<float[]>(current.writeIndex_image3DDepth), mData);
                        }
                        current.writeIndex_image3DDepth += 1;
                        current.writeIndex_image3DDepth %= imageBufferCount;

                        current.CopyColorImageBinning(current.image2DColorList.ElementAt<byte[]>(current.writeIndex_image2DColor), mData);
                        current.writeIndex_image2DColor += 1;
                        current.writeIndex_image2DColor %= imageBufferCount;

                        current.CopyGrayImageBinning(current.image2DGrayList.ElementAt<byte[]>(current.writeIndex_image2DGray), mData);
                        current.writeIndex_image2DGray += 1;
                        current.writeIndex_image2DGray %= imageBufferCount;
                    }
                    current.TriggerTime.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.DoingDataThread copy 2X 2D + 3D SumTime:" + current.TriggerTime.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.DoingDataThread copy 2X 2D + 3D Exception:" + ex);
                }
                // The queue copy is freed after the try, so it is released whether or not the
                // copies succeed.
                DataFrame.DestroyCopy();

            }
            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.DoingDataThread  End");
        }

        /// <summary>
        /// 采集图像数据
        /// </summary>
        /// <param name="DataFormat"></param>
        /// <param name="DataFrame"></param>
        void DataHandler(DataFormatType DataFormat, UnmanagedDataFrameUndefinedStruct DataFrame)
        {
            // Frames arriving before a successful open are dropped.
            if (initOK == false)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.DataHandler  device init failed");
                return;
            }
            // Every data callback marks the camera as previewing, which overrides the last state
            // set by DeviceStateChangeHandler.
            CameraState = (int)DeviceStateType.Preview;
            // 在此处处理采集数据
            //此处理数据为非托管内存数据，如要在消息响应以外进行访问，需要把混数据进行拷贝

            TriggerTimeDataHandler.Restart();
            // Only fixed-Z map frames are queued. Any other format is ignored apart from the
            // timing log.
            if (DataFormat == DataFormatType.MapFixZSimple)
            {

                Trace.WriteLine("Welvaren AOI ========>SizectorCamera.DataHandler Grab Image index:" + index);
                // index is static, so frames from every instance share one count.
                index++;

                EnableSetCorrectParam = true;

                // The frame is copied and queued, and the callback returns without waiting for it
                // to be processed.
                ReceiveDataThread(DataFrame);

                // Outside calibration, each queued frame raises the trigger counter of the shared
                // current instance here. In calibration the worker raises it when it handles the
                // frame.
                if (!current.EnableCorrect)
                {
                    current.NextTriggerEnabled = true;
                }

            }
            TriggerTimeDataHandler.Stop();
            Trace.WriteLine("Welvaren AOI ===>ReceiveDataThread TriggerTimeDataHandler time:" + TriggerTimeDataHandler.ElapsedMilliseconds);
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            bool ret = true;
            try
            {
                // Refreshes the device list, reads each device's info and opens the first device
                // that accepts. It then waits up to 20 × 50 ms for the state to leave None. On
                // success, ImageWidth and ImageHeight get the untrimmed sensor or binning size,
                // which the Version setter later trims. With no devices neither loop runs, and the
                // state check alone decides the result.
                Sensor.UpdateDeviceList();
                int deviceCount = Sensor.GetDeviceCount();
                DeviceInfoStructType[] allDevicesInfo = null;
                if (deviceCount > 0)
                {
                    allDevicesInfo = new DeviceInfoStructType[deviceCount];
                }

                // 获取所有已连接的设备信息
                for (int i = 0; i < deviceCount; i++)
                {
                    allDevicesInfo[i] = Sensor.GetDeviceInfo(i);
                }

                // 此处连接第一个可使用的设备
                for (int i = 0; i < deviceCount; i++)
                {
                    // 连接第一个可连接的设备
                    if (OpenDevice(allDevicesInfo[i]))
                    {
                        break;
                    }
                }

                // 连接成功时
                int i1 = 0;
                while (Sensor.DeviceState == DeviceStateType.None && i1++ < 20)
                {
                    Thread.Sleep(50);
                }
                if (Sensor.DeviceState != DeviceStateType.None)
                {
                    if (Sensor.BinningState == 1)
                    {
                        imageHeight = (int)Sensor.CurrentDeviceInfo.SensorBinningHeight;
                        imageWidth = (int)Sensor.CurrentDeviceInfo.SensorBinningWidth;
                    }
                    else
                    {
                        imageHeight = (int)Sensor.CurrentDeviceInfo.SensorHeight;
                        imageWidth = (int)Sensor.CurrentDeviceInfo.SensorWidth;
                    }

                    //启动采集状态
                    Isopen = true;
                    ret = true;
                }
                else
                {
                    ret = false;
                    Isopen = false;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.Open Exception:" + ex);
            }
            return ret;
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="DeviceInfo"></param>
        /// <returns></returns>
        bool OpenDevice(DeviceInfoStructType DeviceInfo)
        {
            // 开启自动重连功能
            Sensor.SetAutoReconnect(true);

            // 打开设备
            if (!Sensor.Open(DeviceInfo))
            {
                // Auto-reconnect is switched on before this open. After it, the method waits up to
                // 20 × 50 ms for the device to leave state None. A device that asks for a newer
                // SDK is only logged, not rejected, so the open call and the final state alone
                // decide the result.
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.OpenDevice Sensor.Open Is False");
                return false;
            }

            // 等待设备初始化完毕
            int i = 0;
            while (Sensor.DeviceState == DeviceStateType.None && i++ < 20)
            {
                Thread.Sleep(50);
            }

            // 检查SDK与设备兼容性
            if (Sensor.CurrentDeviceInfo.MinimumSDKVersion > MPSizectorS.GetSDKVersion())
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.OpenDevice Device required minimum SDK version is higher than current SDK version. Please use new version of SDK.");
            }

            // 处理设备打开失败
            if (Sensor.DeviceState == DeviceStateType.None)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.OpenDevice Device connection failed.");
                return false;
            }

            Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.OpenDevice Device connection OK.");
            return true;
        }

        /// <summary>
        /// 关闭SDK
        /// 析构SDK
        /// </summary>
        public bool Close()
        {
            // Sets the static stop flag first, so the worker ends even when the sensor is already
            // gone. The SDK close runs on a task while this thread polls the state every 100 ms
            // with no time limit. Afterwards Sensor is null, so a second Close reports that the
            // device is not connected and returns false.
            bool ret = true;
            if (isInitOK == false)
            {
                return ret;
            }
            isCloseThread = true;
            // 检查设备是否连接设备
            if (Sensor == null)
            {
                ErrorInformation = "WELVAREN AOI ========> SizectorCamera.Close Device is not connected.";
                return false;
            }
            Sensor.SetAutoReconnect(false);
            // 关闭设备（异步操作）
            Task sensorClose = new Task(() =>
            {
                Sensor.Close();
            });
            sensorClose.Start();

            while (Sensor.DeviceState != DeviceStateType.None)
            {
                Thread.Sleep(100);
            }

            // 检查设备是否关闭
            if (Sensor.DeviceState == DeviceStateType.None)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.Close SizectorCamera.Close succeed");
                Sensor = null;
            }
            else
            {
                ret = false;
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.Close failed ");
            }
            if ((receiveThread != null) && receiveThread.IsAlive)
            {
                isCloseThread = true;
                // Join waits at most 500 ms, so the worker may still be finishing a frame after
                // Close returns.
                receiveThread.Join(500);
            }
            return ret;
        }

        /// <summary>
        /// 是否启动图像采集
        /// </summary>
        public bool IsStartScan
        {
            get
            {
                return isStartScan;
            }
            set
            {
                isStartScan = value;
            }
        }

        /// <summary>
        /// 启动图像采集
        /// </summary>
        /// <returns></returns>
        public bool StartScan()
        {
            // Fails with ErrorInformation when there is no sensor or it is in state None.
            // Otherwise it resets every ring index, dropping unread frames, and resets FrameIndex.
            // It also sets IsStartScan, which SoftTriggerOneOnce requires, and releases the hold.
            bool ret = true;
            if (Sensor == null)
            {
                ErrorInformation = "WELVAREN AOI ========> SizectorCamera.StartScan Device is not connected.";
                return false;
            }
            if (Sensor.DeviceState == DeviceStateType.None)
            {
                ErrorInformation = "WELVAREN AOI ========> SizectorCamera.StartScan Device is not connected.";
                return false;
            }
            readIndex_image2DColor = 0;
            writeIndex_image2DColor = 0;
            readIndex_image2DGray = 0;
            writeIndex_image2DGray = 0;
            readIndex_image3DDepth = 0;
            writeIndex_image3DDepth = 0;
            IsStartScan = true;
            frameIndex = 0;

            Sensor.HoldState = 0;
            return ret;
        }

        /// <summary>
        /// 停止图像采集
        /// </summary>
        /// <returns></returns>
        public bool StopScan()
        {
            // Clears IsStartScan, raises the hold and forces a garbage collection. Unlike
            // StopStream, it keeps the data callback attached and does not wait for the device to
            // go idle.
            bool ret = true;
            if (Sensor == null)
            {
                ErrorInformation = "WELVAREN AOI ========> SizectorCamera.StopScan Device is not connected.";
                return false;
            }
            if (Sensor.DeviceState == DeviceStateType.None)
            {
                ErrorInformation = "WELVAREN AOI ========> SizectorCamera.StopScan Device is not connected.";
                return false;
            }
            IsStartScan = false;
            Sensor.HoldState = 1;
            GC.Collect();
            return ret;
        }

        public void ConfigureParameter()
        {
            // Writes the whole settings copy from InitParameters back to the sensor and releases
            // the hold.
            Sensor.Settings = settings;
            Sensor.HoldState = 0;
        }

        public bool SoftTrigger()
        {
            // SoftTrigger, KeepRunning and HardTriggrt each change only the trigger source in the
            // stored settings copy. Each then applies the whole copy through ConfigureParameter
            // and returns true without checking the result.
            settings.BasicSetings.TriggerSource = TriggerSourceType.SoftwareTrigger;
            ConfigureParameter();
            return true;
        }
        public bool KeepRunning()
        {
            settings.BasicSetings.TriggerSource = TriggerSourceType.KeepRunning;
            ConfigureParameter();
            return true;
        }

        public bool HardTriggrt(int IOIndex = 0)
        {
            // IOIndex 0 selects trigger input 0, and any other value selects input 1.
            if (IOIndex == 0)
            {
                settings.BasicSetings.TriggerSource = TriggerSourceType.INTrigger0;
            }
            else
            {
                settings.BasicSetings.TriggerSource = TriggerSourceType.INTrigger1;
            }
            ConfigureParameter();
            return true;
        }

        public int QueryNextFrame2DColorImage(ref byte[] buffer, ref int blockID)
        {
            // Copies the oldest unread color frame into buffer and advances the read index. It
            // returns 1 after a copy, and 0 when the buffer is null, the ring is unallocated,
            // nothing is unread or the copy throws. The length copied is that of the gray ring's
            // first slot, which InitImageNew makes the same size × 4 bytes as a color slot.
            int ret = 0;
            if (buffer == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DColorImage buffer Is Null");
                return ret;
            }
            if (image2DColorList.Count == 0)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DColorImage image2DColor Is Null");
                return ret;
            }
            try
            {
                if (readIndex_image2DColor != writeIndex_image2DColor)
                {
                    timeWatcherCopyFrame.Restart();
                    Array.Copy(image2DColorList.ElementAt<byte[]>(readIndex_image2DColor), buffer, image2DGray.Length);
                    // If the copy throws, for example on a buffer that is too short, this
                    // increment is skipped. The same frame is then offered again on the next call.
                    readIndex_image2DColor++;
                    readIndex_image2DColor %= imageBufferCount;
                    timeWatcherCopyFrame.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DColorImage Copy Time:" + timeWatcherCopyFrame.ElapsedMilliseconds);
                    // blockID receives the current FrameIndex, which the ring does not store per
                    // slot, so it reflects the value at read time rather than the frame's own
                    // number.
                    blockID = frameIndex;
                    ret = 1;
                }
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DColorImage readIndex_image2DColor: " + readIndex_image2DColor + ",writeIndex_image2DColor:" + writeIndex_image2DColor);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DColorImage Exception:" + exception);
            }
            return ret;
        }
        public int QueryNextFrame2DGrayImage(ref byte[] buffer, ref int blockID)
        {
            // Works the same way as the color query, for the gray ring: it returns 1 when a frame
            // is copied and the read index advanced, and 0 otherwise.
            int ret = 0;
            if (buffer == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DGrayImage buffer Is Null");
                return ret;
            }
            if (image2DGrayList.Count == 0)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DGrayImage image2DGrayList Is Null");
                return ret;
            }
            try
            {
                if (readIndex_image2DGray != writeIndex_image2DGray)
                {
                    timeWatcherCopyFrame.Restart();
                    Array.Copy(image2DGrayList.ElementAt<byte[]>(readIndex_image2DGray), buffer, image2DGray.Length);
                    readIndex_image2DGray++;
                    readIndex_image2DGray %= imageBufferCount;
                    timeWatcherCopyFrame.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DGrayImage  Copy Time:" + timeWatcherCopyFrame.ElapsedMilliseconds);
                    blockID = frameIndex;
                    ret = 1;
                }
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DGrayImage readIndex_image2DGray: " + readIndex_image2DGray + ",writeIndex_image2DGray:" + writeIndex_image2DGray);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame2DGrayImage Exception:" + exception);
            }
            return ret;
        }

        /// <summary>
        /// 获取3D数据
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="blockID"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public int QueryNextFrame3DImage_DataPoint(ref DataPointFloat3D[,] buffer, ref int blockID, float offset = 0.0f)
        {
            // Copies the oldest unread float depth frame into the Z of each point of an
            // [ImageHeight, ImageWidth] array, subtracting offset; NaN heights stay NaN. Unlike
            // the flat-array query, it checks no length. A buffer smaller than ImageHeight ×
            // ImageWidth throws inside the parallel loop, the exception is logged and the read
            // index does not move.
            int ret = 0;
            if (buffer == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage_DataPoint buffer Is Null");
                return ret;
            }
            if (image3DDepthList.Count == 0)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage_DataPoint image3DDepthList.Count == 0");
                return ret;
            }
            try
            {
                if (readIndex_image3DDepth != writeIndex_image3DDepth)
                {
                    int iImageHeight = ImageHeight;
                    int iImageWidth = ImageWidth;

                    timeWatcherCopyFrame.Restart();
                    var tempBuffer = buffer;
                    // Rows are copied in parallel, and each row writes only its own cells.
                    Parallel.For(0, iImageHeight, irow =>
                    {
                        int i = irow;

                        int start = i * iImageWidth;
                        for (int j = 0; j < iImageWidth; j++)
                        {
                            tempBuffer[i, j].Z = image3DDepthList.ElementAt<float[]>(readIndex_image3DDepth)[start + j] - offset;
                        }
                    });
                    readIndex_image3DDepth += 1;
                    readIndex_image3DDepth %= imageBufferCount;
                    timeWatcherCopyFrame.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage_DataPoint Copy Time:" + timeWatcherCopyFrame.ElapsedMilliseconds);
                    blockID = frameIndex;
                    ret = 1;
                }
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage_DataPoint readIndex_image3DDepth: " + readIndex_image3DDepth + ",writeIndex_image3DDepth:" + writeIndex_image3DDepth);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage_DataPoint Exception:" + exception);
            }
            return ret;
        }

        /// <summary>
        /// 获取3D数据
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="blockID"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public int QueryNextFrame3DImage(ref float[] buffer, ref int blockID, float offset = 0.0f)
        {
            // Flat copy of the oldest unread float frame with offset subtracted, so NaN heights
            // stay NaN. Rows are laid out ImageWidth apart, so ImageWidth and ImageHeight must
            // describe the same trimmed size as the ring slot.
            int ret = 0;
            if (buffer == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage buffer Is Null");
                return ret;
            }
            if (image3DDepthList.Count == 0)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage image3DDepthList.Count == 0");
                return ret;
            }
            // The buffer must have exactly the slot's length; any other length returns 0 without
            // reading.
            if (image3DDepthList.ElementAt<float[]>(0).Length != buffer.Length)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage Error: image2DGray.length =" + image3DDepthList.Count + ",buffer.Length =" + buffer.Length);
                return ret;
            }
            try
            {
                if (readIndex_image3DDepth != writeIndex_image3DDepth)
                {
                    int iImageHeight = ImageHeight;
                    int iImageWidth = ImageWidth;

                    timeWatcherCopyFrame.Restart();
                    var tempBuffer = buffer;
                    Parallel.For(0, iImageHeight, irow =>
                    {
                        int start = irow * iImageWidth;
                        for (int i = 0; i < iImageWidth; i++)
                        {
                            tempBuffer[start + i] = image3DDepthList.ElementAt<float[]>(readIndex_image3DDepth)[start + i] - offset;
                        }
                    });
                    readIndex_image3DDepth += 1;
                    readIndex_image3DDepth %= imageBufferCount;
                    timeWatcherCopyFrame.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage Copy Time:" + timeWatcherCopyFrame.ElapsedMilliseconds);
                    blockID = frameIndex;
                    ret = 1;
                }
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage  readIndex_image3DDepth: " + readIndex_image3DDepth + ",writeIndex_image3DDepth:" + writeIndex_image3DDepth);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImage Exception:" + exception);
            }
            return ret;
        }

        public int QueryNextFrame3DImageBuffer(ref float[,] buffer, ref int blockID, float offset = 0.0f)
        {
            // The length check compares element counts only. The copy writes [row, column] using
            // ImageHeight and ImageWidth, so the array must be shaped [ImageHeight, ImageWidth],
            // not just hold the same number of values.
            int ret = 0;
            if (buffer == null)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImageBuffer buffer Is Null");
                return ret;
            }
            if (image3DDepthList.Count == 0)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImageBuffer image3DDepthList.Count == 0");
                return ret;
            }
            if (image3DDepthList.ElementAt<float[]>(0).Length != buffer.Length)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImageBuffer Error: image3DDepthList.length =" + image3DDepthList.Count + ",buffer.Length =" + buffer.Length);
                return ret;
            }
            try
            {
                if (readIndex_image3DDepth != writeIndex_image3DDepth)
                {
                    int iImageHeight = ImageHeight;
                    int iImageWidth = ImageWidth;

                    timeWatcherCopyFrame.Restart();
                    var tempBuffer = buffer;
                    Parallel.For(0, iImageHeight, irow =>
                    {
                        int i = irow;

                        int start = i * iImageWidth;
                        for (int j = 0; j < iImageWidth; j++)
                        {
                            tempBuffer[i, j] = image3DDepthList.ElementAt<float[]>(readIndex_image3DDepth)[start + j] - offset;
                        }
                    });
                    readIndex_image3DDepth += 1;
                    readIndex_image3DDepth %= imageBufferCount;
                    timeWatcherCopyFrame.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImageBuffer Copy Time:" + timeWatcherCopyFrame.ElapsedMilliseconds);
                    blockID = frameIndex;
                    ret = 1;
                }
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImageBuffer  readIndex_image3DDepth: " + readIndex_image3DDepth + ",writeIndex_image3DDepth:" + writeIndex_image3DDepth);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("WELVAREN AOI ========> SizectorCamera.QueryNextFrame3DImageBuffer Exception:" + exception);
            }
            return ret;
        }

        public int QueryNextFrame3DImageBuffer(ref ushort[,] buffer, ref int blockID, UInt16 offset = 0)
        {
            // Copies the oldest unread ushort depth frame into an [ImageHeight, ImageWidth] array.
            // Every failure also records its message in ErrorInformation.
            Trace.WriteLine("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer Start");
            int ret = 0;
            if (buffer == null)
            {
                ErrorInformation = "WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer buffer is null";
                Trace.WriteLine(ErrorInformation);
                return ret;
            }
            if (ushortimage3DDepthList.Count == 0)
            {
                ErrorInformation = "WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer image2DColor is null";
                Trace.WriteLine(ErrorInformation);
                return ret;
            }
            // InitImageNew allocates the ushort ring only while HeightDataType is 0, so with any
            // other type this query normally returns 0 at the count check.
            if (ushortimage3DDepthList.ElementAt<ushort[]>(0).Length != buffer.Length)
            {
                ErrorInformation = string.Format("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer Error: image2DGray.length={0}, buffer.Length = {1}", ushortimage3DDepthList.ElementAt<ushort[]>(0).Length, buffer.Length);
                Trace.WriteLine(ErrorInformation);
                return ret;
            }

            try
            {
                if (readIndex_image3DDepth != writeIndex_image3DDepth)
                {
                    int iImageHeight = ImageHeight;
                    int iImageWidth = ImageWidth;
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer ImageHeight:" + ImageHeight + ",ImageWidth:" + ImageWidth);
                    var tempBuffer = buffer;
                    Parallel.For(0, iImageHeight, irow =>
                     {
                         int i = irow;
                         int start = i * iImageWidth;
                         for (int j = 0; j < iImageWidth; j++)
                         {
                             tempBuffer[i, j] = ushortimage3DDepthList.ElementAt<ushort[]>(readIndex_image3DDepth)[start + j];
                         }
                     });
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer  readIndex_image3DDepth data[100,100]: " + ushortimage3DDepthList.ElementAt<ushort[]>(readIndex_image3DDepth)[100 * iImageWidth + 100]);

                    // The read index moves only after the copy and the log line above have both
                    // completed.
                    readIndex_image3DDepth += 1;
                    readIndex_image3DDepth %= imageBufferCount;
                    timeWatcherCopyFrame.Stop();
                    Trace.WriteLine("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer Copy Time:" + timeWatcherCopyFrame.ElapsedMilliseconds);
                    blockID = frameIndex;
                    ret = 1;
                }
                Trace.WriteLine("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer  readIndex_image3DDepth: " + readIndex_image3DDepth + ",writeIndex_image3DDepth:" + writeIndex_image3DDepth);
            }
            catch (Exception ex)
            {
                ErrorInformation = string.Format("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer Exception:{0}", ex);
                Trace.WriteLine(ErrorInformation);
            }
            Trace.WriteLine("WELVAREN AOI ========> SizectorCameraUShort.QueryNextFrame3DImageBuffer End");
            return ret;
        }
    }
}

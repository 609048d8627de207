/*
 * Drives the process-wide SizectorCamera against SimulatedDevice, whose scene supplies a height
 * and a colour for each sensor pixel. The static constructor recreates a temporary root and points
 * HLAOI_ROOT at it; the two calibration files CorrectParams.p and CorrectParams2.p are written and
 * read there. Ready puts the camera into software-trigger scanning with no queued frames and
 * applies version, height type and direction. Trigger fires frames and waits for
 * RetentionFrameCount to catch up. Reconnect disposes the camera, waits for its worker thread to
 * end, and clears the static fields so the next Current connects again and rereads calibration.
 * Most tests compare returned buffers pixel by pixel with the scene after the trim, mirroring or
 * subsampling.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MPSizectorS_DotNet;
using Welvaren.Cameras.Sizector3D;
using Xunit;

namespace Welvaren.Tests
{
    /// <summary>
    /// SizectorCamera.Current against the simulated sensor (640 x 480, two heads). The camera is
    /// one per process, so each test first brings it to a known state.
    /// </summary>
    public class SizectorCameraTests
    {
        /// <summary>
        /// The folder name is fixed rather than unique, so the static constructor clears whatever a
        /// previous run left.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "sizector-tests");
        // The sensor's frames less the defect trim of 5 pixels on every side.
        const int W = 630, H = 470, Trim = 5;

        /// <summary>
        /// A static constructor runs once, before the first test in this class. The environment
        /// variable is therefore set before any test here reaches SizectorCamera.Current.
        /// </summary>
        static SizectorCameraTests()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HLAOI_ROOT", Root);
        }

        static string ParamsFile { get { return Root + "\\CorrectParams.p"; } }
        static string ParamsFile2 { get { return Root + "\\CorrectParams2.p"; } }

        static double Plane(int x, int y)
        {
            // A tilted plane, so every pixel has a distinct height. For example, (10, 20) gives 1
            // + 0.1 - 0.1 = 1.0, and (100, 0) gives 2.0.
            return 1 + 0.01 * x - 0.005 * y;
        }

        static ushort Raw(double height)
        {
            // Inverts the device's height scaling to the raw ushort value, rounded to the nearest
            // step above Z0Pos.
            return (ushort)Math.Round((height - SimulatedDevice.Z0Pos) / SimulatedDevice.ZIncrement);
        }

        /// <summary>Heights and colours that tell the pixel; no points at x 100..109, y 50..59.</summary>
        static SimulatedScene TestScene()
        {
            // Height ignores the head, so both heads see the same plane. Colour puts the low byte
            // of x in red, of y in green and of x + y in blue; for example, (300, 20) gives red
            // 44, green 20 and blue 64.
            return new SimulatedScene
            {
                Height = (head, x, y) => x >= 100 && x < 110 && y >= 50 && y < 60 ? double.NaN : Plane(x, y),
                Color = (x, y) => (x & 0xFF) << 16 | (y & 0xFF) << 8 | ((x + y) & 0xFF),
            };
        }

        static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Checks every 20 ms and fails the test with "timed out" after ten seconds.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>Software trigger, scanning, empty rings, nothing left in the frame queue.</summary>
        static SizectorCamera Ready(int version = 1, int heightDataType = 0, bool leftToRight = true)
        {
            SimulatedDevice.Scene = TestScene();
            var cam = SizectorCamera.Current;
            // Correction and saving are turned off first, so a frame left from an earlier test is
            // neither taken as a calibration frame nor written to disk.
            cam.EnableCorrect = false;
            cam.EnableSaveImage = false;
            cam.SoftTrigger();
            var watch = Stopwatch.StartNew();
            // StartScan is repeated every 150 ms while queueDataFrame still holds frames, for up
            // to ten seconds, before the settings are applied.
            do
            {
                cam.StartScan();
                Thread.Sleep(150);
            } while (SizectorCamera.queueDataFrame.Count > 0 && watch.ElapsedMilliseconds < 10000);
            cam.Version = version;
            cam.HeightDataType = heightDataType;
            cam.LeftToRight = leftToRight;
            // StartScan is called once more after version, height type and direction are set.
            cam.StartScan();
            return cam;
        }

        static void Trigger(SizectorCamera cam, int frames)
        {
            // The target is counted from the current value, so frames that earlier steps left
            // unread are not counted again.
            int expected = cam.RetentionFrameCount + frames;
            for (int i = 0; i < frames; i++)
                Assert.True(cam.SoftTriggerOneOnce());
            WaitFor(() => cam.RetentionFrameCount == expected);
            // The depth ring counts first; the colour and grey copies follow within milliseconds.
            Thread.Sleep(100);
        }

        static Thread Worker(SizectorCamera cam)
        {
            // receiveThread is private, so it is read through reflection to let tests Join the
            // worker after Dispose.
            return (Thread)typeof(SizectorCamera).GetField("receiveThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cam);
        }

        /// <summary>The next SizectorCamera.Current connects anew.</summary>
        static void Forget()
        {
            // These static fields hold the singleton and its closing flags. The queue is cleared
            // under the camera's own lock object so the clear does not run alongside the camera's
            // own locked queue operations.
            SizectorCamera.current = null;
            SizectorCamera.isDisponsed = false;
            SizectorCamera.isCloseThread = false;
            lock (SizectorCamera.sizectorCameraLock)
                SizectorCamera.queueDataFrame.Clear();
        }

        static SizectorCamera Reconnect()
        {
            var cam = SizectorCamera.Current;
            var worker = Worker(cam);
            // The old worker must end before the static state is reset. Otherwise it could still
            // be running when the new instance starts using the shared queue.
            cam.Dispose();
            Assert.True(worker.Join(10000));
            Forget();
            return SizectorCamera.Current;
        }

        /// <summary>A calibration file line: 20 coefficients, first + 0 .. first + 19.</summary>
        static string Line(int x, int y, float first)
        {
            // For example, Line(100, 50, 30f) gives "100, 50 > 30, 31, ..., 49".
            return x + ", " + y + " > " + string.Join(", ", Enumerable.Range(0, 20).Select(i => (first + i).ToString()));
        }

        [Fact]
        public void CurrentConnectsAppliesSettingsLoadsCalibrationAndStartsWorker()
        {
            // Each file gets one entry: (0, 0) with coefficients 1 to 20 and (100, 50) with
            // coefficients 30 to 49.
            File.WriteAllLines(ParamsFile, new[] { Line(0, 0, 1f) });
            File.WriteAllLines(ParamsFile2, new[] { Line(100, 50, 30f) });
            var cam = Reconnect();

            var sensor = SimulatedDevice.Connected;
            Assert.NotNull(sensor);
            Assert.True(cam.Isopen);
            var settings = sensor.Settings;
            // Connecting applies internal trigger 0, the MapFixZSimple output mode and hold state
            // 0.
            Assert.Equal(TriggerSourceType.INTrigger0, settings.BasicSetings.TriggerSource);
            Assert.Equal(DataOutModeType.MapFixZSimple, settings.PostProcessSettings.DataOutMode);
            Assert.Equal(0, settings.BasicSetings.HoldState);

            // Both files were read: the nearest entry to (90, 40) is the one from the second.
            cam.Correcting(90, 40);
            // The (100, 50) entry supplies head 0's parameter 0 as 30 and head 1's parameter 9 as
            // 49, the entry's last value. So the first ten coefficients go to head 0 and the last
            // ten to head 1, and CorrectionMode is set to 170.
            Assert.Equal(30f, sensor.GetCorrectionParam(0, 0));
            Assert.Equal(49f, sensor.GetCorrectionParam(1, 9));
            Assert.Equal(170u, sensor.CorrectionMode);

            // One triggered frame shows the reconnected camera delivers data after calibration was
            // loaded.
            cam = Ready();
            Trigger(cam, 1);
        }

        [Fact]
        public void RawDepthIsTrimmedAndSaved()
        {
            var cam = Ready(heightDataType: 0);
            cam.SaveImagePath = Path.Combine(Root, "frames");
            // FrameIndex becomes the returned blockID and the saved file name, here Frame7.mpdat.
            cam.FrameIndex = 7;
            cam.EnableSaveImage = true;
            Trigger(cam, 1);

            Assert.Equal(W, cam.ImageWidth);
            Assert.Equal(H, cam.ImageHeight);
            var buffer = new ushort[H, W];
            int blockID = -1;
            // A return of 1 means a frame was taken from the rings; 0 means none was waiting.
            Assert.Equal(1, cam.QueryNextFrame3DImageBuffer(ref buffer, ref blockID));
            Assert.Equal(7, blockID);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int sx = x + Trim, sy = y + Trim;
                    bool hole = sx >= 100 && sx < 110 && sy >= 50 && sy < 60;
                    // In raw mode, points with no height read 0. Every other point holds the raw
                    // value of the plane at the sensor pixel shifted by the trim, so buffer[0, 0]
                    // comes from sensor pixel (5, 5).
                    Assert.Equal(hole ? 0 : Raw(Plane(sx, sy)), buffer[y, x]);
                }
            // More than 640 * 480 * 2 = 614400 bytes, so the saved file holds more than one
            // untrimmed 16-bit depth image.
            Assert.True(new FileInfo(cam.SaveImagePath + "\\Frame7.mpdat").Length > 640 * 480 * 2);
        }

        [Fact]
        public void WorldDepthQueriesEachTakeOneFrame()
        {
            var cam = Ready(heightDataType: 1);
            // Three frames are triggered because each query form below consumes one; a fourth
            // query finds nothing and returns 0.
            Trigger(cam, 3);
            int blockID = 0;

            var flat = new float[W * H];
            // The flat array is row-major (x + y * W), and the 0.5 passed here is subtracted from
            // every height, as the loop checks.
            Assert.Equal(1, cam.QueryNextFrame3DImage(ref flat, ref blockID, 0.5f));
            var grid = new float[H, W];
            Assert.Equal(1, cam.QueryNextFrame3DImageBuffer(ref grid, ref blockID));
            var points = new DataPointFloat3D[H, W];
            Assert.Equal(1, cam.QueryNextFrame3DImage_DataPoint(ref points, ref blockID));
            Assert.Equal(0, cam.QueryNextFrame3DImageBuffer(ref grid, ref blockID));

            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int sx = x + Trim, sy = y + Trim;
                    if (sx >= 100 && sx < 110 && sy >= 50 && sy < 60)
                    {
                        // In world mode, missing heights come back as NaN in all three forms.
                        Assert.True(float.IsNaN(grid[y, x]) && float.IsNaN(points[y, x].Z) && float.IsNaN(flat[x + y * W]));
                        continue;
                    }
                    // Compared to three decimal places.
                    Assert.Equal(Plane(sx, sy), grid[y, x], 3);
                    Assert.Equal(Plane(sx, sy), points[y, x].Z, 3);
                    Assert.Equal(Plane(sx, sy) - 0.5, flat[x + y * W], 3);
                }
        }

        [Fact]
        public void ColourAndGreyImagesAreRgbwAndTrimmed()
        {
            var cam = Ready();
            Trigger(cam, 1);
            int blockID = 0;
            var colour = new byte[W * H * 4];
            var grey = new byte[W * H * 4];
            Assert.Equal(1, cam.QueryNextFrame2DColorImage(ref colour, ref blockID));
            Assert.Equal(1, cam.QueryNextFrame2DGrayImage(ref grey, ref blockID));
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int sx = x + Trim, sy = y + Trim, i = 4 * (x + y * W);
                    // The colour buffer holds four bytes per pixel: red, green, blue, then the
                    // integer mean of the three as white. The grey buffer repeats that white four
                    // times. For example, sx = sy = 5 gives 5, 5, 10 and white 20 / 3 = 6.
                    byte r = (byte)sx, g = (byte)sy, b = (byte)(sx + sy), white = (byte)((r + g + b) / 3);
                    Assert.Equal(new[] { r, g, b, white }, colour.Skip(i).Take(4));
                    Assert.Equal(new[] { white, white, white, white }, grey.Skip(i).Take(4));
                }
        }

        [Fact]
        public void RightToLeftMirrorsDepthAndColour()
        {
            var cam = Ready(heightDataType: 1, leftToRight: false);
            Trigger(cam, 1);
            int blockID = 0;
            var grid = new float[H, W];
            var colour = new byte[W * H * 4];
            Assert.Equal(1, cam.QueryNextFrame3DImageBuffer(ref grid, ref blockID));
            Assert.Equal(1, cam.QueryNextFrame2DColorImage(ref colour, ref blockID));
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Right-to-left flips columns, so output column 0 comes from sensor column 640
                    // - 5 - 1 = 634. Red is the low byte of that column.
                    int sx = 640 - Trim - 1 - x, sy = y + Trim;
                    if (!(sx >= 100 && sx < 110 && sy >= 50 && sy < 60))
                        Assert.Equal(Plane(sx, sy), grid[y, x], 3);
                    Assert.Equal((byte)sx, colour[4 * (x + y * W)]);
                }
        }

        [Fact]
        public void Version2SubsamplesTrimsAndMirrors()
        {
            // Version 2 halves the sensor to 320 x 240 and then trims 5 pixels from each side,
            // giving 310 x 230.
            const int BW = 320 - 2 * Trim, BH = 240 - 2 * Trim;
            foreach (var leftToRight in new[] { true, false })
            {
                var cam = Ready(version: 2, heightDataType: 1, leftToRight: leftToRight);
                Assert.Equal(BW, cam.ImageWidth);
                Assert.Equal(BH, cam.ImageHeight);
                Trigger(cam, 1);
                int blockID = 0;
                var grid = new float[BH, BW];
                var grey = new byte[BW * BH * 4];
                Assert.Equal(1, cam.QueryNextFrame3DImageBuffer(ref grid, ref blockID));
                Assert.Equal(1, cam.QueryNextFrame2DGrayImage(ref grey, ref blockID));
                for (int y = 0; y < BH; y++)
                    for (int x = 0; x < BW; x++)
                    {
                        // Each output pixel reads every second sensor pixel. For example, x = 0
                        // reads sensor column 2 * 5 = 10 left-to-right and 2 * 314 = 628
                        // right-to-left.
                        int sx = 2 * (leftToRight ? x + Trim : 320 - Trim - 1 - x), sy = 2 * (y + Trim);
                        if (!(sx >= 100 && sx < 110 && sy >= 50 && sy < 60))
                            Assert.Equal(Plane(sx, sy), grid[y, x], 3);
                        // Grey is the integer mean of the three colour bytes the scene gives that
                        // sensor pixel.
                        Assert.Equal((byte)(((sx & 0xFF) + (sy & 0xFF) + ((sx + sy) & 0xFF)) / 3), grey[4 * (x + y * BW)]);
                    }
            }
        }

        [Fact]
        public void KeepRunningStreamsAndStopScanKeepsBufferedFrames()
        {
            var cam = Ready();
            // KeepRunning makes frames arrive without triggers. After StopScan, the first pause
            // lets frames already in flight land; the second shows the count no longer grows.
            cam.KeepRunning();
            WaitFor(() => cam.RetentionFrameCount >= 2);
            Assert.True(cam.StopScan());
            Thread.Sleep(300);
            int kept = cam.RetentionFrameCount;
            Thread.Sleep(300);
            Assert.Equal(kept, cam.RetentionFrameCount);

            var buffer = new ushort[H, W];
            int blockID = 0;
            // Every retained frame can be read exactly once, after which the query returns 0.
            for (int i = 0; i < kept; i++)
                Assert.Equal(1, cam.QueryNextFrame3DImageBuffer(ref buffer, ref blockID));
            Assert.Equal(0, cam.QueryNextFrame3DImageBuffer(ref buffer, ref blockID));
        }

        [Fact]
        public void HardTriggerTakesFramesFromTheChosenInputOnly()
        {
            var cam = Ready();
            // With input 1 chosen, a software trigger and a pulse on input 0 are refused. Calling
            // HardTriggrt with no argument makes input 0 take frames.
            cam.HardTriggrt(1);
            Assert.False(cam.SoftTriggerOneOnce());
            Assert.False(SimulatedDevice.PulseInput(0));
            Assert.True(SimulatedDevice.PulseInput(1));
            WaitFor(() => cam.RetentionFrameCount == 1);
            cam.HardTriggrt();
            Assert.True(SimulatedDevice.PulseInput(0));
            WaitFor(() => cam.RetentionFrameCount == 2);
        }

        [Fact]
        public void TriggersNeedStartScanAndAStartedStream()
        {
            var cam = Ready();
            // Once scanning is stopped, a software trigger is refused until StartScan.
            cam.StopScan();
            Assert.False(cam.SoftTriggerOneOnce());
            cam.StartScan();
            Trigger(cam, 1);

            // Stopping the stream refuses triggers. Restarting it resets RetentionFrameCount to 0.
            cam.StopStream();
            Assert.False(cam.SoftTriggerOneOnce());
            cam.StartStream();
            Assert.Equal(0, cam.RetentionFrameCount);
            Trigger(cam, 1);
        }

        [Fact]
        public void NextTriggerEnabledCountsFramesAndWorkerStopsAtEightUnread()
        {
            var cam = Ready();
            cam.StartStream();
            // NextTriggerEnabled reads false while no frame is retained. After three frames, each
            // of three false assignments still leaves it true when read again, and it reads false
            // after the third. A further false changes nothing visible, and assigning true makes
            // it true again.
            Assert.False(cam.NextTriggerEnabled);
            Trigger(cam, 3);
            Assert.Equal(3, cam.RetentionFrameCount);
            for (int i = 0; i < 3; i++)
            {
                Assert.True(cam.NextTriggerEnabled);
                cam.NextTriggerEnabled = false;
            }
            Assert.False(cam.NextTriggerEnabled);
            cam.NextTriggerEnabled = false;
            cam.NextTriggerEnabled = true;
            Assert.True(cam.NextTriggerEnabled);

            // Nine frames have now been triggered in all. The rings stop at eight unread frames
            // and the ninth waits in queueDataFrame, even after 400 ms.
            for (int i = 0; i < 6; i++)
                Assert.True(cam.SoftTriggerOneOnce());
            WaitFor(() => cam.RetentionFrameCount == 8);
            Thread.Sleep(400);
            Assert.Equal(8, cam.RetentionFrameCount);
            Assert.Single(SizectorCamera.queueDataFrame);
            var buffer = new ushort[H, W];
            var image = new byte[W * H * 4];
            int blockID = 0;
            // Reading one frame in all three forms drops the count to seven. The worker then moves
            // the queued frame in, which empties the queue and brings the count back to eight.
            Assert.Equal(1, cam.QueryNextFrame3DImageBuffer(ref buffer, ref blockID));
            Assert.Equal(1, cam.QueryNextFrame2DColorImage(ref image, ref blockID));
            Assert.Equal(1, cam.QueryNextFrame2DGrayImage(ref image, ref blockID));
            Assert.Equal(7, cam.RetentionFrameCount);
            WaitFor(() => SizectorCamera.queueDataFrame.Count == 0 && cam.RetentionFrameCount == 8);
        }

        /// <summary>Each head sees its own cubic surface.</summary>
        static double Cubic(int head, double x, double y)
        {
            // A full cubic in x and y, with head 1 raised by 0.2 + 0.001 * x, so the two heads
            // need different coefficients.
            return 2 + 0.002 * x - 0.003 * y + 3e-6 * x * x - 2e-6 * x * y + 1e-6 * y * y
                + 4e-9 * x * x * x - 2e-9 * x * x * y + 1e-9 * x * y * y - 3e-9 * y * y * y + head * (0.2 + 0.001 * x);
        }

        [Fact]
        public void CalibrationFitsEachHeadSavesReloadsAndCorrects()
        {
            var cam = Ready();
            SimulatedDevice.Scene = new SimulatedScene { Height = (head, x, y) => Cubic(head, x, y) };
            // The position pair becomes the key written at the start of the calibration lines.
            cam.PositionX = 700;
            cam.PositionY = 800;
            // With correction enabled, the next frame is used for fitting. The finally block turns
            // it off so a failure does not leave later tests fitting every frame.
            cam.EnableCorrect = true;
            try
            {
                Trigger(cam, 1);
                cam.SaveParams();
                cam.SaveParams2();
            }
            finally
            {
                cam.EnableCorrect = false;
            }
            // Each save appends or writes an entry keyed "700, 800 > " to its own file.
            Assert.Contains(File.ReadAllLines(ParamsFile), l => l.StartsWith("700, 800 > "));
            Assert.Contains(File.ReadAllLines(ParamsFile2), l => l.StartsWith("700, 800 > "));

            cam = Reconnect();
            var sensor = SimulatedDevice.Connected;
            // (690, 810) is nearest to the (700, 800) entry, ahead of the (0, 0) and (100, 50)
            // entries earlier tests may have left, and loading it sets CorrectionMode 170.
            cam.Correcting(690, 810);
            Assert.Equal(170u, sensor.CorrectionMode);
            for (int head = 0; head < 2; head++)
            {
                var p = Enumerable.Range(0, 10).Select(i => (double)sensor.GetCorrectionParam(head, i)).ToArray();
                // The loaded coefficients are checked on a grid every 41 pixels from 16 across the
                // trimmed frame; each evaluated cubic must be within 0.002 of the scene.
                for (int x = 16; x < 630; x += 41)
                    for (int y = 16; y < 470; y += 41)
                    {
                        double fit = p[0] + p[1] * x + p[2] * y + p[3] * x * x + p[4] * x * y + p[5] * y * y
                            + p[6] * x * x * x + p[7] * x * x * y + p[8] * x * y * y + p[9] * y * y * y;
                        Assert.True(Math.Abs(fit - Cubic(head, x, y)) < 0.002, string.Format("head {0} ({1}, {2}): {3}", head, x, y, fit));
                    }
            }
        }

        [Fact]
        public void FailedCalibrationPutsBackTheSensorSettings()
        {
            var cam = Ready();
            var sensor = SimulatedDevice.Connected;
            // Snapshot of six sensor settings that fitting changes; all-NaN heights make the fit
            // fail, and each setting must be restored.
            Func<object[]> state = () => new object[] { sensor.CorrectionMode, sensor.ProjectionMode, sensor.WorkingMode, sensor.BinningState, sensor.DataOutMode, sensor.TriggerSource };
            var before = state();
            // No point has a height, so the fit has nothing to work on.
            SimulatedDevice.Scene = new SimulatedScene { Height = (head, x, y) => double.NaN };
            cam.EnableCorrect = true;
            try
            {
                Trigger(cam, 1);
            }
            finally
            {
                cam.EnableCorrect = false;
            }
            Assert.Equal(before, state());
        }

        [Fact]
        public void MalformedCalibrationLineKeepsTheEntriesBeforeIt()
        {
            // The first file has a good line, a blank line, a malformed line, then a good (200,
            // 200) line.
            File.WriteAllLines(ParamsFile, new[] { Line(0, 0, 1f), "", "10, 10 ; 2, 2", Line(200, 200, 3f) });
            File.WriteAllLines(ParamsFile2, new[] { Line(300, 300, 4f) });
            var cam = Reconnect();
            var sensor = SimulatedDevice.Connected;
            cam.Correcting(300, 300);
            // Even for (300, 300), the (0, 0) entry's coefficients 1 and 20 are used. So neither
            // the (200, 200) line nor the second file's (300, 300) entry was loaded.
            Assert.Equal(1f, sensor.GetCorrectionParam(0, 0));
            Assert.Equal(20f, sensor.GetCorrectionParam(1, 9));
        }

        [Fact]
        public void InitGpuAcceptsOnlyAnExistingDevice()
        {
            var cam = SizectorCamera.Current;
            // Device index 1 is refused and index 0 accepted.
            Assert.False(cam.InitGPU(true, 1));
            Assert.True(cam.InitGPU(true, 0));
        }

        [Fact]
        public void UnderExposureComesFromTheSensorLog()
        {
            var cam = Ready();
            // The flag is cleared by hand; the next frame sets it only when the scene reports
            // under-exposure.
            cam.IsUnderExposure = false;
            Trigger(cam, 1);
            Assert.False(cam.IsUnderExposure);
            SimulatedDevice.Scene.UnderExposure = true;
            Trigger(cam, 1);
            Assert.True(cam.IsUnderExposure);
        }

        [Fact]
        public void CloseThenDisposeAndConnectingAgainTakesFrames()
        {
            var cam = Ready();
            var worker = Worker(cam);
            // Close returns true, and Dispose afterwards still stops the worker.
            Assert.True(cam.Close());
            cam.Dispose();
            Assert.True(worker.Join(5000));
            // As Forget does, but the worker flag stays as Close left it.
            SizectorCamera.current = null;
            SizectorCamera.isDisponsed = false;
            // Ready and one trigger show the camera connects and takes frames again, with
            // isCloseThread still as Close left it.
            cam = Ready();
            Trigger(cam, 1);
        }

        [Fact]
        public void DisposeClosesTheSensorAndStopsTheWorker()
        {
            var cam = Ready();
            var worker = Worker(cam);
            try
            {
                cam.Dispose();
                // Dispose disconnects the sensor and ends the worker, and StartScan then fails.
                Assert.Null(SimulatedDevice.Connected);
                Assert.True(worker.Join(5000));
                Assert.False(cam.StartScan());
            }
            finally
            {
                // Forget runs even if an assertion fails, so later tests get a freshly connected
                // camera, as the last two asserts confirm.
                Forget();
            }
            Assert.NotNull(SizectorCamera.Current);
            Assert.NotNull(SimulatedDevice.Connected);
        }
    }
}

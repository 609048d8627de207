/*
 * Exercises the GigE camera classes against a simulated device. The private Gev wrapper gives the
 * plain Camera and the two MVC models one shape, using delegates for grab calls and reflection for
 * properties, and every test drives open, grab, reset, trigger and gain calls through it.
 * FrameNumber checks each grabbed frame: it rebuilds the simulated Bayer pattern from the three
 * raw gains and finds which frame number n produced the bytes. Gev.Open sets Width and Height
 * before opening the device, and Dispose closes it again with a time limit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Welvaren.GEV;
using Welvaren.GEV.MVC;
using Welvaren.Imaging;
using Xunit;

namespace Welvaren.Tests
{
    /// <summary>
    /// The GigE cameras (Camera with its own grab loop, the MVC models through GrabManager) over the
    /// simulated camera of stubs/native/CyComLib64. Its frame n is Bayer GRBG with pixel (x, y) =
    /// ((x + y + n) &amp; 31) * gain / 8, gain taken from the sensor register of the pixel's colour,
    /// and n restarts when the sensor is reset or triggered.
    /// </summary>
    public class GevCameraTests
    {
        /// <summary>
        /// The simulator lists only this MAC, so the ListDevices test expects exactly this one
        /// entry; W and H keep the frames small enough for FrameNumber to compare every pixel.
        /// </summary>
        private const string Mac = "02-00-00-00-30-01";
        private const int W = 16, H = 8;

        /// <summary>
        /// One camera of any of the three classes, through the members they share by name.
        /// </summary>
        private sealed class Gev : IDisposable
        {
            /// <summary>
            /// Camera keeps the concrete object so tests can cast it to ICamera, IWhiteBalance or
            /// ISoftTrigger, and can reach its properties by name.
            /// </summary>
            public readonly object Camera;
            public readonly Action<int> StartGrab;
            public readonly Action StopGrab, Reset;
            public readonly Func<byte[], int, int> QueryFrame;
            /// <summary>
            /// Raw red, green and blue gains that frames carry before any gain setter runs; tests
            /// pass them to FrameNumber unchanged.
            /// </summary>
            public readonly int[] DefaultGains;
            /// <summary>
            /// Collects PropertyChanged names in the order they are raised, so a test can check the
            /// sequence of notifications from Open and Close.
            /// </summary>
            public readonly List<string> Changes = new List<string>();

            private Gev(object camera, Action<int> startGrab, Action stopGrab, Func<byte[], int, int> queryFrame, Action reset, int[] defaultGains)
            {
                Camera = camera;
                StartGrab = startGrab;
                StopGrab = stopGrab;
                QueryFrame = queryFrame;
                Reset = reset;
                DefaultGains = defaultGains;
                ((INotifyPropertyChanged)camera).PropertyChanged += (s, e) => { lock (Changes) Changes.Add(e.PropertyName); };
            }

            public static Gev Create(string kind, string mac, string ip)
            {
                switch (kind)
                {
                    case "Camera":
                        var c = CameraBase.Create(mac, ip);
                        // Each class supplies its own default gains. StopGrab is always called
                        // with false, and any kind other than the two MVC names falls through to
                        // the MVC5001 model.
                        return new Gev(c, c.StartGrab, () => c.StopGrab(false), c.QueryFrame, c.Reset, new[] { 30, 18, 18 });
                    case "MVC3000":
                        var m3 = MVC3000SAC_GE12.Create(ip, mac);
                        return new Gev(m3, m3.StartGrab, () => m3.StopGrab(false), m3.QueryFrame, m3.Reset, new[] { 8, 8, 8 });
                    default:
                        var m5 = MVC5001SAC_GE14.Create(ip, mac);
                        return new Gev(m5, m5.StartGrab, () => m5.StopGrab(false), m5.QueryFrame, m5.Reset, new[] { 8, 8, 8 });
                }
            }

            public static Gev Open(string kind, string ip)
            {
                var gev = Create(kind, Mac, ip);
                // Width and Height are set before Open, so the device is configured with the 16 x
                // 8 frame that the tests' buffers expect.
                gev.Set("Width", W);
                gev.Set("Height", H);
                gev.Cam.Open();
                return gev;
            }

            public ICamera Cam
            {
                get { return (ICamera)Camera; }
            }

            public IWhiteBalance WhiteBalance
            {
                get { return (IWhiteBalance)Camera; }
            }

            public void Set(string property, object value)
            {
                var p = Camera.GetType().GetProperty(property);
                try
                {
                    // Convert.ChangeType lets the double values in InlineData reach properties of
                    // whatever numeric type the class declares.
                    p.SetValue(Camera, Convert.ChangeType(value, p.PropertyType));
                }
                catch (TargetInvocationException ex)
                {
                    // Reflection wraps a setter's exception in TargetInvocationException;
                    // rethrowing the inner one lets Assert.Throws see the
                    // ArgumentOutOfRangeException itself.
                    throw ex.InnerException;
                }
            }

            public object Get(string property)
            {
                return Camera.GetType().GetProperty(property).GetValue(Camera);
            }

            /// <summary>
            /// Grabs one frame of width x height and returns its number n.
            /// </summary>
            public int GrabOne(int width, int height, int red, int green, int blue)
            {
                // The buffer holds one byte per pixel, one Bayer sample each.
                var frame = new byte[width * height];
                StartGrab(1);
                // A result of 0 means that this single frame is the first one the grab delivered.
                Assert.Equal(0, QueryFrame(frame, 5000));
                StopGrab();
                return FrameNumber(frame, width, height, red, green, blue);
            }

            public void Dispose()
            {
                // Close runs on a task with a 5 second wait, so a Close that hangs fails the test
                // instead of blocking the run.
                if (!System.Threading.Tasks.Task.Run(() => Cam.Close()).Wait(5000))
                {
                    throw new TimeoutException("Close did not end.");
                }
            }
        }

        /// <summary>
        /// The number n of the simulated frame the bytes are, or -1 if they are none.
        /// </summary>
        private static int FrameNumber(byte[] frame, int width, int height, int red, int green, int blue)
        {
            // The pattern repeats every 32 frames because of the & 31, so trying n from 0 to 31
            // covers every possible frame.
            for (int n = 0; n < 32; n++)
            {
                bool same = true;
                for (int i = 0; i < width * height && same; i++)
                {
                    int x = i % width, y = i / width;
                    // GRBG layout: pixels with x + y even are green, the others are red on even
                    // rows and blue on odd rows. For example, pixel (1, 0) is red and pixel (0, 1)
                    // is blue.
                    int raw = ((x + y) & 1) == 0 ? green : (y & 1) == 0 ? red : blue;
                    // Bit 6 of the raw gain doubles it, and its low six bits are the factor,
                    // divided by 8 with integer division. Raw 30 at pixel (1, 0) in frame 0 gives
                    // 1 * 1 * 30 / 8 = 3. Raw 0x58 has bit 6 set and low bits 24, so it scales by
                    // 48 / 8 = 6.
                    same = frame[i] == Math.Min(255, ((x + y + n) & 31) * (((raw >> 6) & 1) + 1) * (raw & 63) / 8);
                }
                if (same) return n;
            }
            return -1;
        }

        [Theory]
        [InlineData("Camera")]
        [InlineData("CameraBase")]
        [InlineData("MVC3000")]
        [InlineData("MVC5001")]
        public void ListDevices_ReportsTheCameraByMac(string kind)
        {
            // Every class, including CameraBase, has to report the same single simulated device.
            var list = kind == "Camera" ? Camera.ListDevices()
                : kind == "CameraBase" ? CameraBase.ListDevices()
                : kind == "MVC3000" ? MVC3000SAC_GE12.ListDevices()
                : MVC5001SAC_GE14.ListDevices();
            Assert.Equal(new[] { Mac }, list);
        }

        [Theory]
        [InlineData("Camera", "127.0.0.11")]
        [InlineData("MVC3000", "127.0.0.12")]
        [InlineData("MVC5001", "127.0.0.13")]
        public void OpenByMacAndIp_ConnectsAndCloseDisconnects(string kind, string ip)
        {
            // The MAC is given with colons here, while the other tests use dashes; opening must
            // accept both forms.
            var gev = Gev.Create(kind, Mac.Replace('-', ':'), ip);
            Assert.False(gev.Cam.IsOpened);
            gev.Cam.Open();
            Assert.True(gev.Cam.IsOpened);
            Assert.True((bool)gev.Get("IsConnected"));
            // Open raises IsConnected before IsOpened, and Close raises the same pair again in the
            // same order.
            Assert.Equal(new[] { "IsConnected", "IsOpened" }, gev.Changes);

            gev.Cam.Close();
            Assert.False(gev.Cam.IsOpened);
            Assert.Equal(new[] { "IsConnected", "IsOpened", "IsConnected", "IsOpened" }, gev.Changes);
        }

        [Theory]
        [InlineData("Camera", "02-00-00-00-30-99", "127.0.0.2", typeof(InvalidOperationException))]
        [InlineData("MVC3000", "02-00-00-00-30-99", "127.0.0.2", typeof(InvalidOperationException))]
        [InlineData("MVC5001", "02-00-00-00-30-99", "127.0.0.2", typeof(InvalidOperationException))]
        [InlineData("Camera", Mac, "127.0.0.256", typeof(CyException))]
        [InlineData("MVC3000", Mac, "127.0.0.256", typeof(CyException))]
        [InlineData("MVC5001", Mac, "127.0.0.256", typeof(CyException))]
        public void Open_UnknownMacOrBadIp_FailsAndStaysClosed(string kind, string mac, string ip, Type error)
        {
            var gev = Gev.Create(kind, mac, ip);
            // An unknown MAC fails with InvalidOperationException, while an address with an octet
            // above 255 fails with CyException. In both cases the camera must still report that it
            // is closed.
            Assert.IsType(error, Record.Exception(() => gev.Cam.Open()));
            Assert.False(gev.Cam.IsOpened);
        }

        [Theory]
        [InlineData("Camera", "Reset", typeof(CyException))]
        [InlineData("MVC3000", "Reset", typeof(CyException))]
        [InlineData("MVC5001", "Reset", typeof(CyException))]
        [InlineData("Camera", "Trigger", typeof(InvalidOperationException))]
        [InlineData("MVC3000", "Trigger", typeof(InvalidOperationException))]
        [InlineData("MVC5001", "Trigger", typeof(InvalidOperationException))]
        [InlineData("Camera", "StartGrab", typeof(InvalidOperationException))]
        [InlineData("MVC3000", "StartGrab", typeof(InvalidOperationException))]
        [InlineData("MVC5001", "StartGrab", typeof(InvalidOperationException))]
        public void DeviceCalls_WhenNotConnected_Throw(string kind, string call, Type error)
        {
            // The camera is created but never opened, so each call reaches a device that is not
            // connected.
            var gev = Gev.Create(kind, Mac, "127.0.0.2");
            Action action = call == "Reset" ? gev.Reset
                : call == "Trigger" ? ((ISoftTrigger)gev.Camera).Trigger
                : (Action)(() => gev.StartGrab(1));
            Assert.IsType(error, Record.Exception(action));
        }

        [Theory]
        [InlineData("Camera", "127.0.0.21")]
        [InlineData("MVC3000", "127.0.0.22")]
        [InlineData("MVC5001", "127.0.0.23")]
        public void StartGrab_DeliversFramesInOrderWithTheInitialGains_ThenTimesOut(string kind, string ip)
        {
            using (var gev = Gev.Open(kind, ip))
            {
                var frame = new byte[W * H];
                var g = gev.DefaultGains;
                int last = -1;
                gev.StartGrab(3);
                for (int i = 0; i < 3; i++)
                {
                    int id = gev.QueryFrame(frame, 5000);
                    // Frame ids only have to increase, not be consecutive. Because the pixel
                    // pattern wraps every 32 frames, the id is compared modulo 32.
                    Assert.True(id > last);
                    Assert.Equal(id % 32, FrameNumber(frame, W, H, g[0], g[1], g[2]));
                    last = id;
                }
                gev.StopGrab();
                // A timeout of 0 drains the frames already queued before StopGrab took effect; the
                // 300 ms query after it then has to time out with -1.
                while (gev.QueryFrame(frame, 0) >= 0)
                {
                }
                Assert.Equal(-1, gev.QueryFrame(frame, 300));
            }
        }

        [Theory]
        [InlineData("MVC3000", "127.0.0.35")]
        [InlineData("MVC5001", "127.0.0.36")]
        public void StartGrab_AfterAGrabEndedByItself_StartsAgain(string kind, string ip)
        {
            using (var gev = Gev.Open(kind, ip))
            {
                // The buffer is twice as wide as needed, so it can also hold the wider frames once
                // Width is doubled.
                var frame = new byte[2 * W * H];
                gev.StartGrab(1);
                Assert.Equal(0, gev.QueryFrame(frame, 5000));
                // Wider frames no longer fit the running grab's buffers, so that grab ends by itself.
                gev.Set("Width", 2 * W);
                // Waits with a 500 ms timeout until the running grab has ended and no frame comes.
                while (gev.QueryFrame(frame, 500) >= 0)
                {
                }
                // Raw gains of 8 are the MVC defaults. Any valid frame number shows that a new
                // grab starts after the old one ended on its own.
                Assert.NotEqual(-1, gev.GrabOne(2 * W, H, 8, 8, 8));
            }
        }

        [Fact]
        public void GrabContinuous_RunsUntilStopGrab()
        {
            var gev = Gev.Open("Camera", "127.0.0.24");
            var frame = new byte[W * H];
            // GrabContinuous starts a grab with no frame limit, and its frames are numbered from
            // 0.
            gev.Cam.GrabContinuous();
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(i, gev.QueryFrame(frame, 5000));
            }

            // The pause lets frames pile up, so StopGrab has to end while the grab is still
            // producing; the task with a 5 second wait turns a hang into a failure.
            System.Threading.Thread.Sleep(300);
            Assert.True(System.Threading.Tasks.Task.Run(gev.StopGrab).Wait(5000), "StopGrab did not end.");
            while (gev.QueryFrame(frame, 0) >= 0)
            {
            }
            Assert.Equal(-1, gev.QueryFrame(frame, 300));
            // Dispose is called directly rather than through using, so the camera is closed only
            // if every assertion above passes.
            gev.Dispose();
        }

        [Theory]
        [InlineData("Camera", "Reset")]
        [InlineData("MVC3000", "Reset")]
        [InlineData("MVC5001", "Reset")]
        [InlineData("Camera", "Trigger")]
        [InlineData("MVC3000", "Trigger")]
        [InlineData("MVC5001", "Trigger")]
        public void ResetAndTrigger_RestartTheSensor(string kind, string call)
        {
            using (var gev = Gev.Open(kind, "127.0.0.25"))
            {
                var g = gev.DefaultGains;
                var frame = new byte[W * H];
                gev.StartGrab(2);
                // Frames 0 and 1 advance the sensor's count, so the frame after the reset or
                // trigger shows whether the count went back.
                Assert.Equal(0, gev.QueryFrame(frame, 5000));
                Assert.Equal(1, gev.QueryFrame(frame, 5000));
                gev.StopGrab();

                if (call == "Reset") gev.Reset();
                else ((ISoftTrigger)gev.Camera).Trigger();

                // Frame 0 with the default gains means the sensor restarted and its gain registers
                // still hold the defaults.
                Assert.Equal(0, gev.GrabOne(W, H, g[0], g[1], g[2]));
            }
        }

        [Theory]
        [InlineData("Camera")]
        [InlineData("MVC3000")]
        [InlineData("MVC5001")]
        public void Setters_OnAConnectedCamera_ReinitialiseIt(string kind)
        {
            using (var gev = Gev.Open(kind, "127.0.0.26"))
            {
                var g = gev.DefaultGains;
                // All three setters run while the camera is open. Each must reconfigure the
                // device, which restarts the frame count, so the next grab is frame 0 at 8 x 4
                // with raw red gain 16.
                gev.Set("RedGain", 16);
                gev.Set("Width", 8);
                gev.Set("Height", 4);
                Assert.Equal(0, gev.GrabOne(8, 4, 16, g[1], g[2]));
                // Changing the integration time on its own also restarts the count, and the red
                // gain of 16 is kept.
                gev.Set("IntTime", 100);
                Assert.Equal(0, gev.GrabOne(8, 4, 16, g[1], g[2]));
            }
        }

        [Theory]
        [InlineData("MVC3000", "127.0.0.27")]
        [InlineData("MVC5001", "127.0.0.28")]
        public void Open_WithTheSystemSerialPortHoldingTheControlPort_StillLoadsTheDefaults(string kind, string ip)
        {
            // Each connect finds the system serial port enabled; with shutter type 1 only the load
            // of the defaults, the first register write, restarts the frame count.
            var gev = Gev.Create(kind, Mac, ip);
            gev.Set("ShutterType", 1);
            gev.Set("Width", W);
            gev.Set("Height", H);
            // Two open and close cycles check that every connect, not just the first one, starts
            // over at frame 0.
            for (int i = 0; i < 2; i++)
            {
                gev.Cam.Open();
                Assert.Equal(0, gev.GrabOne(W, H, 8, 8, 8));
                gev.Dispose();
            }
        }

        [Theory]
        [InlineData("Camera", "Width", 2048, 2049)]
        [InlineData("Camera", "Height", 1536, 1537)]
        [InlineData("Camera", "OffsetX", 0, -1)]
        [InlineData("Camera", "OffsetY", 0, -1)]
        [InlineData("Camera", "ShutterType", 1, 2)]
        [InlineData("Camera", "IntTime", 65535, 65536)]
        [InlineData("Camera", "RedGain", 64, 64.5)]
        [InlineData("Camera", "GreenGain", 0, -0.5)]
        [InlineData("Camera", "BlueGain", 64, 65)]
        [InlineData("Camera", "OutGain", 64, 65)]
        [InlineData("MVC3000", "Width", 2048, 2049)]
        [InlineData("MVC3000", "Height", 1536, 1537)]
        [InlineData("MVC3000", "OffsetX", 0, -1)]
        [InlineData("MVC3000", "ShutterType", 0, -1)]
        [InlineData("MVC3000", "IntTime", 0, -1)]
        [InlineData("MVC3000", "RedGain", 127.5, 128)]
        [InlineData("MVC3000", "GreenGain", 0, -0.5)]
        [InlineData("MVC3000", "BlueGain", 127, 128)]
        [InlineData("MVC5001", "Width", 2592, 2593)]
        [InlineData("MVC5001", "Height", 1944, 1945)]
        [InlineData("MVC5001", "OffsetY", 0, -1)]
        [InlineData("MVC5001", "ShutterType", 1, 2)]
        [InlineData("MVC5001", "IntTime", 65535, 65536)]
        [InlineData("MVC5001", "RedGain", 0, -1)]
        [InlineData("MVC5001", "GreenGain", 127.5, 128)]
        [InlineData("MVC5001", "BlueGain", 127, 128)]
        public void Setters_KeepTheLimitAndRejectBeyondIt(string kind, string property, double limit, double beyond)
        {
            var gev = Gev.Create(kind, Mac, "127.0.0.2");
            // The limit is accepted; the value just beyond it is rejected and leaves the property
            // at the limit. Limits differ by class, such as a width of 2048 against 2592.
            gev.Set(property, limit);
            Assert.Throws<ArgumentOutOfRangeException>(() => gev.Set(property, beyond));
            Assert.Equal(limit, Convert.ToDouble(gev.Get(property)));
        }

        [Theory]
        [InlineData("MVC3000")]
        [InlineData("MVC5001")]
        public void TotalGain_RoundTripsThroughRawGains_AndRejectsOutOfRange(string kind)
        {
            var wb = Gev.Create(kind, Mac, "127.0.0.2").WhiteBalance;
            // Total gain is raw gain / 8, with bit 6 doubling the value. So 2.0 becomes 16, 1.5
            // becomes 12, and 6.0 becomes 0x58: bit 6 set and 24, giving 24 * 2 / 8 = 6.
            wb.TotalGain = new double3(2.0, 1.5, 6.0);
            Assert.Equal(new[] { 16.0, 12.0, 0x58 }, new[] { wb.GetRawGain(0), wb.GetRawGain(1), wb.GetRawGain(2) });
            var total = wb.TotalGain;
            Assert.Equal(new[] { 2.0, 1.5, 6.0 }, new[] { total.X, total.Y, total.Z });

            // Both rejected triples, one with a channel below 1 and one with a channel above the
            // range, leave the raw red gain at 16.
            Assert.Throws<ArgumentOutOfRangeException>(() => wb.TotalGain = new double3(0.99, 2, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => wb.TotalGain = new double3(2, 2, 9.0));
            Assert.Equal(16.0, wb.GetRawGain(0));
        }

        [Theory]
        [InlineData("MVC3000", "127.0.0.31")]
        [InlineData("MVC5001", "127.0.0.32")]
        public void IncreaseDecreaseAndResetGain_ReachTheCamera(string kind, string ip)
        {
            using (var gev = Gev.Open(kind, ip))
            {
                var wb = gev.WhiteBalance;
                // From the default raw gains of 8, one increase on red and one decrease on blue
                // give 9 and 7. The grab then checks that the device received them.
                Assert.True(wb.IncreaseGain(0));
                Assert.True(wb.DecreaseGain(2));
                Assert.Equal(new[] { 9.0, 8.0, 7.0 }, new[] { wb.GetRawGain(0), wb.GetRawGain(1), wb.GetRawGain(2) });
                Assert.NotEqual(-1, gev.GrabOne(W, H, 9, 8, 7));

                wb.ResetGain();
                Assert.Equal(new[] { 8.0, 8.0, 8.0 }, new[] { wb.GetRawGain(0), wb.GetRawGain(1), wb.GetRawGain(2) });
                Assert.NotEqual(-1, gev.GrabOne(W, H, 8, 8, 8));

                // Only channel indexes 0 to 2 exist; 3 and -1 are rejected.
                Assert.Throws<ArgumentOutOfRangeException>(() => wb.IncreaseGain(3));
                Assert.Throws<ArgumentOutOfRangeException>(() => wb.DecreaseGain(-1));
                Assert.Throws<ArgumentOutOfRangeException>(() => wb.GetRawGain(3));
            }
        }

        [Theory]
        [InlineData("MVC3000", "127.0.0.33")]
        [InlineData("MVC5001", "127.0.0.34")]
        public void SmartGainControl_SearchesToTheTargetAndAppliesIt(string kind, string ip)
        {
            using (var gev = Gev.Open(kind, ip))
            {
                var wb = gev.WhiteBalance;
                var search = wb.CreateSmartGainControl(0);
                // The search starts at the current total gain: a raw value of 8 gives 8 / 8 = 1.0.
                Assert.Equal(1.0, search.CurrentValue);
                for (int step = 0; !search.IsDone; step++)
                {
                    // The loop stops after 20 steps, so a search that never finishes fails instead
                    // of looping forever.
                    Assert.True(step < 20);
                    if (search.CurrentValue < 3.0) search.Higher();
                    else search.Lower();
                }
                Assert.Equal(3.0, search.CurrentValue);
                // When the search is done, its final value 3.0 is applied to the camera as raw 24
                // (24 / 8 = 3), and the grab confirms it.
                Assert.Equal(24.0, wb.GetRawGain(0));
                Assert.NotEqual(-1, gev.GrabOne(W, H, 24, 8, 8));

                Assert.Throws<ArgumentOutOfRangeException>(() => wb.CreateSmartGainControl(3));
            }
        }

        [Fact]
        public void SmartGainControl_SteppingHigher_RaisesTheGainEachStep()
        {
            // No device is opened here; the search runs on a camera object that is only created.
            var search = MVC5001SAC_GE14.Create("127.0.0.2", Mac).CreateSmartGainControl(0);
            for (double last = search.CurrentValue; !search.IsDone; last = search.CurrentValue)
            {
                // Calling only Higher, each step has to raise the value strictly until IsDone
                // becomes true.
                search.Higher();
                Assert.True(search.CurrentValue > last, search.CurrentValue + " after " + last);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Welvaren.Cameras.Sizector3D;

namespace Welvaren.Examples
{
    /// <summary>
    /// The 3D sensor: connect, trigger a few frames and print each one's size and a few heights,
    /// then calibrate at one position and print the coefficients fitted for each head.
    /// </summary>
    static class SensorMode
    {
        public static int Run(string[] args)
        {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 3;
            string root;
            var camera = Connect(out root);
            if (camera == null)
            {
                return 1;
            }
            Console.WriteLine("Connected; frames are {0} x {1} after the defect trim.", camera.ImageWidth, camera.ImageHeight);

            var heights = new float[camera.ImageHeight, camera.ImageWidth];
            int blockID = 0;
            int w = camera.ImageWidth, h = camera.ImageHeight;
            for (int i = 1; i <= frames; i++)
            {
                camera.SoftTriggerOneOnce();
                if (!WaitFor(() => camera.QueryNextFrame3DImageBuffer(ref heights, ref blockID) == 1))
                {
                    Console.WriteLine("Frame {0} did not arrive.", i);
                    return 1;
                }
                Console.WriteLine("Frame {0}: {1} x {2}, heights: top left {3:F3}, centre {4:F3}, bottom right {5:F3}",
                    i, heights.GetLength(1), heights.GetLength(0), heights[0, 0], heights[h / 2, w / 2], heights[h - 1, w - 1]);
            }

            // In calibration mode the worker fits each head's surface before it keeps the frame.
            camera.PositionX = 0;
            camera.PositionY = 0;
            camera.EnableCorrect = true;
            camera.SoftTriggerOneOnce();
            bool calibrated = WaitFor(() => camera.QueryNextFrame3DImageBuffer(ref heights, ref blockID) == 1);
            camera.SaveParams();
            camera.EnableCorrect = false;
            var line = calibrated ? File.ReadAllLines(root + "\\CorrectParams.p").LastOrDefault(l => l.StartsWith("0, 0 >")) : null;
            if (line == null)
            {
                Console.WriteLine("Calibration failed.");
                return 1;
            }
            var coefficients = line.Split('>')[1].Split(',');
            Console.WriteLine("Calibration at (0, 0), terms 1, x, y, x², xy, y², x³, x²y, xy², y³:");
            for (int head = 0; head * 10 < coefficients.Length; head++)
                Console.WriteLine("  head {0}: {1}", head, string.Join(" ", coefficients.Skip(head * 10).Take(10).Select(c => c.Trim())));

            camera.Dispose();
            return 0;
        }

        /// <summary>
        /// Connects to the sensor (calibration files in %HLAOI_ROOT%, $TMP/hlaoi when unset) and
        /// starts a soft-triggered scan of world heights; null when no sensor is connected.
        /// </summary>
        internal static SizectorCamera Connect(out string root)
        {
            root = Environment.GetEnvironmentVariable("HLAOI_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "hlaoi");
                Environment.SetEnvironmentVariable("HLAOI_ROOT", root);
            }
            Directory.CreateDirectory(root);

            var camera = SizectorCamera.Current;
            if (!camera.Isopen)
            {
                Console.WriteLine("No 3D sensor connected.");
                return null;
            }
            camera.Version = 1;
            camera.HeightDataType = 1;
            camera.SoftTrigger();
            camera.StartScan();
            return camera;
        }

        internal static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}

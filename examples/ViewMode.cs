using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Welvaren.Cameras.Sizector3D;

namespace Welvaren.Examples
{
    /// <summary>
    /// The 3D views: take one frame from the 3D sensor, put its heights and colours into
    /// View3DData.Current and show it in the window "Welvaren.3DView", as the flat colour view
    /// (ShowViewDll, left) and the 3D view (View3D, right). With SECONDS the Close button is
    /// clicked after that many seconds; without, the window stays until it is closed.
    /// </summary>
    static class ViewMode
    {
        const string Title = "Welvaren.3DView";

        public static int Run(string[] args)
        {
            double seconds = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 0;
            var camera = SensorMode.Connect(out _);
            if (camera == null)
            {
                return 1;
            }
            int w = camera.ImageWidth, h = camera.ImageHeight, blockID = 0;
            var heights = new float[h, w];
            var colour = new byte[w * h * 4];
            camera.SoftTriggerOneOnce();
            if (!SensorMode.WaitFor(() => camera.QueryNextFrame3DImageBuffer(ref heights, ref blockID) == 1)
                || !SensorMode.WaitFor(() => camera.QueryNextFrame2DColorImage(ref colour, ref blockID) == 1))
            {
                Console.WriteLine("No frame arrived.");
                return 1;
            }

            // Heights go to the views as raw steps above the lowest point: raw 0 means no point.
            var valid = heights.Cast<float>().Where(z => !float.IsNaN(z)).ToArray();
            float min = valid.Min(), max = valid.Max();
            double zInc = (max - min) / 65533.0;
            var data = View3DData.Current;
            data.dataWidth = w;
            data.dataHeight = h;
            data.dataZList = heights.Cast<float>().Select(z => float.IsNaN(z) ? (ushort)0 : (ushort)Math.Max(1, Math.Round((z - min) / zInc))).ToList();
            data.dataRGBAList = colour.ToList();
            data.isHasRGBData = true;
            data.minHeightValue = min;
            data.maxHeightValue = max;
            data.zInc = zInc;
            data.dataViewStr = string.Format(CultureInfo.InvariantCulture, "T {0:F2} H {1:F2}", 5.0, max);
            Console.WriteLine("Frame {0} x {1}, heights {2:F3} to {3:F3}, labels \"{4}\".", w, h, min, max, data.dataViewStr);

            var form = new Form { Text = Title, ClientSize = new Size(1240, 930) };
            var flat = new ShowViewDll { Dock = DockStyle.Left, Width = 512 };
            View3D.Current.Dock = DockStyle.Fill;
            form.Controls.Add(View3D.Current);
            form.Controls.Add(flat);
            form.Shown += (sender, e) =>
            {
                flat.ShowView(w, h);
                View3D.Current.ShowView(w, h);
            };
            if (seconds > 0)
            {
                var timer = new System.Windows.Forms.Timer { Interval = (int)(seconds * 1000) };
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    Console.WriteLine("Clicking Close.");
                    // The button acts on a mouse click; this raises it as a click does.
                    var close = View3D.Current.Controls.Find("CloseBTN", true)[0];
                    typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(close, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                };
                timer.Start();
            }
            Application.Run(form);
            Console.WriteLine("The window {0} closed.", Title);

            camera.Dispose();
            return 0;
        }
    }
}

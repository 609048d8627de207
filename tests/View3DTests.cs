/*
 * Shows View3D.Current and ShowViewDll docked in forms and checks the MPDisplayer3D frame each
 * builds from View3DData.Current. That shared 4 x 3 dataset has heights and colour bytes that
 * encode each point's index. Show docks and pumps window messages; Close disposes the form. The
 * tests reach inner controls by their designer names and raise mouse and click handlers through
 * reflection. View3D.Current, View3DData.Current and ShowViewDll's static fields live across
 * tests, so tests reset flags and ranges in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MPSizectorS_DotNet;
using Welvaren.Cameras.Sizector3D;
using Xunit;

namespace Welvaren.Tests
{
    /// <summary>
    /// View3D.Current and ShowViewDll in a window titled "Welvaren.3DView", as the program shows
    /// them, on a 4 x 3 frame in View3DData.Current. Runs under an X display (xvfb-run).
    /// </summary>
    public class View3DTests
    {
        const string Title = "Welvaren.3DView";
        const int W = 4, H = 3, N = W * H;

        /// <summary>Heights 101.. and RGBA bytes 0.. in point order, so every value tells its place.</summary>
        static View3DData Data(ushort firstZ = 101)
        {
            var data = View3DData.Current;
            data.dataWidth = W;
            data.dataHeight = H;
            // Heights run firstZ to firstZ + 11 and RGBA bytes run 0 to 47, one group of four per
            // point.
            data.dataZList = Enumerable.Range(firstZ, N).Select(z => (ushort)z).ToList();
            data.dataRGBAList = Enumerable.Range(0, 4 * N).Select(b => (byte)b).ToList();
            data.isHasRGBData = true;
            data.minHeightValue = -2;
            data.maxHeightValue = 3;
            data.zInc = 0.25;
            data.rotateMode = 0;
            data.scale = 1.5f;
            data.dipangle = -15;
            // UpdateViewLab splits this string at its first H between the threshold and
            // actual-height labels.
            data.dataViewStr = "T 1.20 H 3.40 H";
            return data;
        }

        static void Pump(Func<bool> done = null)
        {
            var watch = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                if (done != null && done())
                    return;
                System.Threading.Thread.Sleep(10);
            } while (watch.ElapsedMilliseconds < (done == null ? 100 : 5000));
        }

        /// <summary>Shows the controls docked in a window; View3D.Current leaves the window as it closes.</summary>
        static Form Show(string title, Control control, int width = 1024, int height = 768)
        {
            var form = new Form { Text = title, ClientSize = new Size(width, height) };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            // The shared View3D.Current is taken out before the form disposes its children, so
            // closing the window does not dispose it.
            form.FormClosed += (sender, e) => form.Controls.Remove(View3D.Current);
            form.Show();
            Pump();
            return form;
        }

        static void Close(Form form)
        {
            // Dispose also runs on a form the view already closed, and disposing twice is
            // harmless.
            if (!form.IsDisposed)
                form.Close();
            form.Dispose();
        }

        static T Find<T>(Control parent, string name) where T : Control
        {
            // The search is recursive, and Single throws unless exactly one control has the name.
            return (T)parent.Controls.Find(name, true).Single();
        }

        static MPDisplayer3D Displayer(Control view)
        {
            // The displayer is the first child of the DisplayPnl panel.
            return (MPDisplayer3D)Find<Panel>(view, "DisplayPnl").Controls[0];
        }

        /// <summary>Raises a protected event method the way the window system does for a mouse action.</summary>
        static void Raise(Control control, string method, EventArgs args)
        {
            // OnMouseClick, OnClick and OnMouseDoubleClick are protected, so they are invoked by
            // reflection with the given arguments.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        static MouseEventArgs LeftClick(int clicks)
        {
            return new MouseEventArgs(MouseButtons.Left, clicks, 5, 5, 0);
        }

        /// <summary>The frame holds the data: Z, then R, G, B planes and white from the RGBA bytes.</summary>
        static void AssertFrame(ManagedDataFrameFixZMapSimpleStruct frame, float pixelSize, ushort firstZ = 101)
        {
            Assert.Equal(W, frame.FrameInfo.DataInfo.XPixResolution);
            Assert.Equal(H, frame.FrameInfo.DataInfo.YPixResolution);
            Assert.Equal(Enumerable.Range(firstZ, N).Select(z => (ushort)z), frame.Z);
            for (int i = 0; i < N; i++)
            {
                // Point i's R, G and B sit in three planes at i, i + N and i + 2N, and its alpha
                // byte becomes white. For example, i = 1 gives 4, 5, 6 and white 7.
                Assert.Equal(new[] { 4 * i, 4 * i + 1, 4 * i + 2 }, new[] { frame.AuxiliaryRGB[i], frame.AuxiliaryRGB[i + N], frame.AuxiliaryRGB[i + 2 * N] }.Select(b => (int)b));
                Assert.Equal(4 * i + 3, frame.AuxiliaryWhite[i]);
            }
            var scale = frame.FrameInfo.PostProcessSettings.PointScaleSetting;
            // The extent is pixel size times point count, and the origin is centred. With 0.011,
            // XMax is 0.044 and X0Pos is -0.022. Z0Pos and ZIncrement come from minHeightValue -2
            // and zInc 0.25.
            Assert.Equal(pixelSize * W, frame.FrameInfo.DeviceInfo.XMax, 5);
            Assert.Equal(pixelSize * H, frame.FrameInfo.DeviceInfo.YMax, 5);
            Assert.Equal(-pixelSize * W / 2, scale.X0Pos, 5);
            Assert.Equal(-pixelSize * H / 2, scale.Y0Pos, 5);
            Assert.Equal(-2f, scale.Z0Pos);
            Assert.Equal(0.25f, scale.ZIncrement);
        }

        [Fact]
        public void View3DShowViewDisplaysTheFrameFromTheData()
        {
            Data();
            var form = Show(Title, View3D.Current);
            try
            {
                // With these arguments, the frame is built at a pixel size of 0.011 and shown with
                // the RGB bitmap texture.
                View3D.Current.ShowView(5328, 3040);
                var displayer = Displayer(View3D.Current);
                AssertFrame(displayer.Frame, 0.011f);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.Bitmap, displayer.ModelTexture);
                Assert.Equal(Auxiliary2DTypeEnum.DATAKIND_TXEXTURE_RGB, displayer.TextureImageChannel);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void View3DRadioButtonsRedrawWithTheirTextureAndRange()
        {
            Data();
            var form = Show(Title, View3D.Current);
            try
            {
                var displayer = Displayer(View3D.Current);
                // radioButton2 switches to the height-image texture with a colour range of 0 to 5,
                // given min -2 and max 3.
                Find<RadioButton>(View3D.Current, "radioButton2").PerformClick();
                AssertFrame(displayer.Frame, 0.011f);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.MODELTEXTURE_HEIGHTIMAGE, displayer.ModelTexture);
                Assert.Equal(new[] { 0f, 5f }, new[] { displayer.ColorDepthImageMin, displayer.ColorDepthImageMax });

                // Changing the data before clicking radioButton1 shows that the button rebuilds
                // the frame from the current data, and that the radio buttons exclude each other.
                Data(201);
                Find<RadioButton>(View3D.Current, "radioButton1").PerformClick();
                AssertFrame(displayer.Frame, 0.011f, 201);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.Bitmap, displayer.ModelTexture);
                Assert.False(Find<RadioButton>(View3D.Current, "radioButton2").Checked);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void View3DRotateModePicksTheDisplayerMode()
        {
            var data = Data();
            var displayer = Displayer(View3D.Current);
            try
            {
                // rotateMode 1 maps to RotateMode3, 2 to RotateMode2 and 0 to RotateMode1. The
                // finally block restores 0 for later tests.
                data.rotateMode = 1;
                View3D.Current.ShowView(5328, 3040);
                Assert.Equal(MPDisplayer3D.RotateModeEnumType.RotateMode3, displayer.RotateMode);
                data.rotateMode = 2;
                View3D.Current.ShowView(5328, 3040);
                Assert.Equal(MPDisplayer3D.RotateModeEnumType.RotateMode2, displayer.RotateMode);
                data.rotateMode = 0;
                View3D.Current.ShowView(5328, 3040);
                Assert.Equal(MPDisplayer3D.RotateModeEnumType.RotateMode1, displayer.RotateMode);
            }
            finally
            {
                data.rotateMode = 0;
            }
        }

        [Fact]
        public void View3DCloseClosesOnlyTheWindowWithItsTitle()
        {
            Data();
            // A second window with another title must stay open.
            var other = Show("Welvaren.Main", new Panel());
            var form = Show(Title, View3D.Current);
            try
            {
                // The close button closes only the window titled Welvaren.3DView. Thanks to the
                // FormClosed handler in Show, View3D.Current survives.
                Raise(Find<Button>(View3D.Current, "CloseBTN"), "OnMouseClick", LeftClick(1));
                Pump(() => form.IsDisposed);
                Assert.True(form.IsDisposed);
                Assert.False(other.IsDisposed);
                Assert.False(View3D.Current.IsDisposed);
            }
            finally
            {
                Close(form);
                Close(other);
            }
        }

        /// <summary>A ShowViewDll in its window, with blockType back at 0.011 and the RGB texture.</summary>
        static ShowViewDll NewShowViewDll(out Form form, int width = 512, int height = 512)
        {
            Data();
            var view = new ShowViewDll();
            // Resets the instance range and pixel size and the static RGB flag, which earlier
            // tests may have changed.
            view.SetMaxAndMinValue(5f, -20f, 0.011);
            ShowViewDll.isRGBImage = true;
            form = Show(Title, view, width, height);
            return view;
        }

        [Fact]
        public void ShowViewDllShowViewDisplaysRgbFrameWithViewMatrix()
        {
            Form form;
            var view = NewShowViewDll(out form);
            try
            {
                view.ShowView(5328, 3040);
                var displayer = Displayer(view);
                AssertFrame(displayer.Frame, 0.011f);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.Bitmap, displayer.ModelTexture);
                // Zoom is W * 0.004 * scale = 4 * 0.004 * 1.5 = 0.024, and the X rotation is the
                // data's dipangle.
                Assert.Equal(W * 0.004f * 1.5f, displayer.ViewMatrix.Zoom, 5);
                Assert.Equal(-15f, displayer.ViewMatrix.ObjXRotDeg);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void ShowViewDllCheckBoxRedrawsWithDepthTextureAndBack()
        {
            Form form;
            var view = NewShowViewDll(out form);
            try
            {
                view.ShowView(5328, 3040);
                var displayer = Displayer(view);
                var box = Find<CheckBox>(view, "skinCheckBox1");
                var before = displayer.Frame;
                // Each click toggles the box and rebuilds the frame as a new object. Checked gives
                // the colour-depth texture with range -1 to 10; unchecked returns to the bitmap.
                Raise(box, "OnClick", EventArgs.Empty);
                Assert.True(box.Checked);
                Assert.NotSame(before, displayer.Frame);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.ColorImageDepth, displayer.ModelTexture);
                Assert.Equal(new[] { -1f, 10f }, new[] { displayer.ColorDepthImageMin, displayer.ColorDepthImageMax });

                Raise(box, "OnClick", EventArgs.Empty);
                Assert.False(box.Checked);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.Bitmap, displayer.ModelTexture);
            }
            finally
            {
                // The clicks change the static RGB flag, so it is restored for later tests.
                ShowViewDll.isRGBImage = true;
                Close(form);
            }
        }

        [Fact]
        public void ShowViewDllDoubleClickSwitchesTextureForTheNextShowView()
        {
            Form form;
            var view = NewShowViewDll(out form);
            try
            {
                view.ShowView(5328, 3040);
                var displayer = Displayer(view);
                var panel = Find<Panel>(view, "DisplayPnl");
                // A double click only changes what the next ShowView draws. Two double clicks
                // return to the bitmap.
                Raise(panel, "OnMouseDoubleClick", LeftClick(2));
                view.ShowView(5328, 3040);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.ColorImageDepth, displayer.ModelTexture);
                Raise(panel, "OnMouseDoubleClick", LeftClick(2));
                view.ShowView(5328, 3040);
                Assert.Equal(MPDisplayer3D.MPModelTextureType.Bitmap, displayer.ModelTexture);
            }
            finally
            {
                ShowViewDll.isRGBImage = true;
                Close(form);
            }
        }

        [Fact]
        public void ShowViewDllExtentFollowsSetMaxAndMinValue()
        {
            Form form;
            var view = NewShowViewDll(out form);
            var displayer = Displayer(view);
            try
            {
                // The static overload sets the static height range. Its third argument scales the
                // 0.011 pixel size: 1 keeps 0.011 and 2 gives 0.022. The instance overload sets
                // the pixel size itself, here 0.05.
                ShowViewDll.SetMaxAndMinValue(4f, -1f, 1);
                view.ShowView(5328, 3040);
                Assert.Equal(0.011f * W, displayer.Frame.FrameInfo.DeviceInfo.XMax, 5);
                Assert.Equal(new[] { 4f, -1f }, new[] { ShowViewDll.maxHeightValue, ShowViewDll.minHeightValue });

                ShowViewDll.SetMaxAndMinValue(5f, -20f, 2);
                view.ShowView(5328, 3040);
                AssertFrame(displayer.Frame, 0.022f);

                view.SetMaxAndMinValue(5f, -20f, 0.05);
                view.ShowView(5328, 3040);
                AssertFrame(displayer.Frame, 0.05f);
            }
            finally
            {
                // Restores the pixel size and range so later tests start from 0.011.
                view.SetMaxAndMinValue(5f, -20f, 0.011);
                Close(form);
            }
        }

        [Fact]
        public void UpdateViewLabSplitsAtTheFirstH()
        {
            Form form;
            var view = NewShowViewDll(out form);
            try
            {
                // "T 1.20 H 3.40 H" splits before its first H into "T 1.20 " and "H 3.40 H".
                view.UpdateViewLab();
                Assert.Equal("T 1.20 ", Find<Label>(view, "ThresholdValues").Text);
                Assert.True(Find<Label>(view, "ThresholdValues").Visible);
                Assert.Equal("H 3.40 H", Find<Label>(view, "ActualHeightValue").Text);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void UpdateViewLabHidesThresholdForEmptyAndClearsBothWithoutLeadingText()
        {
            Form form;
            var view = NewShowViewDll(out form);
            var actual = Find<Label>(view, "ActualHeightValue");
            try
            {
                view.UpdateViewLab();
                // An empty string hides the threshold label and leaves the actual-height text as
                // it was.
                View3DData.Current.dataViewStr = "";
                view.UpdateViewLab();
                Assert.False(Find<Label>(view, "ThresholdValues").Visible);
                Assert.Equal("H 3.40 H", actual.Text);

                // Text that begins with H, or has no H, clears both labels and leaves the
                // threshold label visible.
                foreach (var text in new[] { "H 3.40", "T 1.20" })
                {
                    View3DData.Current.dataViewStr = text;
                    view.UpdateViewLab();
                    Assert.True(Find<Label>(view, "ThresholdValues").Visible);
                    Assert.Equal("", Find<Label>(view, "ThresholdValues").Text);
                    Assert.Equal("", actual.Text);
                }
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void ShowViewDllKeepsTheLastFrameWhenTheDataIsShortButUpdatesLabels()
        {
            Form form;
            var view = NewShowViewDll(out form);
            try
            {
                view.ShowView(5328, 3040);
                var displayer = Displayer(view);
                var before = displayer.Frame;
                // With one height removed, the data holds 11 of 12 points. ShowView keeps the
                // previous frame object but still updates the labels from "T 9 H 8".
                View3DData.Current.dataZList.RemoveAt(N - 1);
                View3DData.Current.dataViewStr = "T 9 H 8";
                view.ShowView(5328, 3040);
                Assert.Same(before, displayer.Frame);
                Assert.Equal("T 9 ", Find<Label>(view, "ThresholdValues").Text);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void ShowViewsDrawDepthOnlyDataWithoutColour()
        {
            Form form;
            var view = NewShowViewDll(out form);
            try
            {
                foreach (var colour in new[] { null, new List<byte>() })
                {
                    // With colour null or empty, only heights are drawn. ShowViewDll uses the
                    // colour-depth texture and View3D the height image, both with a range of 0 to
                    // 1.
                    Data(301).dataRGBAList = colour;
                    view.ShowView(5328, 3040);
                    var displayer = Displayer(view);
                    Assert.Equal(Enumerable.Range(301, N).Select(z => (ushort)z), displayer.Frame.Z);
                    Assert.Equal(MPDisplayer3D.MPModelTextureType.ColorImageDepth, displayer.ModelTexture);
                    Assert.Equal(new[] { 0f, 1f }, new[] { displayer.ColorDepthImageMin, displayer.ColorDepthImageMax });

                    View3D.Current.ShowView(5328, 3040);
                    displayer = Displayer(View3D.Current);
                    Assert.Equal(Enumerable.Range(301, N).Select(z => (ushort)z), displayer.Frame.Z);
                    Assert.Equal(MPDisplayer3D.MPModelTextureType.MODELTEXTURE_HEIGHTIMAGE, displayer.ModelTexture);
                    Assert.Equal(new[] { 0f, 1f }, new[] { displayer.ColorDepthImageMin, displayer.ColorDepthImageMax });
                }
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void EachShowViewDllDrawsIntoItsOwnDisplayer()
        {
            Form form;
            var first = NewShowViewDll(out form);
            var second = new ShowViewDll();
            try
            {
                first.ShowView(5328, 3040);
                AssertFrame(Displayer(first).Frame, 0.011f);
                // A ShowViewDll that was never shown has no frame, so the two views do not share a
                // displayer. The second is disposed by hand because no form owns it.
                Assert.Null(Displayer(second).Frame);
            }
            finally
            {
                second.Dispose();
                Close(form);
            }
        }

        [Fact]
        public void ResetWindowSizeSplitsTheParentBetweenLabelsAndDisplay()
        {
            Form form;
            var view = NewShowViewDll(out form, 800, 600);
            try
            {
                // After resizing to 512 x 512, each label takes half the width and 24 pixels of
                // height, and the display takes the remaining 512 - 24 = 488.
                form.ClientSize = new Size(512, 512);
                Pump();
                view.ResetWindowSize();
                Assert.Equal(new Rectangle(0, 0, 256, 24), Find<Label>(view, "ThresholdValues").Bounds);
                Assert.Equal(new Rectangle(256, 0, 256, 24), Find<Label>(view, "ActualHeightValue").Bounds);
                Assert.Equal(new Rectangle(0, 24, 512, 488), Find<Panel>(view, "DisplayPnl").Bounds);
            }
            finally
            {
                Close(form);
            }
        }
    }
}

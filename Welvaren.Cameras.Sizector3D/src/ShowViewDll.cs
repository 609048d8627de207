/*
 * A WinForms control that turns the height map in View3DData.Current into a frame for the
 * MPSizectorS 3D displayer and shows it, with a top strip of two labels cut from a data-view
 * string. ShowView copies Z values into a ManagedDataFrameFixZMapSimpleStruct, plus colour and a
 * fourth byte when RGBA data exists. It sets X/Y extents and offsets from the static blockType and
 * the data size, runs Utils.PostProcessMend, displays the frame and replaces the view matrix.
 * Height limits, block sizes and the texture mode are static, so they are shared by every
 * instance, and the SetMaxAndMinValue overloads must run before the ShowView they should affect.
 * The check box and a double click flip isRGBImage, and the layout methods keep a 24-pixel label
 * strip above the display panel.
 */
using CCWin;
using CCWin.SkinControl;
using MPSizectorS_DotNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welvaren.Cameras.Sizector3D
{
    public class ShowViewDll : UserControl, IDisposable
    {
        private const int WM_USER = 1024;
        /// <summary>
        /// Windows message 0x0010, which asks a window to close; pictureBox1_Click sends it.
        /// </summary>
        private const int WM_CLOSE = 16;
        /// <summary>
        /// Copied from View3DData.Current on every ShowView and cleared there when the RGBA list is
        /// null or empty; picks the colour branch or the Z-only branch.
        /// </summary>
        public static bool isHasRGBData = false;
        public static List<ushort> dataZList = new List<ushort>();
        /// <summary>
        /// Both limits are set by the SetMaxAndMinValue overloads; only the Z-only branch of
        /// ShowView reads minHeightValue (as Z0Pos).
        /// </summary>
        public static float maxHeightValue = 5.0f;
        public static float minHeightValue = -20f;
        public static float blockImageWidth = 5328f;
        public static float blockImageHeight = 3040f;
        /// <summary>
        /// True gives a Bitmap texture and false a depth-colour texture, but only in the colour
        /// branch; being static, toggling it in one control changes every instance.
        /// </summary>
        public static bool isRGBImage = true;
        /// <summary>
        /// Spacing per data pixel: multiplied by the data width or height it gives the X/Y extent,
        /// e.g. 0.011 × 1000 columns = 11 units.
        /// </summary>
        static float blockType = 0.011f;
        /// <summary>
        /// The last block size passed to ShowView, reused when the check box forces a redraw.
        /// </summary>
        public static float currentImageblockSizeX = 5328f;
        public static float currentImageblockSizeY = 3040f;

        private IContainer components;
        private Panel DisplayPnl;
        public bool isShowSetting = false;
        private SkinCheckBox skinCheckBox1;
        private Label ActualHeightValue;
        /// <summary>
        /// Each panel draws into its own displayer.
        /// </summary>
        private MPDisplayer3D DisplayModule;
        protected internal Label ThresholdValues;

        private Panel panelTop;
        public int dataWidth;
        public int dataHeight;

        public static byte[] dataRGBA;
        /// <summary>
        /// Interleaved RGBA bytes, four per pixel, replaced from View3DData.Current on every
        /// ShowView.
        /// </summary>
        public static List<byte> dataRGBAList;

        public static ushort[] dataZ;


        /// <summary>
        /// ANSI SendMessage; its return value is ignored by the only caller.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessageA")]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// A null class name matches a window of any class that has the given title.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// InitializeComponent must run first, because WindowReset reads DisplayPnl.Parent, which
        /// is only set once the designer code has added the panel to this control.
        /// </summary>
        public ShowViewDll()
        {
            Trace.WriteLine("WELVAREN AOI ====> ShowViewDll Start");
            this.InitializeComponent();
            WindowReset();


            // The displayer is made in code and docked inside DisplayPnl; the Logarithmic channel
            // set here is replaced by External_Exposure1 on the first ShowView.
            DisplayModule = new MPDisplayer3D();
            DisplayModule.Parent = DisplayPnl;
            DisplayModule.Dock = DockStyle.Fill;
            DisplayModule.TextureImageChannel = Auxiliary2DTypeEnum.Logarithmic;
            DisplayModule.SettingVisible = false;
        }

        public static void SetMaxAndMinValue(float max, float min)
        {
            maxHeightValue = max;
            minHeightValue = min;
        }

        /// <summary>
        /// Version 2 doubles the current blockType, so the doubling compounds: two calls turn 0.011
        /// into 0.044.
        /// </summary>
        public static void SetMaxAndMinValue(float max, float min, int Version)
        {
            maxHeightValue = max;
            minHeightValue = min;
            if (Version == 2)
            {
                blockType = blockType * 2;
            }
        }

        /// <summary>
        /// Replaces blockType outright with the zoom value, which undoes any earlier doubling.
        /// </summary>
        public void SetMaxAndMinValue(float max, float min, double Zoom3DView)
        {
            maxHeightValue = max;
            minHeightValue = min;
            blockType = (float)Zoom3DView;
        }

        /// <summary>
        /// All input comes from View3DData.Current; the arguments are recorded and only the Z-only
        /// branch uses them for XMax/YMax. Any exception, such as a list shorter than Width ×
        /// Height, is traced and the previous display stays.
        /// </summary>
        public void ShowView(float imageblockSizeX, float imageblockSizeY)
        {
            try
            {
                currentImageblockSizeX = imageblockSizeX;
                currentImageblockSizeY = imageblockSizeY;
                isHasRGBData = View3DData.Current.isHasRGBData;


                blockImageWidth = imageblockSizeX;
                blockImageHeight = imageblockSizeY;



                // The ushort casts keep only the low 16 bits, so data sizes must stay below 65536.
                ushort Width = (ushort)View3DData.Current.dataWidth;
                ushort Height = (ushort)View3DData.Current.dataHeight;
                // Size of one colour plane: AuxiliaryRGB holds R in [0,N), G in [N,2N) and B in
                // [2N,3N).
                int OnePieceSize = Width * Height;

                // An empty or missing RGBA list forces the Z-only branch even when View3DData
                // reported RGB data.
                if (View3DData.Current.dataRGBAList == null || View3DData.Current.dataRGBAList.Count <= 0)
                {
                    isHasRGBData = false;
                }

                UpdateViewLab();

                ManagedDataFrameFixZMapSimpleStruct DataFrame = new ManagedDataFrameFixZMapSimpleStruct();
                DataFrame.FrameInfo.DataInfo.DataFormat = DataFormatType.Single_Channel_with_External_Exposure;
                DataFrame.FrameInfo.DataInfo.XPixResolution = Width;
                DataFrame.FrameInfo.DataInfo.YPixResolution = Height;
                DataFrame.Z = new ushort[Width * Height];
                DataFrame.AuxiliaryWhite = new byte[Width * Height];
                DataFrame.AuxiliaryRGB = new byte[3 * Width * Height];

                dataZList = View3DData.Current.dataZList;
                dataRGBAList = View3DData.Current.dataRGBAList;


                // Sets the two lowest bits of ExternalExposureEnable, keeping whatever other bits
                // the new struct holds.
                DataFrame.FrameInfo.ExternalExposureSettings.ExternalExposureEnable |= 1;
                DataFrame.FrameInfo.ExternalExposureSettings.ExternalExposureEnable |= 2;


                if (isHasRGBData)
                {
                    int count = 0;
                    // Only count indexes the arrays, so the two loops just copy the first Width ×
                    // Height entries in list order.
                    for (int h = 0; h < Width; h++)
                    {
                        for (int v = 0; v < Height; v++)
                        {

                            DataFrame.Z[count] = dataZList[count];
                            // Pixel 10, for example, reads bytes 40 to 43: R goes to
                            // AuxiliaryRGB[10], G to [10+N], B to [10+2N] and the fourth byte to
                            // AuxiliaryWhite[10].
                            int rgbaIndex = count * 4;
                            DataFrame.AuxiliaryRGB[count + OnePieceSize * 0] = dataRGBAList[rgbaIndex + 0];
                            DataFrame.AuxiliaryRGB[count + OnePieceSize * 1] = dataRGBAList[rgbaIndex + 1];
                            DataFrame.AuxiliaryRGB[count + OnePieceSize * 2] = dataRGBAList[rgbaIndex + 2];
                            DataFrame.AuxiliaryWhite[count] = dataRGBAList[rgbaIndex + 3];
                            count = count + 1;
                        }
                    }


                    // With blockType 0.011 and 1000 columns: XMax = 11, X0Pos = -5.5 (centring the
                    // cloud on the origin), XIncrement = 11 / 65535.
                    DataFrame.FrameInfo.DeviceInfo.XMax = blockType * View3DData.Current.dataWidth * 1f;
                    DataFrame.FrameInfo.DeviceInfo.YMax = blockType * View3DData.Current.dataHeight * 1f;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.X0Pos = -blockType * View3DData.Current.dataWidth / 2;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.Y0Pos = -blockType * View3DData.Current.dataHeight / 2;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.XIncrement = blockType * View3DData.Current.dataWidth / 65535f;  //每个像素乘一级距离
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.YIncrement = blockType * View3DData.Current.dataHeight / 65535f;
                    // This branch takes the Z origin from View3DData.Current.minHeightValue, the
                    // Z-only branch from the static minHeightValue.
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.Z0Pos = (float)View3DData.Current.minHeightValue;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.ZIncrement = (float)View3DData.Current.zInc;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.XReserved = float.NaN;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.YReserved = float.NaN;
                    Utils.PostProcessMend(DataFrame, 5U, 1U, false, 0u, 0u, 3);

                    DisplayModule.Display(DataFrame);

                    // The Bitmap texture shows the copied colour planes; otherwise depth is
                    // coloured over -1 to 10.
                    if (isRGBImage)
                    {
                        DisplayModule.ModelTexture = MPDisplayer3D.MPModelTextureType.Bitmap;
                    }
                    else
                    {
                        DisplayModule.ColorDepthImageMax = 10.0f;
                        DisplayModule.ColorDepthImageMin = -1.0f;
                        DisplayModule.ModelTexture = MPDisplayer3D.MPModelTextureType.ColorImageDepth;
                    }
                    // Both branches finish with the External_Exposure1 channel, no normal vectors
                    // and no display filter.
                    DisplayModule.TextureImageChannel = Auxiliary2DTypeEnum.External_Exposure1;
                    DisplayModule.UseNormVector = false;
                    DisplayModule.EnableDisplayFilter = false;
                }
                else
                {
                    // Same straight copy as the colour branch, Z only; the colour and fourth-byte
                    // arrays stay zero.
                    int count = 0;
                    for (int i = 0; i < Width; i++)
                    {
                        for (int j = 0; j < Height; j++)
                        {
                            DataFrame.Z[count] = dataZList[count];
                            count = count + 1;
                        }
                    }

                    // Example: block width 5328 over 1000 columns gives cutLevelX = 5.328 × 1.7 =
                    // 9.0576, so XMax = 45 / 9.0576 × 2 ≈ 9.94.
                    float cutLevelX = imageblockSizeX / View3DData.Current.dataWidth * 1.7f;
                    float cutLevelY = imageblockSizeY / View3DData.Current.dataHeight * 1.7f;
                    DataFrame.FrameInfo.DeviceInfo.XMax = (45) / cutLevelX * 2;
                    DataFrame.FrameInfo.DeviceInfo.YMax = (30) / cutLevelY * 2;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.X0Pos = -blockType * View3DData.Current.dataWidth / 2;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.Y0Pos = -blockType * View3DData.Current.dataHeight / 2;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.XIncrement = blockType * View3DData.Current.dataWidth / 65535f;  //每个像素乘一级距离
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.YIncrement = blockType * View3DData.Current.dataHeight / 65535f;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.Z0Pos = minHeightValue;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.ZIncrement = (float)View3DData.Current.zInc;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.XReserved = float.NaN;
                    DataFrame.FrameInfo.PostProcessSettings.PointScaleSetting.YReserved = float.NaN;
                    Utils.PostProcessMend(DataFrame, 5U, 1U, false, 0u, 0u, 3);
                    DisplayModule.Display(DataFrame);


                    // Depth colouring here spans 0 to 1 instead of the colour branch's -1 to 10.
                    DisplayModule.ColorDepthImageMin = 0.0f;
                    DisplayModule.ColorDepthImageMax = 1.0f;
                    DisplayModule.ModelTexture = MPDisplayer3D.MPModelTextureType.ColorImageDepth;
                    DisplayModule.TextureImageChannel = Auxiliary2DTypeEnum.External_Exposure1;
                    DisplayModule.UseNormVector = false;
                    DisplayModule.EnableDisplayFilter = false;
                }

                // Example: 1000 columns × 0.004 × scale 1 gives a zoom of 4.
                float blockZoomSize = View3DData.Current.dataWidth * 0.004f * View3DData.Current.scale;

                // A new matrix every call: only the object's X rotation (dipangle) is kept, and
                // every other angle and translation is zero.
                DisplayModule.ViewMatrix = new MPDisplayer3D.ViewMatrixStruct { 
                    Zoom = blockZoomSize,
                    YTrans = 0, 
                    XTrans = 0, 
                    ObjXRotDeg = View3DData.Current.dipangle, 
                    ObjZRotDeg = 0,
                    ObjYRotDeg = 0,
                    EyeXRotDeg = 0, 
                    EyeZRotDeg = 0,
                    EyeYRotDeg = 0
                };
                DisplayModule.Invalidate();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI Welvaren.Cameras.Sizector3D ===> View3D Exception:" + ex);
            }
        }

        /// <summary>
        /// Splits dataViewStr at its first 'H': "T:5 H:3.2" puts "T:5 " on the left label and
        /// "H:3.2" on the right. With no 'H', or 'H' first, both labels go blank; an empty string
        /// only hides the left label and leaves the right label's old text.
        /// </summary>
        public void UpdateViewLab()
        {
            if (string.IsNullOrEmpty(View3DData.Current.dataViewStr))
            {
                this.ThresholdValues.Visible = false;
                return;
            }
            // Unequal label widths mean the strip has not been laid out for the current size yet.
            if (ActualHeightValue.Width != ThresholdValues.Width)
            {
                this.ResetWindowSize();
            }
            this.ThresholdValues.Visible = true;
            int valueIndex = View3DData.Current.dataViewStr.IndexOf('H');
            string ThresholdValuesStr = "";
            string ActualHeightValueStr = "";
            if(valueIndex > 0)
            {
                ThresholdValuesStr = View3DData.Current.dataViewStr.Substring(0, valueIndex);
                ActualHeightValueStr = View3DData.Current.dataViewStr.Substring(valueIndex);
            }
            this.ThresholdValues.Text = ThresholdValuesStr;
            this.ActualHeightValue.Text = ActualHeightValueStr;
        }

        /// <summary>
        /// Looks for a top-level window titled "Welvaren.3DView" and asks it to close.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            IntPtr winHandle = FindWindow(null, "Welvaren.3DView");
            SendMessage(winHandle, WM_CLOSE, 0, 0);
        }

        /// <summary>
        /// Only flips the mode; the new texture appears on the next ShowView.
        /// </summary>
        private void DisplayPnl_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (isRGBImage)
            {
                isRGBImage = false;
                return;
            }
            isRGBImage = true;
        }

        /// <summary>
        /// Checked selects the depth-colour texture and unchecked the bitmap, and either way
        /// redraws at once with the last block size.
        /// </summary>
        private void skinCheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (this.skinCheckBox1.Checked)
            {
                isRGBImage = false;
                ShowView(currentImageblockSizeX, currentImageblockSizeY);
                return;
            }
            isRGBImage = true;
            ShowView(currentImageblockSizeX, currentImageblockSizeY);

        }
        /// <summary>
        /// Example: a 512 × 512 parent gives two 256-wide labels (the right one at x 256) and a 512
        /// × 488 display panel below the 24-pixel strip.
        /// </summary>
        public void ResetWindowSize()
        {
            int width = DisplayPnl.Parent.Width;
            int height = DisplayPnl.Parent.Height;
            int centerWidth = width / 2;
            panelTop.Height = 24;
            panelTop.Width = width;
            panelTop.Location = new Point(0, 0);

            ThresholdValues.Location = new Point(0, 0);
            ThresholdValues.Width = panelTop.Width / 2;
            ThresholdValues.Height = 24;

            ActualHeightValue.Location = new Point(centerWidth, 0);
            ActualHeightValue.Width = panelTop.Width / 2;
            ActualHeightValue.Height = 24;

            DisplayPnl.Location = new Point(0,24);
            DisplayPnl.Width = width;
            DisplayPnl.Height = height - 24;
        }

        /// <summary>
        /// Forces the check box width back to 24 and lays the control out again after the display
        /// panel resizes.
        /// </summary>
        private void DisplayPnl_SizeChanged(object sender, EventArgs e)
        {
            this.skinCheckBox1.Width = 24;
            ResetWindowSize();
        }

        private void WindowReset()
        {
            this.skinCheckBox1.Width = 24;
            ResetWindowSize();
        }

        /// <summary>
        /// Same layout reset as for the display panel, run when the top strip resizes.
        /// </summary>
        private void panelTop_SizeChanged(object sender, EventArgs e)
        {
            this.skinCheckBox1.Width = 24;
            ResetWindowSize();
        }

        /// <summary>
        /// Paint catches any layout that ended with unequal label widths.
        /// </summary>
        private void panelTop_Paint(object sender, PaintEventArgs e)
        {
            if (ActualHeightValue.Width != ThresholdValues.Width)
            {
                this.ResetWindowSize();
            }
        }

        /// <summary>
        /// Disposes the designer container when one exists, then the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// DisplayPnl is added before panelTop, so WinForms docks panelTop to the top first and
        /// DisplayPnl fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            skinCheckBox1 = new SkinCheckBox();
            ActualHeightValue = new Label();
            ThresholdValues = new Label();
            DisplayPnl = new Panel();
            panelTop = new Panel();
            panelTop.SuspendLayout();
            SuspendLayout();
            // 
            // skinCheckBox1
            // 
            skinCheckBox1.AutoSize = true;
            skinCheckBox1.BackColor = Color.Transparent;
            skinCheckBox1.BaseColor = SystemColors.ActiveBorder;
            skinCheckBox1.ControlState = SkinClass.ControlState.Normal;
            skinCheckBox1.DownBack = null;
            skinCheckBox1.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);
            skinCheckBox1.Location = new Point(0, 0);
            skinCheckBox1.MouseBack = null;
            skinCheckBox1.Name = "skinCheckBox1";
            skinCheckBox1.NormlBack = null;
            skinCheckBox1.SelectedDownBack = null;
            skinCheckBox1.SelectedMouseBack = null;
            skinCheckBox1.SelectedNormlBack = null;
            skinCheckBox1.Size = new Size(15, 14);
            skinCheckBox1.TabIndex = 2;
            skinCheckBox1.UseVisualStyleBackColor = false;
            skinCheckBox1.CheckedChanged += skinCheckBox1_CheckedChanged;
            // 
            // ActualHeightValue
            // 
            ActualHeightValue.BackColor = Color.FromArgb(50, 50, 50);
            ActualHeightValue.Dock = DockStyle.Right;
            ActualHeightValue.Font = new Font("宋体", 16F, FontStyle.Bold, GraphicsUnit.Point, 134);
            ActualHeightValue.ForeColor = Color.Red;
            ActualHeightValue.Location = new Point(256, 0);
            ActualHeightValue.Name = "ActualHeightValue";
            ActualHeightValue.Size = new Size(256, 28);
            ActualHeightValue.TabIndex = 0;
            ActualHeightValue.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ThresholdValues
            // 
            ThresholdValues.BackColor = Color.FromArgb(50, 50, 50);
            ThresholdValues.Dock = DockStyle.Left;
            ThresholdValues.Font = new Font("宋体", 16F, FontStyle.Bold, GraphicsUnit.Point, 134);
            ThresholdValues.ForeColor = Color.Lime;
            ThresholdValues.Location = new Point(0, 0);
            ThresholdValues.Name = "ThresholdValues";
            ThresholdValues.Size = new Size(256, 28);
            ThresholdValues.TabIndex = 1;
            ThresholdValues.TextAlign = ContentAlignment.MiddleRight;
            // 
            // DisplayPnl
            // 
            DisplayPnl.AutoSize = true;
            DisplayPnl.BackColor = Color.FromArgb(50, 50, 50);
            DisplayPnl.Dock = DockStyle.Fill;
            DisplayPnl.Font = new Font("宋体", 12F, FontStyle.Regular, GraphicsUnit.Point, 134);
            DisplayPnl.ForeColor = SystemColors.ControlLightLight;
            DisplayPnl.Location = new Point(0, 0);
            DisplayPnl.Name = "DisplayPnl";
            DisplayPnl.Size = new Size(512, 512);
            DisplayPnl.TabIndex = 4;
            DisplayPnl.SizeChanged += DisplayPnl_SizeChanged;
            DisplayPnl.MouseDoubleClick += DisplayPnl_MouseDoubleClick;
            // 
            // panelTop
            // 
            panelTop.BackColor = SystemColors.ActiveCaptionText;
            panelTop.Controls.Add(skinCheckBox1);
            panelTop.Controls.Add(ActualHeightValue);
            panelTop.Controls.Add(ThresholdValues);
            panelTop.Dock = DockStyle.Top;
            panelTop.Location = new Point(0, 0);
            panelTop.Name = "panelTop";
            panelTop.Size = new Size(512, 28);
            panelTop.TabIndex = 3;
            panelTop.SizeChanged += panelTop_SizeChanged;
            panelTop.Paint += panelTop_Paint;
            // 
            // ShowViewDll
            // 
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(DisplayPnl);
            Controls.Add(panelTop);
            Name = "ShowViewDll";
            Size = new Size(512, 512);
            panelTop.ResumeLayout(false);
            panelTop.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }
    }
}

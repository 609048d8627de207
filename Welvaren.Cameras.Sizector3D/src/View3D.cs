/*
 * Renders a height map as an interactive 3D model inside a WinForms control, using the MPSizectorS
 * displayer docked into a panel. ShowView takes the dimensions, depth values, optional RGBA bytes,
 * Z origin and step, and rotate mode from the shared View3DData.Current. It packs them into a
 * fixed-Z-map frame and hands that frame to the displayer. When View3DData reports no colour or
 * the colour list is too short, it takes a depth-only path with a fixed height texture.
 * SetMaxAndMinValue stores the height limits and per-pixel spacing that ShowView reads, so it must
 * run before ShowView to affect the next render. The two radio buttons pick the default texture or
 * rainbow colouring and redraw on click, and the close button sends a close message to a window
 * found by its title.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MPSizectorS_DotNet;


namespace Welvaren.Cameras.Sizector3D
{
    public class View3D : UserControl
    {
        /// <summary>
        /// Single shared instance, built when the type is first used; building it runs the whole UI
        /// setup and creates the 3D displayer.
        /// </summary>
        public static readonly View3D Current=new View3D();
        public bool isShowSetting = false;
        private const int WM_USER = 0x0400;
        /// <summary>
        /// Win32 close message, sent by CloseBTN_MouseClick.
        /// </summary>
        private const int WM_CLOSE = 16;
        #region 变量

        /// <summary>
        /// Created in the constructor and parented into DisplayPnl; every ShowView call
        /// reconfigures and redraws it.
        /// </summary>
        private MPDisplayer3D DisplayModule;
        public bool isHasRGBData = false;
        public int dataWidth;
        public int dataHeight;
        public byte[] dataRGBA;
        public List<byte> dataRGBAList;
        public UInt16[] dataZ;
        public List<UInt16> dataZList=new List<UInt16>();
        public float maxHeightValue = 5; //最高点
        /// <summary>
        /// minHeightValue is the Z origin on the depth-only path of ShowView; the colour path takes
        /// its origin from View3DData instead.
        /// </summary>
        public float minHeightValue =-20;  //最低点
        public float blockImageWidth = 5328; //图像宽度
        public float blockImageHeight = 3040;//图像高度
        //  04VerstionSetting
        private float blockType = 0.011f;
        // 旋转速度
        public int RotateSpeed = 3;
        //旋转方式 0-左右   1-上下   2-倾斜
        public int RotateMode = 0;
        #endregion

        private IContainer components = null;
        private Panel DisplayPnl;
        private Panel panel1;
        private RadioButton radioButton2;
        private RadioButton radioButton1;
        private Panel panel2;
        private Button CloseBTN;

        /// <summary>
        /// The displayer is created after InitializeComponent because DisplayPnl, its parent,
        /// exists only from then on; it fills the panel and starts with no texture channel until
        /// ShowView switches to RGB.
        /// </summary>
        public View3D()
        {
            InitializeComponent();
            DisplayModule = new MPDisplayer3D();
            DisplayModule.Parent = DisplayPnl;
            DisplayModule.Dock = DockStyle.Fill;
            DisplayModule.TextureImageChannel = Auxiliary2DTypeEnum.DATAKIND_TXEXTURE_NONE;
            DisplayModule.SettingVisible = false;//隐藏相机状态设定界面

        }
        /// <summary>
        /// Stores the height limits without touching the pixel spacing, so a spacing set earlier by
        /// the three-argument overload stays in effect.
        /// </summary>
        public void SetMaxAndMinValue(float max,float min)
        {
            maxHeightValue = max;
            minHeightValue = min;
        }

        /// <summary>
        /// Version 2 doubles the pixel spacing to 0.022; any other version leaves blockType as it
        /// was, so after a Version 2 call it stays 0.022 rather than returning to 0.011.
        /// </summary>
        public void SetMaxAndMinValue(float max, float min,int Version)
        {
            #region 从04获取限位值
            maxHeightValue = max;
            minHeightValue = min;
            #endregion
            if (Version == 2)
            {
                blockType = 0.022f;
            }
        }
        /// <summary>
        /// 刷新图像
        /// </summary>
        public void ShowView(float imageblockSizeX, float imageblockSizeY)
        {
            // The two size arguments appear only in this trace line; the geometry below comes from
            // View3DData.Current and blockType.
            Trace.WriteLine("WELVAREN AOI ===>3DView ShowView: imageblockSizeX:" + imageblockSizeX.ToString()
           + ",imageblockSizeY:" + imageblockSizeY.ToString());
            isHasRGBData = View3DData.Current.isHasRGBData;
            // The same spacing scales both X and Y below.
            float yscale = blockType;
            Trace.WriteLine("WELVAREN AOI ===>   View3DData.Current.dataWidth:"+ View3DData.Current.dataWidth.ToString());
            Trace.WriteLine("WELVAREN AOI ===>   View3DData.Current.dataHeight:" + View3DData.Current.dataHeight.ToString());
            #region 显示图像
            
                // The casts wrap values above 65535, e.g. 70000 becomes 4464, which sets the
                // buffer sizes and loop bounds, while the scale lines below still use the uncast
                // int.
                UInt16 dataWidth = (UInt16)(View3DData.Current.dataWidth);
                UInt16 dataHeight = (UInt16)(View3DData.Current.dataHeight);
                // For a 4 by 3 map planeSize is 12, the length of one Z, white or colour plane.
                int planeSize = dataWidth * dataHeight;

                // Without four colour bytes for every point the depth-only path below is taken.
                if (View3DData.Current.dataRGBAList == null || View3DData.Current.dataRGBAList.Count < 4 * planeSize)
                {
                    isHasRGBData = false;
                }
                // A new frame is built on every call, so no point data carries over from an
                // earlier render; only displayer settings persist.
                ManagedDataFrameFixZMapSimpleStruct frame = new ManagedDataFrameFixZMapSimpleStruct();
                frame.FrameInfo.DataInfo.DataFormat = DataFormatType.DATAKIND_FIXZMAP_SIMPLE;
                frame.FrameInfo.DataInfo.XPixResolution = dataWidth;
                frame.FrameInfo.DataInfo.YPixResolution = dataHeight;

                // All three buffers are sized from width times height, so dataZList needs at least
                // that many entries, or indexing throws.
                frame.Z = new UInt16[dataWidth * dataHeight];
                frame.AuxiliaryWhite = new byte[dataWidth * dataHeight];
                frame.AuxiliaryRGB = new byte[3 * dataWidth * dataHeight];
                dataZList = View3DData.Current.dataZList;
                dataRGBAList = View3DData.Current.dataRGBAList;


                frame.FrameInfo.ExternalExposureSettings.ExternalExposureEnable |= 1; //白色用灰度代替
                frame.FrameInfo.ExternalExposureSettings.ExternalExposureEnable |= 2; //彩色图像

                Int32 ii;
                // Colour path: unpacks the RGBA bytes into separate planes, sets the geometry,
                // draws, and returns before the depth-only code.
                if (isHasRGBData)
                {
                    ii = 0;
                    // The nested loops only count to planeSize; ii walks the Z and RGBA lists in
                    // their stored order, so the loop nest does not reorder points.
                    for (int i = 0; i < dataWidth; i++)
                    {
                        for (int ch = 0; ch < dataHeight; ch++)
                        {
                            frame.Z[ii] = dataZList[ii];
                            int rgbaIndex = ii*4;
                            // Interleaved RGBA becomes planar colour, e.g. point 2 reads bytes 8,
                            // 9 and 10 into AuxiliaryRGB[2], [2 + planeSize] and [2 + 2 *
                            // planeSize], and byte 11 into AuxiliaryWhite[2].
                            frame.AuxiliaryRGB[ii] = dataRGBAList[rgbaIndex];
                            frame.AuxiliaryRGB[ii + planeSize] = dataRGBAList[rgbaIndex+1];
                            frame.AuxiliaryRGB[ii + 2 * planeSize] = dataRGBAList[rgbaIndex + 2];

                            frame.AuxiliaryWhite[ii] = dataRGBAList[rgbaIndex + 3];
                            ii = ii + 1;

                        }

                    }
                // The model is blockType units per pixel across (0.011, 0.022 after Version 2) and
                // centred on zero, e.g. 1000 pixels at 0.011 give a width of 11 and an X origin of -5.5.
                frame.FrameInfo.DeviceInfo.XMax = yscale * View3DData.Current.dataWidth * 1;
                frame.FrameInfo.DeviceInfo.YMax = yscale * View3DData.Current.dataHeight * 1;

                frame.FrameInfo.PostProcessSettings.PointScaleSetting.X0Pos = -yscale * View3DData.Current.dataWidth / 2;
                frame.FrameInfo.PostProcessSettings.PointScaleSetting.Y0Pos = -yscale * View3DData.Current.dataHeight / 2;
                // The increments split the full extent into 65535 steps, e.g. 1000 pixels at 0.011
                // give about 0.000168 per step.
                frame.FrameInfo.PostProcessSettings.PointScaleSetting.XIncrement = yscale * View3DData.Current.dataWidth / 65535;
                frame.FrameInfo.PostProcessSettings.PointScaleSetting.YIncrement = yscale * View3DData.Current.dataHeight / 65535;
                // On this path the Z origin and step both come from View3DData, not from this
                // control's own height limits.
                frame.FrameInfo.PostProcessSettings.PointScaleSetting.Z0Pos = (float)View3DData.Current.minHeightValue;
                frame.FrameInfo.PostProcessSettings.PointScaleSetting.ZIncrement = (float)View3DData.Current.zInc;
                frame.FrameInfo.PostProcessSettings.PointScaleSetting.XReserved = float.NaN;
                frame.FrameInfo.PostProcessSettings.PointScaleSetting.YReserved = float.NaN;

                Utils.PostProcessMend(frame, 5, 1, false, 0, 0, 3); // 拷边9*9

                #region 动态切换彩虹图
                // Rainbow sets the colour range to 0 to 5; otherwise the range left by the
                // previous render is kept, such as 0 to 1 after a depth-only call.
                if(radioButton2.Checked)
                {
                    DisplayModule.ColorDepthImageMax = 5;
                    DisplayModule.ColorDepthImageMin = 0;
                }
             
                #endregion

                DisplayModule.Display(frame); //显示拷边点

                DisplayModule.EnableDisplayFilter = false;
                // These settings go to the displayer after Display rather than into the frame:
                // radioButton1 selects the enum's zero value as texture, and radioButton2 selects
                // the height image.
                if(radioButton1.Checked)
                {
                    DisplayModule.ModelTexture = default(MPDisplayer3D.MPModelTextureType);
                }
                else
                {
                    DisplayModule.ModelTexture = MPDisplayer3D.MPModelTextureType.MODELTEXTURE_HEIGHTIMAGE;
                }
                
  
                DisplayModule.TextureImageChannel = Auxiliary2DTypeEnum.DATAKIND_TXEXTURE_RGB;
               DisplayModule.UseNormVector = false;
                // rotateMode 0 maps to RotateMode1 and 1 maps to RotateMode3; any other value,
                // negatives included, maps to RotateMode2. An exception from the displayer here is
                // swallowed, so rendering still finishes.
                try
                {
                    if (View3DData.Current.rotateMode == 0)   //左右   横向
                    {
                        DisplayModule.RotateMode = MPDisplayer3D.RotateModeEnumType.RotateMode1;
                    }
                    else if (View3DData.Current.rotateMode == 1) //上下
                    {
                        DisplayModule.RotateMode = MPDisplayer3D.RotateModeEnumType.RotateMode3;
                    }
                    else  //斜向
                    {
                        DisplayModule.RotateMode = MPDisplayer3D.RotateModeEnumType.RotateMode2;
                    }
                }
                catch(Exception Ex)
                {
                    ;
                  }
                DisplayModule.EnableDisplayFilter = false;
                ;return;
            }

            #endregion

            #region   不显示图像==无法改变重复模式

            // Depth-only path: only Z is copied, so the freshly allocated white and colour planes
            // stay all zero.
            ii = 0;
            for (int i = 0; i < dataWidth; i++)
            {
                for (int ch = 0; ch < dataHeight; ch++)
                {
                    frame.Z[ii] = dataZList[ii];
                    ii = ii + 1;
                }
            }

            // XMax and YMax here scale a 90 by 60 extent by the share of a 5328 by 3040 image,
            // e.g. width 2664 gives scalex 2 and XMax 45. They ignore blockType, while the origin
            // and increments below still use it.
            float scalex = 5328f / View3DData.Current.dataWidth;
            float scaley = 3040f / View3DData.Current.dataHeight;
            frame.FrameInfo.DeviceInfo.XMax = 45f / scalex * 2;
            frame.FrameInfo.DeviceInfo.YMax = 30f / scaley * 2;

            frame.FrameInfo.PostProcessSettings.PointScaleSetting.X0Pos = -yscale * View3DData.Current.dataWidth / 2;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.Y0Pos = -yscale * View3DData.Current.dataHeight / 2;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.XIncrement = yscale * View3DData.Current.dataWidth / 65535;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.YIncrement = yscale * View3DData.Current.dataHeight / 65535;
            // The Z origin comes from this control's minHeightValue, -20 unless SetMaxAndMinValue
            // changed it, while the step still comes from View3DData.
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.Z0Pos = minHeightValue;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.ZIncrement = (float)View3DData.Current.zInc;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.XReserved = float.NaN;
            frame.FrameInfo.PostProcessSettings.PointScaleSetting.YReserved = float.NaN;

            DisplayModule.Display(frame);

            // The radio buttons have no effect on this path: the range is fixed at 0 to 1 and the
            // texture is always the height image.
            DisplayModule.ColorDepthImageMin = 0;
            DisplayModule.ColorDepthImageMax = 1;
            DisplayModule.ModelTexture = MPDisplayer3D.MPModelTextureType.MODELTEXTURE_HEIGHTIMAGE;
            DisplayModule.TextureImageChannel = Auxiliary2DTypeEnum.DATAKIND_TXEXTURE_RGB;
            DisplayModule.UseNormVector = false;
            DisplayModule.EnableDisplayFilter = false;
            #endregion
        }


        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Both branches clear radioButton2, so after any click on radioButton1 the view is redrawn
        /// with radioButton2 unchecked.
        /// </summary>
        private void radioButton1_Click(object sender, EventArgs e)
        {
            if(radioButton1.Checked)
            {
                radioButton2.Checked = false;
            }
            else
            {
                radioButton2.Checked = false;
            }
            Trace.WriteLine( "WELVAREN AOI ===> radioButton1_Click");
            ShowView(blockImageWidth, blockImageHeight);
        }

        /// <summary>
        /// Mirror of radioButton1_Click: radioButton1 ends up unchecked whichever branch runs, and
        /// the view is redrawn.
        /// </summary>
        private void radioButton2_Click(object sender, EventArgs e)
        {
            if (radioButton2.Checked)
            {
                radioButton1.Checked = false;
            }
            else
            {
                radioButton1.Checked = false;
            }
            Trace.WriteLine("WELVAREN AOI ===> radioButton2_Click");
            ShowView(blockImageWidth, blockImageHeight);
        }

        /// <summary>
        /// Finds a top-level window titled Welvaren.3DView, which may belong to another process,
        /// and sends it WM_CLOSE; this control itself is not disposed here.
        /// </summary>
        private void CloseBTN_MouseClick(object sender, MouseEventArgs e)
        {
            IntPtr winHandle = FindWindow(null, "Welvaren.3DView");
            SendMessage(winHandle, WM_CLOSE, 0, 0);
        }
        /// <summary>
        /// SendMessage returns only after the target window has handled the message.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessageA")]
        public extern static int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);//可以跨进程发送信息给窗口  
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public extern static IntPtr FindWindow(string lpClassName, string lpWindowName);//查找已存在窗口  

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A 140-pixel panel docked right holds the two mode buttons and the close button, and
        /// panel2 fills the rest, hosting DisplayPnl where the displayer is docked. radioButton1
        /// starts checked, so the first render uses the default texture.
        /// </summary>
        private void InitializeComponent()
        {
            this.DisplayPnl = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.CloseBTN = new System.Windows.Forms.Button();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // DisplayPnl
            // 
            this.DisplayPnl.AutoSize = true;
            this.DisplayPnl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DisplayPnl.Location = new System.Drawing.Point(0, 0);
            this.DisplayPnl.Name = "DisplayPnl";
            this.DisplayPnl.Size = new System.Drawing.Size(800, 867);
            this.DisplayPnl.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.GrayText;
            this.panel1.Controls.Add(this.CloseBTN);
            this.panel1.Controls.Add(this.radioButton2);
            this.panel1.Controls.Add(this.radioButton1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel1.Location = new System.Drawing.Point(800, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(140, 867);
            this.panel1.TabIndex = 1;
            // 
            // CloseBTN
            // 
            this.CloseBTN.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.CloseBTN.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.CloseBTN.Location = new System.Drawing.Point(20, 806);
            this.CloseBTN.Name = "CloseBTN";
            this.CloseBTN.Size = new System.Drawing.Size(102, 41);
            this.CloseBTN.TabIndex = 2;
            this.CloseBTN.Text = "关   闭";
            this.CloseBTN.UseVisualStyleBackColor = false;
            this.CloseBTN.MouseClick += new System.Windows.Forms.MouseEventHandler(this.CloseBTN_MouseClick);
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.radioButton2.Location = new System.Drawing.Point(20, 64);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(67, 17);
            this.radioButton2.TabIndex = 1;
            this.radioButton2.Text = "  彩虹图";
            this.radioButton2.UseVisualStyleBackColor = true;
            this.radioButton2.CheckedChanged += new System.EventHandler(this.radioButton2_CheckedChanged);
            this.radioButton2.Click += new System.EventHandler(this.radioButton2_Click);
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Checked = true;
            this.radioButton1.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.radioButton1.Location = new System.Drawing.Point(20, 26);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(67, 17);
            this.radioButton1.TabIndex = 0;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "  测试图";
            this.radioButton1.UseVisualStyleBackColor = true;
            this.radioButton1.CheckedChanged += new System.EventHandler(this.radioButton1_CheckedChanged);
            this.radioButton1.Click += new System.EventHandler(this.radioButton1_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.DisplayPnl);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(800, 867);
            this.panel2.TabIndex = 2;
            // 
            // View3D
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Name = "View3D";
            this.Size = new System.Drawing.Size(940, 867);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}

/*
 * A WinForms user control that hosts the laser-marking ActiveX client control and exposes it
 * through a process-wide instance. ShowLaserMarking can start the external marking program from a
 * path and waits for the control to report it running. Jobs are loaded, text is replaced, objects
 * are rotated, and marking is started and awaited through awxLaserMarkingControl, with a return
 * code of 0 read as success. The count, shutdown and warm-up calls return the control's raw
 * integer instead of a bool. Most methods log through Trace and turn exceptions into a failure
 * value, but IsRunning and ShowLaserMarking let exceptions reach the caller.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Drawing;

namespace Welvaren.LaserMarkingProject
{
    /// <summary>
    /// 雷雕UC
    /// </summary>
    public class AWXLaserMarkingUC :UserControl
    {
        /// <summary>
        /// 單例
        /// </summary>
        public static AWXLaserMarkingUC current = new AWXLaserMarkingUC();

        /// <summary>
        /// Two client controls are created, but only awxLaserMarkingControl is added to Controls
        /// and used by the methods; skymark is only initialized, and disposed with the control.
        /// </summary>
        private IContainer components = null;
        private OpenFileDialog openFileDialog1;
        private AxSkyMarkClientCtrlLib.AxSkyMarkClientCtrl skymark;
        private AxSkyMarkClientCtrlLib.AxSkyMarkClientCtrl awxLaserMarkingControl;

        /// <summary>
        /// Both ActiveX controls exist only after InitializeComponent has run, so the static field
        /// initializer produces a fully built control when the type is first used.
        /// </summary>
        public AWXLaserMarkingUC()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 雷雕UC實例
        /// </summary>
        public static AWXLaserMarkingUC Current
        {
            get
            {
                // A new instance is created only if the public current field has been set to null,
                // because its initializer has already filled it.
                if (current == null)
                {
                    current = new AWXLaserMarkingUC();
                }
                return current;
            }
        }

        private void AWXLaserMarkingUC_Load(object sender, EventArgs e)
        {
        }

        private bool isOpen = false;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            try
            {
                // Returns true without touching either control; their setup is done in
                // InitializeComponent, which the constructor runs.
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.Init Exception:" + ex);
                return false;
            }
        }

        /// <summary>
        /// 是否打開雷雕
        /// </summary>
        /// <returns>true:已打開 false:未打開</returns>
        public bool IsRunning()
        {
            // Returns true only when SmIsRunning returns exactly 1; any exception from the control
            // is not caught here.
            return awxLaserMarkingControl.SmIsRunning() == 1;
        }
        /// <summary>
        /// 打開雷雕軟體
        /// </summary>
        /// <param name="isOpenAndHide">true:打開然後隐藏 false:隐藏,打開隐藏功能</param>
        /// <param name="exePath">雷雕軟件路径</param>
        public void ShowLaserMarking(bool isOpenAndHide, string exePath)
        {
            if (isOpenAndHide)
            {
                // Process.Start throws for a path it cannot start, and nothing in this method
                // catches that exception.
                Process.Start(exePath);
                // Polls up to 100 times with 100 ms sleeps, about 10 s in all, for the control to
                // report the program running, and leaves the loop at the first 1.
                for (int i = 0; i < 100; i++)
                {
                    if (awxLaserMarkingControl.SmIsRunning() == 1)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                // Runs after the loop whether or not the program was ever seen running, including
                // when all 100 polls ran out.
                awxLaserMarkingControl.SmShowApp(0);
                return;
            }
            else
            {
                // When isOpenAndHide is false, no process is started and only SmShowApp(1) is sent
                // to the control.
                awxLaserMarkingControl.SmShowApp(1);
                return;
            }
        }
        #region LoadJob
        /// <summary>
        /// 加载Job
        /// </summary>
        /// <returns>true:成功,false:失败</returns>
        /// <param name="fileName">文件名</param>
        public bool LoadJob(string fileName)
        {
            try
            {
                if (!isOpen)
                {
                    Init();
                }
                // The job is loaded into awxLaserMarkingControl, the child that every other method
                // here also uses, so later text, rotation and marking calls act on it.
                int result = awxLaserMarkingControl.SmLoadJob(fileName);
                string MsgResult = result == 0 ? "Success" : "Failed";
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.SmLoadJob fileName:" + fileName + ",Result:" + MsgResult);
                return result == 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.SmLoadJob Exception:" + ex);
                return false;
            }
        }
        #endregion
        #region StartLaserMarking
        /// <summary>
        /// 開始雷雕
        /// </summary>
        /// <returns>true:成功,false:失敗</returns>
        public bool StartLaserMarking()
        {
            try
            {
                // A nonzero code means the start was refused and nothing is marked.
                if (awxLaserMarkingControl.SmMarkEntityByName("", false) != 0)
                {
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.StartLaserMarking SmMarkEntityByName Result:Failed");
                    return false;
                }
                // Spins with no sleep and no time limit while SmIsMarking returns 1; on the UI
                // thread this also stops the form from processing messages until marking ends.
                while (awxLaserMarkingControl.SmIsMarking() == 1)
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.StartLaserMarking Exception:" + ex);
                return false;
            }
        }
        /// <summary>
        /// 開始雷雕
        /// </summary>
        /// <returns>true:成功,false:超時或失敗</returns>
        /// <param name="timeout">超時</param>
        public bool StartLaserMarking(double timeout)
        {
            try
            {
                bool result = false;

                // A nonzero code means the start was refused and nothing is marked.
                if (awxLaserMarkingControl.SmMarkEntityByName("", false) != 0)
                {
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.StartLaserMarking SmMarkEntityByName Result:Failed");
                    return false;
                }
                // The limit is in seconds, counted with DateTime.Now from the moment the start
                // command was accepted.
                DateTime StartDT = DateTime.Now;

                while (true)
                {
                    TimeSpan diff = DateTime.Now - StartDT;
                    // The time limit is tested before the status, so a timeout of 1 with a job
                    // that runs for 1.05 s returns false at the poll near 1.1 s. A timeout of 0 or
                    // less fails as soon as the clock has advanced past it.
                    if (diff.TotalSeconds > timeout)
                    {
                        Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.StartLaserMarking IsWaittingInspectionCompleted Timeout");
                        result = false;
                        break;
                    }
                    if (awxLaserMarkingControl.SmIsMarking() != 1)
                    {
                        result = true;
                        break;
                    }
                    else
                    {
                        // Waits 100 ms between polls and writes a trace line on each wait, so the
                        // trace grows by about ten lines per second of marking.
                        Thread.Sleep(100);
                        Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.StartLaserMarking Is Waitting DoInspectionCompleted...");
                        continue;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.StartLaserMarking Exception:" + ex); return false;
            }
        }

        #endregion

        #region ChanageContext 文字替換
        /// <summary>
        /// 文字替換
        /// </summary>
        /// <returns>true:成功,false:失敗</returns>
        /// <param name="strName">老代文字</param>
        /// <param name="strText">新文字</param>
        public bool ChanageContext(string strName, string strText)
        {
            try
            {
                // Changes the text of the entity named strName in the loaded job; any nonzero code
                // from the control is reported as false.
                int result = awxLaserMarkingControl.SmChangeTextByName(strName, strText);
                string MsgResult = result == 0 ? "Success" : "Failed";
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageContext strName:" + strName + ",Result:" + MsgResult);
                return result == 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageContext Exception:" + ex);
                return false;
            }
        }
        /// <summary>
        /// 多個文字替換
        /// </summary>
        /// <returns>true:成功,false:失敗</returns>
        /// <param name="strNames">所有老代文字</param>
        /// <param name="strTexts">所有新文字</param>
        public bool ChanageContext(string[] strNames, string[] strTexts)
        {
            try
            {
                // Pairs the two arrays by index; a length mismatch returns false before any text
                // is changed, and a null array throws here and is caught as false.
                if (strNames.Length != strTexts.Length)
                {
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageContext strNames.Length:" + strNames.Length.ToString() + ",strTexts.Length:" + strTexts.Length.ToString());
                    return false;
                }
                // Applies the replacements in order and stops at the first nonzero code, leaving
                // the earlier replacements in place. Empty arrays make no calls and return true.
                for (int i = 0; i < strNames.Length; i++)
                {
                    // The index is passed to the category parameter of Trace.WriteLine, not as a
                    // format argument, so it appears as the line's category prefix.
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageContext strNames[{0}]:" + strNames[i] + ",strTexts[{0}]:" + strTexts[i], i.ToString());
                    int result = awxLaserMarkingControl.SmChangeTextByName(strNames[i], strTexts[i]);
                    if (result != 0)
                    {
                        Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageContext strNames[{0}]:" + strNames[i] + ",Result:Failed", i.ToString());
                        return false;
                    }
                }
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageContext All Success");
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageContext Exception:" + ex);
                return false;
            }
        }
        #endregion  
        #region ChanageRotation
        /// <summary>
        /// 更改旋轉
        /// </summary>
        /// <param name="strName">名稱(如果是所有物件則為空字符串)</param>
        /// <param name="dOrgX">旋轉中心X</param>
        /// <param name="dOrgY">旋轉中心Y</param>
        /// <param name="dAngle">旋轉角度（當bAbs為true時，旋轉角度是相對于最初旋轉角度旋轉的，如果為false，則在當前角度的基础上旋轉的）</param>
        /// <param name="bAbs">所有的對象同時旋轉</param>
        /// <param name="bUpdateView">旋轉之後是否立即調整視覺</param>
        /// <returns>true:成功,false:失敗</returns>
        public bool ChanageRotation(string strName, double dOrgX, double dOrgY, double dAngle, bool bAbs, bool bUpdateView)
        {
            try
            {
                // Passes every argument to SmRotate unchanged and in the same order; only a result
                // of 0 is success, and the trace line records all inputs so a failed rotation can
                // be matched to its values.
                int result = awxLaserMarkingControl.SmRotate(strName, dOrgX, dOrgY, dAngle, bAbs, bUpdateView);
                string MsgResult = result == 0 ? "Success" : "Failed";
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageRotation strName:" + strName + " dOrgX:" + dOrgX + " dOrgY:" + dOrgY + " dAngle:" + dAngle + " bAbs:" + bAbs.ToString() + " bUpdateView:" + bUpdateView.ToString() + ",Result:" + MsgResult);
                return result == 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ChanageRotation Exception:" + ex);
                return false;
            }

        }
        #endregion
        #region GetCountEntity CountEntityByName

        /// <summary>
        /// 獲取文字匹配數量結果
        /// </summary>
        /// <returns>獲取文字匹配數量結果,-1:失敗</returns>
        public int GetCountEntity()
        {
            // A successful call returns whatever SmGetCountEntity gives, unchecked, so any
            // negative code from the control is passed straight to the caller as well.
            var tempResult = -1;
            try
            {
                int eEntityType = 1; // Entity type. Defined constants are below -
                // ENTITY_ALL - 0 : All entities
                // ENTITY_TEXT - 1 : Text entities only
                // ENTITY_BARCODE - 2 : Barcode entities only
                tempResult = awxLaserMarkingControl.SmGetCountEntity(eEntityType);
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.GetCountEntity GetCountEntity Result:" + tempResult);
                return tempResult;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.GetCountEntity Exception:" + ex);
                // On an exception this returns -1, not the 0 of a job with no text entities.
                return tempResult;
            }
        }

        #endregion 文字替換數量 
        #region ShutDown

        /// <summary>
        /// 雷雕機關機 方法
        /// </summary>
        /// <returns>雷雕機關機 方法返回值</returns>
        public int ShutDownLaserMarking()
        {
            // Starts at 1, so an exception returns a failure code, not the 0 of a shutdown done.
            var tempResult = 1;
            try
            {
                // The control's shutdown code is returned as it is, so callers must interpret it
                // themselves, unlike the bool-returning methods, which map 0 to true.
                tempResult = awxLaserMarkingControl.SmShutDown();
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ShutDownLaserMarking Result:" + tempResult);
                return tempResult;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.ShutDownLaserMarking Exception:" + ex);
                return tempResult;
            }
        }

        #endregion Shutdown 
        #region Heat LaserMarking
        /// <summary>
        /// 雷雕機機器預熱 方法
        /// </summary>
        /// <returns>雷雕機機器預熱 方法返回值</returns>
        public int LaserPreHeat()
        {
            // An exception leaves this at 1; otherwise the warm-up code from SmThermal is returned
            // unchanged to the caller.
            var tempResult = 1;
            try
            {
                tempResult = awxLaserMarkingControl.SmThermal();
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.LaserPreHeat Result:" + tempResult);
                return tempResult;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingUC.LaserPreHeat Exception:" + ex);
                return tempResult;
            }
        }

        #endregion

        #region Designer
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // skymark is never added to Controls, so base.Dispose, which disposes child controls,
            // would not reach it; awxLaserMarkingControl is a child and is disposed through
            // Controls.
            if (disposing)
            {
                skymark.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both ActiveX controls are wrapped in BeginInit/EndInit so that their properties,
        /// including the OcxState read from this type's resources, are all set before EndInit
        /// finishes each control's setup. Only awxLaserMarkingControl is added to Controls, which
        /// puts it on the form, and the empty Load handler is attached here as well.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AWXLaserMarkingUC));
            this.openFileDialog1 = new OpenFileDialog();
            this.skymark = new AxSkyMarkClientCtrlLib.AxSkyMarkClientCtrl();
            this.awxLaserMarkingControl = new AxSkyMarkClientCtrlLib.AxSkyMarkClientCtrl();
            ((ISupportInitialize)(this.skymark)).BeginInit();
            ((ISupportInitialize)(this.awxLaserMarkingControl)).BeginInit();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // skymark
            // 
            this.skymark.Enabled = true;
            this.skymark.Location = new Point(0, 0);
            this.skymark.Name = "skymark";
            this.skymark.OcxState = ((AxHost.State)(resources.GetObject("skymark.OcxState")));
            this.skymark.Size = new Size(100, 50);
            this.skymark.TabIndex = 0;
            // 
            // awxLaserMarkingControl
            // 
            this.awxLaserMarkingControl.Enabled = true;
            this.awxLaserMarkingControl.Location = new Point(28, 25);
            this.awxLaserMarkingControl.Name = "awxLaserMarkingControl";
            this.awxLaserMarkingControl.OcxState = ((AxHost.State)(resources.GetObject("awxLaserMarkingControl.OcxState")));
            this.awxLaserMarkingControl.Size = new Size(62, 39);
            this.awxLaserMarkingControl.TabIndex = 39;
            // 
            // AWXLaserMarkingUC
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.awxLaserMarkingControl);
            this.Name = "AWXLaserMarkingUC";
            this.Size = new Size(169, 120);
            this.Load += new EventHandler(this.AWXLaserMarkingUC_Load);
            ((ISupportInitialize)(this.skymark)).EndInit();
            ((ISupportInitialize)(this.awxLaserMarkingControl)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}

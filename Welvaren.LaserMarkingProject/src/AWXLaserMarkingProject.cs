/*
 * Wraps one ActiveX client control for a laser-marking program behind a process-wide instance and
 * turns its integer return codes into bool results. A caller loads a job file with LoadJob, may
 * swap named text with ChanageContext, then starts marking with StartLaserMarking and waits for it
 * to end. Every call goes to the single control held in skymark, so these steps all act on the job
 * that control has loaded. Each method that talks to the control logs its outcome through Trace
 * and catches exceptions, returning false instead of throwing.
 */
using System;
using System.Diagnostics;

namespace Welvaren.LaserMarkingProject
{
    /// <summary>
    /// 雷雕工程類
    /// </summary>
    public class AWXLaserMarkingProject
    {
        /// <summary>
        /// 單例
        /// </summary>
        public static AWXLaserMarkingProject current = new AWXLaserMarkingProject();
        /// <summary>
        /// 雷雕UC
        /// </summary>
        public AxSkyMarkClientCtrlLib.AxSkyMarkClientCtrl skymark = new AxSkyMarkClientCtrlLib.AxSkyMarkClientCtrl();

        /// <summary>
        /// The field initializer has already created the control, but its BeginInit/EndInit pair
        /// runs only when Init is called.
        /// </summary>
        public AWXLaserMarkingProject()
        {

        }
        /// <summary>
        /// 雷雕實例
        /// </summary>
        public static AWXLaserMarkingProject Current
        {
            get
            {
                // The static field is filled by its initializer, so a new instance is made only if
                // current has been set to null; the field is public, so that can be done from
                // outside this class.
                if (current == null)
                {
                    current = new AWXLaserMarkingProject();
                }
                return current;
            }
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
                // BeginInit and EndInit are called back to back with nothing set between them,
                // which completes the control's ISupportInitialize cycle; any exception from
                // either call is logged and becomes false.
                skymark.BeginInit();
                skymark.EndInit();
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.Init Exception:" + ex);
                return false;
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
                    // The bool returned by Init is not checked, so SmLoadJob is called even when
                    // Init has reported failure.
                    Init();
                }
                // Only a code of 0 counts as a loaded job; any other code becomes false, and the
                // file name is logged together with the outcome.
                int result = skymark.SmLoadJob(fileName);
                string MsgResult = result == 0 ? "Success" : "Failed";
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.SmLoadJob fileName:" + fileName + ",Result:" + MsgResult);
                return result == 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.SmLoadJob Exception:" + ex);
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
                // The empty name is passed through unchanged to SmMarkEntityByName; a nonzero code
                // means the start was refused and nothing is marked.
                if (skymark.SmMarkEntityByName("", false) != 0)
                {
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.StartLaserMarking SmMarkEntityByName Result:Failed");
                    return false;
                }
                // Polls with no delay and no time limit while SmIsMarking returns 1, so the
                // calling thread stays busy until marking ends; any other value ends the wait and
                // is treated as success.
                while (skymark.SmIsMarking() == 1)
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.StartLaserMarking Exception:" + ex);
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
                if (skymark.SmMarkEntityByName("", false) != 0)
                {
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.StartLaserMarking SmMarkEntityByName Result:Failed");
                    return false;
                }
                // The timeout is in seconds and is measured with DateTime.Now from just after the
                // start command was accepted, not from when the method was entered.
                DateTime StartDT = DateTime.Now;

                while (true)
                {
                    TimeSpan diff = DateTime.Now - StartDT;
                    // The time limit is checked before the marking status, so a job that ends just
                    // past the limit still counts as a timeout. For a timeout of 0.25 and a long
                    // job, the checks at about 0, 0.1 and 0.2 s find marking still running, and
                    // the check at about 0.3 s exceeds 0.25 and returns false. A negative timeout
                    // returns false on the first pass.
                    if (diff.TotalSeconds > timeout)
                    {
                        Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.StartLaserMarking IsWaittingInspectionCompleted Timeout");
                        result = false;
                        break;
                    }
                    if (skymark.SmIsMarking() != 1)
                    {
                        result = true;
                        break;
                    }
                    else
                    {
                        // Sleeps 100 ms between polls and writes a trace line on every wait, so a
                        // 5 s timeout can produce around 50 waiting lines.
                        System.Threading.Thread.Sleep(100);
                        Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.StartLaserMarking Is Waitting DoInspectionCompleted...");
                        continue;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.StartLaserMarking Exception:" + ex); return false;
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
                // Replaces the text of the entity named strName in the loaded job; only a code of
                // 0 counts as success.
                int result = skymark.SmChangeTextByName(strName, strText);
                string MsgResult = result == 0 ? "Success" : "Failed";
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.ChanageContext strName:" + strName + ",Result:" + MsgResult);
                return result == 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.ChanageContext Exception:" + ex);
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
                // Names and texts are paired by index, so a length mismatch fails before any text
                // is changed: for example, 3 names and 2 texts return false with nothing replaced.
                // A null array throws here, and the catch reports it as false.
                if (strNames.Length != strTexts.Length)
                {
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.ChanageContext strNames.Length:" + strNames.Length.ToString() + ",strTexts.Length:" + strTexts.Length.ToString());
                    return false;
                }
                // Replacements are applied in array order and stop at the first nonzero code;
                // replacements already made are left in the job, because this method does not undo
                // them. Empty arrays skip the loop and return true.
                for (int i = 0; i < strNames.Length; i++)
                {
                    // The second argument goes to the category parameter of Trace.WriteLine, so
                    // the index appears as the category prefix of the logged line.
                    Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.ChanageContext strNames[{0}]:" + strNames[i] + ",strTexts[{0}]:" + strTexts[i], i.ToString());
                    int result = skymark.SmChangeTextByName(strNames[i], strTexts[i]);
                    if (result != 0)
                    {
                        Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.ChanageContext strNames[{0}]:" + strNames[i] + ",Result:Failed", i.ToString());
                        return false;
                    }
                }
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.ChanageContext All Success");
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WELVAREN AOI =====> LaserMarking AWXLaserMarkingProject.ChanageContext Exception:" + ex);
                return false;
            }
        }
        #endregion
    }
}

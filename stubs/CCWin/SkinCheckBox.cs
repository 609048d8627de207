// Stand-in for the skin control library (CCWin): a plain WinForms CheckBox with the skin
// properties that designer code sets. The skin images and colours are kept, not drawn.
using System.Drawing;

namespace CCWin
{
    public static class SkinClass
    {
        public enum ControlState { Normal }
    }
}

namespace CCWin.SkinControl
{
    public class SkinCheckBox : System.Windows.Forms.CheckBox
    {
        public Color BaseColor { get; set; }
        public SkinClass.ControlState ControlState { get; set; }
        public Image DownBack { get; set; }
        public Image MouseBack { get; set; }
        public Image NormlBack { get; set; }
        public Image SelectedDownBack { get; set; }
        public Image SelectedMouseBack { get; set; }
        public Image SelectedNormlBack { get; set; }
    }
}

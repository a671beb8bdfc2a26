using System.Windows.Forms;

namespace GradientTabControl
{
    /// <summary>
    /// The main window's tab control. Form1 owner-draws the tabs itself (DrawMode and DrawItem are
    /// set in its constructor), so this adds nothing to TabControl.
    /// </summary>
    public class GradientTab : TabControl
    {
    }
}

using System.Windows.Forms;

namespace FileWatcherDemo
{
    /// <summary>
    /// A ListView painted through a back buffer, so frequent row updates do not flicker.
    /// </summary>
    public class ListViewNoFlicker : ListView
    {
        public ListViewNoFlicker()
        {
            DoubleBuffered = true;
        }
    }
}

#region

using System.Windows.Forms;

#endregion

namespace UnpackTRU
{
    /// <summary>
    /// Shows what the main window's title bar shows: name, version, author and date.
    /// </summary>
    public partial class AboutBox : Form
    {
        public AboutBox(string version, string date)
        {
            InitializeComponent();
            labelAbout.Text = string.Format("UnpackTRU {0}\nby Jordan Miles\n(c) {1}", version, date);
        }
    }
}

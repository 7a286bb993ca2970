#region

using System.Windows.Forms;

#endregion

namespace UnpackTRU
{
    /// <summary>
    /// Lets the user pick the output directory from a DirectoryTree.
    /// </summary>
    public partial class DirectoryTreeForm : Form
    {
        #region Private membervariables

        private string selectedDirectory;

        #endregion

        public DirectoryTreeForm()
        {
            InitializeComponent();
            directoryTree.RefreshView();
        }

        /// <summary>
        /// The selected folder's path with a trailing backslash, as MainForm's initialDir has; the
        /// value last set while no folder is selected.
        /// </summary>
        public string SelectedDirectory
        {
            get
            {
                if (directoryTree.SelectedNode == null)
                {
                    return selectedDirectory;
                }
                string path = directoryTree.SelectedNode.FullPath;
                if (!path.EndsWith("\\"))
                {
                    path += "\\";
                }
                return path;
            }
            set
            {
                selectedDirectory = value;
                directoryTree.SelectDirectory(value);
            }
        }
    }
}

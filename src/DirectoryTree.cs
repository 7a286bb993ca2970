/*
 * Shows the machine's drives and their folders as a tree that is filled only when needed.
 * RefreshView adds one root node per drive, each holding a single "*" placeholder child so the
 * expand arrow appears without reading the disk. FillNode swaps that placeholder for the real
 * subfolders, each given its own placeholder, and runs both when the user expands a node and when
 * SelectDirectory walks a path down from its drive. SelectDirectory can only find drives that
 * RefreshView has already added.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace UnpackTRU
{
    class DirectoryTree : TreeView
    {
        private const string Dummy = "*";

        public void RefreshView()
        {
            Nodes.Clear();
            foreach (DriveInfo info in DriveInfo.GetDrives())
            {
                // Drives A and B are left out of the tree.
                if (info.Name == "A:\\" || info.Name == "B:\\")
                    continue;

                // The root text is the drive letter plus a colon, with no backslash: "C:\" becomes
                // "C:". FillNode adds the backslash back, and SelectDirectory compares against the
                // first two characters of its path.
                TreeNode node = new TreeNode("" + info.Name[0] + ":");
                node.Nodes.Add(Dummy);
                Nodes.Add(node);
            }
        }

        public void SelectDirectory(string dirPath)
        {
            if (dirPath == null || dirPath.Length < 3)
                return;

            // Only absolute paths of the form "X:\..." are accepted; "C:" alone or a relative path
            // is ignored.
            if (dirPath[1] != ':' || dirPath[2] != '\\')
                return;

            TreeNode node = null;
            string rootPath = dirPath.Substring(0, 2);
            foreach (TreeNode child in Nodes)
            {
                // Drive letters are matched case-insensitively, as the folders below are.
                if (child.Text.ToLower() == rootPath.ToLower())
                {
                    node = child;
                    break;
                }
            }

            if (node == null)
                return;

            FillNode(node);
            node.Expand();

            string subPath = dirPath.Substring(3);
            // RemoveEmptyEntries tolerates doubled or trailing separators: "C:\Games\\Data\"
            // yields ["Games", "Data"].
            string[] folders = subPath.Split(new char[]{'\\'},
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string folder in folders)
            {
                string newDirPath = folder.ToLower();
                TreeNode newDirNode = null;
                foreach (TreeNode child in node.Nodes)
                {
                    if (child.Text.ToLower() == newDirPath)
                    {
                        newDirNode = child;
                        break;
                    }
                }

                // Stops at the first folder that is not found, so the deepest matched node gets
                // selected.
                if (newDirNode == null)
                    break;

                node = newDirNode;
                FillNode(node);
                node.Expand();
            }

            SelectedNode = node;
        }

        private void FillNode(TreeNode node)
        {
            // Acts only while the lone placeholder is still there, so a node already filled is not
            // listed again.
            if (node.Nodes.Count != 1 || node.Nodes[0].Text != Dummy)
                return;

            node.Nodes.Clear();
            // FullPath joins node texts with the default "\" separator, e.g. "C:" then "Windows"
            // gives "C:\Windows", and the check below makes it "C:\Windows\".
            string path = node.FullPath;
            if (!path.EndsWith("\\"))
                path += "\\";

            DirectoryInfo parentInfo = new DirectoryInfo(path);

            DirectoryInfo[] dirs;
            try
            {
                dirs = parentInfo.GetDirectories();
            }
            catch (Exception)
            {
                // The placeholder is already gone, so a folder that cannot be listed stays empty
                // and is not listed again.
                return;
            }

            foreach (DirectoryInfo dir in dirs)
            {
                TreeNode newNode = new TreeNode(dir.Name);
                newNode.Nodes.Add(Dummy);
                node.Nodes.Add(newNode);
            }
        }

        protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
        {
            base.OnBeforeExpand(e);
            // Filling runs before the control expands the node, so the real children are shown
            // instead of the placeholder.
            FillNode(e.Node);
        }
    }
}

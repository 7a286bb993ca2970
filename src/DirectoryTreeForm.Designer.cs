#region

using System.Drawing;
using System.Windows.Forms;

#endregion

namespace UnpackTRU
{
    public partial class DirectoryTreeForm
    {
        #region Private membervariables

        private DirectoryTree directoryTree;
        private Button buttonOK;
        private Button buttonCancel;

        #endregion

        #region Form initialization

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            directoryTree = new DirectoryTree();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            // 
            // directoryTree
            // 
            directoryTree.HideSelection = false;
            directoryTree.Location = new Point(12, 12);
            directoryTree.Name = "directoryTree";
            directoryTree.Size = new Size(360, 400);
            directoryTree.TabIndex = 0;
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(216, 420);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(75, 27);
            buttonOK.TabIndex = 1;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(297, 420);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 27);
            buttonCancel.TabIndex = 2;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // DirectoryTreeForm
            // 
            AcceptButton = buttonOK;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(384, 459);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOK);
            Controls.Add(directoryTree);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DirectoryTreeForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Output directory";
            ResumeLayout(false);
        }

        #endregion

        #endregion
    }
}

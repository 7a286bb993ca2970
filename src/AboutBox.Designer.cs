#region

using System.Drawing;
using System.Windows.Forms;

#endregion

namespace UnpackTRU
{
    public partial class AboutBox
    {
        #region Private membervariables

        private Label labelAbout;
        private Button buttonOK;

        #endregion

        #region Form initialization

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            labelAbout = new Label();
            buttonOK = new Button();
            SuspendLayout();
            // 
            // labelAbout
            // 
            labelAbout.Location = new Point(12, 12);
            labelAbout.Name = "labelAbout";
            labelAbout.Size = new Size(260, 60);
            labelAbout.TabIndex = 0;
            labelAbout.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(105, 80);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(75, 27);
            buttonOK.TabIndex = 1;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            // 
            // AboutBox
            // 
            AcceptButton = buttonOK;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 119);
            Controls.Add(buttonOK);
            Controls.Add(labelAbout);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutBox";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "About";
            ResumeLayout(false);
        }

        #endregion

        #endregion
    }
}

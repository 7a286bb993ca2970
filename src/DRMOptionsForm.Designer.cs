#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace UnpackTRU
{
    public partial class DRMOptionsForm
    {
        #region Private membervariables

        private CheckBox checkBoxDDS;
        private CheckBox checkBoxShaders;
        private CheckBox checkBoxOtherInDRM;
        private CheckBox checkBoxCDRMSource;
        private CheckBox checkBoxDRMSource;
        private CheckBox checkBoxMesh;
        private CheckBox checkBoxMeshRegroup;
        private CheckBox checkBoxMeshWavefront;
        private CheckBox checkBoxMeshCollada;
        private CheckBox checkBoxMeshAscii;
        private CheckBox checkBoxMeshMD5;
        private CheckBox checkBoxMeshTextures;
        private CheckBox checkBoxMeshSource;
        private CheckBox checkBoxScene;
        private CheckBox checkBoxSceneRegroup;
        private CheckBox checkBoxSceneWavefront;
        private CheckBox checkBoxSceneMeshAscii;
        private CheckBox checkBoxSceneTextures;
        private CheckBox checkBoxSceneTextureCategory;
        private CheckBox checkBoxSceneSource;
        private Label labelMeshScale;
        private NumericUpDown numericMeshScale;
        private Label labelSceneScale;
        private NumericUpDown numericSceneScale;
        private Button buttonOK;
        private Button buttonCancel;

        #endregion

        #region Form initialization

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            checkBoxDDS = new CheckBox();
            checkBoxShaders = new CheckBox();
            checkBoxOtherInDRM = new CheckBox();
            checkBoxCDRMSource = new CheckBox();
            checkBoxDRMSource = new CheckBox();
            checkBoxMesh = new CheckBox();
            checkBoxMeshRegroup = new CheckBox();
            checkBoxMeshWavefront = new CheckBox();
            checkBoxMeshCollada = new CheckBox();
            checkBoxMeshAscii = new CheckBox();
            checkBoxMeshMD5 = new CheckBox();
            checkBoxMeshTextures = new CheckBox();
            checkBoxMeshSource = new CheckBox();
            checkBoxScene = new CheckBox();
            checkBoxSceneRegroup = new CheckBox();
            checkBoxSceneWavefront = new CheckBox();
            checkBoxSceneMeshAscii = new CheckBox();
            checkBoxSceneTextures = new CheckBox();
            checkBoxSceneTextureCategory = new CheckBox();
            checkBoxSceneSource = new CheckBox();
            labelMeshScale = new Label();
            numericMeshScale = new NumericUpDown();
            labelSceneScale = new Label();
            numericSceneScale = new NumericUpDown();
            buttonOK = new Button();
            buttonCancel = new Button();
            ((ISupportInitialize) (numericMeshScale)).BeginInit();
            ((ISupportInitialize) (numericSceneScale)).BeginInit();
            SuspendLayout();
            // 
            // checkBoxDDS
            // 
            checkBoxDDS.AutoSize = true;
            checkBoxDDS.Location = new Point(12, 12);
            checkBoxDDS.Name = "checkBoxDDS";
            checkBoxDDS.TabIndex = 0;
            checkBoxDDS.Text = "Textures (DDS)";
            checkBoxDDS.UseVisualStyleBackColor = true;
            // 
            // checkBoxShaders
            // 
            checkBoxShaders.AutoSize = true;
            checkBoxShaders.Location = new Point(12, 36);
            checkBoxShaders.Name = "checkBoxShaders";
            checkBoxShaders.TabIndex = 1;
            checkBoxShaders.Text = "Shaders";
            checkBoxShaders.UseVisualStyleBackColor = true;
            // 
            // checkBoxOtherInDRM
            // 
            checkBoxOtherInDRM.AutoSize = true;
            checkBoxOtherInDRM.Location = new Point(12, 60);
            checkBoxOtherInDRM.Name = "checkBoxOtherInDRM";
            checkBoxOtherInDRM.TabIndex = 2;
            checkBoxOtherInDRM.Text = "Other sections";
            checkBoxOtherInDRM.UseVisualStyleBackColor = true;
            // 
            // checkBoxCDRMSource
            // 
            checkBoxCDRMSource.AutoSize = true;
            checkBoxCDRMSource.Location = new Point(12, 84);
            checkBoxCDRMSource.Name = "checkBoxCDRMSource";
            checkBoxCDRMSource.TabIndex = 3;
            checkBoxCDRMSource.Text = "CDRM source";
            checkBoxCDRMSource.UseVisualStyleBackColor = true;
            // 
            // checkBoxDRMSource
            // 
            checkBoxDRMSource.AutoSize = true;
            checkBoxDRMSource.Location = new Point(12, 108);
            checkBoxDRMSource.Name = "checkBoxDRMSource";
            checkBoxDRMSource.TabIndex = 4;
            checkBoxDRMSource.Text = "DRM source";
            checkBoxDRMSource.UseVisualStyleBackColor = true;
            // 
            // checkBoxMesh
            // 
            checkBoxMesh.AutoSize = true;
            checkBoxMesh.Location = new Point(12, 144);
            checkBoxMesh.Name = "checkBoxMesh";
            checkBoxMesh.TabIndex = 5;
            checkBoxMesh.Text = "Meshes";
            checkBoxMesh.UseVisualStyleBackColor = true;
            // 
            // checkBoxMeshRegroup
            // 
            checkBoxMeshRegroup.AutoSize = true;
            checkBoxMeshRegroup.Location = new Point(32, 168);
            checkBoxMeshRegroup.Name = "checkBoxMeshRegroup";
            checkBoxMeshRegroup.TabIndex = 6;
            checkBoxMeshRegroup.Text = "Regroup by material";
            checkBoxMeshRegroup.UseVisualStyleBackColor = true;
            // 
            // checkBoxMeshWavefront
            // 
            checkBoxMeshWavefront.AutoSize = true;
            checkBoxMeshWavefront.Location = new Point(32, 192);
            checkBoxMeshWavefront.Name = "checkBoxMeshWavefront";
            checkBoxMeshWavefront.TabIndex = 7;
            checkBoxMeshWavefront.Text = "Wavefront OBJ";
            checkBoxMeshWavefront.UseVisualStyleBackColor = true;
            // 
            // checkBoxMeshCollada
            // 
            checkBoxMeshCollada.AutoSize = true;
            checkBoxMeshCollada.Location = new Point(32, 216);
            checkBoxMeshCollada.Name = "checkBoxMeshCollada";
            checkBoxMeshCollada.TabIndex = 8;
            checkBoxMeshCollada.Text = "COLLADA";
            checkBoxMeshCollada.UseVisualStyleBackColor = true;
            // 
            // checkBoxMeshAscii
            // 
            checkBoxMeshAscii.AutoSize = true;
            checkBoxMeshAscii.Location = new Point(32, 240);
            checkBoxMeshAscii.Name = "checkBoxMeshAscii";
            checkBoxMeshAscii.TabIndex = 9;
            checkBoxMeshAscii.Text = "mesh.ascii";
            checkBoxMeshAscii.UseVisualStyleBackColor = true;
            // 
            // checkBoxMeshMD5
            // 
            checkBoxMeshMD5.AutoSize = true;
            checkBoxMeshMD5.Location = new Point(32, 264);
            checkBoxMeshMD5.Name = "checkBoxMeshMD5";
            checkBoxMeshMD5.TabIndex = 10;
            checkBoxMeshMD5.Text = "MD5 mesh";
            checkBoxMeshMD5.UseVisualStyleBackColor = true;
            // 
            // checkBoxMeshTextures
            // 
            checkBoxMeshTextures.AutoSize = true;
            checkBoxMeshTextures.Location = new Point(32, 288);
            checkBoxMeshTextures.Name = "checkBoxMeshTextures";
            checkBoxMeshTextures.TabIndex = 11;
            checkBoxMeshTextures.Text = "Textures";
            checkBoxMeshTextures.UseVisualStyleBackColor = true;
            // 
            // checkBoxMeshSource
            // 
            checkBoxMeshSource.AutoSize = true;
            checkBoxMeshSource.Location = new Point(32, 312);
            checkBoxMeshSource.Name = "checkBoxMeshSource";
            checkBoxMeshSource.TabIndex = 12;
            checkBoxMeshSource.Text = "Mesh source";
            checkBoxMeshSource.UseVisualStyleBackColor = true;
            // 
            // checkBoxScene
            // 
            checkBoxScene.AutoSize = true;
            checkBoxScene.Location = new Point(232, 144);
            checkBoxScene.Name = "checkBoxScene";
            checkBoxScene.TabIndex = 13;
            checkBoxScene.Text = "Scenes";
            checkBoxScene.UseVisualStyleBackColor = true;
            // 
            // checkBoxSceneRegroup
            // 
            checkBoxSceneRegroup.AutoSize = true;
            checkBoxSceneRegroup.Location = new Point(252, 168);
            checkBoxSceneRegroup.Name = "checkBoxSceneRegroup";
            checkBoxSceneRegroup.TabIndex = 14;
            checkBoxSceneRegroup.Text = "Regroup by vertex limit";
            checkBoxSceneRegroup.UseVisualStyleBackColor = true;
            // 
            // checkBoxSceneWavefront
            // 
            checkBoxSceneWavefront.AutoSize = true;
            checkBoxSceneWavefront.Location = new Point(252, 192);
            checkBoxSceneWavefront.Name = "checkBoxSceneWavefront";
            checkBoxSceneWavefront.TabIndex = 15;
            checkBoxSceneWavefront.Text = "Wavefront OBJ";
            checkBoxSceneWavefront.UseVisualStyleBackColor = true;
            // 
            // checkBoxSceneMeshAscii
            // 
            checkBoxSceneMeshAscii.AutoSize = true;
            checkBoxSceneMeshAscii.Location = new Point(252, 216);
            checkBoxSceneMeshAscii.Name = "checkBoxSceneMeshAscii";
            checkBoxSceneMeshAscii.TabIndex = 16;
            checkBoxSceneMeshAscii.Text = "mesh.ascii";
            checkBoxSceneMeshAscii.UseVisualStyleBackColor = true;
            // 
            // checkBoxSceneTextures
            // 
            checkBoxSceneTextures.AutoSize = true;
            checkBoxSceneTextures.Location = new Point(252, 240);
            checkBoxSceneTextures.Name = "checkBoxSceneTextures";
            checkBoxSceneTextures.TabIndex = 17;
            checkBoxSceneTextures.Text = "Textures";
            checkBoxSceneTextures.UseVisualStyleBackColor = true;
            // 
            // checkBoxSceneTextureCategory
            // 
            checkBoxSceneTextureCategory.AutoSize = true;
            checkBoxSceneTextureCategory.Location = new Point(252, 264);
            checkBoxSceneTextureCategory.Name = "checkBoxSceneTextureCategory";
            checkBoxSceneTextureCategory.TabIndex = 18;
            checkBoxSceneTextureCategory.Text = "Texture categories";
            checkBoxSceneTextureCategory.UseVisualStyleBackColor = true;
            // 
            // checkBoxSceneSource
            // 
            checkBoxSceneSource.AutoSize = true;
            checkBoxSceneSource.Location = new Point(252, 288);
            checkBoxSceneSource.Name = "checkBoxSceneSource";
            checkBoxSceneSource.TabIndex = 19;
            checkBoxSceneSource.Text = "Scene source";
            checkBoxSceneSource.UseVisualStyleBackColor = true;
            // 
            // labelMeshScale
            // 
            labelMeshScale.AutoSize = true;
            labelMeshScale.Location = new Point(32, 342);
            labelMeshScale.Name = "labelMeshScale";
            labelMeshScale.Text = "Scale:";
            // 
            // numericMeshScale
            // 
            numericMeshScale.DecimalPlaces = 3;
            numericMeshScale.Increment = 0.01M;
            numericMeshScale.Location = new Point(90, 340);
            numericMeshScale.Maximum = 1000M;
            numericMeshScale.Name = "numericMeshScale";
            numericMeshScale.Size = new Size(80, 22);
            numericMeshScale.TabIndex = 20;
            // 
            // labelSceneScale
            // 
            labelSceneScale.AutoSize = true;
            labelSceneScale.Location = new Point(252, 342);
            labelSceneScale.Name = "labelSceneScale";
            labelSceneScale.Text = "Scale:";
            // 
            // numericSceneScale
            // 
            numericSceneScale.DecimalPlaces = 3;
            numericSceneScale.Increment = 0.01M;
            numericSceneScale.Location = new Point(310, 340);
            numericSceneScale.Maximum = 1000M;
            numericSceneScale.Name = "numericSceneScale";
            numericSceneScale.Size = new Size(80, 22);
            numericSceneScale.TabIndex = 21;
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(292, 385);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(75, 27);
            buttonOK.TabIndex = 22;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += new EventHandler(ButtonOKClick);
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(373, 385);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 27);
            buttonCancel.TabIndex = 23;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // DRMOptionsForm
            // 
            AcceptButton = buttonOK;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(460, 424);
            Controls.Add(checkBoxDDS);
            Controls.Add(checkBoxShaders);
            Controls.Add(checkBoxOtherInDRM);
            Controls.Add(checkBoxCDRMSource);
            Controls.Add(checkBoxDRMSource);
            Controls.Add(checkBoxMesh);
            Controls.Add(checkBoxMeshRegroup);
            Controls.Add(checkBoxMeshWavefront);
            Controls.Add(checkBoxMeshCollada);
            Controls.Add(checkBoxMeshAscii);
            Controls.Add(checkBoxMeshMD5);
            Controls.Add(checkBoxMeshTextures);
            Controls.Add(checkBoxMeshSource);
            Controls.Add(checkBoxScene);
            Controls.Add(checkBoxSceneRegroup);
            Controls.Add(checkBoxSceneWavefront);
            Controls.Add(checkBoxSceneMeshAscii);
            Controls.Add(checkBoxSceneTextures);
            Controls.Add(checkBoxSceneTextureCategory);
            Controls.Add(checkBoxSceneSource);
            Controls.Add(labelMeshScale);
            Controls.Add(numericMeshScale);
            Controls.Add(labelSceneScale);
            Controls.Add(numericSceneScale);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DRMOptionsForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "DRM export options";
            ((ISupportInitialize) (numericMeshScale)).EndInit();
            ((ISupportInitialize) (numericSceneScale)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        #endregion
    }
}

/*
 * Shows the Unpacker's export flags and two scale factors as controls in a modal dialog, and
 * copies them back only when OK is clicked. The constructor loads each check box and numeric box
 * from the Unpacker field of the same name. ButtonOKClick writes every control back to that field.
 * Closing with Cancel, Escape or the close box skips that handler, so the Unpacker keeps its
 * earlier values.
 */
#region

using System;
using System.Windows.Forms;

#endregion

namespace UnpackTRU
{
    /// <summary>
    /// Shows the Unpacker's current export options and writes them back to it on OK only.
    /// </summary>
    public partial class DRMOptionsForm : Form
    {
        #region Private membervariables

        private Unpacker.Unpacker unpacker;

        #endregion

        public DRMOptionsForm(Unpacker.Unpacker unpacker)
        {
            this.unpacker = unpacker;
            // InitializeComponent creates the controls, and until it runs they are null, so every
            // Checked and Value assignment below must come after this call.
            InitializeComponent();
            checkBoxDDS.Checked = unpacker.exportDDS;
            checkBoxShaders.Checked = unpacker.exportShaders;
            checkBoxOtherInDRM.Checked = unpacker.exportOtherInDRM;
            checkBoxCDRMSource.Checked = unpacker.exportCDRMSource;
            checkBoxDRMSource.Checked = unpacker.exportDRMSource;
            checkBoxMesh.Checked = unpacker.exportMesh;
            checkBoxMeshRegroup.Checked = unpacker.exportMeshRegroup;
            checkBoxMeshWavefront.Checked = unpacker.exportMeshWavefront;
            checkBoxMeshCollada.Checked = unpacker.exportMeshCollada;
            checkBoxMeshAscii.Checked = unpacker.exportMeshAscii;
            checkBoxMeshMD5.Checked = unpacker.exportMeshMD5;
            checkBoxMeshTextures.Checked = unpacker.exportMeshTextures;
            checkBoxMeshSource.Checked = unpacker.exportMeshSource;
            checkBoxScene.Checked = unpacker.exportScene;
            checkBoxSceneRegroup.Checked = unpacker.exportSceneRegroup;
            checkBoxSceneWavefront.Checked = unpacker.exportSceneWavefront;
            checkBoxSceneMeshAscii.Checked = unpacker.exportSceneMeshAscii;
            checkBoxSceneTextures.Checked = unpacker.exportSceneTextures;
            checkBoxSceneTextureCategory.Checked = unpacker.exportSceneTextureCategory;
            checkBoxSceneSource.Checked = unpacker.exportSceneSource;
            // NumericUpDown.Value throws ArgumentOutOfRangeException when the value lies outside
            // Minimum and Maximum. Here that range is the default 0 up to the designer's 1000, so
            // a stored scale must fall inside it. A scale of 2.5, for example, shows as 2.500.
            numericMeshScale.Value = (decimal) unpacker.exportMeshScale;
            numericSceneScale.Value = (decimal) unpacker.exportSceneScale;
        }

        #region Event handlers

        /// <summary>
        /// The OK button's DialogResult makes ShowDialog return OK after this handler finishes, so
        /// a caller that sees OK finds every field already updated.
        /// </summary>
        private void ButtonOKClick(object sender, EventArgs e)
        {
            unpacker.exportDDS = checkBoxDDS.Checked;
            unpacker.exportShaders = checkBoxShaders.Checked;
            unpacker.exportOtherInDRM = checkBoxOtherInDRM.Checked;
            unpacker.exportCDRMSource = checkBoxCDRMSource.Checked;
            unpacker.exportDRMSource = checkBoxDRMSource.Checked;
            unpacker.exportMesh = checkBoxMesh.Checked;
            unpacker.exportMeshRegroup = checkBoxMeshRegroup.Checked;
            unpacker.exportMeshWavefront = checkBoxMeshWavefront.Checked;
            unpacker.exportMeshCollada = checkBoxMeshCollada.Checked;
            unpacker.exportMeshAscii = checkBoxMeshAscii.Checked;
            unpacker.exportMeshMD5 = checkBoxMeshMD5.Checked;
            unpacker.exportMeshTextures = checkBoxMeshTextures.Checked;
            unpacker.exportMeshSource = checkBoxMeshSource.Checked;
            unpacker.exportScene = checkBoxScene.Checked;
            unpacker.exportSceneRegroup = checkBoxSceneRegroup.Checked;
            unpacker.exportSceneWavefront = checkBoxSceneWavefront.Checked;
            unpacker.exportSceneMeshAscii = checkBoxSceneMeshAscii.Checked;
            unpacker.exportSceneTextures = checkBoxSceneTextures.Checked;
            unpacker.exportSceneTextureCategory = checkBoxSceneTextureCategory.Checked;
            unpacker.exportSceneSource = checkBoxSceneSource.Checked;
            // Converts the control's decimal Value back to double. If the box was left untouched,
            // this is the same value the constructor loaded.
            unpacker.exportMeshScale = (double) numericMeshScale.Value;
            unpacker.exportSceneScale = (double) numericSceneScale.Value;
        }

        #endregion
    }
}

#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace UnpackTRU
{
    public partial class MainForm
    {
        #region DataGridView columns

        private DataGridViewTextBoxColumn entry;
        private DataGridViewTextBoxColumn hashcode;
        private DataGridViewTextBoxColumn type;
        private DataGridViewTextBoxColumn langcode;
        private DataGridViewTextBoxColumn bigfile;
        private DataGridViewTextBoxColumn offset;
        private DataGridViewTextBoxColumn length;

        #endregion

        #region Private membervariables

        private IContainer components;
        private DataGridView table;
        private Button buttonSelectAll;
        private Button buttonSelectNone;
        private Button buttonExport;
        private Label labelBigfile;
        private TextBox textBoxBigfile;
        private Button buttonBigfile;
        private ProgressBar progressBarTotal;
        private Label labelOutputDir;
        private TextBox textBoxOutputDir;
        private Button buttonOutputDir;
        private ProgressBar progressBarDRM;
        private Label labelSelected;
        private MenuStrip menuStrip;
        private ToolStripMenuItem helpToolStripMenuItem;
        private Label labelFilter;
        private TextBox textBoxFilter;

        #endregion

        #region Form initialization

        /// <summary>
        ///   Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"> true if managed resources should be disposed; otherwise, false. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof (MainForm));
            table = new DataGridView();
            entry = new DataGridViewTextBoxColumn();
            hashcode = new DataGridViewTextBoxColumn();
            type = new DataGridViewTextBoxColumn();
            langcode = new DataGridViewTextBoxColumn();
            bigfile = new DataGridViewTextBoxColumn();
            offset = new DataGridViewTextBoxColumn();
            length = new DataGridViewTextBoxColumn();
            buttonSelectAll = new Button();
            buttonSelectNone = new Button();
            buttonExport = new Button();
            labelBigfile = new Label();
            textBoxBigfile = new TextBox();
            buttonBigfile = new Button();
            progressBarTotal = new ProgressBar();
            labelOutputDir = new Label();
            textBoxOutputDir = new TextBox();
            buttonOutputDir = new Button();
            progressBarDRM = new ProgressBar();
            labelSelected = new Label();
            menuStrip = new MenuStrip();
            helpToolStripMenuItem = new ToolStripMenuItem();
            labelFilter = new Label();
            textBoxFilter = new TextBox();
            ((ISupportInitialize) (table)).BeginInit();
            menuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // table
            // 
            table.AllowUserToAddRows = false;
            table.AllowUserToDeleteRows = false;
            table.AllowUserToResizeRows = false;
            table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            table.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            table.Columns.AddRange(new DataGridViewColumn[] {entry, hashcode, type, langcode, bigfile, offset, length});
            table.Location = new Point(12, 140);
            table.Name = "table";
            table.RowHeadersVisible = false;
            table.RowTemplate.Height = 24;
            table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            table.Size = new Size(670, 395);
            table.TabIndex = 0;
            table.SortCompare += new DataGridViewSortCompareEventHandler(TableSortCompare);
            table.SelectionChanged += new EventHandler(TableSelectionChanged);
            // 
            // entry
            // 
            var dataGridViewCellStyle1 = new DataGridViewCellStyle();
            dataGridViewCellStyle1.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point,
                                                   ((byte) (238)));
            entry.DefaultCellStyle = dataGridViewCellStyle1;
            entry.HeaderText = "entry";
            entry.Name = "entry";
            entry.ReadOnly = true;
            entry.Visible = false;
            // 
            // hashcode
            // 
            var dataGridViewCellStyle2 = new DataGridViewCellStyle();
            dataGridViewCellStyle2.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point,
                                                   ((byte) (238)));
            hashcode.DefaultCellStyle = dataGridViewCellStyle2;
            hashcode.HeaderText = "hashcode";
            hashcode.Name = "hashcode";
            hashcode.ReadOnly = true;
            // 
            // type
            // 
            var dataGridViewCellStyle3 = new DataGridViewCellStyle();
            dataGridViewCellStyle3.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point,
                                                   ((byte) (238)));
            type.DefaultCellStyle = dataGridViewCellStyle3;
            type.HeaderText = "type";
            type.Name = "type";
            type.ReadOnly = true;
            // 
            // langcode
            // 
            var dataGridViewCellStyle4 = new DataGridViewCellStyle();
            dataGridViewCellStyle4.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point,
                                                   ((byte) (238)));
            langcode.DefaultCellStyle = dataGridViewCellStyle4;
            langcode.HeaderText = "langcode";
            langcode.Name = "langcode";
            langcode.ReadOnly = true;
            // 
            // bigfile
            // 
            var dataGridViewCellStyle5 = new DataGridViewCellStyle();
            dataGridViewCellStyle5.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point,
                                                   ((byte) (238)));
            bigfile.DefaultCellStyle = dataGridViewCellStyle5;
            bigfile.HeaderText = "bigfile";
            bigfile.Name = "bigfile";
            bigfile.ReadOnly = true;
            // 
            // offset
            // 
            var dataGridViewCellStyle6 = new DataGridViewCellStyle();
            dataGridViewCellStyle6.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point,
                                                   ((byte) (238)));
            offset.DefaultCellStyle = dataGridViewCellStyle6;
            offset.HeaderText = "offset";
            offset.Name = "offset";
            offset.ReadOnly = true;
            // 
            // length
            // 
            var dataGridViewCellStyle7 = new DataGridViewCellStyle();
            dataGridViewCellStyle7.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point,
                                                   ((byte) (238)));
            length.DefaultCellStyle = dataGridViewCellStyle7;
            length.HeaderText = "length";
            length.Name = "length";
            length.ReadOnly = true;
            // 
            // buttonSelectAll
            // 
            buttonSelectAll.AutoSize = true;
            buttonSelectAll.Location = new Point(12, 570);
            buttonSelectAll.Name = "buttonSelectAll";
            buttonSelectAll.Size = new Size(75, 27);
            buttonSelectAll.TabIndex = 1;
            buttonSelectAll.Text = "Select all";
            buttonSelectAll.UseVisualStyleBackColor = true;
            buttonSelectAll.Click += new EventHandler(ButtonSelectAllClick);
            // 
            // buttonSelectNone
            // 
            buttonSelectNone.AutoSize = true;
            buttonSelectNone.Location = new Point(93, 570);
            buttonSelectNone.Name = "buttonSelectNone";
            buttonSelectNone.Size = new Size(93, 27);
            buttonSelectNone.TabIndex = 2;
            buttonSelectNone.Text = "Select none";
            buttonSelectNone.UseVisualStyleBackColor = true;
            buttonSelectNone.Click += new EventHandler(ButtonSelectNoneClick);
            // 
            // buttonExport
            // 
            buttonExport.AutoSize = true;
            buttonExport.Location = new Point(531, 570);
            buttonExport.Name = "buttonExport";
            buttonExport.Size = new Size(151, 27);
            buttonExport.TabIndex = 3;
            buttonExport.Text = "EXPORT SELECTED";
            buttonExport.UseVisualStyleBackColor = true;
            buttonExport.Click += new EventHandler(ButtonExportClick);
            // 
            // labelBigfile
            // 
            labelBigfile.AutoSize = true;
            labelBigfile.Location = new Point(12, 42);
            labelBigfile.Name = "labelBigfile";
            labelBigfile.Size = new Size(126, 17);
            labelBigfile.TabIndex = 4;
            labelBigfile.Text = "Path to bigfile.000:";
            // 
            // textBoxBigfile
            // 
            textBoxBigfile.Location = new Point(144, 39);
            textBoxBigfile.Name = "textBoxBigfile";
            textBoxBigfile.ReadOnly = true;
            textBoxBigfile.Size = new Size(457, 22);
            textBoxBigfile.TabIndex = 5;
            // 
            // buttonBigfile
            // 
            buttonBigfile.AutoSize = true;
            buttonBigfile.Location = new Point(607, 37);
            buttonBigfile.Name = "buttonBigfile";
            buttonBigfile.Size = new Size(75, 27);
            buttonBigfile.TabIndex = 6;
            buttonBigfile.Text = "Browse";
            buttonBigfile.UseVisualStyleBackColor = true;
            buttonBigfile.Click += new EventHandler(ButtonBigfileClick);
            // 
            // progressBarTotal
            // 
            progressBarTotal.Location = new Point(12, 541);
            progressBarTotal.Name = "progressBarTotal";
            progressBarTotal.Size = new Size(330, 23);
            progressBarTotal.Style = ProgressBarStyle.Continuous;
            progressBarTotal.TabIndex = 7;
            // 
            // labelOutputDir
            // 
            labelOutputDir.AutoSize = true;
            labelOutputDir.Location = new Point(12, 75);
            labelOutputDir.Name = "labelOutputDir";
            labelOutputDir.Size = new Size(114, 17);
            labelOutputDir.TabIndex = 8;
            labelOutputDir.Text = "Output directory:";
            // 
            // textBoxOutputDir
            // 
            textBoxOutputDir.Location = new Point(144, 72);
            textBoxOutputDir.Name = "textBoxOutputDir";
            textBoxOutputDir.ReadOnly = true;
            textBoxOutputDir.Size = new Size(457, 22);
            textBoxOutputDir.TabIndex = 9;
            // 
            // buttonOutputDir
            // 
            buttonOutputDir.AutoSize = true;
            buttonOutputDir.Location = new Point(607, 70);
            buttonOutputDir.Name = "buttonOutputDir";
            buttonOutputDir.Size = new Size(75, 27);
            buttonOutputDir.TabIndex = 10;
            buttonOutputDir.Text = "Browse";
            buttonOutputDir.UseVisualStyleBackColor = true;
            buttonOutputDir.Click += new EventHandler(ButtonOutputDirClick);
            // 
            // progressBarDRM
            // 
            progressBarDRM.Location = new Point(352, 541);
            progressBarDRM.Name = "progressBarDRM";
            progressBarDRM.Size = new Size(330, 23);
            progressBarDRM.Style = ProgressBarStyle.Continuous;
            progressBarDRM.TabIndex = 11;
            // 
            // labelSelected
            // 
            labelSelected.Location = new Point(216, 575);
            labelSelected.Name = "labelSelected";
            labelSelected.Size = new Size(200, 17);
            labelSelected.TabIndex = 12;
            labelSelected.Text = "no items selected";
            // 
            // menuStrip
            // 
            menuStrip.Items.AddRange(new ToolStripItem[] {helpToolStripMenuItem});
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(694, 26);
            menuStrip.TabIndex = 13;
            menuStrip.Text = "menuStrip";
            // 
            // helpToolStripMenuItem
            // 
            helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            helpToolStripMenuItem.Size = new Size(58, 22);
            helpToolStripMenuItem.Text = "About";
            helpToolStripMenuItem.Click += new EventHandler(AboutToolStripMenuItemClick);
            // 
            // labelFilter
            // 
            labelFilter.AutoSize = true;
            labelFilter.Location = new Point(150, 109);
            labelFilter.Name = "labelFilter";
            labelFilter.Size = new Size(113, 17);
            labelFilter.TabIndex = 14;
            labelFilter.Text = "< hashcode filter";
            // 
            // textBoxFilter
            // 
            textBoxFilter.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (238)));
            textBoxFilter.Location = new Point(12, 106);
            textBoxFilter.Name = "textBoxFilter";
            textBoxFilter.Size = new Size(132, 22);
            textBoxFilter.TabIndex = 15;
            textBoxFilter.TextChanged += new EventHandler(TextBoxFilterTextChanged);
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(694, 609);
            Controls.Add(textBoxFilter);
            Controls.Add(labelFilter);
            Controls.Add(labelSelected);
            Controls.Add(progressBarDRM);
            Controls.Add(buttonOutputDir);
            Controls.Add(textBoxOutputDir);
            Controls.Add(labelOutputDir);
            Controls.Add(progressBarTotal);
            Controls.Add(buttonBigfile);
            Controls.Add(textBoxBigfile);
            Controls.Add(labelBigfile);
            Controls.Add(buttonExport);
            Controls.Add(buttonSelectNone);
            Controls.Add(buttonSelectAll);
            Controls.Add(table);
            Controls.Add(menuStrip);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = ((Icon) (resources.GetObject("$this.Icon")));
            MainMenuStrip = menuStrip;
            MaximizeBox = false;
            Name = "MainForm";
            Text = "UnpackTRU";
            ((ISupportInitialize) (table)).EndInit();
            menuStrip.ResumeLayout(false);
            menuStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        #endregion
    }
}

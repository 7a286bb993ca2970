/*
 * Lets the user pick a bigfile and an output directory, lists the bigfile's entries in the grid,
 * narrows the rows by a hashcode prefix, and exports the selected rows. Listing and unpacking each
 * run on a new worker thread. Those threads call back into the public methods and EnableGUI, which
 * use Invoke to re-run themselves on the UI thread. The bigfileEntries list keeps every entry that
 * was loaded. The grid shows only the rows that pass the filter, and each row holds its
 * BigfileEntry object in the hidden first column.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using UnpackTRU.Unpacker;

#endregion

namespace UnpackTRU
{
    public partial class MainForm : Form
    {
        #region Constants

        public const string ReleaseVersion = "3.96";
        public const string ReleaseDate = "July 2010";

        #endregion

        #region Delegates

        /// <summary>
        /// These delegates let Invoke run the matching method again on the UI thread, with the same
        /// argument.
        /// </summary>
        private delegate void AddTableEntryDelegate(BigfileEntry entry);

        private delegate void EnableGUIDelegate(bool enable);

        private delegate void UpdateProgressBarDRMDelegate(int progress);

        private delegate void UpdateProgressBarTotalDelegate(int progress);

        #endregion

        #region Fields

        /// <summary>
        /// The working directory when the form starts, ending in a backslash. It is the cache
        /// location passed to Cacher and the first output directory. It is readonly, so it does not
        /// follow later SetCurrentDirectory calls.
        /// </summary>
        private readonly string initialDir;

        #endregion

        #region Private membervariables

        /// <summary>
        /// Stays null until a file is chosen, and EnableGUI keeps Export disabled while it is null.
        /// </summary>
        private string bigfilePath;
        private string outputDir;
        private Unpacker.Unpacker unpacker;
        /// <summary>
        /// The complete list of entries for the current bigfile. ApplyHashcodeFilter rebuilds the
        /// grid rows from it, so an entry that is not in this list can never come back after
        /// filtering.
        /// </summary>
        private List<BigfileEntry> bigfileEntries;
        private AboutBox aboutBox;

        #endregion

        public MainForm()
        {
            // This sets the culture only for the thread that runs the constructor.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            initialDir = System.IO.Directory.GetCurrentDirectory();
            // The trailing backslash lets the value serve as a directory prefix directly.
            if (!initialDir.EndsWith("\\"))
            {
                initialDir += "\\";
            }

            InitializeComponent();
            this.Text = string.Format("UnpackTRU {0} by Jordan Miles (c) {1}", ReleaseVersion, ReleaseDate);
            // The filter, selection and Export controls start disabled. EnableGUI(true) turns them
            // on once a listing has finished.
            textBoxFilter.Enabled = false;
            buttonSelectAll.Enabled = false;
            buttonSelectNone.Enabled = false;
            buttonExport.Enabled = false;
            // The reddish background marks the bigfile path as not yet chosen. ButtonBigfileClick
            // sets it to white.
            textBoxBigfile.BackColor = Color.FromArgb(255, 173, 157);
            textBoxOutputDir.BackColor = Color.White;
            outputDir = initialDir;
            textBoxOutputDir.Text = outputDir;

            aboutBox = new AboutBox(ReleaseVersion, ReleaseDate);
            unpacker = new Unpacker.Unpacker(this);
            bigfileEntries = new List<BigfileEntry>();

            RecalculateSelectedItems();
        }

        #region Public methods

        /// <summary>
        /// Called from worker threads. Invoke runs the call on the UI thread and blocks until it
        /// returns. The entry goes into both the grid and the master list, so the filter can see
        /// it.
        /// </summary>
        public void AddTableEntry(BigfileEntry entry)
        {
            if (InvokeRequired)
            {
                Invoke(new AddTableEntryDelegate(AddTableEntry), entry);
                return;
            }
            AddTableRow(entry);
            bigfileEntries.Add(entry);
        }

        public void UpdateProgressBarTotal(int progress)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateProgressBarTotalDelegate(UpdateProgressBarTotal), progress);
                return;
            }
            // ProgressBar throws ArgumentOutOfRangeException outside Minimum to Maximum. The
            // designer leaves these at 0 and 100, so callers pass percentages.
            progressBarTotal.Value = progress;
        }

        public void UpdateProgressBarDRM(int progress)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateProgressBarDRMDelegate(UpdateProgressBarDRM), progress);
                return;
            }
            progressBarDRM.Value = progress;
        }

        #endregion

        #region Private methods

        private void AddTableRow(BigfileEntry entry)
        {
            // The argument order matches the designer's column order. For example, hashcode 0x1A2B
            // becomes "00001A2B", bigfileID 2 becomes "002", and offset 0x400 becomes
            // "0x00000400".
            table.Rows.Add(entry,
                           string.Format("{0:X8}", entry.hashcode),
                           string.Format("{0}", entry.type),
                           string.Format("{0:X4}", entry.language),
                           string.Format("{0:D3}", entry.bigfileID),
                           string.Format("0x{0:X8}", entry.offset),
                           string.Format("{0}", entry.length)
                );
        }

        private void ListBigfileEntries()
        {
            // Setting Text raises TextChanged, so the filter handler runs once before the table
            // and list are cleared.
            textBoxFilter.Text = null;
            table.Rows.Clear();
            bigfileEntries.Clear();
            var thread = new Thread(RunListBigfileEntries);
            thread.Start();
        }

        private void RunListBigfileEntries()
        {
            EnableGUI(false);

            // A null result means no cache exists for this path. In that case the parser reads the
            // bigfile, which is handed this form, and its result is written to the cache. Only a
            // cache hit adds the rows here.
            BigfileEntry[] entries = Cacher.ImportBigfileEntries(initialDir, bigfilePath);
            if (entries == null)
            {
                entries = BigfileParser.ListEntries(this, bigfilePath);
                Cacher.ExportBigfileEntries(initialDir, bigfilePath, entries);
            }
            else
            {
                int entryIndex = 0;
                foreach (BigfileEntry entry in entries)
                {
                    AddTableEntry(entry);
                    entryIndex += 1;
                    // For example, entry 250 of 1000 gives 25.
                    int progress = (int) Math.Round(100.0*entryIndex/entries.Length);
                    UpdateProgressBarTotal(progress);
                }
                // This sets the bar to 100 even when the array is empty and the loop never runs.
                UpdateProgressBarTotal(100);
            }

            EnableGUI(true);
        }

        private void UnpackData(List<BigfileEntry> bigfileEntries)
        {
            var thread = new Thread(RunUnpackData);
            thread.Start(bigfileEntries);
        }

        private void RunUnpackData(object bigfileEntries)
        {
            EnableGUI(false);
            UpdateProgressBarTotal(0);
            // The cast reverses the object parameter of Thread.Start. The form passes in the
            // unpacker when constructing it.
            unpacker.Unpack(bigfilePath, (List<BigfileEntry>) bigfileEntries);
            EnableGUI(true);
        }

        #region Event handlers

        private void ButtonBigfileClick(object sender, EventArgs e)
        {
            var openFileForm = new OpenFileDialog();
            openFileForm.Title = "Browse to TRU bigfile.000";
            openFileForm.FileName = "bigfile.000";
            openFileForm.Filter = "TRU bigfile.000 (*.000)|*.000";
            openFileForm.CheckFileExists = true;
            openFileForm.RestoreDirectory = true;
            if ((openFileForm.ShowDialog() == DialogResult.OK)
                && (openFileForm.FileNames.Length > 0))
            {
                bigfilePath = openFileForm.FileNames[0];
                textBoxBigfile.Text = bigfilePath;
                textBoxBigfile.BackColor = Color.White;
                // Choosing a file always starts a new listing and discards the current rows.
                ListBigfileEntries();
            }
        }

        private void ButtonOutputDirClick(object sender, EventArgs e)
        {
            var dirTreeForm = new DirectoryTreeForm();
            dirTreeForm.SelectedDirectory = outputDir;
            if (dirTreeForm.ShowDialog(this) == DialogResult.OK)
            {
                outputDir = dirTreeForm.SelectedDirectory;
                textBoxOutputDir.Text = outputDir;
                EnableGUI(true);
                // This moves the process working directory. initialDir, and so the cache location,
                // stays where it was.
                System.IO.Directory.SetCurrentDirectory(outputDir);
            }
        }

        private void ButtonSelectAllClick(object sender, EventArgs e)
        {
            EnableGUI(false);
            // The handler is detached so the label is not recalculated once per row, and it is
            // recalculated once afterwards.
            table.SelectionChanged -= TableSelectionChanged;

            foreach (DataGridViewRow row in table.Rows)
            {
                row.Selected = true;
            }

            table.SelectionChanged += TableSelectionChanged;
            RecalculateSelectedItems();
            EnableGUI(true);
        }

        private void ButtonSelectNoneClick(object sender, EventArgs e)
        {
            EnableGUI(false);
            table.SelectionChanged -= TableSelectionChanged;

            foreach (DataGridViewRow row in table.Rows)
            {
                row.Selected = false;
            }

            table.SelectionChanged += TableSelectionChanged;
            RecalculateSelectedItems();
            EnableGUI(true);
        }

        private void ButtonExportClick(object sender, EventArgs e)
        {
            UpdateProgressBarTotal(0);
            UpdateProgressBarDRM(0);

            var selectedBigfileEntries = new List<BigfileEntry>();
            foreach (DataGridViewRow selectedRow in table.SelectedRows)
            {
                // Only rows that pass the current filter can be selected. Cell 0 holds the
                // BigfileEntry object itself.
                selectedBigfileEntries.Add((BigfileEntry) selectedRow.Cells[0].Value);
            }

            if (DoEntriesContainDRM(selectedBigfileEntries))
            {
                // The options dialog receives the shared unpacker. Cancelling it stops the export
                // before any thread starts.
                var drmOptionsForm = new DRMOptionsForm(unpacker);
                if (drmOptionsForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }

            UnpackData(selectedBigfileEntries);
        }

        private void AboutToolStripMenuItemClick(object sender, EventArgs e)
        {
            aboutBox.ShowDialog(this);
        }

        private void TextBoxFilterTextChanged(object sender, EventArgs e)
        {
            string filterText = textBoxFilter.Text;
            ApplyHashcodeFilter(filterText);
        }

        private void TableSelectionChanged(object sender, EventArgs e)
        {
            RecalculateSelectedItems();
        }

        private void RecalculateSelectedItems()
        {
            // For example, 3 selected rows give "3 items selected".
            switch (table.SelectedRows.Count)
            {
                case 0:
                    {
                        labelSelected.Text = "no items selected";
                        break;
                    }
                case 1:
                    {
                        labelSelected.Text = "1 item selected";
                        break;
                    }
                default:
                    {
                        labelSelected.Text = string.Format("{0} items selected", table.SelectedRows.Count);
                        break;
                    }
            }
        }

        private void TableSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            TableSorter.Compare(table, e);
        }

        #endregion

        private void EnableGUI(bool enable)
        {
            if (InvokeRequired)
            {
                Invoke(new EnableGUIDelegate(EnableGUI), enable);
                return;
            }

            // When enabling, Export and the filter box turn on only once both paths are set. The
            // filter box is never disabled here.
            buttonBigfile.Enabled = enable;
            buttonOutputDir.Enabled = enable;
            buttonSelectAll.Enabled = enable;
            buttonSelectNone.Enabled = enable;
            if (enable)
            {
                if ((bigfilePath != null) && (outputDir != null))
                {
                    textBoxFilter.Enabled = enable;
                    buttonExport.Enabled = true;
                }
            }
            else
            {
                buttonExport.Enabled = false;
            }
            Application.UseWaitCursor = !enable;
            table.Cursor = enable ? Cursors.Default : Cursors.WaitCursor;
        }

        private bool DoEntriesContainDRM(List<BigfileEntry> bigfileEntries)
        {
            foreach (BigfileEntry bigfileEntry in bigfileEntries)
            {
                // Returns at the first DRM or CDRM entry. An empty list gives false.
                if (bigfileEntry.type == BigfileEntryType.DRM
                    || bigfileEntry.type == BigfileEntryType.CDRM)
                {
                    return true;
                }
            }
            return false;
        }

        private void ApplyHashcodeFilter(string filterText)
        {
            filterText = NormalizeFilterText(filterText);
            // Clearing the rows also drops the current selection.
            table.Rows.Clear();
            foreach (BigfileEntry bigfileEntry in bigfileEntries)
            {
                // X8 produces uppercase digits, and the filter text is upper-cased, so matching
                // ignores case. An empty filter matches every entry, and "1a" matches "1A2B3C4D".
                if (string.Format("{0:X8}", bigfileEntry.hashcode).StartsWith(filterText))
                {
                    AddTableRow(bigfileEntry);
                }
            }
        }

        private string NormalizeFilterText(string filterText)
        {
            filterText = filterText.Trim();
            filterText = filterText.ToUpper();
            return filterText;
        }

        #endregion
    }
}

/*
 * Drives the main form's table through reflection and its controls. Each listing sets the private
 * path field and calls the listing method directly, then the tests check the cache, filtering,
 * sorting, selection, export and type detection. Column reads one column's string cells, while
 * cell 0 of each row holds the BigfileEntry itself.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UnpackTRU.Tests
{
    public class TableTests : TestFolder
    {
        private readonly string bigfile;

        /// <summary>
        /// Builds the bigfile in the test's folder, which the base constructor has made current.
        /// </summary>
        public TableTests()
        {
            bigfile = TestData.Bigfile("game", TestData.EveryKind());
        }

        /// <summary>
        /// Lists the bigfile as the Browse button's thread does, on this thread.
        /// </summary>
        private MainForm ListedForm()
        {
            var form = new MainForm();
            form.Show();
            // Set and Call find private members by name, so renaming bigfilePath or
            // RunListBigfileEntries breaks these tests.
            Set(form, "bigfilePath", bigfile);
            Call(form, "RunListBigfileEntries");
            return form;
        }

        private static string[] Column(MainForm form, int column)
        {
            return Find<DataGridView>(form, "table").Rows.Cast<DataGridViewRow>()
                .Select(row => (string)row.Cells[column].Value).ToArray();
        }

        [Fact]
        public void SecondListingOfTheSameFileComesFromTheCache()
        {
            string[] first;
            // An earlier listing in the same run leaves the repeated hashcodes numbered from 0.
            using (var form = new MainForm())
            {
                BigfileParser.ListEntries(form, bigfile);
            }
            using (MainForm form = ListedForm())
            {
                first = Column(form, 2);
            }
            // Without its part the bigfile can't be read again, only the cache can.
            File.Delete("game.001");
            using (MainForm form = ListedForm())
            {
                // The type names, indexes and full progress bar all match the first listing, even
                // though game.001 is gone.
                Assert.Equal(first, Column(form, 2));
                Assert.Equal(new[] { "0", "1" }, Find<DataGridView>(form, "table").Rows.Cast<DataGridViewRow>()
                    .Skip(11).Select(row => ((BigfileEntry)row.Cells[0].Value).fileIndex.ToString()).ToArray());
                Assert.Equal(100, Find<ProgressBar>(form, "progressBarTotal").Value);
            }
        }

        [Fact]
        public void FilterKeepsRowsWhoseHashcodeStartsWithIt()
        {
            using (MainForm form = ListedForm())
            {
                // The leading space and lower case still match 1A000001 and 1A000002, so the
                // filter text is trimmed and compared against column 1 without regard to case.
                Find<TextBox>(form, "textBoxFilter").Text = " 1a";
                Assert.Equal(new[] { "1A000001", "1A000002" }, Column(form, 1));
                Find<TextBox>(form, "textBoxFilter").Text = "";
                Assert.Equal(13, Column(form, 1).Length);
            }
        }

        [Fact]
        public void SortByTypeOrdersByTypeNameThenHashcode()
        {
            using (MainForm form = ListedForm())
            {
                var table = Find<DataGridView>(form, "table");
                table.Sort(table.Columns[2], ListSortDirection.Ascending);
                Assert.Equal(new[] { "CDRM", "DRM", "FSB4", "Lang", "MUL1", "MUL2", "MUL4", "MUL6", "MUS", "Other", "Other", "PNG", "RAW" },
                             Column(form, 2));
                // Column 6 sorts by number, not text. The largest entry is a MUL at 2064 bytes,
                // while a text sort would rank two-digit sizes such as 40 above it.
                table.Sort(table.Columns[6], ListSortDirection.Descending);
                Assert.Equal("2064", Column(form, 6)[0]);
            }
        }

        [Fact]
        public void SelectAllAndNoneSelectRowsAndCountThem()
        {
            using (MainForm form = ListedForm())
            {
                // Select all marks all 13 rows and the label counts them; select none clears both.
                Find<Button>(form, "buttonSelectAll").PerformClick();
                Assert.Equal(13, Find<DataGridView>(form, "table").SelectedRows.Count);
                Assert.Equal("13 items selected", Find<Label>(form, "labelSelected").Text);
                Find<Button>(form, "buttonSelectNone").PerformClick();
                Assert.Equal(0, Find<DataGridView>(form, "table").SelectedRows.Count);
                Assert.Equal("no items selected", Find<Label>(form, "labelSelected").Text);
            }
        }

        [Fact]
        public void ExportWritesCopiesAndConvertsRawAndLang()
        {
            var kinds = TestData.EveryKind();
            // Another reader holds both files open, sharing them for reading only.
            using (new FileStream("game.000", FileMode.Open, FileAccess.Read, FileShare.Read))
            using (new FileStream("game.001", FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var form = new MainForm())
            {
                BigfileEntry[] entries = BigfileParser.ListEntries(form, bigfile);
                // Opening either file with write access, or without allowing other readers, would
                // fail while these streams are open. Skip(2) leaves out the CDRM and DRM entries.
                new Unpacker.Unpacker(form).Unpack(bigfile, entries.Skip(2).ToList());
            }

            // Index i here matches entry i + 2. The nulls are RAW and Lang, which are converted
            // instead of copied. The MUL names end in FFFF and their channel count.
            string[] copies = { "1A000001_0.fsb4", "1A000002_0.mus", "2B000001_0.png", null, null, "3C000001_FFFF.mul.1",
                                "3C000002_FFFF.mul.2", "3C000004_FFFF.mul.4", "3C000006_FFFF.mul.6", "4D000001_0.other", "4D000001_1.other" };
            for (int i = 0; i < copies.Length; i++)
            {
                if (copies[i] != null)
                {
                    Assert.Equal(kinds[i + 2].Item3, File.ReadAllBytes(copies[i]));
                }
            }
            using (var bitmap = new Bitmap("2B000002_0.raw.bmp"))
            {
                // The RAW header gives width 2 and height 1, and its pixel bytes 10, 20, 30 become
                // the colour (30, 20, 10). Masking with 0xFFFFFF compares only red, green and
                // blue.
                Assert.Equal(new Size(2, 1), bitmap.Size);
                Assert.Equal(Color.FromArgb(30, 20, 10).ToArgb() & 0xFFFFFF, bitmap.GetPixel(0, 0).ToArgb() & 0xFFFFFF);
                Assert.Equal(Color.FromArgb(60, 50, 40).ToArgb() & 0xFFFFFF, bitmap.GetPixel(1, 0).ToArgb() & 0xFFFFFF);
            }
            // The Lang entry holds 2 strings at offsets 12 and 18. Each of the two non-ASCII
            // letters in the second comes out as a single '?'.
            Assert.Equal(new[] { "Hello", "Gr??e" }, File.ReadAllLines("2B000003_0.txt"));
        }

        [Fact]
        public void MagicWinsOverLanguageAndOddOrShortEntriesAreOther()
        {
            // Mul(3), with a channel count of 3, lists as Other, as does the 3-byte entry holding
            // only FSB. Entry 3 has language 2, yet its FSB4 magic decides. Entry 4 has a count
            // and offset like a string table but language 0xFFFF, and stays Other.
            string rules = TestData.Bigfile("rules",
                (1u, TestData.All, TestData.Mul(3)),
                (2u, TestData.All, TestData.Tagged("FSB", 3)),
                (3u, (ushort)2, TestData.Tagged("FSB4", 8)),
                (4u, TestData.All, TestData.Bytes(w => { w.Write(1); w.Write(8); w.Write((byte)'A'); })));
            using (var form = new MainForm())
            {
                Assert.Equal(new[] { BigfileEntryType.Other, BigfileEntryType.Other, BigfileEntryType.FSB4, BigfileEntryType.Other },
                             BigfileParser.ListEntries(form, rules).Select(e => e.type).ToArray());
            }
        }
    }
}

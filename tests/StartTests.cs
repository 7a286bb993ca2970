/*
 * Checks that the main window opens, and that listing a bigfile built by TestData finds each entry
 * kind. It also checks that entries sit on 2048-byte blocks of the part file, and that entries
 * sharing a hashcode are numbered from 0 within each bigfile.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UnpackTRU.Tests
{
    public class StartTests : TestFolder
    {
        [Fact]
        public void MainWindowOpensWithTitleAndIcon()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Assert.Equal("UnpackTRU 3.96 by Jordan Miles (c) July 2010", form.Text);
                Assert.Equal(16, form.Icon.Width);
            }
        }

        [Fact]
        public void ListingDetectsEveryTypeAndNumbersRepeatedHashcodesPerBigfile()
        {
            string bigfile = TestData.Bigfile("game", TestData.EveryKind());
            using (var form = new MainForm())
            {
                BigfileEntry[] entries = BigfileParser.ListEntries(form, bigfile);

                // Each MUL entry is 12 + 4 + 2048 = 2064 bytes, which rounds up to 4096. So MUL1
                // starts at block 7 and MUL2 at block 9.
                Assert.Equal(new[]
                {
                    BigfileEntryType.CDRM, BigfileEntryType.DRM, BigfileEntryType.FSB4, BigfileEntryType.MUS,
                    BigfileEntryType.PNG, BigfileEntryType.RAW, BigfileEntryType.Lang, BigfileEntryType.MUL1,
                    BigfileEntryType.MUL2, BigfileEntryType.MUL4, BigfileEntryType.MUL6, BigfileEntryType.Other,
                    BigfileEntryType.Other
                }, entries.Select(e => e.type).ToArray());
                // Each entry starts on a 2048-byte block of the part; a MUL entry fills two.
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 9, 11, 13, 15, 16 }.Select(i => (uint)i * 2048).ToArray(),
                             entries.Select(e => e.offset).ToArray());
                Assert.All(entries, e => Assert.Equal(1u, e.bigfileID));
                // Entries 11 and 12 both have hashcode 4D000001, so they get indexes 0 and 1.
                Assert.Equal(new[] { 0, 1 }, entries.Skip(11).Select(e => e.fileIndex).ToArray());
                // The listing also fills the table with one row per entry and leaves the total
                // progress bar full.
                Assert.Equal(13, Find<DataGridView>(form, "table").Rows.Count);
                Assert.Equal(100, Find<ProgressBar>(form, "progressBarTotal").Value);
            }

            // This bigfile reuses hashcode 4D000001, yet its entry gets index 0. The numbering
            // starts over for each bigfile instead of continuing from the listing above.
            string other = TestData.Bigfile("other", (0x4D000001u, TestData.All, TestData.Tagged("IJKL", 8)));
            using (var form = new MainForm())
            {
                Assert.Equal(0, BigfileParser.ListEntries(form, other)[0].fileIndex);
            }
        }
    }
}

/*
 * Provides the sort comparison for a grid of BigfileEntry rows. It reads the entry stored in each
 * row's first cell and orders rows by the field behind the clicked column, breaking ties with
 * further fields so that equal keys still have a fixed order. Columns it does not handle are
 * passed back to the grid's default sorting.
 */
using System.Windows.Forms;

namespace UnpackTRU
{
    class TableSorter
    {
        /// <summary>
        /// Fills e.SortResult and e.Handled for a DataGridView SortCompare event. The casts require
        /// every row's first cell to hold a BigfileEntry, or they throw.
        /// </summary>
        public static void Compare(DataGridView table, DataGridViewSortCompareEventArgs e)
        {
            BigfileEntry entry1 = (BigfileEntry)table.Rows[e.RowIndex1].Cells[0].Value;
            BigfileEntry entry2 = (BigfileEntry)table.Rows[e.RowIndex2].Cells[0].Value;

            // Starts each handled column from "equal"; e.Handled goes back to false only in the
            // default branch.
            e.SortResult = 0;
            e.Handled = true;

            // Column index 1 sorts by hashcode, then language. Index 2 sorts by type, hashcode,
            // language, and index 3 by language, type, hashcode. Indexes 4, 5 and 6 sort by
            // bigfile id, offset or length, then hashcode and language.
            switch (e.Column.Index)
            {
                case 1:
                    e.SortResult = CompareHashcodes(entry1, entry2);
                    if (e.SortResult == 0)
                    {
                        e.SortResult = CompareLanguages(entry1, entry2);
                    }
                    break;
                case 2:
                    e.SortResult = CompareTypes(entry1, entry2);
                    if (e.SortResult == 0)
                    {
                        e.SortResult = CompareHashcodes(entry1, entry2);
                        if (e.SortResult == 0)
                        {
                            e.SortResult = CompareLanguages(entry1, entry2);
                        }
                    }
                    break;
                case 3:
                    e.SortResult = CompareLanguages(entry1, entry2);
                    if (e.SortResult == 0)
                    {
                        e.SortResult = CompareTypes(entry1, entry2);
                        if (e.SortResult == 0)
                        {
                            e.SortResult = CompareHashcodes(entry1, entry2);
                        }
                    }
                    break;
                case 4:
                    e.SortResult = CompareBigfileIDs(entry1, entry2);
                    if (e.SortResult == 0)
                    {
                        e.SortResult = CompareHashcodes(entry1, entry2);
                        if (e.SortResult == 0)
                        {
                            e.SortResult = CompareLanguages(entry1, entry2);
                        }
                    }
                    break;
                case 5:
                    e.SortResult = CompareOffsets(entry1, entry2);
                    if (e.SortResult == 0)
                    {
                        e.SortResult = CompareHashcodes(entry1, entry2);
                        if (e.SortResult == 0)
                        {
                            e.SortResult = CompareLanguages(entry1, entry2);
                        }
                    }
                    break;
                case 6:
                    e.SortResult = CompareLengths(entry1, entry2);
                    if (e.SortResult == 0)
                    {
                        e.SortResult = CompareHashcodes(entry1, entry2);
                        if (e.SortResult == 0)
                        {
                            e.SortResult = CompareLanguages(entry1, entry2);
                        }
                    }
                    break;
                default:
                    // Other columns, column 0 included, fall back to the grid's own comparison of
                    // cell values.
                    e.Handled = false;
                    break;
            }
        }

        /// <summary>
        /// Returns -1, 0 or 1. The &gt;= test runs only after equality is ruled out, so it acts as
        /// &gt;. Comparing rather than subtracting matters for uint fields, where 1 - 2 would wrap
        /// to 4294967295 instead of giving -1.
        /// </summary>
        private static int CompareHashcodes(BigfileEntry entry1, BigfileEntry entry2)
        {
            return (entry1.hashcode) == (entry2.hashcode) ? 0 :
                   (entry1.hashcode) >= (entry2.hashcode) ? 1 : -1;
        }

        /// <summary>
        /// Compares the enum names as strings, so the order is alphabetical rather than by numeric
        /// value. CDRM (2) sorts before DRM (1), and MUL sorts before MUL1.
        /// </summary>
        private static int CompareTypes(BigfileEntry entry1, BigfileEntry entry2)
        {
            return string.Compare(entry1.type.ToString(), entry2.type.ToString());
        }

        /// <summary>
        /// Same -1/0/1 pattern, applied to the raw language value.
        /// </summary>
        private static int CompareLanguages(BigfileEntry entry1, BigfileEntry entry2)
        {
            return (entry1.language) == (entry2.language) ? 0 :
                   (entry1.language) >= (entry2.language) ? 1 : -1;
        }

        /// <summary>
        /// Same -1/0/1 pattern, applied to the bigfile number.
        /// </summary>
        private static int CompareBigfileIDs(BigfileEntry entry1, BigfileEntry entry2)
        {
            return (entry1.bigfileID) == (entry2.bigfileID) ? 0 :
                   (entry1.bigfileID) >= (entry2.bigfileID) ? 1 : -1;
        }

        /// <summary>
        /// Same -1/0/1 pattern, applied to the byte offset within the bigfile.
        /// </summary>
        private static int CompareOffsets(BigfileEntry entry1, BigfileEntry entry2)
        {
            return (entry1.offset) == (entry2.offset) ? 0 :
                   (entry1.offset) >= (entry2.offset) ? 1 : -1;
        }

        /// <summary>
        /// Same -1/0/1 pattern, applied to the entry length.
        /// </summary>
        private static int CompareLengths(BigfileEntry entry1, BigfileEntry entry2)
        {
            return (entry1.length) == (entry2.length) ? 0 :
                   (entry1.length) >= (entry2.length) ? 1 : -1;
        }
    }
}

/*
 * Reads the index at the start of a bigfile set's ".000" file into BigfileEntry records, works out
 * each entry's type by probing its bytes with the format parsers, and hands every entry to the
 * form while reporting progress. ListEntries must run first. ExtractEntry and DeriveBigfileName
 * then use an entry's bigfileID, offset and length to copy its bytes out of the numbered sibling
 * file. The static hashcode dictionary is the only shared state: it numbers repeated hashcodes,
 * and each listing resets it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace UnpackTRU
{
    public class BigfileParser
    {
        /// <summary>
        /// Holds the last fileIndex given to each hashcode during the current listing.
        /// </summary>
        private static Dictionary<uint, int> hashcodeDict = new Dictionary<uint, int>();

        /// <summary>
        /// Reads an int32 count, then every hashcode, then a 16-byte record per entry in the same
        /// order. Entries come back in index order, and the gui gets one AddTableEntry call per
        /// entry.
        /// </summary>
        public static BigfileEntry[] ListEntries(MainForm gui, string bigfile000Name)
        {
            // Each listing numbers its repeated hashcodes from 0 again.
            hashcodeDict.Clear();

            // http://stackoverflow.com/a/4048535
            Stream stm = new FileStream(bigfile000Name, FileMode.Open, FileAccess.Read);
            BinaryReader bin = new BinaryReader(stm);

            int entryCount = bin.ReadInt32();
            BigfileEntry[] bigfileEntries = new BigfileEntry[entryCount];
            for (uint i = 0; i < entryCount; i++)
            {
                BigfileEntry bigfileEntry = new BigfileEntry();
                bigfileEntry.hashcode = bin.ReadUInt32();

                int fileIndex; //< 0, 1, 2, ...
                // The first time a hashcode appears it gets 0, and each later time it gets the
                // previous value plus one. A hashcode listed three times yields 0, 1 and 2.
                if (!hashcodeDict.TryGetValue(bigfileEntry.hashcode, out fileIndex))
                {
                    fileIndex = 0; //< init to first file
                }
                else
                {
                    fileIndex++;
                }
                hashcodeDict[bigfileEntry.hashcode] = fileIndex;
                bigfileEntry.fileIndex = fileIndex;

                bigfileEntries[i] = bigfileEntry;
            }
            // The second table follows the same entry order as the hashcodes: length, a packed
            // file id and offset, language, and then 6 skipped bytes, for 16 bytes per entry.
            foreach (BigfileEntry bigfileEntry in bigfileEntries)
            {
                bigfileEntry.length = bin.ReadUInt32();
                uint bigfileIDOffset = bin.ReadUInt32();
                // For example, a packed value of 1048065 gives bigfileID 1048065 / 1048064 = 1 and
                // offset (1048065 % 1048064) << 11 = 1 × 2048 = 2048 bytes.
                bigfileEntry.bigfileID = bigfileIDOffset / 1048064;
                bigfileEntry.offset = (bigfileIDOffset % 1048064) << 11;
                bigfileEntry.language = bin.ReadUInt16();
                // 6 bytes unknown
                bin.BaseStream.Position += 6;
            }

            // The index file is closed before classification, because classification reopens files
            // through the parsers.
            bin.Close();
            stm.Dispose();

            {
                int entryID = 0;
                foreach (BigfileEntry bigfileEntry in bigfileEntries)
                {
                    // Classification reads each entry's data, so it can only run once every record
                    // is parsed. The progress value is rounded, so entry 1 of 3 reports 33.
                    bigfileEntry.type = DetermineEntryType(bigfile000Name, bigfileEntry);

                    gui.AddTableEntry(bigfileEntry);

                    entryID++;
                    int progress = (int)Math.Round(100.0 * entryID / bigfileEntries.Length);
                    gui.UpdateProgressBarTotal(progress);
                }
                // This sets 100 even for an empty index, where the loop never reports anything.
                gui.UpdateProgressBarTotal(100);
            }

            return bigfileEntries;
        }

        /// <summary>
        /// Probes the entry in a fixed order and returns the first match, so an entry that several
        /// checks would accept gets the earliest type. The Lang check looks only at the entry's
        /// fields, not the file. If nothing matches, the result is Other.
        /// </summary>
        private static BigfileEntryType DetermineEntryType(string bigfile000Name, BigfileEntry bigfileEntry)
        {
            if (DRMParser.IsEntryCDRM(bigfile000Name, bigfileEntry))
            {
                return BigfileEntryType.CDRM;
            }
            if (DRMParser.IsEntryDRM(bigfile000Name, bigfileEntry))
            {
                return BigfileEntryType.DRM;
            }
            if (FSB4Parser.IsEntryFSB4(bigfile000Name, bigfileEntry))
            {
                return BigfileEntryType.FSB4;
            }
            if (MUSParser.IsEntryMUS(bigfile000Name, bigfileEntry))
            {
                return BigfileEntryType.MUS;
            }
            if (PNGParser.IsEntryPNG(bigfile000Name, bigfileEntry))
            {
                return BigfileEntryType.PNG;
            }
            if (RAWParser.IsEntryRAW(bigfile000Name, bigfileEntry))
            {
                return BigfileEntryType.RAW;
            }
            if (LangParser.IsEntryLang(bigfileEntry))
            {
                return BigfileEntryType.Lang;
            }
            {
                uint mulVersion;
                if (MULParser.IsEntryMUL(bigfile000Name, bigfileEntry, out mulVersion))
                {
                    // MUL versions 1, 2, 4 and 6 each get their own type; any other version the
                    // parser reports becomes plain MUL.
                    switch (mulVersion)
                    {
                        case 1:
                            return BigfileEntryType.MUL1;
                        case 2:
                            return BigfileEntryType.MUL2;
                        case 4:
                            return BigfileEntryType.MUL4;
                        case 6:
                            return BigfileEntryType.MUL6;
                        default:
                            return BigfileEntryType.MUL;
                    }
                }
            }
            return BigfileEntryType.Other;
        }

        /// <summary>
        /// Copies entry.length bytes, starting at entry.offset, from the file numbered
        /// entry.bigfileID into a new MemoryStream positioned at 0. The caller must dispose that
        /// stream. Each call opens and closes the file again.
        /// </summary>
        public static Stream ExtractEntry(string bigfile000Name, BigfileEntry entry)
        {
            string bigfileName = DeriveBigfileName(bigfile000Name, entry.bigfileID);

            FileStream stream = new FileStream(bigfileName, FileMode.Open, FileAccess.Read);
            stream.Position = entry.offset;

            byte[] rawStream = new byte[entry.length];
            stream.Read(rawStream, 0, rawStream.Length);

            stream.Close();
            stream.Dispose();

            return new MemoryStream(rawStream);
        }

        public static string DeriveBigfileName(string bigfile000Name, uint bigfileID)
        {
            // Only names ending in ".000" can be renumbered; any other name returns null.
            if (!bigfile000Name.EndsWith(".000"))
            {
                return null;
            }

            // Replaces the three-digit suffix, so "data.000" with id 7 gives "data.007". D3 sets
            // only a minimum width, so id 1234 gives "data.1234".
            return string.Format("{0}.{1:D3}", bigfile000Name.Substring(0, bigfile000Name.Length - 4), bigfileID);
        }
    }

    /// <summary>
    /// Holds one index record, filled by ListEntries. TableSorter reads it back from the first cell
    /// of each grid row.
    /// </summary>
    public class BigfileEntry
    {
        public BigfileEntryType type;
        /// <summary>
        /// Hashcodes are not unique; repeats are told apart by fileIndex.
        /// </summary>
        public uint hashcode;
        /// <summary>
        /// Byte count of the entry's data.
        /// </summary>
        public uint length;
        /// <summary>
        /// Number that replaces the ".000" suffix to name the file holding the data.
        /// </summary>
        public uint bigfileID;
        /// <summary>
        /// Byte position inside that file, already multiplied by 2048.
        /// </summary>
        public uint offset;
        /// <summary>
        /// Raw 16-bit language value, kept as read.
        /// </summary>
        public ushort language;
        /// <summary>
        /// 0 for the first entry with this hashcode in the index, 1 for the second, and so on.
        /// </summary>
        public int fileIndex;
    }

    /// <summary>
    /// Other is the zero value and the fallback result of DetermineEntryType.
    /// </summary>
    public enum BigfileEntryType
    {
        Other = 0,
        DRM,
        CDRM,
        FSB4,
        Lang,
        MUL,
        MUL1,
        MUL2,
        MUL4,
        MUL6,
        MUS,
        PNG,
        RAW
    }
}

/*
 * Saves the bigfile entry table as a text file named "cache" inside cacheDir and reads it back.
 * The first line holds the bigfile path and each later line holds one entry as seven
 * space-separated fields. Import returns null when the file is missing, belongs to another
 * bigfile, or has any malformed line, so a null result means the table must be built again.
 * cacheDir is joined to the file name directly, so it must end with a path separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace UnpackTRU.Unpacker
{
    public class Cacher
    {
        private const string CacheFilename = "cache";

        public static void ExportBigfileEntries(string cacheDir, 
            string bigfilePath, BigfileEntry[] bigfileEntries)
        {
            StreamWriter stream;
            try
            {
                stream = new StreamWriter(cacheDir + CacheFilename);
            }
            catch (Exception)
            {
                // If the cache file cannot be created, nothing is written and no error is raised.
                return;
            }

            stream.WriteLine(bigfilePath);
            foreach (BigfileEntry entry in bigfileEntries)
            {
                // Hash, language and offset are written in hex, the type by its enum name, and the
                // other fields in decimal. For example: "0A1B2C3D DRM 0000 0 00001000 2048 5".
                stream.WriteLine("{0:X8} {1} {2:X4} {3} {4:X8} {5} {6}",
                    entry.hashcode, entry.type, entry.language, entry.bigfileID,
                    entry.offset, entry.length, entry.fileIndex);
            }

            stream.Close();
        }

        public static BigfileEntry[] ImportBigfileEntries(string cacheDir,
            string bigfilePath)
        {
            StreamReader stream;
            try
            {
                stream = new StreamReader(cacheDir + CacheFilename);
            }
            catch (Exception)
            {
                return null;
            }

            string cachedBigfilePath = stream.ReadLine();
            // The path comparison ignores case; a file with no first line also counts as a
            // mismatch.
            if (cachedBigfilePath == null || cachedBigfilePath.ToLower() !=
                bigfilePath.ToLower())
            {
                stream.Close();
                return null;
            }

            List<BigfileEntry> entries = new List<BigfileEntry>();
            while (true)
            {
                string line = stream.ReadLine();
                if (line == null)
                    break;

                string[] parts = line.Split(' ');
                // A line with any field count other than seven rejects the whole cache, not just
                // that line.
                if (parts.Length != 7)
                {
                    stream.Close();
                    return null;
                }

                BigfileEntry entry = new BigfileEntry();
                try
                {
                    entry.hashcode = uint.Parse(parts[0],
                        System.Globalization.NumberStyles.HexNumber);
                    // Reads back the enum name that ToString wrote. Enum names contain no spaces,
                    // so the split above keeps the name whole.
                    entry.type = (BigfileEntryType)Enum.Parse(
                        typeof(BigfileEntryType), parts[1]);
                    entry.language = ushort.Parse(parts[2],
                        System.Globalization.NumberStyles.HexNumber);
                    entry.bigfileID = uint.Parse(parts[3]);
                    entry.offset = uint.Parse(parts[4],
                        System.Globalization.NumberStyles.HexNumber);
                    entry.length = uint.Parse(parts[5]);
                    entry.fileIndex = int.Parse(parts[6]);
                }
                catch (Exception)
                {
                    stream.Close();
                    return null;
                }

                entries.Add(entry);
            }
            stream.Close();

            // A cache holding only the path line yields an empty array, not null.
            return entries.ToArray();
        }
    }
}

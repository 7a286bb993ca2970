/*
 * Reports whether a bigfile entry starts with the four ASCII bytes "Mus!", reading them from the
 * bigfile part that holds the entry.
 */
using System.IO;

namespace UnpackTRU
{
    class MUSParser
    {
        public static bool IsEntryMUS(string bigfile000Name, BigfileEntry entry)
        {
            // Entries too short to hold the signature are rejected without opening a file.
            if (entry.length < 4)
                return false;

            string bigfileName = BigfileParser.DeriveBigfileName(bigfile000Name, entry.bigfileID);
            FileStream stream = new FileStream(bigfileName, FileMode.Open, FileAccess.Read);
            stream.Position = entry.offset;

            byte[] prefix = new byte[4];
            stream.Read(prefix, 0, prefix.Length);

            stream.Close();
            stream.Dispose();

            return (prefix[0] == (byte)'M') && (prefix[1] == (byte)'u')
                && (prefix[2] == (byte)'s') && (prefix[3] == (byte)'!');
        }
    }
}

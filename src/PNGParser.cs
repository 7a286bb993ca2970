using System;
using System.IO;

namespace UnpackTRU
{
    class PNGParser
    {
        /// <summary>
        /// Returns true if the bigfile entry passed has the first four bytes equal to the PNG signature 0x89 "PNG".
        /// </summary>
        public static bool IsEntryPNG(string bigfile000Name, BigfileEntry entry)
        {
            if (entry.length < 4)
            {
                return false;
            }

            String bigfileName = BigfileParser.DeriveBigfileName(bigfile000Name, entry.bigfileID);
            FileStream bigfileStream = new FileStream(bigfileName, FileMode.Open, FileAccess.Read);
            bigfileStream.Position = entry.offset;
            byte[] bytes = new byte[4];
            bigfileStream.Read(bytes, 0, 4);
            bigfileStream.Close();
            bigfileStream.Dispose();

            // 0x89 followed by "PNG" are the first four bytes of the standard PNG file signature.
            return (bytes[0] == 0x89) && (bytes[1] == 'P') && (bytes[2] == 'N') && (bytes[3] == 'G');
        }

    }
}

using System;
using System.IO;

namespace UnpackTRU
{
    class FSB4Parser
    {
        /// <summary>
        /// Returns true if the bigfile entry passed has the first four bytes equal to the ASCII string "FSB4".
        /// </summary>
        public static bool IsEntryFSB4(string bigfile000Name, BigfileEntry entry)
        {
            // Entries shorter than four bytes cannot hold the signature, so they are rejected
            // without opening a file.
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

            return (bytes[0] == 'F') && (bytes[1] == 'S') && (bytes[2] == 'B') && (bytes[3] == '4');
        }
         
    }
}

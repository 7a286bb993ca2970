/*
 * Reads a MUL entry's channel count, a little-endian 32-bit value 12 bytes into the entry. One
 * method reads it from the bigfile on disk to classify an entry; the other reads it from an
 * already extracted stream.
 */
using System.IO;

namespace UnpackTRU
{
    class MULParser
    {
        public static bool IsEntryMUL(string bigfile000Name, BigfileEntry entry, out uint channels)
        {
            channels = 0;

            // Entries shorter than 2064 bytes are rejected without opening the file.
            if (entry.length < 2064)
                return false;

            string bigfileName = BigfileParser.DeriveBigfileName(bigfile000Name, entry.bigfileID);
            Stream stream = new FileStream(bigfileName, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(stream);

            reader.BaseStream.Position = entry.offset;
            reader.BaseStream.Position += 12;

            channels = reader.ReadUInt32();

            reader.Close();
            stream.Dispose();

            switch (channels)
            {
                // Only 1, 2, 4 or 6 channels count as MUL. The out value still holds what was read
                // when false is returned.
                case 1: case 2: case 4: case 6:
                    return true;
                default:
                    return false;
            }
        }

        public static uint GetMulChannels(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            long oldPos = reader.BaseStream.Position;

            // Position 12 is absolute, so the stream must begin at the entry's first byte. The old
            // position is restored so a later copy starts where it did before.
            reader.BaseStream.Position = 12;
            uint channels = reader.ReadUInt32();

            reader.BaseStream.Position = oldPos;

            return channels;
        }
    }
}

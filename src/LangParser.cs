using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnpackTRU
{
    class LangParser
    {
        /// <summary>
        /// Looks only at the entry itself: true when its language names one language, that is,
        /// is not 0xFFFF (all languages).
        /// </summary>
        public static bool IsEntryLang(BigfileEntry entry)
        {
            return entry.language != 0xFFFF;
        }

        /// <summary>
        /// The entry is an int32 count, then that many uint32 offsets from the entry's start, each
        /// to a zero-terminated UTF-8 string. Each string goes on its own line, in table order, in
        /// ASCII, where a character outside ASCII becomes '?'.
        /// </summary>
        public static Stream ConvertLangToAscii(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int count = reader.ReadInt32();
            uint[] offsets = new uint[count];
            for (int i = 0; i < count; i++)
            {
                offsets[i] = reader.ReadUInt32();
            }

            MemoryStream outStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(outStream, Encoding.ASCII);
            foreach (uint offset in offsets)
            {
                stream.Position = offset;
                List<byte> bytes = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) > 0)
                {
                    bytes.Add((byte)b);
                }
                writer.WriteLine(Encoding.UTF8.GetString(bytes.ToArray()));
            }
            writer.Flush();

            // Rewound so the caller exports the whole text.
            outStream.Position = 0;
            return outStream;
        }
    }
}

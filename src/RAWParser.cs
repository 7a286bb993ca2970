/*
 * Recognises raw image entries by their "!WAR" signature and converts them into an in-memory BMP.
 * The header holds width and height as 32-bit integers at bytes 20 and 24. Pixel data starts at
 * byte 128, four bytes per pixel, row after row.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace UnpackTRU
{
    class RAWParser
    {
        public static bool IsEntryRAW(string bigfile000Name, BigfileEntry entry)
        {
            if (entry.length < 4)
                return false;

            string bigfileName = BigfileParser.DeriveBigfileName(bigfile000Name,
                entry.bigfileID);
            FileStream stream = new FileStream(bigfileName, FileMode.Open, FileAccess.Read);
            stream.Position = entry.offset;

            byte[] prefix = new byte[4];
            stream.Read(prefix, 0, prefix.Length);

            stream.Close();
            stream.Dispose();

            return (prefix[0] == (byte)'!') && (prefix[1] == (byte)'W')
                && (prefix[2] == (byte)'A') && (prefix[3] == (byte)'R');
        }

        public unsafe static Stream ConvertRawToBmp(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            reader.BaseStream.Position = 20;
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();

            // Format32bppArgb lies in memory as blue, green, red, alpha, so the four source bytes
            // of each pixel are copied into those slots in the order they are read.
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            reader.BaseStream.Position = 128;

            BitmapData lockData = bmp.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            byte* pixels = (byte*)lockData.Scan0.ToPointer();
            for (int row = 0; row < height; row++)
            {
                // Rows start at multiples of Stride, not width*4, so any row padding GDI+ adds is
                // skipped. For example, a width of 256 gives 1024 data bytes per row.
                int offset = row * lockData.Stride;
 
                for (int col = 0; col < width; col++)
                {
                    pixels[offset] = reader.ReadByte();
                    pixels[offset + 1] = reader.ReadByte();
                    pixels[offset + 2] = reader.ReadByte();
                    pixels[offset + 3] = reader.ReadByte();
                    offset += 4;
                }
            }
            bmp.UnlockBits(lockData);

            MemoryStream outStream = new MemoryStream();
            bmp.Save(outStream, ImageFormat.Bmp);
            bmp.Dispose();

            outStream.Flush();
            // ExportToFile copies from the current position, so the stream is rewound to hand over
            // the whole image.
            outStream.Position = 0;
            return outStream;
        }
    }
}

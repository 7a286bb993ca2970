/*
 * Turns a texture stream with a 24-byte header into an in-memory DDS image. It reads the width,
 * height, bit depth, mip count, four-character code and payload size, then writes the "DDS " magic
 * and a 124-byte DDS header built from them. The payload bytes follow unchanged.
 */
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace UnpackTRU
{
    class PCD9Parser
    {
        private const uint DDSD_CAPS = 0x1;
        private const uint DDSD_HEIGHT = 0x2;
        private const uint DDSD_WIDTH = 0x4;
        private const uint DDSD_PIXELFORMAT = 0x1000;
        private const uint DDSD_MIPMAPCOUNT = 0x20000;
        
        private const uint DDPF_ALPHAPIXELS = 0x1;
        private const uint DDPF_FOURCC = 0x4;
        private const uint DDPF_RGB = 0x40;
        
        private const uint DDSCAPS_COMPLEX = 0x8;
        private const uint DDSCAPS_TEXTURE = 0x1000;
        private const uint DDSCAPS_MIPMAP = 0x400000;

        public static Stream ConvertPCD9ToDDS(Stream stream)
        {
            BinaryReader br = new BinaryReader(stream);
            br.ReadBytes(4);
            byte[] fourcc = br.ReadBytes(4);
            // Size is the payload byte count copied later; the four bytes after it are skipped.
            int size = br.ReadInt32(); br.BaseStream.Position += 4;
            ushort width = br.ReadUInt16(), height = br.ReadUInt16();
            byte bpp = br.ReadByte();
            // A bit depth of zero means block-compressed data, so the format comes from the
            // four-character code and not from RGB masks.
            bool dxt = bpp == 0;
            // The two skipped bytes end the 24-byte source header, so the next read starts at the
            // pixel data.
            byte levels = br.ReadByte(); br.BaseStream.Position += 2;
            
            Stream buffer = new MemoryStream();
            BinaryWriter ddsfile = new BinaryWriter(buffer);
            
            ddsfile.Write(new byte[] { (byte)'D', (byte)'D', (byte)'S', (byte)' ' });
            // Each int Write emits four bytes, and the writes from here to the caps block must
            // total exactly 124.
            ddsfile.Write(124);
            ddsfile.Write(DDSD_CAPS | DDSD_PIXELFORMAT | DDSD_HEIGHT | DDSD_WIDTH | DDSD_MIPMAPCOUNT);
            ddsfile.Write((uint)height);
            ddsfile.Write((uint)width);
            ddsfile.Write(0);
            ddsfile.Write(0);
            ddsfile.Write((uint)levels);
            for (int i = 0; i < 11; i ++) ddsfile.Write(0);
            // The pixel-format block is 32 bytes in both branches: size, flags, code or padding,
            // then five words.
            ddsfile.Write(32);
            if (dxt)
            {
                ddsfile.Write(DDPF_FOURCC);
                ddsfile.Write(fourcc);
                ddsfile.Write(0);
                ddsfile.Write(0);
                ddsfile.Write(0);
                ddsfile.Write(0);
                ddsfile.Write(0);
            }
            else
            {
                // Depths above 24 also get an alpha mask, so 32 gives 0xff000000 and 24 gives
                // none.
                ddsfile.Write(bpp > 24 ? (DDPF_ALPHAPIXELS | DDPF_RGB) : DDPF_RGB);
                ddsfile.Write(0);
                ddsfile.Write((uint)bpp);
                ddsfile.Write(0x00ff0000);
                ddsfile.Write(0x0000ff00);
                ddsfile.Write(0x000000ff);
                ddsfile.Write(bpp > 24 ? 0xff000000 : 0x00000000);
            }
            ddsfile.Write(DDSCAPS_COMPLEX | DDSCAPS_MIPMAP | DDSCAPS_TEXTURE);
            ddsfile.Write(0);
            ddsfile.Write(0);
            ddsfile.Write(0);
            ddsfile.Write(0);

            // If the stream ends early, ReadBytes returns a shorter array, and that array is
            // written as it is.
            byte[] imgdata = br.ReadBytes(size);
            ddsfile.Write(imgdata);
            // The buffer is rewound so the caller reads from the magic.
            ddsfile.Flush(); buffer.Position = 0;
            return buffer;
        }
    }
}

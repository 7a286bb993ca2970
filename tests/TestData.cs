using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Exports go to the current directory, which each test class sets to a folder of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnpackTRU.Tests
{
    /// <summary>
    /// Runs each test in a new empty current directory and builds the inputs there.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        private readonly string previousDir = Directory.GetCurrentDirectory();
        private readonly string root = Path.Combine(Path.GetTempPath(), "unpacktru-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// MainForm keeps its cache beside the current directory under Mono ("work\cache"), so the
        /// current directory is a folder inside the one that is deleted afterwards.
        /// </summary>
        protected TestFolder()
        {
            Directory.CreateDirectory(Path.Combine(root, "work"));
            Directory.SetCurrentDirectory(Path.Combine(root, "work"));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDir);
            Directory.Delete(root, true);
        }

        protected static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        /// <summary>
        /// Lists the bigfile and exports all its entries with the options set, as EXPORT SELECTED
        /// does after the options dialog.
        /// </summary>
        protected static void Unpack(string bigfile, Action<Unpacker.Unpacker> options)
        {
            using (var form = new MainForm())
            {
                var unpacker = new Unpacker.Unpacker(form);
                options(unpacker);
                unpacker.Unpack(bigfile, BigfileParser.ListEntries(form, bigfile).ToList());
            }
        }

        protected static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        protected static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        protected static string[] Lines(string file, string prefix)
        {
            return File.ReadAllLines(file).Where(l => l.StartsWith(prefix)).ToArray();
        }
    }

    /// <summary>
    /// Builders for the binary formats the program reads, little-endian as the game writes them.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// Writes NAME.000 (the table) and NAME.001 (the entries, each on a 2048-byte boundary)
        /// and returns the full path of NAME.000.
        /// </summary>
        public static string Bigfile(string name, params (uint hashcode, ushort language, byte[] data)[] entries)
        {
            var table = new BinaryWriter(File.Create(name + ".000"));
            var part = new MemoryStream();
            table.Write(entries.Length);
            foreach (var entry in entries)
            {
                table.Write(entry.hashcode);
            }
            foreach (var entry in entries)
            {
                table.Write(entry.data.Length);
                table.Write(1048064u + (uint)(part.Length >> 11));
                table.Write(entry.language);
                table.Write(new byte[6]);
                part.Write(entry.data, 0, entry.data.Length);
                part.SetLength((part.Length + 2047) / 2048 * 2048);
                part.Position = part.Length;
            }
            table.Close();
            File.WriteAllBytes(name + ".001", part.ToArray());
            return Path.GetFullPath(name + ".000");
        }

        /// <summary>
        /// One entry of every kind that BigfileEntryType tells apart, in this order: CDRM, DRM,
        /// FSB4, MUS, PNG, RAW, Lang, MUL1, MUL2, MUL4, MUL6, Other, Other with the same hashcode.
        /// </summary>
        public static (uint, ushort, byte[])[] EveryKind()
        {
            byte[] drm = Drm((Shaders, 0x51, new byte[] { 0, 0, 0, 0 }, 0));
            return new[]
            {
                (0xC0000001u, All, Cdrm(drm, 2, drm.Length)),
                (0xD0000001u, All, drm),
                (0x1A000001u, All, Tagged("FSB4", 40)),
                (0x1A000002u, All, Tagged("Mus!", 40)),
                (0x2B000001u, All, Tagged("\u0089PNG", 40)),
                (0x2B000002u, All, Bytes(w =>
                {
                    w.Write("!WAR".ToCharArray());
                    w.Write(new byte[16]);
                    w.Write(2);
                    w.Write(1);
                    w.Write(new byte[100]);
                    w.Write(new byte[] { 10, 20, 30, 255, 40, 50, 60, 128 });
                })),
                (0x2B000003u, (ushort)1, Bytes(w =>
                {
                    w.Write(2);
                    w.Write(12);
                    w.Write(18);
                    w.Write(System.Text.Encoding.UTF8.GetBytes("Hello\0Grüße\0"));
                })),
                (0x3C000001u, All, Mul(1)),
                (0x3C000002u, All, Mul(2)),
                (0x3C000004u, All, Mul(4)),
                (0x3C000006u, All, Mul(6)),
                (0x4D000001u, All, Tagged("ABCD", 40)),
                (0x4D000001u, All, Tagged("EFGH", 30)),
            };
        }

        public const ushort All = 0xFFFF;

        public static byte[] Mul(uint channels)
        {
            return Bytes(w =>
            {
                w.Write(Tagged("MUL ", 12));
                w.Write(channels);
                w.Write(Tagged("", 2048));
            });
        }

        public static byte[] Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            write(writer);
            writer.Flush();
            return stream.ToArray();
        }

        public static byte[] Tagged(string tag, int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data[i] = (byte)(i * 7 + 3);
            }
            for (int i = 0; i < tag.Length; i++)
            {
                data[i] = (byte)tag[i];
            }
            return data;
        }

        public const ushort Scene = 0x300C, Mesh = 0x340C, PCD9 = 0x0A05, Material = 0x240A, Shaders = 0x0009;

        /// <summary>
        /// A DRM section: magic 19, the entry records, then the entries packed towards the end,
        /// each after its padding.
        /// </summary>
        public static byte[] Drm(params (ushort type, uint hashcode, byte[] data, int padding)[] sections)
        {
            return Bytes(w =>
            {
                w.Write(19);
                w.Write(new byte[16]);
                w.Write(sections.Length);
                foreach (var section in sections)
                {
                    w.Write(section.data.Length);
                    w.Write((uint)(section.type & 0xFF));
                    w.Write((uint)(section.type >> 8) | ((uint)section.padding << 8));
                    w.Write(section.hashcode);
                    w.Write(0);
                }
                foreach (var section in sections)
                {
                    w.Write(new byte[section.padding]);
                    w.Write(section.data);
                }
            });
        }

        /// <summary>
        /// A CDRM holding the data in chunks of the given sizes, each a zlib stream of the given
        /// type, each starting on a 16-byte boundary.
        /// </summary>
        public static byte[] Cdrm(byte[] data, byte chunkType, params int[] chunkSizes)
        {
            var chunks = new List<byte[]>();
            int start = 0;
            foreach (int size in chunkSizes)
            {
                chunks.Add(Zlib(data.Skip(start).Take(size).ToArray()));
                start += size;
            }
            return Bytes(w =>
            {
                w.Write("CDRM".ToCharArray());
                w.Write(0);
                w.Write(chunks.Count);
                w.Write(0);
                foreach (byte[] chunk in chunks)
                {
                    w.Write((uint)chunk.Length << 8 | chunkType);
                    w.Write(chunk.Length);
                }
                foreach (byte[] chunk in chunks)
                {
                    w.Write(new byte[(16 - w.BaseStream.Position % 16) % 16]);
                    w.Write(chunk);
                }
            });
        }

        public static byte[] Zlib(byte[] data)
        {
            var deflated = new MemoryStream();
            using (var deflater = new DeflateStream(deflated, CompressionMode.Compress))
            {
                deflater.Write(data, 0, data.Length);
            }
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = b << 16 | a;
            return new byte[] { 0x78, 0x9C }.Concat(deflated.ToArray())
                .Concat(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }).ToArray();
        }

        /// <summary>
        /// A PCD9 texture: bpp 0 means block-compressed with the given FourCC.
        /// </summary>
        public static byte[] Pcd9(string fourcc, ushort width, ushort height, byte bpp, byte levels, byte[] pixels)
        {
            return Bytes(w =>
            {
                w.Write("PCD9".ToCharArray());
                w.Write(fourcc.ToCharArray());
                w.Write(pixels.Length);
                w.Write(0);
                w.Write(width);
                w.Write(height);
                w.Write(bpp);
                w.Write(levels);
                w.Write((short)0);
                w.Write(pixels);
            });
        }

        /// <summary>
        /// A material: a header block that is no texture record, then one 16-byte record per
        /// texture with its 16-bit hashcode and its category.
        /// </summary>
        public static byte[] MaterialSection(params (ushort hashcode, byte category)[] textures)
        {
            return Bytes(w =>
            {
                w.Write(Enumerable.Repeat((byte)0xFF, 16).ToArray());
                foreach (var texture in textures)
                {
                    byte[] record = new byte[16];
                    record[0] = (byte)texture.hashcode;
                    record[1] = (byte)(texture.hashcode >> 8);
                    record[8] = texture.category;
                    w.Write(record);
                }
            });
        }
    }
}

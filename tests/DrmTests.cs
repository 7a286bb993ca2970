/*
 * Tests that build bigfile, DRM and CDRM images in memory with TestData, unpack them with chosen
 * export options, and read the written files back by relative path to compare them with the bytes
 * that went in. Export wraps one DRM or CDRM image as entry 0xD0000001 of a bigfile and switches
 * the options on, so every output name below starts with D0000001_0. The static Drm and
 * ShaderSection arrays are shared by several tests and double as expected output. Other tests call
 * DRMParser and PCD9Parser directly, and the last drives DRMOptionsForm through its controls.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UnpackTRU.Tests
{
    public class DrmTests : TestFolder
    {
        /// <summary>
        /// Eight pixel bytes for the 4×4 DXT1 texture; they must come back unchanged right after
        /// the 128-byte DDS header.
        /// </summary>
        private static readonly byte[] Dxt1Pixels = { 1, 2, 3, 4, 5, 6, 7, 8 };

        /// <summary>
        /// A shader table listing offset 20 twice and its offsets out of order: a vertex shader
        /// at 20 (to 44, the next greater offset), an unknown one at 60 and a pixel shader at 44.
        /// </summary>
        private static readonly byte[] ShaderSection = TestData.Bytes(w =>
        {
            // Four table entries; with the count and four offsets the table takes 20 bytes, so the
            // first shader starts at byte 20.
            w.Write(4);
            foreach (int offset in new[] { 20, 60, 20, 44 })
            {
                w.Write(offset);
            }
            // A 4-byte kind word plus 20 bytes ends at 44, the next greater offset, so the .vso
            // file is the 24 bytes at 20.
            w.Write(0xFFFE0300u);
            w.Write(TestData.Tagged("", 20));
            // Kind word plus 12 bytes spans 44 to 60, the 16 bytes expected in the .pso file.
            w.Write(0xFFFF0300u);
            w.Write(TestData.Tagged("", 12));
            // A kind word that is neither of the other two; the assertions expect this shader as
            // .xxx, running to the end of the section.
            w.Write(1);
            w.Write(TestData.Tagged("", 4));
        });

        /// <summary>
        /// Three sections, each written as (type, id, data, padding): a texture, the shaders and a
        /// section of a type with no exporter. The output names show the texture named by its id
        /// (0010), the shaders by section index 1 and the last by index 2 plus its type.
        /// </summary>
        private static readonly byte[] Drm = TestData.Drm(
            (TestData.PCD9, 0x10, TestData.Pcd9("DXT1", 4, 4, 0, 1, Dxt1Pixels), 0),
            (TestData.Shaders, 0x51, ShaderSection, 0),
            (0x0102, 0x52, TestData.Tagged("other", 10), 0));

        /// <summary>
        /// Both source exports are on, so the raw .drm and, for compressed input, the .cdrm are
        /// written next to the sections.
        /// </summary>
        private static void Export(byte[] entry, bool shaders)
        {
            Unpack(TestData.Bigfile("game", (0xD0000001u, TestData.All, entry)), unpacker =>
            {
                unpacker.exportDDS = unpacker.exportOtherInDRM = unpacker.exportCDRMSource = unpacker.exportDRMSource = true;
                unpacker.exportShaders = shaders;
            });
        }

        [Fact]
        public void DrmExportWritesSourceTexturesShadersAndOtherSections()
        {
            Export(Drm, true);

            // The DRM source is written byte for byte, and no .cdrm appears because the input was
            // not compressed.
            Assert.Equal(Drm, File.ReadAllBytes("D0000001_0.drm"));
            Assert.False(File.Exists("D0000001_0.cdrm"));
            byte[] dds = File.ReadAllBytes("D0000001_0_0010.dds");
            Assert.Equal(128 + 8, dds.Length);
            Assert.Equal(Dxt1Pixels, dds.Skip(128).ToArray());
            Assert.Equal(ShaderSection.Skip(20).Take(24).ToArray(), File.ReadAllBytes("D0000001_0_0001_0000.vso"));
            Assert.Equal(ShaderSection.Skip(60).ToArray(), File.ReadAllBytes("D0000001_0_0001_0001.xxx"));
            Assert.Equal(ShaderSection.Skip(44).Take(16).ToArray(), File.ReadAllBytes("D0000001_0_0001_0002.pso"));
            // Counts every file of section 1, so a repeated offset that produced a fourth file
            // would fail here.
            Assert.Equal(3, Directory.GetFiles(".", "*_0001_*").Length);
            Assert.Equal(TestData.Tagged("other", 10), File.ReadAllBytes("D0000001_0_0002.drm_other.0102"));
        }

        [Fact]
        public void CdrmExportInflatesTheChunksInOrder()
        {
            // Splits Drm into two chunks of 50 bytes and the rest, with chunk type 2; the chunks
            // must inflate and join in their order to rebuild Drm exactly.
            byte[] cdrm = TestData.Cdrm(Drm, 2, 50, Drm.Length - 50);
            Export(cdrm, false);

            Assert.Equal(cdrm, File.ReadAllBytes("D0000001_0.cdrm"));
            Assert.Equal(Drm, File.ReadAllBytes("D0000001_0.drm"));
            Assert.True(File.Exists("D0000001_0_0010.dds"));
            // Shader export is off in this run, so section 1 yields no files.
            Assert.Empty(Directory.GetFiles(".", "*_0001_*"));
        }

        [Fact]
        public void CdrmWithAnotherChunkTypeIsSkipped()
        {
            // The same DRM packed as one chunk of type 3, which DecompressCDRM answers with null.
            using (var stream = new MemoryStream(TestData.Cdrm(Drm, 3, Drm.Length)))
            {
                Assert.Null(DRMParser.DecompressCDRM(stream));
            }
        }

        [Fact]
        public void SectionsArePlacedBackwardsFromTheEndAfterTheirPadding()
        {
            // The last section's data ends at the end of the file and each section's padding lies
            // just before its data. Here section 2 starts at Length - 40, its 4 padding bytes
            // before that, so section 1 ends at Length - 44 and starts at Length - 74.
            byte[] drm = TestData.Drm((0x0102, 1, new byte[30], 2), (0x0103, 2, new byte[40], 4));
            DRMEntry[] entries = DRMParser.ListEntries(new MemoryStream(drm));
            Assert.Equal(new[] { drm.Length - 40 - 4 - 30, drm.Length - 40 }, entries.Select(e => e.offset).ToArray());
            Assert.Equal(new[] { 2, 4 }, entries.Select(e => e.skipBefore).ToArray());
            // Sections that reach back over the start reject the list.
            Assert.Null(DRMParser.ListEntries(new MemoryStream(drm.Take(70).ToArray())));
        }

        [Fact]
        public void Pcd9BecomesADdsHeaderForCompressedAndUncompressedTextures()
        {
            // An 8×4 DXT5 texture with three mipmaps.
            var dxt = new BinaryReader(PCD9Parser.ConvertPCD9ToDDS(new MemoryStream(TestData.Pcd9("DXT5", 8, 4, 0, 3, Dxt1Pixels))));
            Assert.Equal("DDS ", new string(dxt.ReadChars(4)));
            // After the magic come the header size 124, the flags, then height 4 before width 8,
            // as the DDS header orders them, then pitch, depth and the mipmap count 3.
            Assert.Equal(new[] { 124, 0x21007, 4, 8, 0, 0, 3 }, Enumerable.Range(0, 7).Select(i => dxt.ReadInt32()).ToArray());
            // Byte 80 is the pixel format's flags field (4-byte magic plus 72 header bytes, plus
            // the pixel format's size field), followed by the four-character code.
            dxt.BaseStream.Position = 80;
            Assert.Equal(4, dxt.ReadInt32());
            Assert.Equal("DXT5", new string(dxt.ReadChars(4)));

            // An uncompressed 1×1, 32-bit texture; its header carries a bit count and four channel
            // masks instead of a code.
            var rgba = new BinaryReader(PCD9Parser.ConvertPCD9ToDDS(new MemoryStream(TestData.Pcd9("\0\0\0\0", 1, 1, 32, 1, new byte[4]))));
            rgba.BaseStream.Position = 80;
            Assert.Equal(new[] { 0x41, 0, 32, 0x00FF0000, 0x0000FF00, 0x000000FF, unchecked((int)0xFF000000) },
                         Enumerable.Range(0, 7).Select(i => rgba.ReadInt32()).ToArray());
            // 128 header bytes plus the 4 bytes of the single pixel.
            Assert.Equal(132, rgba.BaseStream.Length);
        }

        [Fact]
        public void OptionsDialogWritesEveryOptionBackOnOkOnly()
        {
            // Everything but exportMeshMD5 is left at its default so the dialog's starting state
            // can be checked.
            var unpacker = new Unpacker.Unpacker(null);
            unpacker.exportMeshMD5 = true;
            var options = typeof(Unpacker.Unpacker).GetFields().Where(f => f.FieldType == typeof(bool)).ToArray();
            // The count of bool options is fixed: a new option must also get a checkbox named
            // after it, or this test fails.
            Assert.Equal(20, options.Length);

            // Cancel runs first: the second pass re-checks the starting state, which proves Cancel
            // wrote nothing back.
            foreach (string button in new[] { "buttonCancel", "buttonOK" })
            {
                using (var form = new DRMOptionsForm(unpacker))
                {
                    form.Show();
                    foreach (var option in options)
                    {
                        // The checkbox name is the field name with its 6-character prefix
                        // replaced, as exportMeshMD5 to checkBoxMeshMD5.
                        var box = Find<CheckBox>(form, "checkBox" + option.Name.Substring(6));
                        Assert.Equal(option.Name == "exportMeshMD5", box.Checked);
                        box.Checked = !box.Checked;
                    }
                    // The mesh scale spin box starts at 0.1, the unpacker's current value.
                    Assert.Equal(0.1m, Find<NumericUpDown>(form, "numericMeshScale").Value);
                    Find<NumericUpDown>(form, "numericMeshScale").Value = 2;
                    Find<NumericUpDown>(form, "numericSceneScale").Value = 3;
                    Find<Button>(form, button).PerformClick();
                }
                if (button == "buttonCancel")
                {
                    Assert.Equal(0.1, unpacker.exportMeshScale);
                }
            }
            // After OK every option holds the flipped value: exportMeshMD5 false and all others
            // true.
            Assert.All(options, option => Assert.Equal(option.Name != "exportMeshMD5", option.GetValue(unpacker)));
            Assert.Equal(2.0, unpacker.exportMeshScale);
            Assert.Equal(3.0, unpacker.exportSceneScale);
        }
    }
}

/*
 * Tests that encode mesh sections by hand with MeshSection and Vertex, place them in DRMs with
 * material and PCD9 texture sections, and check what MeshParser and the exporters make of them.
 * Some tests run the whole unpack and read back the OBJ/MTL, COLLADA, ASCII and MD5 files and
 * textures. Others call MeshParser, MaterialParser and TextureUtils directly, with Parse resolving
 * material IDs to textures through a DRMHashTable built from TwoMaterials.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Xunit;

namespace UnpackTRU.Tests
{
    public class MeshTests : TestFolder
    {
        /// <summary>
        /// A vertex of the one format these meshes use: position at 0, normal at 12, texture
        /// coordinates at 16, bone weights at 20 and bone indices at 24, 28 bytes in all. It is
        /// weighted fully to the mesh's local bone given.
        /// </summary>
        private static byte[] Vertex(float x, float y, float z, short tu, short tv, byte bone)
        {
            return TestData.Bytes(w =>
            {
                w.Write(x);
                w.Write(y);
                w.Write(z);
                // Four bytes in the normal's slot, taken as they are by every vertex.
                w.Write(new byte[] { 255, 128, 0, 0 });
                w.Write(tu);
                w.Write(tv);
                // Weight 255 in the first slot and zeros elsewhere, next to the bone index in the
                // first index slot.
                w.Write(new byte[] { 255, 0, 0, 0, bone, 0, 0, 0 });
            });
        }

        /// <summary>
        /// A 10×10 square in the z = 0 plane; its four vertices are tied to local bones 1, 1, 2 and
        /// 0.
        /// </summary>
        private static readonly byte[] Square = new[]
        {
            Vertex(0, 0, 0, 0, 0, 1), Vertex(10, 0, 0, 2048, 0, 1), Vertex(0, 10, 0, 0, 1024, 2), Vertex(10, 10, 0, 2048, 1024, 0)
        }.SelectMany(v => v).ToArray();

        /// <summary>
        /// Each bone is (x, y, z, parent index), with the position relative to the parent: bone 2
        /// ends at (0,0,0) + (0,0,10) + (10,2,0) = (10,2,10).
        /// </summary>
        private static readonly (float, float, float, int)[] Skeleton = { (0, 0, 0, -1), (0, 0, 10, 0), (10, 2, 0, 1) };

        /// <summary>
        /// A mesh section as MeshParser reads it: a header of table addresses (each stored 16 less
        /// than the position it names), the vertex format, the meshes' vertices and bone maps,
        /// the mesh, index, render pass and material tables, and the bones at the end behind a
        /// marker block of the given layout (0 for none that matches). The mesh numbered unmapped
        /// has no bone map and a format without the bone attributes.
        /// </summary>
        private static byte[] MeshSection((int vertexCount, int faceCount, byte[] vertices)[] meshes, ushort[] indices,
            (int indexOffset, int faceCount, int materialID)[] passes, uint[] materials, (float, float, float, int)[] bones, int markers,
            int unmapped = -1)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // Room for the header; its table fields are filled in at the end, once every table's
            // position is known.
            w.Write(new byte[0xA0]);
            var addresses = new Dictionary<int, uint>();
            // Records where a table starts, keyed by the header field that points to it (or 0, 1,
            // 2 and 0x100 + mesh for the inner tables); a table at byte 0xA0 is stored as 0x90.
            System.Action<int> at = field => addresses[field] = (uint)stream.Position - 16;

            foreach (int format in new[] { 0, 2 })
            {
                at(format);
                // Format 0 keeps all five attributes, format 2 only the first three, without bone
                // weights and indices.
                var attributes = new[] { (0, 2), (12, 5), (16, 0x13), (20, 6), (24, 7) }.Take(5 - format).ToArray();
                w.Write(new byte[8]);
                w.Write((ushort)attributes.Length);
                // A stride of 28, the size of one Vertex, for both formats.
                w.Write((ushort)28);
                w.Write(0);
                foreach (var (offset, code) in attributes)
                {
                    // Each attribute record is 8 bytes: four zero bytes, the offset in the vertex,
                    // then the type code.
                    w.Write(0);
                    w.Write((ushort)offset);
                    w.Write((ushort)code);
                }
            }
            at(1);
            // The one bone map lists 0, 1 and 2, so each local bone index is the same as its index
            // in the skeleton.
            w.Write(0);
            w.Write(1);
            w.Write(2);
            for (int i = 0; i < meshes.Length; i++)
            {
                at(0x100 + i);
                w.Write(meshes[i].vertices);
            }
            at(0x80);
            // One 52-byte record per mesh with its bone count, bone map, vertices, format and
            // counts.
            for (int i = 0; i < meshes.Length; i++)
            {
                w.Write(new byte[12]);
                // The unmapped mesh gets a bone count of 0 and, below, the format without bone
                // attributes.
                w.Write(i == unmapped ? 0 : 3);
                w.Write(addresses[1]);
                w.Write(addresses[0x100 + i]);
                w.Write(new byte[12]);
                w.Write(addresses[i == unmapped ? 2 : 0]);
                w.Write(meshes[i].vertexCount);
                w.Write(0);
                w.Write(meshes[i].faceCount);
            }
            at(0x88);
            // All meshes share this index buffer; render passes pick slices of it by index offset.
            foreach (ushort index in indices)
            {
                w.Write(index);
            }
            at(0x7C);
            // A 64-byte record per pass; only the first index, the face count and the material
            // slot are set.
            foreach (var pass in passes)
            {
                w.Write(new byte[16]);
                w.Write(pass.indexOffset);
                w.Write(pass.faceCount);
                w.Write(new byte[16]);
                w.Write(pass.materialID);
                w.Write(new byte[20]);
            }
            at(0x18);
            // A material count and hashes; a pass's material ID is an index into this list.
            w.Write(0);
            w.Write(materials.Length);
            foreach (uint material in materials)
            {
                w.Write(material);
            }
            // Layout 1 puts the bone count and the marker in the first two words, layout 2 in the
            // last two, and any other value leaves four zero words.
            uint[] markerBlock = markers == 1 ? new[] { (uint)bones.Length, 0xBEEBBEEB, 0u, 0u }
                               : markers == 2 ? new[] { 0u, 0u, (uint)bones.Length, 0xBEEBBEEB } : new uint[4];
            foreach (uint marker in markerBlock)
            {
                w.Write(marker);
            }
            foreach (var (x, y, z, parent) in bones)
            {
                // A 64-byte bone record, with the position after 32 bytes and the parent index
                // after 12 more.
                w.Write(new byte[32]);
                w.Write(x);
                w.Write(y);
                w.Write(z);
                w.Write(new byte[12]);
                w.Write(parent);
                w.Write(0);
            }

            foreach (int field in new[] { 0x18, 0x7C, 0x80, 0x88 })
            {
                stream.Position = field;
                w.Write(addresses[field]);
            }
            stream.Position = 0x1C;
            // The index count lives at 0x1C; the pass count, mesh count and bone count follow at
            // 0x8C, 0x8E and 0x90.
            w.Write(indices.Length);
            stream.Position = 0x8C;
            w.Write((ushort)passes.Length);
            w.Write((ushort)meshes.Length);
            w.Write(bones.Length);
            return stream.ToArray();
        }

        /// <summary>
        /// Materials 0x100 and 0x101 point to textures 0x10 and 0x11; the tests use this DRM to
        /// look up material IDs and their textures.
        /// </summary>
        private static readonly byte[] TwoMaterials = TestData.Drm(
            (TestData.Material, 0x100, TestData.MaterialSection((0x10, 0)), 0),
            (TestData.Material, 0x101, TestData.MaterialSection((0x11, 0)), 0),
            (TestData.PCD9, 0x10, TestData.Pcd9("DXT1", 4, 4, 0, 1, new byte[8]), 0),
            (TestData.PCD9, 0x11, TestData.Pcd9("DXT1", 4, 4, 0, 1, new byte[8]), 0));

        private static List<MeshRenderPass> Parse(byte[] mesh, bool regroup)
        {
            var drmStream = new MemoryStream(TwoMaterials);
            // ListEntries reads the section list of the DRM stream; the same stream is passed on
            // so texture data can be read from it.
            return MeshParser.ParseMesh(drmStream, new MemoryStream(mesh), new DRMHashTable(DRMParser.ListEntries(drmStream)), regroup);
        }

        private static float[] Numbers(string line, int skip)
        {
            // Drops empty tokens and lone parentheses from an MD5 line before skipping: a joint
            // line loses its name and parent index with skip 2, leaving x, y, z and three
            // quaternion parts.
            return line.Split(' ').Where(part => part.Length > 0 && part != "(" && part != ")").Skip(skip)
                .Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void MeshExportWritesObjColladaAsciiMd5AndTextures()
        {
            // Pass (0,1,0) draws the first triangle with material slot 0 and pass (3,1,1) the
            // second with slot 1.
            byte[] mesh = MeshSection(new[] { (4, 2, Square) }, new ushort[] { 0, 1, 2, 1, 3, 2 },
                new[] { (0, 1, 0), (3, 1, 1) }, new uint[] { 0x100, 0x101 }, Skeleton, 1);
            string bigfile = TestData.Bigfile("game", (0xD0000001u, TestData.All, TestData.Drm(
                (TestData.Mesh, 0x200, mesh, 0),
                (TestData.Material, 0x100, TestData.MaterialSection((0x10, 0)), 0),
                (TestData.Material, 0x101, TestData.MaterialSection((0x11, 0)), 0),
                (TestData.PCD9, 0x10, TestData.Pcd9("DXT1", 4, 4, 0, 1, new byte[8]), 0),
                (TestData.PCD9, 0x11, TestData.Pcd9("DXT1", 4, 4, 0, 1, new byte[8]), 0))));
            Unpack(bigfile, unpacker =>
            {
                unpacker.exportMesh = unpacker.exportMeshWavefront = unpacker.exportMeshCollada = unpacker.exportMeshAscii = true;
                unpacker.exportMeshMD5 = unpacker.exportMeshTextures = unpacker.exportMeshSource = true;
                unpacker.exportMeshScale = 0.5;
            });

            string folder = "D0000001_0_0200\\";
            Assert.Equal(mesh, File.ReadAllBytes("D0000001_0_0200.mesh"));
            Assert.True(File.Exists(folder + "x001A.dds") && File.Exists(folder + "x002A.dds"));

            // Scale 0.5 turns 10 into 5, and each pass writes its own copies of its three
            // vertices: 0, 1, 2 and then 1, 3, 2.
            Assert.Equal(new[] { "v 0 0 0", "v 5 0 0", "v 0 5 0", "v 5 0 0", "v 5 5 0", "v 0 5 0" }, Lines(folder + "model.obj", "v "));
            Assert.Equal(new[] { "f -3/-3/-3 -2/-2/-2 -1/-1/-1", "f -3/-3/-3 -2/-2/-2 -1/-1/-1" }, Lines(folder + "model.obj", "f "));
            Assert.Equal(new[] { "usemtl xTexture1", "usemtl xTexture2" }, Lines(folder + "model.obj", "usemtl"));
            Assert.Equal(new[] { "map_Kd x001.dds", "map_Kd x002.dds" }, Lines(folder + "model.mtl", "map_Kd"));

            string dae = File.ReadAllText(folder + "model.dae");
            // One geometry per render pass.
            Assert.Equal(2, dae.Split(new[] { "<geometry " }, System.StringSplitOptions.None).Length - 1);
            Assert.Equal(3, dae.Split(new[] { "type=\"JOINT\"" }, System.StringSplitOptions.None).Length - 1);
            // Bone 2's offset (10,2,0) from its parent, halved by the scale.
            Assert.Contains("<translate>5 1 0</translate>", dae);

            string[] ascii = File.ReadAllLines(folder + "model.mesh.ascii");
            Assert.Equal(new[] { "3 # bones", "Bone001", "-1 # parent index" }, ascii.Take(3).ToArray());
            // Bone 3's absolute position (10,2,10) halved to (5,1,5) and written as (x, z, -y),
            // which gives 5 5 -1.
            Assert.Equal(new[] { "Bone003", "1 # parent index", "5 5 -1" }, ascii.Skip(7).Take(3).ToArray());
            // One mesh per render pass, each with its own three vertices.
            Assert.Equal(2, ascii.Count(line => line == "3 # vertices"));
            Assert.Contains("0 2 1", ascii);

            // Two joints run from each bone's parent to the bone, and the leaf gets an end joint.
            // Each weight, taken back through its joint, gives the scaled vertex of Mesh001.
            string[] md5 = File.ReadAllLines(folder + "model.md5mesh");
            Assert.Contains("numJoints 3", md5);
            Assert.Contains("numMeshes 2", md5);
            var joints = md5.Where(line => line.StartsWith("   \"Bone")).Select(line => Numbers(line, 2)).ToArray();
            // Only the weights of Mesh001, in vertex order; each holds index, joint, bias, then x,
            // y, z after the word weight is skipped.
            var weights = md5.TakeWhile(line => !line.Contains("Mesh002")).Where(line => line.StartsWith("   weight")).Select(line => Numbers(line, 1)).ToArray();
            Assert.Equal(3, weights.Length);
            var expected = new[] { new Vector3(0, 0, 0), new Vector3(5, 0, 0), new Vector3(0, 5, 0) };
            for (int i = 0; i < weights.Length; i++)
            {
                float[] joint = joints[(int)weights[i][1]];
                // MD5 stores only x, y and z of a unit quaternion; w is rebuilt as the negative
                // root, clamped at zero against rounding.
                float w = -(float)System.Math.Sqrt(System.Math.Max(0, 1 - joint[3] * joint[3] - joint[4] * joint[4] - joint[5] * joint[5]));
                // Rotates the weight's offset by the joint's orientation and adds the joint's
                // position; with one weight at full bias this must give the vertex itself.
                Vector3 position = Vector3.Transform(new Vector3(weights[i][3], weights[i][4], weights[i][5]), new Quaternion(joint[3], joint[4], joint[5], w))
                                   + new Vector3(joint[0], joint[1], joint[2]);
                Assert.True(Vector3.Distance(expected[i], position) < 0.001f, position.ToString());
            }
        }

        [Fact]
        public void SubmeshWithoutBoneMapAndMaterialFromElsewhereStillExport()
        {
            // Mesh 1 is the unmapped one (the last argument), and material 0x1FF is not in the DRM
            // built below, so the second pass has neither bones nor a texture.
            byte[] mesh = MeshSection(new[] { (3, 1, Square.Take(3 * 28).ToArray()), (4, 2, Square) }, new ushort[] { 0, 1, 2, 1, 3, 2, 0, 1, 3 },
                new[] { (0, 1, 0), (3, 2, 1) }, new uint[] { 0x100, 0x1FF }, Skeleton, 1, 1);
            string bigfile = TestData.Bigfile("game", (0xD0000001u, TestData.All, TestData.Drm(
                (TestData.Mesh, 0x200, mesh, 0),
                (TestData.Material, 0x100, TestData.MaterialSection((0x10, 0)), 0),
                (TestData.PCD9, 0x10, TestData.Pcd9("DXT1", 4, 4, 0, 1, new byte[8]), 0))));
            Unpack(bigfile, unpacker =>
            {
                unpacker.exportMesh = unpacker.exportMeshWavefront = unpacker.exportMeshCollada = unpacker.exportMeshAscii = true;
                unpacker.exportMeshMD5 = unpacker.exportMeshTextures = true;
            });

            // The second mesh's four vertices get no bone influences, and its material no textures.
            string folder = "D0000001_0_0200\\";
            Assert.Equal(8, File.ReadAllLines(folder + "model.mesh.ascii").Count(line => line == "0 0 0 0"));
            Assert.Contains("   numweights 0", File.ReadAllLines(folder + "model.md5mesh"));
            Assert.True(File.Exists(folder + "model.dae") && File.Exists(folder + "x001A.dds"));
            // Only the material found in this DRM yields a texture file.
            Assert.False(File.Exists(folder + "x002A.dds"));
        }

        [Fact]
        public void RenderPassesSliceTheIndexBufferAcrossMeshesAndRegroupByMaterial()
        {
            byte[] triangle = Square.Take(3 * 28).ToArray();
            // Mesh 0 has one face, so indices 0 to 2 are its own and passes at offsets 3 and 6
            // fall into mesh 1, reading its local vertices 1, 3, 2 and 0, 1, 3.
            byte[] mesh = MeshSection(new[] { (3, 1, triangle), (4, 2, Square) }, new ushort[] { 0, 1, 2, 1, 3, 2, 0, 1, 3 },
                new[] { (0, 1, 0), (3, 1, 1), (6, 1, 0) }, new uint[] { 0x100, 0x101 }, new (float, float, float, int)[0], 0);

            List<MeshRenderPass> passes = Parse(mesh, false);
            Assert.Equal(3, passes.Count);
            // The second and third passes lie in the second mesh, at its local indices 0 and 3.
            Assert.Equal(new[] { 10f, 10f, 0f }, passes[1].vertices.Select(v => v.x).ToArray());
            Assert.Equal(new[] { 0f, 10f, 10f }, passes[1].vertices.Select(v => v.y).ToArray());
            Assert.Equal(new[] { 0f, 10f, 10f }, passes[2].vertices.Select(v => v.x).ToArray());
            // Each pass renumbers its vertices from 0.
            Assert.Equal(new[] { 0, 1, 2 }, passes[2].indices.ToArray());

            // Passes 0 and 2 share material slot 0, so regrouping joins them into one pass of six
            // vertices.
            List<MeshRenderPass> regrouped = Parse(mesh, true);
            Assert.Equal(new[] { 0, 1 }, regrouped.Select(p => p.materialID).ToArray());
            Assert.Equal(6, regrouped[0].vertices.Count);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, regrouped[0].indices.ToArray());
            // Slot 0 resolves through 0x100 to texture 0x10 and slot 1 through 0x101 to 0x11.
            Assert.Equal(new[] { 0x10u, 0x11u }, regrouped.Select(p => p.textures[0].drmEntry.hashcode).ToArray());
        }

        [Fact]
        public void BonesAreReadInBothMarkerLayoutsAndNotWithoutOne()
        {
            foreach (int markers in new[] { 1, 2 })
            {
                MeshBone[] bones = MeshParser.ParseBones(new MemoryStream(MeshSection(new[] { (4, 2, Square) }, new ushort[6],
                    new (int, int, int)[0], new uint[0], Skeleton, markers)));
                // The parent index -1 gives a null parent; the others link to the bones read
                // before them.
                Assert.Equal(new[] { null, bones[0], bones[1] }, bones.Select(b => b.parent).ToArray());
                Assert.Equal(new[] { 10f, 2f, 10f }, new[] { bones[2].absPosition.x, bones[2].absPosition.y, bones[2].absPosition.z });
            }
            // With no matching marker block ParseBones gives null instead of a skeleton.
            Assert.Null(MeshParser.ParseBones(new MemoryStream(MeshSection(new[] { (4, 2, Square) }, new ushort[6],
                new (int, int, int)[0], new uint[0], Skeleton, 0))));
        }

        [Fact]
        public void MaterialTexturesAreSortedAndMissingOnesSkippedInTheNames()
        {
            var drmStream = new MemoryStream(TwoMaterials);
            var hashTable = new DRMHashTable(DRMParser.ListEntries(drmStream));
            // Given as 0x11, 0x99, 0x10, where 0x99 has no section in the DRM.
            MaterialTextureEntry[] textures = MaterialParser.ParseMaterial(
                new MemoryStream(TestData.MaterialSection((0x11, 1), (0x99, 0), (0x10, 1))), hashTable);

            Assert.Equal(new[] { 0x99u, 0x10u, 0x11u }, textures.Select(t => t.drmEntry.hashcode).ToArray());
            Assert.Equal(DRMEntryType.NotFound, textures[0].drmEntry.type);

            // The 5 becomes the x005 prefix; found textures take the letters A and B in order, the
            // missing one gets no letter, and each name ends in the record's second value, here
            // _01.
            TextureUtils.ExportTextures(5, textures, "out", null, drmStream, true);
            Assert.True(File.Exists("out\\x005A_01.dds"));
            Assert.True(File.Exists("out\\x005B_01.dds"));
            Assert.False(File.Exists("out\\x005C_01.dds"));

            // Records that run to the stream's start end there.
            Assert.Equal(new[] { 0x10u, 0x11u }, MaterialParser.ParseMaterial(new MemoryStream(
                TestData.MaterialSection((0x11, 0), (0x10, 0)).Skip(16).ToArray()), hashTable).Select(t => t.drmEntry.hashcode).ToArray());
        }
    }
}

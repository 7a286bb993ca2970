/*
 * Tests that encode a scene section with SceneSection and Vertices, export it through the unpacker
 * beside material and texture sections, and read back the textured and lightmapped OBJ/MTL files,
 * the ASCII mesh, extern.txt and the textures. Other tests skip parsing: Mesh and Group build
 * SceneMeshDesc objects directly for SceneParser.ExportTexturedObjMtl to check the vertex limit
 * per group and the list of missing textures. In both, each render group is exported as its own
 * group and material.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace UnpackTRU.Tests
{
    public class SceneTests : TestFolder
    {
        /// <summary>
        /// A scene section with one vertex block (position, two UV layers, no normals) as
        /// SceneParser reads it: lightmap and material hashes from byte 16, then the mesh header
        /// at the offset in the first field, its render groups at 96 and the tables after them,
        /// each named by its offset from the mesh header.
        /// </summary>
        private static byte[] SceneSection(byte[] vertices, int vertexCount, ushort[] indices, (int texture, int mesh, int lightmap)[] groups,
            (int group, int count, int from)[] passes, uint[] lightmaps, uint[] materials)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(new byte[16]);
            w.Write(lightmaps.Length);
            // The lists must fit before byte 64: together at most ten hashes, or the padding
            // length below turns negative.
            lightmaps.ToList().ForEach(w.Write);
            w.Write(materials.Length);
            materials.ToList().ForEach(w.Write);
            const int main = 64;
            // Pads so the render groups start at 96 past the mesh header.
            w.Write(new byte[main - stream.Position + 96]);
            foreach (var group in groups)
            {
                w.Write(group.texture);
                w.Write(group.mesh);
                w.Write(new byte[16]);
                w.Write(group.lightmap);
                w.Write(0);
            }
            // Header fields, keyed by their offset from the mesh header, are collected here and
            // written once all positions are known.
            var fields = new Dictionary<int, int>();
            // The vertices follow this 16-byte descriptor and the format (16 + 3 × 8 bytes).
            fields[60] = (int)stream.Position - main;
            w.Write(fields[60] + 16 + 40);
            w.Write(0);
            w.Write(vertexCount);
            w.Write(0);
            // The vertex format: 3 attributes with a stride of 20, position plus two 4-byte UV
            // layers.
            fields[48] = (int)stream.Position - main;
            w.Write(new byte[8]);
            w.Write((ushort)3);
            w.Write((ushort)20);
            w.Write(0);
            // Both UV layers share type 0x13; no normal attribute is listed.
            foreach (var (offset, type) in new[] { (0, 2), (12, 0x13), (16, 0x13) })
            {
                w.Write(0);
                w.Write((ushort)offset);
                w.Write((ushort)type);
            }
            w.Write(vertices);
            fields[80] = (int)stream.Position - main;
            indices.ToList().ForEach(w.Write);
            fields[68] = (int)stream.Position - main;
            // The pass table's first word points 4 bytes on, at the pass count.
            w.Write(fields[68] + 4);
            w.Write((ushort)passes.Length);
            w.Write((ushort)0);
            foreach (var pass in passes)
            {
                w.Write((ushort)pass.group);
                w.Write((ushort)pass.count);
                w.Write(pass.from);
            }

            fields[36] = 1;
            fields[44] = groups.Length;
            fields[64] = 1;
            fields[84] = indices.Length;
            // Fields 36 and 64 are set to 1, 44 to the group count and 84 to the index count.
            foreach (var field in fields)
            {
                stream.Position = main + field.Key;
                w.Write(field.Value);
            }
            stream.Position = 0;
            w.Write(main);
            return stream.ToArray();
        }

        /// <summary>
        /// The corners of a square with two UV layers.
        /// </summary>
        private static readonly byte[] Vertices = new[] { (0, 0), (10, 0), (0, 10), (10, 10) }.SelectMany(p => TestData.Bytes(w =>
        {
            w.Write((float)p.Item1);
            w.Write((float)p.Item2);
            w.Write(0f);
            w.Write((short)(p.Item1 * 1024 / 10));
            w.Write((short)512);
            w.Write((short)1024);
            w.Write((short)(p.Item2 * 1024 / 10));
        })).ToArray();

        [Fact]
        public void SceneExportWritesTexturedAndLightmappedObjAsciiTexturesAndLightmaps()
        {
            // Group 0 uses texture group 0 and lightmap 0, group 1 texture group 1 and no
            // lightmap; the two passes draw indices 0 to 2 and 3 to 5.
            byte[] scene = SceneSection(Vertices, 4, new ushort[] { 0, 1, 2, 1, 3, 2 }, new[] { (0, 0, 0), (1, 0, -1) },
                new[] { (0, 3, 0), (1, 3, 3) }, new uint[] { 0x30 }, new uint[] { 0x100, 0x101 });
            byte[] texture = TestData.Pcd9("DXT1", 4, 4, 0, 1, new byte[8]);
            string bigfile = TestData.Bigfile("game", (0xD0000001u, TestData.All, TestData.Drm(
                (TestData.Scene, 0x300, scene, 0),
                (TestData.Material, 0x100, TestData.MaterialSection((0x20, 0)), 0),
                (TestData.Material, 0x101, TestData.MaterialSection((0x21, 2), (0x99, 0)), 0),
                (TestData.PCD9, 0x20, texture, 0),
                (TestData.PCD9, 0x21, texture, 0),
                (TestData.PCD9, 0x30, texture, 0))));
            Unpack(bigfile, unpacker =>
            {
                unpacker.exportScene = unpacker.exportSceneWavefront = unpacker.exportSceneMeshAscii = unpacker.exportSceneRegroup = true;
                unpacker.exportSceneTextures = unpacker.exportSceneTextureCategory = unpacker.exportSceneSource = true;
                unpacker.exportSceneScale = 0.5;
            });

            string folder = "D0000001_0_0300\\";
            Assert.Equal(scene, File.ReadAllBytes("D0000001_0_0300.scene"));

            // Normals come from the faces, since the block has none; V is flipped.
            string textured = folder + "textured\\";
            Assert.Equal(new[] { "v 0 0 0", "v 5 0 0", "v 0 5 0", "v 5 0 0", "v 5 5 0", "v 0 5 0" }, Lines(textured + "model.obj", "v "));
            Assert.All(Lines(textured + "model.obj", "vn "), line => Assert.Equal("vn 0 0 1", line));
            // Vertex 1 is corner (10,0): layer 1 (0.5, 0.25) with V flipped to 0.75.
            Assert.Equal("vt 0.5 0.75", Lines(textured + "model.obj", "vt ")[1]);
            Assert.Equal(new[] { "f -3/-3/-3 -2/-2/-2 -1/-1/-1", "f -3/-3/-3 -2/-2/-2 -1/-1/-1" }, Lines(textured + "model.obj", "f "));
            Assert.Equal(new[] { "usemtl xTexture1", "usemtl xTexture2" }, Lines(textured + "model.obj", "usemtl"));
            Assert.Equal(new[] { "map_Kd x001.dds", "map_Kd x002.dds" }, Lines(textured + "model.mtl", "map_Kd"));
            Assert.True(File.Exists(textured + "x001A.dds") && File.Exists(textured + "x002A.dds"));
            Assert.Equal(new[] { "0099: group 1", "group 1: 0099" }, Lines(textured + "extern.txt", "").Where(l => l.Contains("0099")).ToArray());

            // The lightmap uses the second UV layer; the group without one goes to yTextureNone.
            string lightmapped = folder + "lightmapped\\";
            Assert.Equal(new[] { "usemtl yTexture1", "usemtl yTextureNone" }, Lines(lightmapped + "model.obj", "usemtl"));
            // Layer 2 of corner (10,0) is (0.5, 0), flipped to 1.
            Assert.Equal("vt 0.5 1", Lines(lightmapped + "model.obj", "vt ")[1]);
            Assert.Equal(6, Lines(lightmapped + "model.obj", "v ").Length);
            Assert.True(File.Exists(lightmapped + "y001.dds"));

            string[] ascii = File.ReadAllLines(folder + "model.mesh.ascii");
            Assert.Equal(new[] { "0 # bones", "2 # meshes", "Mesh001", "2 # uv layers", "2 # textures", "x001.dds", "0 # uv layer index",
                                 "y001.dds", "1 # uv layer index", "3 # vertices" }, ascii.Take(10).ToArray());
            // Each vertex: position as (x, z, -y), normal, colour, then both UV layers unflipped.
            Assert.Equal(new[] { "0 0 0", "255 255 255 0", "0 0.25", "0.5 0" }, ascii.Skip(11).Take(4).ToArray());
            // Each vertex takes five lines from the eleventh line on, so this is the third
            // vertex's position: (0,10,0) halved and written as (x, z, -y).
            Assert.Equal("0 0 -5", ascii[20]);
            // The second group has no lightmap, so its mesh lists one texture.
            Assert.Contains("1 # textures", ascii);
            Assert.Equal(2, ascii.Count(l => l == "0 1 2"));
            // Exported textures end in the second value of their material records: 0x20 has 0,
            // 0x21 has 2.
            Assert.True(File.Exists(folder + "x001A_00.dds") && File.Exists(folder + "x002A_02.dds") && File.Exists(folder + "y001.dds"));
        }

        [Fact]
        public void MaterialFromElsewhereExportsItsGroupWithoutTextures()
        {
            // Neither group has a lightmap, and material 0x1FF has no section in this DRM.
            byte[] scene = SceneSection(Vertices, 4, new ushort[] { 0, 1, 2, 1, 3, 2 }, new[] { (0, 0, -1), (1, 0, -1) },
                new[] { (0, 3, 0), (1, 3, 3) }, new uint[0], new uint[] { 0x100, 0x1FF });
            string bigfile = TestData.Bigfile("game", (0xD0000001u, TestData.All, TestData.Drm(
                (TestData.Scene, 0x300, scene, 0),
                (TestData.Material, 0x100, TestData.MaterialSection((0x20, 0)), 0),
                (TestData.PCD9, 0x20, TestData.Pcd9("DXT1", 4, 4, 0, 1, new byte[8]), 0))));
            Unpack(bigfile, unpacker =>
            {
                unpacker.exportScene = unpacker.exportSceneWavefront = unpacker.exportSceneMeshAscii = unpacker.exportSceneTextures = true;
            });

            string textured = "D0000001_0_0300\\textured\\";
            Assert.Equal(new[] { "usemtl xTexture1", "usemtl xTexture2" }, Lines(textured + "model.obj", "usemtl"));
            // The texture is written to the textured folder and to the scene's own folder.
            Assert.True(File.Exists(textured + "x001A.dds") && File.Exists("D0000001_0_0300\\x001A.dds"));
            // The ASCII mesh still names a texture for the group whose material is missing.
            Assert.Contains("x002.dds", File.ReadAllLines("D0000001_0_0300\\model.mesh.ascii"));
            Assert.False(File.Exists(textured + "x002A.dds"));
        }

        private static SceneRenderGroup Group(int textureGroup, params uint[] missing)
        {
            var group = new SceneRenderGroup();
            group.textureGroupID = textureGroup;
            // Every texture of the group is a NotFound entry, which is what extern.txt lists.
            group.textures = missing.Select(hashcode => new MaterialTextureEntry
            {
                drmEntry = new DRMEntry { type = DRMEntryType.NotFound, hashcode = hashcode }
            }).ToArray();
            return group;
        }

        private static SceneMeshDesc Mesh(int vertexCount, params SceneRenderGroup[] groups)
        {
            var mesh = new SceneMeshDesc();
            mesh.vertexFormat = new SceneVertexFormat();
            // Vertex i sits at x = i, with empty normal and UV arrays.
            for (int i = 0; i < vertexCount; i++)
            {
                mesh.vertices.Add(new SceneVertex { x = i, nx = new float[0], tu = new float[0] });
            }
            foreach (SceneRenderGroup group in groups)
            {
                mesh.renderGroups.Add(group);
                // Each group draws every vertex in order, so the vertex count must be a multiple
                // of three.
                mesh.indexLists.Add(Enumerable.Range(0, vertexCount).ToList());
            }
            return mesh;
        }

        [Fact]
        public void VertexLimitStartsANewGroupWithTheSameMaterial()
        {
            // 65541 vertices make 21847 faces in a single group with one material.
            var descs = new[] { Mesh(65541, Group(0)) };
            // The folder name joins the bigfile entry hash 1 and the DRM entry hash 2.
            SceneParser.ExportTexturedObjMtl(new BigfileEntry { hashcode = 1 }, new DRMEntry { hashcode = 2 }, null, descs, 1, true, false);
            string[] lines = File.ReadAllLines("00000001_0_0002\\textured\\model.obj");
            Assert.Equal(new[] { "g xGroup1", "g xGroup2" }, lines.Where(l => l.StartsWith("g ")).ToArray());
            Assert.Equal(new[] { "usemtl xTexture1", "usemtl xTexture1" }, lines.Where(l => l.StartsWith("usemtl")).ToArray());
            // The face that passes 65530 vertices stays in the first group.
            Assert.Equal(3, lines.SkipWhile(l => l != "g xGroup2").Count(l => l.StartsWith("f ")));
        }

        [Fact]
        public void ExternListsMissingTexturesByTextureAndByGroup()
        {
            // Texture 0x99 is missing in groups 0 and 1, texture 0x98 only in group 1.
            var descs = new[] { Mesh(3, Group(0, 0x99), Group(1, 0x99, 0x98)) };
            SceneParser.ExportTexturedObjMtl(new BigfileEntry { hashcode = 1 }, new DRMEntry { hashcode = 2 }, null, descs, 1, false, false);
            // Lines by texture come first, ordered by hash and with groups plural when more than
            // one; then lines by group, with hashes as four hex digits.
            Assert.Equal(new[] { "0098: group 1", "0099: groups 0, 1", "group 1: 0098, 0099", "group 0: 0099" },
                         Lines("00000001_0_0002\\textured\\extern.txt", "").Where(l => l.Contains(": ")).ToArray());
        }
    }
}

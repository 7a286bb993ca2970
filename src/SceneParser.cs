/*
 * Turns one scene entry's binary data into per-mesh descriptions and writes them out as OBJ/MTL
 * files or as mesh.ascii text. ParseScene reads a header with the mesh block offset and hash
 * tables of lightmaps and materials, which it resolves through the DRM hash table. It then walks
 * the mesh block for render groups, vertex descriptors and formats, vertices, a shared 16-bit
 * index buffer and the render pass tables. Each render pass appends its render group and its
 * triangle index slice to one mesh description, so ParseScene keeps a mesh's renderGroups[i] and
 * indexLists[i] paired. The three exporters read that pairing, the vertices and the formats, and
 * write into a directory named from the bigfile and DRM hashes.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using System.Windows.Forms;
using System.IO;

using UnpackTRU.Unpacker;

namespace UnpackTRU
{
    /// <summary>
    /// All members are static and share no fields; data moves between them only through the arrays
    /// and SceneMeshDesc objects passed as arguments.
    /// </summary>
    class SceneParser
    {
        /// <summary>
        /// The first read gives the mesh block offset, and the lightmap table is later sought at
        /// absolute position 16, so the stream is expected to start at the scene header. Every
        /// helper seeks absolutely, so their order is free except in two places.
        /// ParseVertexBlockDescriptors and ParseVertexFormats must run before ParseVertices, which
        /// uses the offsets, counts and formats they store. Render groups must exist before render
        /// passes index them. bigfileEntry and drmEntry are not read here.
        /// </summary>
        public static SceneMeshDesc[] ParseScene(BigfileEntry bigfileEntry, DRMEntry drmEntry, Stream drmStream, Stream sceneStream, DRMHashTable drmHashTable)
        {
            BinaryReader sceneReader = new BinaryReader(sceneStream);

            //  mesh file offset
            uint meshOffset = sceneReader.ReadUInt32();

            //  parse lightmaps
            DRMEntry[] lightmaps = ParseLightmaps(sceneReader, drmHashTable);

            //  parse material
            DRMEntry[] materials = ParseMaterial(sceneReader, drmHashTable);

            //  seek render group entry count
            sceneReader.BaseStream.Position = 64 + meshOffset;
            // The count stored 64 bytes into the mesh block sizes the meshDescs array.
            // renderGroup.meshID values index that array, and the vertex descriptor and format
            // tables are read with this many entries.
            int numRenderGroups = sceneReader.ReadInt32();

            //  parse render groups
            SceneRenderGroup[] renderGroups = ParseRenderGroups(sceneReader, meshOffset, drmStream, drmHashTable, materials, lightmaps);

            //  parse texture data
            Dictionary<int, MaterialTextureEntry[]> textureEntriesCache = new Dictionary<int, MaterialTextureEntry[]>();
            // Render groups that share a textureGroupID get the same MaterialTextureEntry array,
            // extracted and parsed once; e.g. five groups all with ID 3 cause one ExtractEntry and
            // one ParseMaterial call. The ID is used as an index into materials, so an ID at or
            // past the material count throws.
            foreach (SceneRenderGroup renderGroup in renderGroups)
            {
                MaterialTextureEntry[] textureEntries;
                if (!textureEntriesCache.ContainsKey(renderGroup.textureGroupID))
                {
                    textureEntries = TextureGroupIDToTextureEntries(renderGroup.textureGroupID, drmStream, drmHashTable, materials);
                    textureEntriesCache[renderGroup.textureGroupID] = textureEntries;
                }
                else
                {
                    textureEntries = textureEntriesCache[renderGroup.textureGroupID];
                }
                renderGroup.textures = textureEntries;
            }

            //  create mesh entries
            SceneMeshDesc[] meshDescs = new SceneMeshDesc[numRenderGroups];
            // Every slot gets its own SceneMeshDesc before the helpers fill offset, vertexCount,
            // vertexFormat and vertices by position.
            for (int a = 0; a < meshDescs.Length; a++)
            {
                meshDescs[a] = new SceneMeshDesc();
            }

            //  parse vertex block descriptors
            ParseVertexBlockDescriptors(sceneReader, meshOffset, meshDescs);

            //  parse vertex formats
            ParseVertexFormats(sceneReader, meshOffset, meshDescs);

            //  parse vertices            
            ParseVertices(sceneReader, meshOffset, meshDescs);

            //  parse indices
            int[] indices = ParseIndices(sceneReader, meshOffset);

            //  parse render passes
            RenderPass[] renderPasses = ParseRenderPasses(sceneReader, meshOffset);

            //  process render passes
            foreach (RenderPass renderPass in renderPasses)
            {
                // A render pass reaches its mesh in two steps: renderGroupID picks the render
                // group, and that group's meshID picks the mesh description. If several passes
                // name the same render group, the group is appended to the mesh once per pass,
                // each time with its own index list.
                SceneRenderGroup renderGroup = renderGroups[renderPass.renderGroupID];
                int meshID = renderGroup.meshID;
                SceneMeshDesc meshDesc = meshDescs[meshID];
                meshDesc.renderGroups.Add(renderGroup);

                List<int> indexList = new List<int>();
                // Copies indices[indexFrom] through indices[indexFrom + indexCount - 1] three at a
                // time as triangles; e.g. indexFrom 30 and indexCount 6 copy indices 30 to 35 as
                // two triangles. indexCount is taken as a multiple of three, since each step reads
                // a full triple. The values are positions in this mesh's own vertex list, and the
                // exporters use them that way.
                for (int a = 0; a < renderPass.indexCount; a += 3)
                {
                    int vertexID0 = indices[renderPass.indexFrom + a];
                    int vertexID1 = indices[renderPass.indexFrom + a + 1];
                    int vertexID2 = indices[renderPass.indexFrom + a + 2];
                    indexList.Add(vertexID0);
                    indexList.Add(vertexID1);
                    indexList.Add(vertexID2);
                }
                // Added right after its render group above, so indexLists and renderGroups stay
                // index-aligned.
                meshDesc.indexLists.Add(indexList);
            }

            //  success
            return meshDescs;
        }

        /// <summary>
        /// Uses the texture group ID as an index into the material entries from ParseMaterial, then
        /// extracts that material from the DRM stream and parses it for its texture list.
        /// </summary>
        private static MaterialTextureEntry[] TextureGroupIDToTextureEntries(int textureGroupID, Stream drmStream, DRMHashTable drmHashTable, DRMEntry[] materialDRMEntries)
        {
            // A texture group with no material entry yields no textures.
            DRMEntry materialDRMEntry = materialDRMEntries[textureGroupID];
            if (materialDRMEntry == null)
            {
                return new MaterialTextureEntry[0];
            }
            Stream materialStream = DRMParser.ExtractEntry(drmStream, materialDRMEntry);
            MaterialTextureEntry[] textureEntries = MaterialParser.ParseMaterial(materialStream, drmHashTable);
            return textureEntries;
        }

        /// <summary>
        /// Reads the lightmap hash table at absolute offset 16: a 32-bit count, then that many
        /// 32-bit hashes, each looked up as a PCD9 entry. An unresolved hash leaves a null slot,
        /// which ParseRenderGroups copies into a render group as no lightmap. A hash matching
        /// several PCD9 entries throws.
        /// </summary>
        private static DRMEntry[] ParseLightmaps(BinaryReader input, DRMHashTable drmHashTable)
        {
            input.BaseStream.Position = 16;   //  seek lightmap table count
            int numLightmaps = input.ReadInt32();

            DRMEntry[] lightmapEntries = new DRMEntry[numLightmaps];
            for (int a = 0; a < numLightmaps; a++)
            {
                uint hashcode = input.ReadUInt32();
                List<DRMEntry> drmEntries = drmHashTable.GetDRMEntries(hashcode, DRMEntryType.PCD9);
                if (drmEntries != null && drmEntries.Count > 0)
                {
                    if (drmEntries.Count > 1)
                    {
                        throw new Exception("Ambiguous lightmap hashcode reference!");
                    }
                    lightmapEntries[a] = drmEntries[0];
                }
            }
            return lightmapEntries;
        }

        /// <summary>
        /// Material hashes follow straight after the lightmap table, so the lightmap count is read
        /// again to skip its hashes; e.g. three lightmaps put the material count at 16 + 4 + 3 × 4
        /// = 32. Slot positions match the texture group IDs that later index this array.
        /// </summary>
        private static DRMEntry[] ParseMaterial(BinaryReader input, DRMHashTable drmHashTable)
        {
            input.BaseStream.Position = 16;   //  seek lightmap table count
            int numLightmaps = input.ReadInt32();
            input.BaseStream.Position += numLightmaps * 4;

            int numMaterialEntries = input.ReadInt32();
            DRMEntry[] materialEntries = new DRMEntry[numMaterialEntries];
            for (int a = 0; a < numMaterialEntries; a++)
            {
                uint hashcode = input.ReadUInt32();
                List<DRMEntry> drmEntries = drmHashTable.GetDRMEntries(hashcode, DRMEntryType.Material);
                // A hash with no material entry here leaves its slot null, and several matches
                // throw.
                if (drmEntries == null || drmEntries.Count == 0)
                {
                    continue;
                }
                if (drmEntries.Count > 1)
                {
                    throw new Exception("Ambiguous material hashcode reference!");
                }
                materialEntries[a] = drmEntries[0];
            }
            return materialEntries;
        }

        /// <summary>
        /// mainOffset is the mesh block offset read in ParseScene. The group count sits 44 bytes in
        /// and the records start at 96. Each record is 32 bytes: texture group ID, mesh ID, 16
        /// skipped bytes, a lightmap index, then 4 more skipped bytes.
        /// </summary>
        private static SceneRenderGroup[] ParseRenderGroups(BinaryReader input, uint mainOffset, Stream drmStream, DRMHashTable drmHashTable, DRMEntry[] materialDRMEntries, DRMEntry[] lightmapEntries)
        {
            //  seek to #(render groups)
            input.BaseStream.Position = 44 + mainOffset;

            //  read #(render groups)
            int numRenderGroups = input.ReadInt32();
            SceneRenderGroup[] renderGroups = new SceneRenderGroup[numRenderGroups];

            //  seek to the first render group
            input.BaseStream.Position = 96 + mainOffset;

            //  parse the render groups
            for (int a = 0; a < numRenderGroups; a++)
            {
                SceneRenderGroup renderGroup = new SceneRenderGroup();
                renderGroup.textureGroupID = input.ReadInt32();
                renderGroup.meshID = input.ReadInt32();
                input.BaseStream.Position += 16;

                int lightmapID = input.ReadInt32();
                // -1 marks a render group without a lightmap. Any other value indexes the lightmap
                // table, and that slot may itself be null when its hash was not found.
                if (lightmapID != -1)
                {
                    renderGroup.lightmap = lightmapEntries[lightmapID];
                }

                input.BaseStream.Position += 4;
                renderGroups[a] = renderGroup;
            }

            return renderGroups;
        }

        /// <summary>
        /// The pointer 60 bytes into the mesh block leads to one 16-byte record per mesh: a vertex
        /// data offset, 4 skipped bytes, the vertex count and 4 skipped bytes. The offset is stored
        /// relative to the mesh block and is made absolute here, so ParseVertices can seek to it
        /// directly.
        /// </summary>
        private static void ParseVertexBlockDescriptors(BinaryReader input, uint mainOffset, SceneMeshDesc[] meshDescs)
        {
            //  seek pointer to vertex block descriptors
            input.BaseStream.Position = 60 + mainOffset;
            uint vertexDescriptorOffset = input.ReadUInt32();

            //  seek to mesh vertex descriptors
            input.BaseStream.Position = vertexDescriptorOffset + mainOffset;

            //  read vertex descriptors
            for (int a = 0; a < meshDescs.Length; a++)
            {
                uint offset = input.ReadUInt32();
                input.BaseStream.Position += 4;
                int vertexCount = input.ReadInt32();
                input.BaseStream.Position += 4;

                //  set mesh vertex fields
                meshDescs[a].offset = offset + mainOffset;
                meshDescs[a].vertexCount = vertexCount;
            }
        }

        /// <summary>
        /// The pointer 48 bytes into the mesh block leads to one format entry per mesh, in the same
        /// order as the vertex descriptors. Each entry has a 16-byte header holding the component
        /// count at byte 8 and the vertex stride at byte 10. Then come 8 bytes per component, with
        /// the offset within the vertex at byte 4 and the type code at byte 6.
        /// </summary>
        private static void ParseVertexFormats(BinaryReader input, uint mainOffset, SceneMeshDesc[] meshDescs)
        {
            //  seek pointer to vertex formats
            input.BaseStream.Position = 48 + mainOffset;
            uint vertexDataOffset = input.ReadUInt32();
            //  seek to vertex data entries
            input.BaseStream.Position = vertexDataOffset + mainOffset;

            //  read vertex data entries
            for (int a = 0; a < meshDescs.Length; a++)
            {
                //  read entry
                SceneVertexFormat vertexFormat = new SceneVertexFormat();
                input.BaseStream.Position += 8;
                int offsetCount = input.ReadUInt16();
                int totalSize = input.ReadUInt16();
                input.BaseStream.Position += 4;

                //  read offsets
                vertexFormat.totalSize = totalSize;
                vertexFormat.dataTypes = new SceneVertexDataTypes[offsetCount];
                vertexFormat.dataOffsets = new int[offsetCount];
                vertexFormat.normalCount = 0;
                vertexFormat.texCoordCount = 0;
                for (int b = 0; b < offsetCount; b++)
                {
                    input.BaseStream.Position += 4;
                    int offset = input.ReadUInt16();
                    int dataType = input.ReadUInt16();
                    // Type code 0x02 is a position, 0x05 a normal and 0x13 a texture coordinate.
                    // Anything else is kept as Unknown, and ParseVertices seeks to it but reads
                    // nothing. A vertex may carry several normals or coordinate sets, counted in
                    // normalCount and texCoordCount.
                    switch (dataType)
                    {
                        case 0x02:
                            vertexFormat.dataTypes[b] = SceneVertexDataTypes.Position;
                            break;
                        case 0x05: //  0x05 (0x1905)
                            vertexFormat.dataTypes[b] = SceneVertexDataTypes.Normal;
                            vertexFormat.normalCount++;
                            break;
                        case 0x13: //  0x13 (0x1913)
                            vertexFormat.dataTypes[b] = SceneVertexDataTypes.TexCoord;
                            vertexFormat.texCoordCount++;
                            break;
                        default:
                            vertexFormat.dataTypes[b] = SceneVertexDataTypes.Unknown;
                            break;
                    }
                    vertexFormat.dataOffsets[b] = offset;
                }

                //  calculate offset sizes
                vertexFormat.dataSizes = new int[offsetCount];
                // Each component's size is the gap to the next component's offset, and the last
                // one runs to the stride; e.g. offsets 0, 12, 16 with a stride of 24 give sizes
                // 12, 4 and 8. This assumes ascending offsets and at least one component, since
                // with none the last-size line indexes -1.
                for (int b = 0; b < offsetCount - 1; b++)
                {
                    vertexFormat.dataSizes[b] = vertexFormat.dataOffsets[b + 1] - vertexFormat.dataOffsets[b];
                }
                vertexFormat.dataSizes[offsetCount - 1] = totalSize - vertexFormat.dataOffsets[offsetCount - 1];

                //  set vertex format in mesh entry
                meshDescs[a].vertexFormat = vertexFormat;
            }
        }

        /// <summary>
        /// Reads each vertex by seeking to every component separately rather than reading straight
        /// through, so component order and unknown or padding bytes do not matter. Vertices are
        /// appended to meshDesc.vertices in file order, so a vertex's list position equals the
        /// vertex number used by the index lists.
        /// </summary>
        private static void ParseVertices(BinaryReader input, uint mainOffset, SceneMeshDesc[] meshDescs)
        {
            //  loop through mesh entries
            foreach (SceneMeshDesc meshDesc in meshDescs)
            {
                SceneVertexFormat vertexFormat = meshDesc.vertexFormat;

                //  loop through vertices
                for (int a = 0; a < meshDesc.vertexCount; a++)
                {
                    // Position stays 0, 0, 0 if the format has no position component. Normals and
                    // texture coordinates are lists, so every component of those kinds is kept in
                    // format order.
                    float x = 0.0f, y = 0.0f, z = 0.0f;
                    List<float> nx = new List<float>();
                    List<float> ny = new List<float>();
                    List<float> nz = new List<float>();
                    List<float> tu = new List<float>();
                    List<float> tv = new List<float>();

                    //  loop through vertex components
                    for (int b = 0; b < vertexFormat.dataTypes.Length; b++)
                    {
                        // The vertex's start is the mesh's absolute data offset plus vertex number
                        // times stride; e.g. offset 1000, stride 24, vertex 2 and component offset
                        // 12 seek to 1000 + 48 + 12 = 1060.
                        input.BaseStream.Position = meshDesc.offset + a * meshDesc.vertexFormat.totalSize + vertexFormat.dataOffsets[b];

                        switch (vertexFormat.dataTypes[b])
                        {
                            case SceneVertexDataTypes.Position:
                                x = input.ReadSingle();
                                y = input.ReadSingle();
                                z = input.ReadSingle();
                                break;
                            case SceneVertexDataTypes.Normal:
                                // The three packed bytes are stored z first, then y, then x, and
                                // the vector is rescaled to unit length. No byte maps exactly to 0
                                // (127 and 128 give about -0.0039 and +0.0039), so the length is
                                // never zero.
                                double dnz = ReadNormalComponent(input);
                                double dny = ReadNormalComponent(input);
                                double dnx = ReadNormalComponent(input);
                                double length = Math.Sqrt(dnx * dnx + dny * dny + dnz * dnz);
                                nx.Add((float)(dnx / length));
                                ny.Add((float)(dny / length));
                                nz.Add((float)(dnz / length));
                                break;
                            case SceneVertexDataTypes.TexCoord:
                                // Signed 16-bit coordinates are in units of 1/2048; e.g. 4096
                                // becomes 2.0 and -1024 becomes -0.5.
                                tu.Add(input.ReadInt16() / 2048.0f);
                                tv.Add(input.ReadInt16() / 2048.0f);
                                break;
                        }
                    }

                    SceneVertex vertex = new SceneVertex();
                    vertex.x = x;
                    vertex.y = y;
                    vertex.z = z;
                    vertex.nx = nx.ToArray();
                    vertex.ny = ny.ToArray();
                    vertex.nz = nz.ToArray();
                    vertex.tu = tu.ToArray();
                    vertex.tv = tv.ToArray();

                    meshDesc.vertices.Add(vertex);
                }
            }
        }

        /// <summary>
        /// Maps a byte linearly onto -1 to 1: 0 gives -1 and 255 gives 1.
        /// </summary>
        private static float ReadNormalComponent(BinaryReader input)
        {
            byte normalByte = input.ReadByte();
            return normalByte / 255.0f * 2.0f - 1.0f;
        }

        /// <summary>
        /// The index count is 84 bytes into the mesh block and the index buffer's relative offset
        /// is at 80, so the count is read first and the reader then seeks back. Indices are
        /// unsigned 16-bit, so values run from 0 to 65535 before being widened to int.
        /// </summary>
        private static int[] ParseIndices(BinaryReader input, uint mainOffset)
        {
            //  seek to indices count field
            input.BaseStream.Position = 84 + mainOffset;

            uint indexCount = input.ReadUInt32();

            //  seek to indices offset field
            input.BaseStream.Position = 80 + mainOffset;
            //  seek to indices
            uint indexOffset = input.ReadUInt32();
            input.BaseStream.Position = indexOffset + mainOffset;

            int[] indices = new int[indexCount];
            for (uint a = 0; a < indexCount; a++)
            {
                indices[a] = input.ReadUInt16();
            }

            return indices;
        }

        /// <summary>
        /// The count at 36 and the pointer at 68 give a table of relative offsets, one per render
        /// pass table; a zero offset marks an absent table and is skipped. Each present table holds
        /// a 16-bit pass count and 2 skipped bytes. Then come 8-byte records: render group ID,
        /// index count and a 32-bit starting index. Passes from all tables are flattened in table
        /// order.
        /// </summary>
        private static RenderPass[] ParseRenderPasses(BinaryReader input, uint mainOffset)
        {
            //  read render pass table count
            input.BaseStream.Position = 36 + mainOffset;
            int numRenderPassTables = input.ReadInt32();

            //  seek pointer to render pass table offsets table
            input.BaseStream.Position = 68 + mainOffset;
            uint offsetTableOffset = input.ReadUInt32();
            //  seek to render pass table offsets
            input.BaseStream.Position = offsetTableOffset + mainOffset;
            uint[] offsets = new uint[numRenderPassTables];
            for (int a = 0; a < numRenderPassTables; a++)
            {
                offsets[a] = input.ReadUInt32();
            }

            //  process tables
            List<RenderPass> allRenderPasses = new List<RenderPass>();
            for (int tableID = 0; tableID < numRenderPassTables; tableID++)
            {
                if (offsets[tableID] != 0)
                {
                    input.BaseStream.Position = offsets[tableID] + mainOffset;
                    int numRenderPasses = input.ReadUInt16();
                    input.BaseStream.Position += 2;

                    //  process table render passes
                    for (int a = 0; a < numRenderPasses; a++)
                    {
                        RenderPass renderPass = new RenderPass();
                        renderPass.renderGroupID = input.ReadUInt16();
                        renderPass.indexCount = input.ReadUInt16();
                        renderPass.indexFrom = input.ReadInt32();
                        allRenderPasses.Add(renderPass);
                    }
                }
            }

            return allRenderPasses.ToArray();
        }

        /// <summary>
        /// Writes one OBJ group per texture group, split further when limitVertexCount is set,
        /// merging every render pass that uses that texture group across all meshes. Output goes to
        /// a "textured" subdirectory named from the bigfile hash, file index and DRM hash, relative
        /// to the working directory, and the OBJ path is returned. extern.txt is written only when
        /// some texture entry has type NotFound.
        /// </summary>
        public static string ExportTexturedObjMtl(BigfileEntry bigfileEntry, DRMEntry drmEntry, Stream drmStream, SceneMeshDesc[] sceneMeshDescs, double sceneScale, bool limitVertexCount, bool exportTextures)
        {
            string dirname = String.Format("{0:X8}_{1}_{2:X4}\\textured", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
            Directory.CreateDirectory(dirname);

            string filenameObj = String.Format("{0}\\model.obj", dirname);
            string filenameMtl = String.Format("{0}\\model.mtl", dirname);
            string filenameExternTxt = String.Format("{0}\\extern.txt", dirname);

            /* texture => List<Tuple> */
            Dictionary<int, List<Tuple>> textureMeshDict = new Dictionary<int, List<Tuple>>();
            // Collects, per textureGroupID, every (mesh, render group position) pair. renderPassID
            // is the position in meshDesc.renderGroups, which also indexes meshDesc.indexLists.
            foreach (SceneMeshDesc meshDesc in sceneMeshDescs)
            {
                for (int renderPassID = 0; renderPassID < meshDesc.renderGroups.Count; renderPassID++)
                {
                    SceneRenderGroup renderGroup = meshDesc.renderGroups[renderPassID];

                    List<Tuple> tuples;
                    if (!textureMeshDict.TryGetValue(renderGroup.textureGroupID, out tuples))
                    {
                        tuples = new List<Tuple>();
                        textureMeshDict[renderGroup.textureGroupID] = tuples;
                    }

                    Tuple tuple = new Tuple();
                    tuple.meshDesc = meshDesc;
                    tuple.renderPassID = renderPassID;
                    tuple.textureGroupID = renderGroup.textureGroupID;
                    tuples.Add(tuple);
                }
            }

            /* texture => texture entries */
            Dictionary<int, MaterialTextureEntry[]> textureGroupEntriesDict = new Dictionary<int, MaterialTextureEntry[]>();
            // Maps each texture group to its texture list; repeated IDs overwrite each other. For
            // meshes from ParseScene this loses nothing, because every render group with one ID
            // received the same cached array.
            foreach (SceneMeshDesc meshDesc in sceneMeshDescs)
            {
                for (int renderPassID = 0; renderPassID < meshDesc.renderGroups.Count; renderPassID++)
                {
                    SceneRenderGroup renderGroup = meshDesc.renderGroups[renderPassID];
                    textureGroupEntriesDict[renderGroup.textureGroupID] = renderGroup.textures;
                }
            }

            //  export Obj and Mtl
            using (StreamWriter writerObj = new StreamWriter(filenameObj))
            using (StreamWriter writerMtl = new StreamWriter(filenameMtl))
            {
                /*  <key:extern_hash, value:SortedList<texture group, texture group>>
                */
                SortedDictionary<uint, SortedList<int, int>> externTextures = new SortedDictionary<uint, SortedList<int, int>>();

                writerObj.WriteLine("mtllib model.mtl");
                writerObj.WriteLine();
                // Material names and DDS names use the texture group ID plus one, with three-digit
                // padding for the file; e.g. group 0 gives material xTexture1 using x001.dds.
                foreach (int textureGroup in textureGroupEntriesDict.Keys)
                {
                    writerMtl.WriteLine("newmtl xTexture{0}", textureGroup + 1);
                    writerMtl.WriteLine("map_Kd x{0:D3}.dds", textureGroup + 1);
                    writerMtl.WriteLine();

                    MaterialTextureEntry[] textureEntries = textureGroupEntriesDict[textureGroup];

                    //  export textures
                    if (exportTextures)
                    {
                        TextureUtils.ExportTextures(textureGroup + 1, textureEntries, dirname, drmEntry, drmStream);
                    }

                    //  find extern textures
                    foreach (MaterialTextureEntry textureEntry in textureEntries)
                    {
                        if (textureEntry.drmEntry.type == DRMEntryType.NotFound)
                        {
                            SortedList<int, int> groups;
                            if (!externTextures.TryGetValue(textureEntry.drmEntry.hashcode, out groups))
                            {
                                groups = new SortedList<int, int>();
                                externTextures[textureEntry.drmEntry.hashcode] = groups;
                            }
                            groups[textureGroup] = textureGroup;
                        }
                    }
                }

                int groupCount = 0;
                // Each texture group is written as its own block: deduplicated vertices first,
                // then its faces. Vertex keys are the SceneVertex objects themselves, so two
                // entries merge only when the dictionary treats them as the same key.
                // indexedVertices keeps the triangle list in block-local numbering.
                foreach (List<Tuple> tuples in textureMeshDict.Values)
                {
                    Dictionary<SceneVertex, int> vertexDict = new Dictionary<SceneVertex, int>();
                    List<SceneVertex> allVertices = new List<SceneVertex>();
                    List<int> indexedVertices = new List<int>();
                    foreach (Tuple tuple in tuples)
                    {
                        SceneMeshDesc meshDesc = tuple.meshDesc;
                        List<int> indexList = meshDesc.indexLists[tuple.renderPassID];
                        for (int a = 0; a < indexList.Count; a++)
                        {
                            SceneVertex meshVertex = meshDesc.vertices[indexList[a]];

                            int intVertexIndex;
                            if (!vertexDict.TryGetValue(meshVertex, out intVertexIndex))
                            {
                                intVertexIndex = vertexDict.Count;
                                vertexDict[meshVertex] = intVertexIndex;
                                allVertices.Add(meshVertex);
                            }
                            indexedVertices.Add(intVertexIndex);
                        }
                    }

                    //  compute normals
                    for (int a = 0; a < indexedVertices.Count; a += 3)
                    {
                        SceneFace face = new SceneFace();
                        face.vertex1 = allVertices[indexedVertices[a]];
                        face.vertex2 = allVertices[indexedVertices[a + 1]];
                        face.vertex3 = allVertices[indexedVertices[a + 2]];
                        face.vertex1.inFaces.Add(face);
                        face.vertex2.inFaces.Add(face);
                        face.vertex3.inFaces.Add(face);
                        Vector3 vector1 = new Vector3(face.vertex2.x - face.vertex1.x, face.vertex2.y - face.vertex1.y, face.vertex2.z - face.vertex1.z);
                        Vector3 vector2 = new Vector3(face.vertex3.x - face.vertex1.x, face.vertex3.y - face.vertex1.y, face.vertex3.z - face.vertex1.z);
                        face.normal = Vector3.Cross(vector1, vector2);
                        face.normal.Normalize();
                    }

                    //  write vertices
                    foreach (SceneVertex meshVertex in allVertices)
                    {
                        writerObj.WriteLine("v {0} {1} {2}", meshVertex.x * sceneScale, meshVertex.y * sceneScale, meshVertex.z * sceneScale);
                        if (meshVertex.nx != null && meshVertex.nx.Length > 0)
                        {
                            writerObj.WriteLine("vn {0} {1} {2}", meshVertex.nx[0], meshVertex.ny[0], meshVertex.nz[0]);
                        }
                        else if (meshVertex.inFaces.Count > 0)
                        {
                            Vector3 normalVector = new Vector3(0, 0, 0);
                            foreach (SceneFace face in meshVertex.inFaces)
                            {
                                normalVector += face.normal;
                            }
                            normalVector *= (1.0f / meshVertex.inFaces.Count);
                            normalVector.Normalize();
                            writerObj.WriteLine("vn {0} {1} {2}", normalVector.X, normalVector.Y, normalVector.Z);
                        }
                        else
                        {
                            writerObj.WriteLine("vn {0} {1} {2}", 0, 0, 0);
                        }
                        if (meshVertex.tu != null && meshVertex.tu.Length > 0)
                        {
                            writerObj.WriteLine("vt {0} {1}", meshVertex.tu[0], 1.0f - meshVertex.tv[0]);
                        }
                        else
                        {
                            writerObj.WriteLine("vt {0} {1}", 0, 0);
                        }
                    }

                    //  write faces
                    /*  optionally limit the vertex count per group to 65530
                    */
                    Dictionary<int, int> groupVertexDict = new Dictionary<int, int>();
                    groupCount++;
                    writerObj.WriteLine("g xGroup{0}", groupCount);
                    writerObj.WriteLine("usemtl xTexture{0}", tuples[0].textureGroupID + 1);
                    // Face indices are negative, counting back from the end of the vertex lines
                    // just written; with 10 vertices in this block, local index 0 becomes -10 and
                    // index 9 becomes -1. This keeps each block independent of how many vertices
                    // earlier blocks wrote.
                    for (int a = 0; a < indexedVertices.Count; a += 3)
                    {
                        int vertex1 = indexedVertices[a] - allVertices.Count;
                        int vertex2 = indexedVertices[a + 1] - allVertices.Count;
                        int vertex3 = indexedVertices[a + 2] - allVertices.Count;
                        writerObj.WriteLine("f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}", vertex1, vertex2, vertex3);
                        // When limiting, the distinct vertex numbers in the current group are
                        // counted. After the face that takes the count past 65530, a new group
                        // with the same material starts, so a group can end with up to 65533
                        // distinct vertices. Vertex lines are unaffected; only the group boundary
                        // moves.
                        if (limitVertexCount)
                        {
                            groupVertexDict[vertex1] = vertex1;
                            groupVertexDict[vertex2] = vertex2;
                            groupVertexDict[vertex3] = vertex3;
                            if (groupVertexDict.Count > 65530)
                            {
                                writerObj.WriteLine();
                                groupCount++;
                                writerObj.WriteLine("g xGroup{0}", groupCount);
                                writerObj.WriteLine("usemtl xTexture{0}", tuples[0].textureGroupID + 1);
                                groupVertexDict.Clear();
                            }
                        }

                    }
                    writerObj.WriteLine();

                }

                // The writers are closed before extern.txt is written and the path is returned;
                // the enclosing using blocks dispose them again on exit.
                writerObj.Close();
                writerObj.Dispose();
                writerMtl.Close();
                writerMtl.Dispose();

                //  report extern textures
                if (externTextures.Count > 0)
                {
                    ReportExternalTextures(filenameExternTxt, externTextures);
                }

                return filenameObj;
            }
        }

        /// <summary>
        /// Writes the extern-hash data twice: first each hash in ascending order with the texture
        /// groups that reference it, then the inverse mapping from group to hashes, built in
        /// groupDict along the way. Group numbers here are the raw texture group IDs, one less than
        /// the numbers in the xTexture and x###.dds names. Hashes are printed as hex with at least
        /// four digits.
        /// </summary>
        private static void ReportExternalTextures(string filename, SortedDictionary<uint, SortedList<int, int>> externTextures)
        {
            StreamWriter writer = new StreamWriter(filename);
            writer.WriteLine("external textures:");
            writer.WriteLine("----------------------------------------");
            writer.WriteLine("by texture:");
            Dictionary<int, SortedList<uint, uint>> groupDict = new Dictionary<int, SortedList<uint, uint>>();
            foreach (uint exhash in externTextures.Keys)
            {
                writer.Write("{0:X4}: ", exhash);
                SortedList<int, int> groups = externTextures[exhash];
                // A single group prints as "group N"; several print as "groups a, b, c" in
                // ascending order.
                if (groups.Count == 1)
                {
                    writer.Write("group {0}", groups.Keys[0]);
                }
                else
                {
                    writer.Write("groups {0}", groups.Keys[0]);
                    for (int a = 1; a < groups.Count; a++)
                    {
                        writer.Write(", {0}", groups.Keys[a]);
                    }
                }
                writer.WriteLine();

                //  record groups
                foreach (int groupID in groups.Keys)
                {
                    SortedList<uint, uint> exhashes;
                    if (!groupDict.TryGetValue(groupID, out exhashes))
                    {
                        exhashes = new SortedList<uint, uint>();
                        groupDict[groupID] = exhashes;
                    }
                    exhashes[exhash] = exhash;
                }
            }

            writer.WriteLine("----------------------------------------");
            writer.WriteLine("by group:");
            foreach (int groupID in groupDict.Keys)
            {
                writer.Write("group {0}: ", groupID);
                SortedList<uint, uint> exhashes = groupDict[groupID];
                // Each group in groupDict received a hash as soon as it was created, so Keys[0]
                // always exists here.
                writer.Write("{0:X4}", exhashes.Keys[0]);
                for (int a = 1; a < exhashes.Count; a++)
                {
                    writer.Write(", {0:X4}", exhashes.Keys[a]);
                }
                writer.WriteLine();
            }
            
            writer.Close();
            writer.Dispose();
        }

        /// <summary>
        /// Writes one OBJ group per render group entry of every mesh, using its lightmap as the
        /// material, or yTextureNone when it has none. Lightmap materials are numbered in order of
        /// first use, so the first distinct lightmap becomes yTexture1 with y001.dds. Lightmap DDS
        /// files are written only after both text files are closed.
        /// </summary>
        public static string ExportLightmappedObjMtl(BigfileEntry bigfileEntry, DRMEntry drmEntry, Stream drmStream, SceneMeshDesc[] sceneMeshDescs, double sceneScale, bool exportTextures)
        {
            string dirname = String.Format("{0:X8}_{1}_{2:X4}\\lightmapped", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
            Directory.CreateDirectory(dirname);

            string filenameObj = String.Format("{0}\\model.obj", dirname);
            string filenameMtl = String.Format("{0}\\model.mtl", dirname);

            StreamWriter writerObj = new StreamWriter(filenameObj);
            StreamWriter writerMtl = new StreamWriter(filenameMtl);
            Dictionary<DRMEntry, int> lightmapDRMEntry2ID = new Dictionary<DRMEntry, int>();

            writerObj.WriteLine("mtllib model.mtl");
            writerObj.WriteLine();
            writerMtl.WriteLine("newmtl yTextureNone");
            writerMtl.WriteLine("map_Kd none.dds");
            writerMtl.WriteLine();

            int group = 0;
            Dictionary<SceneVertex, int> indexDict = new Dictionary<SceneVertex, int>();
            foreach (SceneMeshDesc meshDesc in sceneMeshDescs)
            {
                // The counts come from the mesh's vertex format, so every vertex of the mesh is
                // expected to hold that many normals and coordinate sets.
                int normalCount = meshDesc.vertexFormat.normalCount;
                int texCoordCount = meshDesc.vertexFormat.texCoordCount;

                for (int a = 0; a < meshDesc.renderGroups.Count; a++)
                {
                    SceneRenderGroup renderGroup = meshDesc.renderGroups[a];
                    DRMEntry lightmapEntry = renderGroup.lightmap;

                    group++;
                    writerObj.WriteLine("g yGroup{0}", group);
                    if (lightmapEntry != null)
                    {
                        int lightmapID;
                        // Each distinct lightmap entry gets the next ID, and its material is
                        // written at first use, so the MTL lists materials in ID order.
                        if (!lightmapDRMEntry2ID.TryGetValue(lightmapEntry, out lightmapID))
                        {
                            lightmapID = lightmapDRMEntry2ID.Count;
                            lightmapDRMEntry2ID[lightmapEntry] = lightmapID;
                            writerMtl.WriteLine("newmtl yTexture{0}", lightmapID + 1);
                            writerMtl.WriteLine("map_Kd y{0:D3}.dds", lightmapID + 1);
                            writerMtl.WriteLine();
                        }
                        writerObj.WriteLine("usemtl yTexture{0}", lightmapID + 1);
                    }
                    else
                    {
                        writerObj.WriteLine("usemtl yTextureNone");
                    }

                    List<SceneVertex> meshVertices = meshDesc.vertices;
                    List<int> indexList = meshDesc.indexLists[a];

                    /*  vertices are deduplicated by hash indexing separately
                        for each render group
                    */
                    List<int> newIndexList = new List<int>();
                    indexDict.Clear();
                    for (int b = 0; b < indexList.Count; b++)
                    {
                        SceneVertex meshVertex = meshVertices[indexList[b]];
                        
                        int intVertexIndex;
                        if (!indexDict.TryGetValue(meshVertex, out intVertexIndex))
                        {
                            intVertexIndex = indexDict.Count;
                            indexDict[meshVertex] = intVertexIndex;

                            writerObj.WriteLine("v {0} {1} {2}", meshVertex.x * sceneScale, meshVertex.y * sceneScale, meshVertex.z * sceneScale);
                            // Uses the first stored normal. Texture coordinates come from the
                            // second coordinate set (index 1), used only when at least two exist,
                            // with V flipped as in the textured export.
                            if (normalCount > 0)
                            {
                                writerObj.WriteLine("vn {0} {1} {2}", meshVertex.nx[0], meshVertex.ny[0], meshVertex.nz[0]);
                            }
                            else
                            {
                                writerObj.WriteLine("vn {0} {1} {2}", 0, 0, 0);
                            }
                            if (texCoordCount > 1)
                            {
                                writerObj.WriteLine("vt {0} {1}", meshVertex.tu[1], 1.0f - meshVertex.tv[1]);
                            }
                            else
                            {
                                writerObj.WriteLine("vt {0} {1}", 0, 0);
                            }
                        }
                        
                        newIndexList.Add(intVertexIndex);
                    }

                    // Each new vertex is written as soon as it is first seen, so this group's
                    // vertex lines end here. Subtracting indexDict.Count turns the local numbering
                    // into OBJ negative indices; e.g. 4 unique vertices give -4 to -1.
                    for (int b = 0; b < newIndexList.Count; b += 3)
                    {
                        int vertex1 = newIndexList[b] - indexDict.Count;
                        int vertex2 = newIndexList[b + 1] - indexDict.Count;
                        int vertex3 = newIndexList[b + 2] - indexDict.Count;
                        writerObj.WriteLine("f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}", vertex1, vertex2, vertex3);
                    }
                    writerObj.WriteLine();
                }
            }

            writerObj.Close();
            writerObj.Dispose();
            writerMtl.Close();
            writerMtl.Dispose();

            //  export textures
            if (exportTextures)
            {
                // The file number is the ID plus one, matching the y###.dds name written into the
                // MTL.
                foreach (DRMEntry lightmapEntry in lightmapDRMEntry2ID.Keys)
                {
                    int lightmapID = lightmapDRMEntry2ID[lightmapEntry];
                    ExportLightmap(lightmapID + 1, lightmapEntry, dirname, drmEntry, drmStream);
                }
            }

            return filenameObj;
        }

        /// <summary>
        /// Extracts the PCD9 lightmap entry, converts it to DDS and writes it as
        /// y{lightmapID:D3}.dds; the caller has already added one to the ID. Both intermediate
        /// streams are closed here.
        /// </summary>
        private static void ExportLightmap(int lightmapID, DRMEntry lightmapEntry, string dirname, DRMEntry drmEntry, Stream drmStream)
        {
            /* Export PCD9 file */
            Stream lightmapStream = DRMParser.ExtractEntry(drmStream, lightmapEntry);
            Stream convertedImageStream = PCD9Parser.ConvertPCD9ToDDS(lightmapStream);
            lightmapStream.Close();
            lightmapStream.Dispose();

            string filename = String.Format("{0}\\y{1:D3}.dds", dirname, lightmapID);
            Unpacker.Unpacker.ExportToFile(convertedImageStream, filename);
            convertedImageStream.Close();
            convertedImageStream.Dispose();
        }

        /* Function removes unused duplicate vertices and indices */
        public static void ExportMeshAscii(BigfileEntry bigfileEntry, DRMEntry drmEntry, Stream drmStream, SceneMeshDesc[] sceneMeshDescs, double sceneScale, bool exportTextures, bool exportTextureCategory)
        {
            string dirname = String.Format("{0:X8}_{1}_{2:X4}", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
            Directory.CreateDirectory(dirname);

            string filenameAscii = String.Format("{0}\\model.mesh.ascii", dirname);

            // Keyed on the render group itself, so repeated passes that name one group add several
            // tuples under a single key.
            Dictionary<SceneRenderGroup, List<Tuple>> renderGroupDict = new Dictionary<SceneRenderGroup, List<Tuple>>();
            foreach (SceneMeshDesc meshDesc in sceneMeshDescs)
            {
                for (int renderPassID = 0; renderPassID < meshDesc.renderGroups.Count; renderPassID++)
                {
                    SceneRenderGroup renderGroup = meshDesc.renderGroups[renderPassID];

                    List<Tuple> tuples;
                    if (!renderGroupDict.TryGetValue(renderGroup, out tuples))
                    {
                        tuples  = new List<Tuple>();
                        renderGroupDict[renderGroup] = tuples;
                    }

                    Tuple tuple = new Tuple();
                    tuple.meshDesc = meshDesc;
                    tuple.renderPassID = renderPassID;
                    tuples.Add(tuple);
                }
            }

            using (StreamWriter writer = new StreamWriter(filenameAscii))
            {
                writer.WriteLine("0 # bones");
                writer.WriteLine("{0} # meshes", renderGroupDict.Keys.Count);
                List<int> textureExportedGroups = new List<int>();

                Dictionary<DRMEntry, int> lightmapDRMEntry2ID = new Dictionary<DRMEntry, int>();

                int meshCount = 0;
                foreach (SceneRenderGroup renderGroup in renderGroupDict.Keys)
                {
                    meshCount++;
                    writer.WriteLine("Mesh{0:D3}", meshCount);
                    List<Tuple> tuples = renderGroupDict[renderGroup];

                    int uvLayerCount = tuples[0].meshDesc.vertexFormat.texCoordCount;
                    int normalCount = tuples[0].meshDesc.vertexFormat.normalCount;
                    writer.WriteLine("{0} # uv layers", uvLayerCount);
                    // The texture count is 2 when a lightmap is present: the texture group's
                    // x###.dds on UV layer 0 and the lightmap's y###.dds on UV layer 1. Lightmap
                    // IDs here start at 1 (Count + 1), so the first is y001.dds, the same naming
                    // as the lightmapped OBJ export.
                    writer.WriteLine("{0} # textures", renderGroup.lightmap != null ? 2 : 1);
                    writer.WriteLine("x{0:D3}.dds", renderGroup.textureGroupID + 1);
                    writer.WriteLine("0 # uv layer index");

                    if(renderGroup.lightmap != null)
                    {
                        //  find unique lightmap id
                        bool firstTime = false;  //  lightmap encountered first time
                        int lightmapID;
                        if (!lightmapDRMEntry2ID.TryGetValue(renderGroup.lightmap, out lightmapID))
                        {
                            lightmapID = lightmapDRMEntry2ID.Count + 1;
                            lightmapDRMEntry2ID[renderGroup.lightmap] = lightmapID;
                            firstTime = true;
                        }

                        string filename = String.Format("y{0:D3}.dds", lightmapID);
                        writer.WriteLine(filename);
                        writer.WriteLine("1 # uv layer index");
                        // A lightmap is written only the first time it is met, so render groups
                        // that share one produce a single file.
                        if (exportTextures)
                        {
                            if (firstTime)
                            {
                                TextureUtils.ExportTexture(dirname + "\\" + filename, renderGroup.lightmap, drmStream);
                            }
                        }
                    }

                    //  export textures
                    if (exportTextures)
                    {
                        /*  textures are exported once per texture group, since
                            render groups may share the same texture groups
                        */
                        if (!textureExportedGroups.Contains(renderGroup.textureGroupID))
                        {
                            TextureUtils.ExportTextures(renderGroup.textureGroupID + 1, renderGroup.textures, dirname, drmEntry, drmStream, exportTextureCategory);
                            textureExportedGroups.Add(renderGroup.textureGroupID);
                        }
                    }

                    /* dedup vertices and collect vertex and face-string lists. */
                    Dictionary<SceneVertex, int> vertexDict = new Dictionary<SceneVertex, int>();
                    List<SceneVertex> allVertices = new List<SceneVertex>();
                    List<int> indexedVertices = new List<int>();
                    foreach (Tuple tuple in tuples)
                    {
                        SceneMeshDesc meshDesc = tuple.meshDesc;
                        List<int> indexList = meshDesc.indexLists[tuple.renderPassID];
                        for (int a = 0; a < indexList.Count; a++)
                        {
                            SceneVertex meshVertex = meshDesc.vertices[indexList[a]];

                            int intVertexIndex;
                            if (!vertexDict.TryGetValue(meshVertex, out intVertexIndex))
                            {
                                intVertexIndex = vertexDict.Count;
                                vertexDict[meshVertex] = intVertexIndex;
                                allVertices.Add(meshVertex);
                            }
                            indexedVertices.Add(intVertexIndex);
                        }
                    }

                    /* export vertices */
                    writer.WriteLine("{0} # vertices", allVertices.Count);
                    // Axes are written as x, z, -y for both positions and normals; e.g. position
                    // (1, 2, 3) is written as (1, 3, -2). Each vertex also gets a fixed color line
                    // "255 255 255 0". All UV layers are written without the V flip used in the
                    // OBJ exports.
                    foreach(SceneVertex meshVertex in allVertices)
                    {
                        writer.WriteLine("{0} {1} {2}", meshVertex.x * sceneScale, meshVertex.z * sceneScale, -meshVertex.y * sceneScale);
                        if (normalCount > 0)
                        {
                            writer.WriteLine("{0} {1} {2}", meshVertex.nx[0], meshVertex.nz[0], -meshVertex.ny[0]);
                        }
                        else
                        {
                            writer.WriteLine("0 0 0");
                        }
                        writer.WriteLine("255 255 255 0");
                        if (uvLayerCount > 0)
                        {
                            // Reads tu[a] for every layer of the format, relying on each vertex
                            // holding texCoordCount coordinates, as ParseVertices reads them.
                            for (int a = 0; a < uvLayerCount; a++)
                            {
                                writer.WriteLine("{0} {1}", meshVertex.tu[a], meshVertex.tv[a]);
                            }
                        }
                        else
                        {
                            writer.WriteLine("0 0");
                        }
                    }

                    /* export faces */
                    writer.WriteLine("{0} # faces", indexedVertices.Count / 3);
                    // Face indices are zero-based positions in this mesh's vertex list, not the
                    // negative OBJ style.
                    for (int a = 0; a < indexedVertices.Count; a += 3)
                    {
                        int vertex1 = indexedVertices[a];
                        int vertex2 = indexedVertices[a + 1];
                        int vertex3 = indexedVertices[a + 2];
                        writer.WriteLine("{0} {1} {2}", vertex1, vertex2, vertex3);
                    }

                }
                writer.Close();
            }
        }

        /// <summary>
        /// One 8-byte record from a render pass table: the render group it draws and the slice of
        /// the shared index buffer it covers.
        /// </summary>
        private class RenderPass
        {
            public int renderGroupID;
            public int indexCount;
            /// <summary>
            /// Position of the first entry in the array from ParseIndices, not a byte offset.
            /// </summary>
            public int indexFrom;
        }

        /// <summary>
        /// Points at one render group slot of a mesh. renderPassID is the position in that mesh's
        /// renderGroups and indexLists, and textureGroupID is set only by the textured OBJ export.
        /// </summary>
        private class Tuple
        {
            public SceneMeshDesc meshDesc;
            public int renderPassID;
            public int textureGroupID;
        }
    }
}

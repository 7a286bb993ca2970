/*
 * Reads a binary mesh resource from a stream into render passes of deduplicated vertices and
 * triangle indices, reads an optional bone hierarchy, and writes the results as OBJ/MTL files or
 * as a text mesh file with bones. ParseMesh parses in a fixed order. It reads the global 16-bit
 * index table and the mesh descriptor table, then decodes each mesh's vertices and slices out its
 * share of indices. It then resolves material hashcodes through the DRM hash table into texture
 * lists, reads the render passes, and attaches textures by material ID. Addresses stored in the
 * mesh stream are offset by 16 to get stream positions. Vertices get a running id from static
 * state that ParseMesh resets, and vertex equality uses that id, so repeated indices collapse onto
 * one vertex when passes are built or merged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UnpackTRU {

    class MeshParser {
        /// <summary>
        /// Running vertex id shared by every mesh in one ParseMesh call. It is reset there and
        /// incremented once per decoded vertex, so ids are unique within one parse but restart with
        /// the next parse.
        /// </summary>
        private static int vertexID;

        /// <summary>
        /// Returns one pass per render pass record, or one per material and layout group when
        /// regroupByMaterial is set. The mesh stream is read at absolute positions; drmStream and
        /// drmHashTable serve only to find and extract the material entries.
        /// </summary>
        public static List<MeshRenderPass> ParseMesh(Stream drmStream, Stream meshStream, DRMHashTable drmHashTable, bool regroupByMaterial) {
            BinaryReader r = new BinaryReader(meshStream);

            // parse indices and meshes

            List<int> globalIndices = ParseIndices(r);
            List<MeshDesc> meshDescs = ParseMeshDescs(r);

            // parse vertices and indices per mesh

            vertexID = 0;
            // Counts indices, three per face, rather than faces. It also gives each mesh its
            // starting position in globalIndices: meshes with 10 and 20 faces start at 0 and 30.
            int totalFaceCount = 0;

            foreach (MeshDesc meshDesc in meshDescs) {
                // ParseVertices seeks to each mesh's own vertex table, so the reader position left
                // by the earlier parsing does not matter here.
                ParseVertices(r, meshDesc);

                meshDesc.indices = new List<int>();
                // Meshes take consecutive runs of the global index list in descriptor order. Each
                // index points into that mesh's own vertex list, because ParseRenderPasses uses it
                // to index meshDesc.vertices.
                for (int i = 0; i < meshDesc.faceCount * 3; i++) {
                    meshDesc.indices.Add(globalIndices[totalFaceCount + i]);
                }
                // ParseRenderPasses subtracts this from a pass's global index offset to find where
                // the pass starts inside the mesh.
                meshDesc.absIndexOffset = totalFaceCount;

                totalFaceCount += meshDesc.faceCount * 3;
            }

            // parse material

            DRMEntry[] materialEntries;
            // Entries are in material table order; a render pass's materialID is a position in
            // this array, and unresolved hashes leave null slots.
            materialEntries = ParseMaterial(r, drmHashTable);

            // extract textures for materials

            Dictionary<int, MaterialTextureEntry[]> materialTextureMap = new Dictionary<int, MaterialTextureEntry[]>();
            {
                // Keys run from 0 to n-1, the same numbering that render passes store as
                // materialID. Null material slots map to empty texture arrays.
                for (int i = 0; i < materialEntries.Length; i++) {
                    MaterialTextureEntry[] textureEntries;
                    textureEntries = MaterialEntryToTextureEntries(materialEntries[i], drmStream, drmHashTable);
                    materialTextureMap[i] = textureEntries;
                }
            }

            // parse render passes, link materials to render passes

            {
                // Textures are attached after any regrouping, so merged passes also receive them
                // here.
                List<MeshRenderPass> renderPasses = ParseRenderPasses(r, meshDescs, regroupByMaterial);
                foreach (MeshRenderPass renderPass in renderPasses) {
                    // The Dictionary indexer throws KeyNotFoundException for a materialID outside
                    // the material table.
                    renderPass.textures = materialTextureMap[renderPass.materialID];
                }
                return renderPasses;
            }
        }

        /// <summary>
        /// Writes model.obj and model.mtl and returns the OBJ path. The directory name combines the
        /// bigfile hash as 8 hex digits, the file index and the DRM hash as at least 4 hex digits:
        /// hashes 0x1A2B and 0x3C with index 5 give 00001A2B_5_003C. Paths are joined with a
        /// backslash.
        /// </summary>
        public static string ExportObjMtl(BigfileEntry bigfileEntry, DRMEntry drmEntry, Stream drmStream, List<MeshRenderPass> meshRenderPasses, double meshScale) {
            string exportDirName = String.Format("{0:X8}_{1}_{2:X4}", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
            Directory.CreateDirectory(exportDirName);

            string objFileName = String.Format("{0}\\model.obj", exportDirName);
            string mtlFileName = String.Format("{0}\\model.mtl", exportDirName);

            var objWriter = new StreamWriter(objFileName);
            var mtlWriter = new StreamWriter(mtlFileName);

            // mtl file

            List<int> materialIDs = new List<int>();
            foreach (MeshRenderPass renderPass in meshRenderPasses) {
                // Material numbers are written one-based, so materialID 0 becomes xTexture1 with
                // x001.dds. ExportTextures and ExportMeshAscii use the same numbering.
                int materialID = renderPass.materialID + 1;
                // Each distinct material gets one MTL entry, in the order it is first used.
                if (!materialIDs.Contains(materialID)) {
                    materialIDs.Add(materialID);
                    mtlWriter.WriteLine("newmtl xTexture{0}", materialID);
                    mtlWriter.WriteLine("map_Kd x{0:D3}.dds", materialID);
                    mtlWriter.WriteLine();
                }
            }

            // obj file

            objWriter.WriteLine("mtllib model.mtl");
            objWriter.WriteLine();

            {
                int meshCounter = 0;
                foreach (MeshRenderPass meshRenderPass in meshRenderPasses) {
                    meshCounter++;
                    int materialID = meshRenderPass.materialID + 1;

                    // Each render pass becomes its own OBJ group, numbered from 1.
                    objWriter.WriteLine("g Mesh{0}", meshCounter);
                    objWriter.WriteLine("usemtl xTexture{0}", materialID);

                    // verts

                    foreach (MeshVertex vertex in meshRenderPass.vertices) {
                        // The scale applies to positions only; normals and UVs are written
                        // unchanged.
                        objWriter.WriteLine("v {0} {1} {2}", vertex.x * meshScale, vertex.y * meshScale, vertex.z * meshScale);

                        // Only the first normal set is written. One v, one vn and one vt line are
                        // written per vertex in lockstep, so a single relative index addresses all
                        // three.
                        if (meshRenderPass.normalCount > 0) {
                            objWriter.WriteLine("vn {0} {1} {2}", vertex.nx[0], vertex.ny[0], vertex.nz[0]);
                        } else {
                            objWriter.WriteLine("vn {0} {1} {2}", 0, 0, 0);
                        }

                        if (meshRenderPass.texCoordCount > 0) {
                            objWriter.WriteLine("vt {0} {1}", vertex.tu[0], 1f - vertex.tv[0]); // invert uv Y
                        } else {
                            objWriter.WriteLine("vt {0} {1}", 0, 0);
                        }
                    }

                    // offset faces

                    int vertIndexOffset = meshRenderPass.vertices.Count;

                    // Pass indices are zero-based into this pass's vertices. Subtracting the
                    // pass's vertex count turns them into OBJ negative indices counted back from
                    // the last vertex written. With 4 vertices, index 0 becomes -4 (the pass's
                    // first vertex) and 3 becomes -1 (its last), so groups need no running offset.
                    for (int i = 0; i < meshRenderPass.indices.Count; i += 3) {
                        int face1 = meshRenderPass.indices[i] - vertIndexOffset;
                        int face2 = meshRenderPass.indices[i + 1] - vertIndexOffset;
                        int face3 = meshRenderPass.indices[i + 2] - vertIndexOffset;
                        objWriter.WriteLine("f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}", face1, face2, face3);
                    }
                }

                // Closing flushes the buffered text; the files are incomplete until both writers
                // are closed.
                objWriter.Close();
                objWriter.Dispose();

                mtlWriter.Close();
                mtlWriter.Dispose();

                return objFileName;
            }
        }

        /// <summary>
        /// Calls TextureUtils once for each distinct one-based material number and passes the
        /// texture list of the first render pass that uses it. The output directory name is built
        /// the same way as in ExportObjMtl.
        /// </summary>
        public static void ExportTextures(BigfileEntry bigfileEntry, DRMEntry drmEntry, Stream drmStream, List<MeshRenderPass> meshRenderPasses) {
            string exportDirName = String.Format("{0:X8}_{1}_{2:X4}", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
            Directory.CreateDirectory(exportDirName);

            List<int> exportedMaterialIDs = new List<int>();
            foreach (MeshRenderPass renderPass in meshRenderPasses) {
                int materialID = renderPass.materialID + 1;
                if (!exportedMaterialIDs.Contains(materialID)) {
                    exportedMaterialIDs.Add(materialID);
                    TextureUtils.ExportTextures(materialID, renderPass.textures, exportDirName, drmEntry, drmStream);
                }
            }
        }

        /// <summary>
        /// Reads the bone count at 0x90 and a bone table at the end of the stream. It returns an
        /// empty array for zero bones and null when the 16 bytes before the table match neither
        /// accepted layout.
        /// </summary>
        public static MeshBone[] ParseBones(Stream meshStream) {
            BinaryReader r = new BinaryReader(meshStream);

            // detect bone mode

            r.BaseStream.Position = 0x90;
            int boneCount = r.ReadInt32();

            if (boneCount == 0) {
                return new MeshBone[0];
            }

            // The table is boneCount records of 64 bytes that end at the stream end, preceded by
            // 16 marker bytes. With 3 bones this seeks 208 bytes back from the end.
            r.BaseStream.Seek(-(boneCount * 64 + 16), SeekOrigin.End);
            uint marker1 = r.ReadUInt32();
            uint marker2 = r.ReadUInt32();
            uint marker3 = r.ReadUInt32();
            uint marker4 = r.ReadUInt32();

            int boneMode = 0;
            // The two accepted layouts hold the bone count and the signature value in different
            // slots; both go on to the same record parsing.
            if (marker1 == boneCount && marker2 == 0xBEEBBEEB && marker3 == 0 && marker4 == 0) {
                boneMode = 1;
            }
            if (marker1 == 0 && marker2 == 0 && marker3 == boneCount && marker4 == 0xBEEBBEEB) {
                boneMode = 2;
            }

            if (boneMode == 0) {
                return null;
            }

            // load bone data

            MeshBone[] bones = new MeshBone[boneCount];
            // All bones are created before any record is read, so a parent index can refer to a
            // bone later in the table.
            for (int i = 0; i < boneCount; i++) {
                bones[i] = new MeshBone(i);
            }

            // Each record skips 32 bytes, reads the position as three floats, skips 12, reads the
            // parent index and skips 4, which is 64 bytes in all, so the records stay aligned.
            foreach (MeshBone bone in bones) {
                r.BaseStream.Position += 32;

                float x = r.ReadSingle();
                float y = r.ReadSingle();
                float z = r.ReadSingle();

                r.BaseStream.Position += 12;
                int parentIndex = r.ReadInt32();
                r.BaseStream.Position += 4;

                bone.relPosition = new MeshBone.Point(x, y, z);
                // A negative parent index marks a root bone.
                if (parentIndex >= 0) {
                    bone.parent = bones[parentIndex];
                }
            }

            // AbsPosition walks up to the parents by itself, so bone order does not matter here.
            // Children lists end up in bone index order.
            foreach (MeshBone bone in bones) {
                bone.CalculateAbsPosition();

                MeshBone parent = bone.parent;
                if (parent != null) {
                    parent.children.Add(bone);
                }
            }

            return bones;
        }

        /// <summary>
        /// Writes model.mesh.ascii with a bone section followed by one mesh section per render
        /// pass. A null meshBones counts as zero bones, and then the per-vertex bone indices and
        /// weights are left out.
        /// </summary>
        public static void ExportMeshAscii(BigfileEntry bigfileEntry, DRMEntry drmEntry, List<MeshRenderPass> meshRenderPasses, MeshBone[] meshBones, double meshScale) {
            string exportDirName = String.Format("{0:X8}_{1}_{2:X4}", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
            Directory.CreateDirectory(exportDirName);

            string meshAsciiFileName = String.Format("{0}\\model.mesh.ascii", exportDirName);

            var meshAsciiWriter = new StreamWriter(meshAsciiFileName);

            // bones

            int boneCount = (meshBones != null) ? meshBones.Length : 0;

            meshAsciiWriter.WriteLine("{0} # bones", boneCount);

            foreach (MeshBone bone in meshBones ?? new MeshBone[0]) {
                // Bone names are one-based, while the parent index line uses the parent's
                // zero-based id, or -1 for a root.
                meshAsciiWriter.WriteLine("Bone{0:D3}", bone.id + 1);

                MeshBone.Point absPoint = bone.absPosition;
                MeshBone parent = bone.parent;
                meshAsciiWriter.WriteLine("{0} # parent index", (parent != null) ? parent.id : -1);
                // Axes are written as (x, z, -y); vertex positions and normals below use the same
                // mapping.
                meshAsciiWriter.WriteLine("{0} {1} {2}", absPoint.x * meshScale, absPoint.z * meshScale, -absPoint.y * meshScale);
            }

            // meshes

            meshAsciiWriter.WriteLine("{0} # meshes", meshRenderPasses.Count);

            {
                int meshCounter = 0;
                foreach (MeshRenderPass meshRenderPass in meshRenderPasses) {
                    meshCounter++;

                    meshAsciiWriter.WriteLine("Mesh{0:D3}", meshCounter);
                    // Each vertex later gets one UV line per set counted here.
                    meshAsciiWriter.WriteLine("{0} # uv layers", meshRenderPass.texCoordCount);
                    meshAsciiWriter.WriteLine("1 # textures");

                    int materialID = meshRenderPass.materialID + 1;
                    // Only one texture line per mesh is written, using the one-based material
                    // number shared with the other exports.
                    meshAsciiWriter.WriteLine("x{0:D3}.dds", materialID);
                    meshAsciiWriter.WriteLine("0 # uv layer index");

                    // verts

                    meshAsciiWriter.WriteLine("{0} # vertices", meshRenderPass.vertices.Count);

                    foreach (MeshVertex vertex in meshRenderPass.vertices) {
                        meshAsciiWriter.WriteLine("{0} {1} {2}", vertex.x * meshScale, vertex.z * meshScale, -vertex.y * meshScale);

                        if (meshRenderPass.normalCount > 0) {
                            meshAsciiWriter.WriteLine("{0} {1} {2}", vertex.nx[0], vertex.nz[0], -vertex.ny[0]);
                        } else {
                            meshAsciiWriter.WriteLine("{0} {1} {2}", 0, 0, 0);
                        }

                        meshAsciiWriter.WriteLine("{0} {1} {2} {3}", 255, 255, 255, 0); // colour

                        for (int uv = 0; uv < meshRenderPass.texCoordCount; uv++) {
                            // UVs are written as read, without the V inversion used in the OBJ
                            // export.
                            meshAsciiWriter.WriteLine("{0} {1}", vertex.tu[uv], vertex.tv[uv]);
                        }

                        // bone weights
                        if (boneCount > 0) {
                            // Bone indices were already mapped through the mesh's bone map in
                            // ParseVertices. Vertices of meshes without a bone map carry four zero
                            // indices and weights.
                            meshAsciiWriter.WriteLine("{0} {1} {2} {3}", vertex.boneIndices[0], vertex.boneIndices[1], vertex.boneIndices[2], vertex.boneIndices[3]);
                            meshAsciiWriter.WriteLine("{0} {1} {2} {3}", vertex.boneWeights[0], vertex.boneWeights[1], vertex.boneWeights[2], vertex.boneWeights[3]);
                        }
                    }

                    // offset faces

                    int indexCount = meshRenderPass.indices.Count;

                    // Face indices are zero-based into this pass's own vertex list, so no offset
                    // is applied.
                    meshAsciiWriter.WriteLine("{0} # faces", indexCount / 3);

                    for (int f = 0; f < indexCount; f += 3) {
                        // Writes each triangle with its second and third indices swapped, which
                        // reverses the winding order.
                        meshAsciiWriter.WriteLine("{0} {1} {2}", meshRenderPass.indices[f], meshRenderPass.indices[f + 2], meshRenderPass.indices[f + 1]);
                    }
                }

                meshAsciiWriter.Close();
            }
        }

        /// <summary>
        /// Builds one pass per 64-byte render pass record. Each pass takes its triangles from the
        /// mesh that owns its index range and gets a compact vertex list of only the vertices it
        /// uses.
        /// </summary>
        private static List<MeshRenderPass> ParseRenderPasses(BinaryReader input, List<MeshDesc> meshDescs, bool regroupByMaterial) {
            input.BaseStream.Position = 0x8C;
            int renderPassCounter = input.ReadUInt16();

            input.BaseStream.Position = 0x7C;
            // The stored table address is relative, so 16 is added to get the stream position.
            uint renderPassTableAddr = input.ReadUInt32();
            renderPassTableAddr += 16;

            List<MeshRenderPass> meshRenderPasses = new List<MeshRenderPass>();

            for (int i = 0; i < renderPassCounter; i++) {
                // Within a record, the global index offset and face count sit at +16 and +20, and
                // the material ID at +40.
                input.BaseStream.Position = renderPassTableAddr + i * 64;
                input.BaseStream.Position += 16;
                int globIndexOffset = input.ReadInt32();
                int faceCount = input.ReadInt32();

                input.BaseStream.Position += 16;
                int materialID = input.ReadInt32();

                // Example: global index offset 300 gives face 100. With mesh face counts 80 and
                // 50, the cumulative totals are 80 and 130, so the second mesh is chosen. If its
                // absIndexOffset is 240, the pass starts at local index 60.
                int faceIndex = globIndexOffset / 3;
                MeshDesc meshDesc = FaceIndexToMeshDesc(faceIndex, meshDescs);

                MeshRenderPass meshRenderPass = new MeshRenderPass();
                meshRenderPass.normalCount = meshDesc.vertexFormat.normalCount;
                meshRenderPass.texCoordCount = meshDesc.vertexFormat.texCoordCount;
                meshRenderPass.materialID = materialID;

                // Keyed by vertex id, so each mesh vertex appears once per pass however many
                // triangles share it.
                Dictionary<MeshVertex, int> indexMap = new Dictionary<MeshVertex, int>();
                int locIndexOffset = globIndexOffset - meshDesc.absIndexOffset;

                // Example: mesh indices 5, 9, 5 yield pass vertices [v5, v9] and pass indices 0,
                // 1, 0.
                for (int k = 0; k < faceCount * 3; k++) {
                    MeshVertex meshVertex = meshDesc.vertices[meshDesc.indices[locIndexOffset + k]];
                    int vertexIndex;
                    if (!indexMap.TryGetValue(meshVertex, out vertexIndex)) {
                        vertexIndex = indexMap.Count;
                        indexMap[meshVertex] = vertexIndex;
                        meshRenderPass.vertices.Add(meshVertex);
                    }
                    meshRenderPass.indices.Add(vertexIndex);
                }

                meshRenderPasses.Add(meshRenderPass);
            }

            // Regrouping replaces the list, so passes with equal material and layout counts come
            // back merged into one.
            if (regroupByMaterial) {
                meshRenderPasses = GroupRenderPassesByMaterial(meshRenderPasses);
            }

            return meshRenderPasses;
        }

        /// <summary>
        /// Adds up face counts in descriptor order and returns the first mesh whose running total
        /// exceeds faceIndex, or null when faceIndex is past the last mesh.
        /// </summary>
        private static MeshDesc FaceIndexToMeshDesc(int faceIndex, List<MeshDesc> meshDescs) {
            int iterFaceCount = 0;
            foreach (MeshDesc meshDesc in meshDescs) {
                iterFaceCount += meshDesc.faceCount;
                if (faceIndex < iterFaceCount) {
                    return meshDesc;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the mesh descriptor table. A table address of 0xFFFFFFFF yields an empty list, and
        /// the count is a 16-bit value at 0x8E.
        /// </summary>
        private static List<MeshDesc> ParseMeshDescs(BinaryReader input) {
            List<MeshDesc> meshDescs = new List<MeshDesc>();
            input.BaseStream.Position = 0x80;
            uint meshDescTableAddr = input.ReadUInt32();
            if (meshDescTableAddr == 0xFFFFFFFF) {
                return meshDescs;
            }

            input.BaseStream.Position = 0x8E;
            int meshDescCounter = input.ReadUInt16();
            // Records are read back to back from the table start, consuming 52 bytes each.
            input.BaseStream.Position = meshDescTableAddr + 16;
            for (int i = 0; i < meshDescCounter; i++) {
                MeshDesc meshDesc = new MeshDesc();

                input.BaseStream.Position += 12;
                int boneMapLen = input.ReadInt32();
                uint boneMapAddr = input.ReadUInt32();
                uint vertexTableAddr = input.ReadUInt32();

                // Stored as a stream position, already adjusted by 16.
                meshDesc.vertexTableAddr = vertexTableAddr + 16;

                input.BaseStream.Position += 12;
                uint vertexFormatDescAddr = input.ReadUInt32();
                uint vertexCount = input.ReadUInt32();
                meshDesc.vertexCount = (int) vertexCount;
                input.BaseStream.Position += 4;
                uint faceCount = input.ReadUInt32();
                meshDesc.faceCount = (int) faceCount;

                // The vertex format and bone map are read elsewhere in the stream, so the position
                // is restored afterwards to continue with the next record.
                long currentPos = input.BaseStream.Position;

                input.BaseStream.Position = vertexFormatDescAddr + 16;
                meshDesc.vertexFormat = ParseVertexFormat(input);

                // A non-positive length leaves boneMap null, and ParseVertices then gives those
                // vertices zero bone data.
                if (boneMapLen > 0) {
                    input.BaseStream.Position = boneMapAddr + 16;
                    meshDesc.boneMap = ParseBoneMap(input, boneMapLen);
                }

                input.BaseStream.Position = currentPos;

                meshDescs.Add(meshDesc);
            }

            return meshDescs;
        }

        /// <summary>
        /// Reads a header that skips 8 bytes and holds a 16-bit element count, a 16-bit vertex
        /// stride and 4 skipped bytes. It is followed by 8-byte element records, each of which
        /// skips 4 bytes and holds a 16-bit offset and a 16-bit type code.
        /// </summary>
        private static MeshVertexFormat ParseVertexFormat(BinaryReader input) {
            MeshVertexFormat vertexFormat = new MeshVertexFormat();
            input.BaseStream.Position += 8;

            int dataTypeCount = input.ReadUInt16();
            int totalSize = input.ReadUInt16(); // total data size
            input.BaseStream.Position += 4;

            vertexFormat.totalSize = totalSize;
            vertexFormat.dataTypes = new MeshVertexDataTypes[dataTypeCount];
            vertexFormat.dataOffsets = new int[dataTypeCount];
            vertexFormat.normalCount = 0;
            vertexFormat.texCoordCount = 0;

            for (int i = 0; i < dataTypeCount; i++) {
                input.BaseStream.Position += 4;

                int dataOffset = input.ReadUInt16();
                int dataTypeCode = input.ReadUInt16();

                // Unrecognized codes still keep their offset but are marked Unknown, so
                // ParseVertices skips them. Normals and texture coordinates are counted because a
                // vertex may carry several sets of each.
                switch (dataTypeCode) {
                    case 0x02:
                        vertexFormat.dataTypes[i] = MeshVertexDataTypes.Position;
                        break;
                    case 0x05:
                        vertexFormat.dataTypes[i] = MeshVertexDataTypes.Normal;
                        vertexFormat.normalCount++;
                        break;
                    case 0x06:
                        vertexFormat.dataTypes[i] = MeshVertexDataTypes.BoneWeights;
                        break;
                    case 0x07:
                        vertexFormat.dataTypes[i] = MeshVertexDataTypes.BoneIndices;
                        break;
                    case 0x13:
                        vertexFormat.dataTypes[i] = MeshVertexDataTypes.TexCoord;
                        vertexFormat.texCoordCount++;
                        break;
                    default:
                        vertexFormat.dataTypes[i] = MeshVertexDataTypes.Unknown;
                        break;
                }

                vertexFormat.dataOffsets[i] = dataOffset;
            }

            // Each size is the gap to the next element's offset, and the last size runs to the
            // stride: offsets 0, 12, 16 with stride 20 give 12, 4, 4. This assumes the elements
            // are listed in ascending offset order.
            vertexFormat.dataSizes = new int[dataTypeCount];
            for (int i = 0; i < dataTypeCount - 1; i++) {
                vertexFormat.dataSizes[i] = vertexFormat.dataOffsets[i + 1] - vertexFormat.dataOffsets[i];
            }
            vertexFormat.dataSizes[dataTypeCount - 1] = totalSize - vertexFormat.dataOffsets[dataTypeCount - 1];

            return vertexFormat;
        }

        /// <summary>
        /// Reads itemCount 32-bit bone ids from the current position; a vertex's byte-sized bone
        /// slot indexes this array.
        /// </summary>
        private static int[] ParseBoneMap(BinaryReader input, int itemCount) {
            int[] boneMap = new int[itemCount];
            for (int i = 0; i < itemCount; i++) {
                boneMap[i] = input.ReadInt32();
            }
            return boneMap;
        }

        /// <summary>
        /// Decodes meshDesc.vertexCount vertices of vertexFormat.totalSize bytes each and assigns
        /// every vertex the next running vertexID.
        /// </summary>
        private static void ParseVertices(BinaryReader input, MeshDesc meshDesc) {
            float x, y, z;
            List<float> nx = new List<float>();
            List<float> ny = new List<float>();
            List<float> nz = new List<float>();
            List<float> tu = new List<float>();
            List<float> tv = new List<float>();
            // These buffers are reused for every vertex, reset at the start of each iteration and
            // copied out when the vertex is built.
            int[] boneIndices = new int[4] { 0, 0, 0, 0 };
            float[] boneWeights = new float[4] { 0f, 0f, 0f, 0f };

            MeshVertexFormat vertexFormat = meshDesc.vertexFormat;
            List<MeshVertex> meshVertices = new List<MeshVertex>();

            for (int i = 0; i < meshDesc.vertexCount; i++) {
                x = y = z = 0;
                nx.Clear();
                ny.Clear();
                nz.Clear();
                tu.Clear();
                tv.Clear();
                boneIndices[0] = boneIndices[1] = boneIndices[2] = boneIndices[3] = 0;
                boneWeights[0] = boneWeights[1] = boneWeights[2] = boneWeights[3] = 0f;

                for (int d = 0; d < vertexFormat.dataTypes.Length; d++) {
                    // Each element is read at its own offset within the vertex, so element order
                    // and any padding do not affect decoding.
                    input.BaseStream.Position = meshDesc.vertexTableAddr + i * meshDesc.vertexFormat.totalSize + vertexFormat.dataOffsets[d];

                    switch (vertexFormat.dataTypes[d]) {
                        case MeshVertexDataTypes.Position:
                            x = input.ReadSingle();
                            y = input.ReadSingle();
                            z = input.ReadSingle();
                            break;
                        case MeshVertexDataTypes.Normal:
                            // Each byte maps to [-1, 1]. Because 255 is odd, no byte maps exactly
                            // to 0, so normAbs is never zero and the division is defined.
                            double nxRaw = ReadNormalComponent(input);
                            double nyRaw = ReadNormalComponent(input);
                            double nzRaw = ReadNormalComponent(input);
                            double normAbs = Math.Sqrt(nzRaw * nzRaw + nyRaw * nyRaw + nxRaw * nxRaw);
                            // The first and third components are swapped when stored: nx takes the
                            // normalized third raw value and nz the first.
                            nx.Add((float) (nzRaw / normAbs));
                            ny.Add((float) (nyRaw / normAbs));
                            nz.Add((float) (nxRaw / normAbs));
                            break;
                        case MeshVertexDataTypes.TexCoord:
                            // Coordinates are signed 16-bit fixed point with 2048 per unit: 1024
                            // reads as 0.5 and -2048 as -1.
                            tu.Add(input.ReadInt16() / 2048f);
                            tv.Add(input.ReadInt16() / 2048f);
                            break;
                        case MeshVertexDataTypes.BoneWeights:
                            // Each weight byte maps to [0, 1], so 255 becomes 1.0 and 128 about
                            // 0.502.
                            boneWeights[0] = input.ReadByte() / 255f;
                            boneWeights[1] = input.ReadByte() / 255f;
                            boneWeights[2] = input.ReadByte() / 255f;
                            boneWeights[3] = input.ReadByte() / 255f;
                            break;
                        case MeshVertexDataTypes.BoneIndices:
                            // Each byte is a slot in the mesh's bone map, which turns it into a
                            // bone id used across the whole model.
                            boneIndices[0] = meshDesc.boneMap[input.ReadByte()];
                            boneIndices[1] = meshDesc.boneMap[input.ReadByte()];
                            boneIndices[2] = meshDesc.boneMap[input.ReadByte()];
                            boneIndices[3] = meshDesc.boneMap[input.ReadByte()];
                            break;
                        default:
                            break;
                    }
                }

                MeshVertex meshVertex = new MeshVertex();
                meshVertex.id = vertexID;
                meshVertex.x = x;
                meshVertex.y = y;
                meshVertex.z = z;
                meshVertex.nx = nx.ToArray();
                meshVertex.ny = ny.ToArray();
                meshVertex.nz = nz.ToArray();
                meshVertex.tu = tu.ToArray();
                meshVertex.tv = tv.ToArray();

                if (meshDesc.boneMap != null) {
                    // Cloning gives each vertex its own arrays; without it every vertex would
                    // share the reused buffers and end up with the last vertex's values.
                    meshVertex.boneIndices = (int[]) boneIndices.Clone();
                    meshVertex.boneWeights = (float[]) boneWeights.Clone();
                } else {
                    // No bone map: four zero weights, as the skinned exports read four per vertex.
                    meshVertex.boneIndices = new int[4];
                    meshVertex.boneWeights = new float[4];
                }

                meshVertices.Add(meshVertex);

                vertexID += 1;
            }

            meshDesc.vertices = meshVertices;
        }

        private static float ReadNormalComponent(BinaryReader input) {
            byte normComp = input.ReadByte();
            // Maps 0 to -1 and 255 to 1; 128 gives about 0.0039.
            return normComp / 255f * 2f - 1f;
        }

        /// <summary>
        /// Reads the global index table as unsigned 16-bit values. A table address of 0xFFFFFFFF
        /// yields an empty list.
        /// </summary>
        private static List<int> ParseIndices(BinaryReader input) {
            List<int> indices = new List<int>();

            input.BaseStream.Position = 0x88;
            uint faceTableAddr = input.ReadUInt32();
            if (faceTableAddr == 0xFFFFFFFF) {
                return indices;
            }

            input.BaseStream.Position = 0x1C;
            // The value at 0x1C is used as the total number of indices, not faces.
            uint count = input.ReadUInt32();

            input.BaseStream.Position = faceTableAddr + 16;
            for (int i = 0; i < count; i++) {
                indices.Add(input.ReadUInt16());
            }

            return indices;
        }

        /// <summary>
        /// Resolves the material table's hashcodes into material DRM entries, keeping their table
        /// order.
        /// </summary>
        private static DRMEntry[] ParseMaterial(BinaryReader input, DRMHashTable drmHashTable) {
            input.BaseStream.Position = 0x18;
            uint materialTableAddr = input.ReadUInt32();
            materialTableAddr += 16;

            input.BaseStream.Position = materialTableAddr;
            // A leading list of 32-bit values is skipped by its own count before the material
            // count is read.
            int unkMatEntryCount = input.ReadInt32();
            input.BaseStream.Position += unkMatEntryCount * 4;
            int matEntryCount = input.ReadInt32();

            DRMEntry[] materialEntries = new DRMEntry[matEntryCount];

            for (int i = 0; i < matEntryCount; i++) {
                // Hashcodes follow the count as consecutive 32-bit values, one per material slot.
                uint hashcode = input.ReadUInt32();
                List<DRMEntry> drmEntries = drmHashTable.GetDRMEntries(hashcode, DRMEntryType.Material);
                // A hash with no material entry here leaves its slot null, and more than one
                // throws.
                if (drmEntries == null || drmEntries.Count == 0) {
                    continue;
                }
                if (drmEntries.Count > 1) {
                    throw new Exception("Ambiguous material hashcode reference!");
                }
                materialEntries[i] = drmEntries[0];
            }

            return materialEntries;
        }

        private static MaterialTextureEntry[] MaterialEntryToTextureEntries(DRMEntry materialDRMEntry, Stream drmStream, DRMHashTable drmHashTable) {
            // A material with no entry here has no textures.
            if (materialDRMEntry == null) {
                return new MaterialTextureEntry[0];
            }
            // The material entry is extracted from the DRM stream and parsed separately to produce
            // its texture list.
            Stream extractedMaterialStream = DRMParser.ExtractEntry(drmStream, materialDRMEntry);
            MaterialTextureEntry[] materialTextureEntries = MaterialParser.ParseMaterial(extractedMaterialStream, drmHashTable);
            return materialTextureEntries;
        }

        /// <summary>
        /// Groups passes whose material ID, normal set count and UV set count all match, and merges
        /// each group into one pass.
        /// </summary>
        private static List<MeshRenderPass> GroupRenderPassesByMaterial(List<MeshRenderPass> renderPasses) {
            Dictionary<string, List<MeshRenderPass>> renderPassGroups = new Dictionary<string, List<MeshRenderPass>>();

            foreach (MeshRenderPass renderPass in renderPasses) {
                List<MeshRenderPass> renderPassGroup;
                // The layout counts are part of the key, so passes that share a material but
                // differ in vertex layout are never merged.
                string key = String.Format("{0},{1},{2}", renderPass.materialID, renderPass.normalCount, renderPass.texCoordCount);
                if (!renderPassGroups.TryGetValue(key, out renderPassGroup)) {
                    renderPassGroup = new List<MeshRenderPass>();
                    renderPassGroups[key] = renderPassGroup;
                }
                renderPassGroup.Add(renderPass);
            }

            List<MeshRenderPass> groupedRenderPasses = new List<MeshRenderPass>();
            foreach (List<MeshRenderPass> renderPassGroup in renderPassGroups.Values) {
                groupedRenderPasses.Add(MergeRenderPasses(renderPassGroup));
            }

            return groupedRenderPasses;
        }

        /// <summary>
        /// Concatenates the triangles of the given passes and shares vertices between them by id.
        /// </summary>
        private static MeshRenderPass MergeRenderPasses(List<MeshRenderPass> renderPasses) {
            MeshRenderPass mergedPass = new MeshRenderPass();
            Dictionary<MeshVertex, int> indexMap = new Dictionary<MeshVertex, int>();

            foreach (MeshRenderPass renderPass in renderPasses) {
                // All passes in a group share these values, so overwriting them on each pass
                // leaves them unchanged. Called from ParseRenderPasses, textures is still null at
                // this point.
                mergedPass.materialID = renderPass.materialID;
                mergedPass.normalCount = renderPass.normalCount;
                mergedPass.texCoordCount = renderPass.texCoordCount;
                mergedPass.textures = renderPass.textures;

                foreach (int index in renderPass.indices) {
                    // Example: a first pass with vertices [v3, v4] and a second with [v4, v7]
                    // merge into [v3, v4, v7], and the second pass's index 0 becomes 1.
                    MeshVertex meshVertex = renderPass.vertices[index];
                    int vertexIndex;
                    if (!indexMap.TryGetValue(meshVertex, out vertexIndex)) {
                        vertexIndex = mergedPass.vertices.Count;
                        indexMap[meshVertex] = vertexIndex;
                        mergedPass.vertices.Add(meshVertex);
                    }
                    mergedPass.indices.Add(vertexIndex);
                }
            }

            return mergedPass;
        }
    }

    /// <summary>
    /// A decoded vertex whose normal and UV arrays hold one entry per set in its format, and whose
    /// bone arrays always hold four entries.
    /// </summary>
    class MeshVertex {
        public int id;
        public float x, y, z;
        public float[] nx, ny, nz;
        public float[] tu, tv;
        public int[] boneIndices;
        public float[] boneWeights;

        /// <summary>
        /// Equality and hashing use the id only, so dictionaries treat two objects with the same id
        /// as one vertex whatever their other fields.
        /// </summary>
        public override bool Equals(object obj) {
            return id == ((MeshVertex)obj).id;
        }

        public override int GetHashCode() {
            return id;
        }
    }

    /// <summary>
    /// Vertex layout: totalSize is the stride in bytes, and the three arrays run in parallel, one
    /// slot per element.
    /// </summary>
    class MeshVertexFormat {
        public int totalSize;
        public MeshVertexDataTypes[] dataTypes;
        public int[] dataOffsets;
        public int[] dataSizes;
        public int normalCount;
        public int texCoordCount;
    }

    /// <summary>
    /// A triangle list whose indices are zero-based positions in its own vertices list, with no
    /// repeated vertex ids.
    /// </summary>
    class MeshRenderPass {
        public int normalCount;
        public int texCoordCount;
        public int materialID;
        public MaterialTextureEntry[] textures;
        public List<MeshVertex> vertices = new List<MeshVertex>();
        public List<int> indices = new List<int>();
    }

    /// <summary>
    /// Per-mesh data from the descriptor table. The indices point into vertices, and absIndexOffset
    /// is where the mesh's run starts in the global index list.
    /// </summary>
    class MeshDesc {
        public uint vertexTableAddr;
        public MeshVertexFormat vertexFormat;
        public int vertexCount;
        public int faceCount;
        public List<MeshVertex> vertices;
        public List<int> indices;
        public int absIndexOffset;
        public int[] boneMap;
    }

    /// <summary>
    /// A bone with a position relative to its parent. Absolute positions are found by adding
    /// translations up the parent chain, with no rotation.
    /// </summary>
    class MeshBone {
        public int id;
        public Point relPosition;
        public Point absPosition;
        public MeshBone parent;
        public List<MeshBone> children = new List<MeshBone>();

        public MeshBone(int id) {
            this.id = id;
        }

        /// <summary>
        /// Forces the lazy computation so that absPosition is filled in before callers read the
        /// field directly.
        /// </summary>
        public void CalculateAbsPosition() {
            _ = AbsPosition;
        }

        /// <summary>
        /// The result is cached after the first computation. A root bone shares its relPosition
        /// object as absPosition, and a child's position is its parent's absolute position plus its
        /// own offset, so (1,2,3) under (10,0,0) gives (11,2,3).
        /// </summary>
        public Point AbsPosition {
            get {
                if (absPosition != null) {
                    return absPosition;
                }

                if (parent == null) {
                    absPosition = relPosition;
                    return absPosition;
                }

                Point parentAbsPosition = parent.AbsPosition;
                absPosition = new Point(
                    x: parentAbsPosition.x + relPosition.x,
                    y: parentAbsPosition.y + relPosition.y,
                    z: parentAbsPosition.z + relPosition.z
                );
                return absPosition;
            }
        }

        /// <summary>
        /// A mutable three-component float point used for bone positions.
        /// </summary>
        public class Point {
            public float x, y, z;

            public Point(float x, float y, float z) {
                this.x = x;
                this.y = y;
                this.z = z;
            }
        }
    }

}

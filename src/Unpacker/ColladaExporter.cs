/*
 * Writes a skinned mesh as a COLLADA 1.4.1 text file, model.dae, in a directory named after the
 * bigfile entry and the DRM entry. Each render pass becomes one submesh. ExportXml gathers the
 * bones each pass's vertices use and the distinct material ids, then writes images, materials and
 * effects, one geometry and one skin controller per pass, and a visual scene holding a node per
 * pass plus the bone tree. Sections refer to each other by generated ids such as Mesh001-mesh or
 * Bone001, and all geometry is multiplied by one meshScale.
 */
using System;
using System.Collections.Generic;
using System.IO;

// http://collada.org/mediawiki/index.php/COLLADA_for_your_games_(Part_1)
namespace UnpackTRU.Unpacker
{
    class ColladaExporter
    {
        /// <summary>
        /// Writes to a relative directory under the current working directory. For example, entry
        /// hashcode 0x0012ABCD, fileIndex 1 and DRM hashcode 0x3F give "0012ABCD_1_003F".
        /// StreamWriter replaces any existing model.dae in it.
        /// </summary>
        public static void ExportXml(BigfileEntry bigfileEntry, DRMEntry drmEntry, List<MeshRenderPass> meshRenderPasses, MeshBone[] meshBones, double meshScale)
        {
            string outputDirectory = string.Format("{0:X8}_{1}_{2:X4}", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
            Directory.CreateDirectory(outputDirectory);

            int meshCount = meshRenderPasses.Count;

            // bonesTable[meshID] lists the bones that pass uses, in order of first use. That order
            // fixes each bone's joint index in WriteController and the order of skeleton elements
            // in WriteVisualScene.
            List<MeshBone>[] bonesTable = new List<MeshBone>[meshCount];
            {
                int meshID = 0;
                foreach (MeshRenderPass renderPass in meshRenderPasses)
                {
                    List<MeshBone> boneList = new List<MeshBone>();
                    bonesTable[meshID] = boneList;

                    foreach (MeshVertex meshVertex in renderPass.vertices)
                    {
                        // Every vertex contributes all four of its bone slots, whatever their
                        // weights, so a bone referenced only with a zero weight is still listed.
                        for (int i = 0; i < 4; i++)
                        {
                            // A vertex's bone index selects a bone by its position in the
                            // meshBones array.
                            MeshBone bone = meshBones[meshVertex.boneIndices[i]];
                            if (!boneList.Contains(bone))
                            {
                                boneList.Add(bone);
                            }
                        }
                    }

                    meshID++;
                }
            }

            // The path is joined with a backslash, the Windows separator.
            string outputFilename = string.Format("{0}\\model.dae", outputDirectory);
            using (StreamWriter output = new StreamWriter(outputFilename))
            {
                output.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                output.WriteLine("<COLLADA xmlns=\"http://www.collada.org/2005/11/COLLADASchema\" version=\"1.4.1\">");
                output.WriteLine("  <asset>");

                {
                    string dateTimeNow = GetCurrentDateTimeISO8601();
                    output.WriteLine("    <created>{0}</created>", dateTimeNow);
                    output.WriteLine("    <modified>{0}</modified>", dateTimeNow);
                    output.WriteLine("    <up_axis>Z_UP</up_axis>");
                    output.WriteLine("  </asset>");

                    // Collects the material ids in order of first appearance, without duplicates,
                    // so each id produces exactly one image, one material and one effect.
                    List<int> textureIDs = new List<int>();
                    foreach (MeshRenderPass meshRenderPass in meshRenderPasses)
                    {
                        int textureID = meshRenderPass.materialID; //< shared by both
                        if (!textureIDs.Contains(textureID))
                        {
                            textureIDs.Add(textureID);
                        }
                    }
                    WriteImagesMaterialsEffects(output, textureIDs);

                    output.WriteLine("  <library_geometries>");
                    {
                        for (int meshID = 0; meshID < meshCount; meshID++)
                        {
                            MeshRenderPass renderPass = meshRenderPasses[meshID];
                            // Submeshes are named by their position in the pass list (0 gives
                            // Mesh001), so a pass's geometry, controller and scene node share one
                            // name.
                            string submeshName = GenerateSubmeshName(meshID);
                            string materialName = GenerateMaterialName(renderPass.materialID);

                            WriteGeometry(output, submeshName, materialName, renderPass, meshScale);
                        }
                    }
                    output.WriteLine("  </library_geometries>");

                    output.WriteLine("  <library_controllers>");
                    {
                        for (int meshID = 0; meshID < meshCount; meshID++)
                        {
                            MeshRenderPass renderPass = meshRenderPasses[meshID];
                            string submeshName = GenerateSubmeshName(meshID);

                            // The controller skins the "Mesh###-mesh" geometry written above,
                            // using only that pass's bone list.
                            WriteController(output, submeshName, renderPass.vertices, renderPass.indices, bonesTable[meshID], meshScale);
                        }
                    }
                    output.WriteLine("  </library_controllers>");

                    output.WriteLine("  <library_visual_scenes>");
                    {
                        WriteVisualScene(output, meshRenderPasses, bonesTable, meshBones, meshScale);
                    }
                    output.WriteLine("  </library_visual_scenes>");

                    output.WriteLine("  <scene>");
                    // "#new_scene" must match the visual_scene id written in WriteVisualScene.
                    output.WriteLine("    <instance_visual_scene url=\"#new_scene\"/>");
                    output.WriteLine("  </scene>");
                }

                output.WriteLine("</COLLADA>");
                output.Close();
                output.Dispose();
            }
        }

        /// <summary>
        /// For each texture id this writes three things. An image points at a .dds file. A material
        /// named Material### points at the effect Material###-fx. The effect feeds the image
        /// through a surface and a sampler2D param into the Blinn diffuse slot. For id 2, that
        /// gives Texture003, x003.dds and Material003.
        /// </summary>
        private static void WriteImagesMaterialsEffects(StreamWriter output, List<int> textureIDs)
        {
            output.WriteLine("  <library_images>");
            {
                foreach (int textureID in textureIDs)
                {
                    output.WriteLine("    <image id=\"{0}\" name=\"{0}\">", GenerateTextureName(textureID));
                    output.WriteLine("      <init_from>file:///{0}</init_from>", GenerateTextureFilename(textureID));
                    output.WriteLine("    </image>");
                }
            }
            output.WriteLine("  </library_images>");

            output.WriteLine("  <library_materials>");
            {
                foreach (int textureID in textureIDs)
                {
                    string materialName = GenerateMaterialName(textureID);

                    output.WriteLine("    <material id=\"{0}\" name=\"{0}\">", materialName);
                    output.WriteLine("      <instance_effect url=\"#{0}-fx\"/>", materialName);
                    output.WriteLine("    </material>");
                }
            }
            output.WriteLine("  </library_materials>");

            output.WriteLine("  <library_effects>");
            {
                foreach (int textureID in textureIDs)
                {
                    string materialName = GenerateMaterialName(textureID);
                    string imageName = GenerateTextureName(textureID);

                    output.WriteLine("    <effect id=\"{0}-fx\" name=\"{0}\">", materialName);
                    output.WriteLine("      <profile_COMMON>");
                    {
                        // The surface param takes its data from the image id, and the sampler
                        // below reads that surface by its sid, Texture###-surface.
                        output.WriteLine("        <newparam sid=\"{0}-surface\">", imageName);
                        output.WriteLine("          <surface type=\"2D\">");
                        output.WriteLine("            <init_from>{0}</init_from>", imageName);
                        output.WriteLine("            <format>A8R8G8B8</format>");
                        output.WriteLine("          </surface>");
                        output.WriteLine("        </newparam>");

                        output.WriteLine("        <newparam sid=\"{0}-sampler\">", imageName);
                        output.WriteLine("          <sampler2D>");
                        output.WriteLine("            <source>{0}-surface</source>", imageName);
                        output.WriteLine("            <wrap_s>WRAP</wrap_s>");
                        output.WriteLine("            <wrap_t>WRAP</wrap_t>");
                        output.WriteLine("            <minfilter>NONE</minfilter>");
                        output.WriteLine("            <magfilter>NONE</magfilter>");
                        output.WriteLine("            <mipfilter>NONE</mipfilter>");
                        output.WriteLine("          </sampler2D>");
                        output.WriteLine("        </newparam>");

                        output.WriteLine("        <technique sid=\"common\">");
                        output.WriteLine("          <blinn>");
                        {
                            // Apart from diffuse, every effect gets the same fixed values: black
                            // ambient, specular and reflective colours, shininess 0.5,
                            // reflectivity 1, and a white A_ONE transparent colour with
                            // transparency 1.
                            output.WriteLine("            <ambient>");
                            output.WriteLine("              <color>0 0 0 1</color>");
                            output.WriteLine("            </ambient>");

                            output.WriteLine("            <diffuse>");
                            // CHANNEL1 is only a symbol; WriteVisualScene binds it to TEXCOORD set
                            // 1, the first texture coordinate source written by WriteGeometry.
                            output.WriteLine("              <texture texture=\"{0}-sampler\" texcoord=\"CHANNEL1\"/>", imageName);
                            output.WriteLine("            </diffuse>");

                            output.WriteLine("            <specular>");
                            output.WriteLine("              <color>0 0 0 1</color>");
                            output.WriteLine("            </specular>");

                            output.WriteLine("            <shininess>");
                            output.WriteLine("              <float>0.5</float>");
                            output.WriteLine("            </shininess>");

                            output.WriteLine("            <reflective>");
                            output.WriteLine("              <color>0 0 0 1</color>");
                            output.WriteLine("            </reflective>");

                            output.WriteLine("            <reflectivity>");
                            output.WriteLine("              <float>1</float>");
                            output.WriteLine("            </reflectivity>");

                            output.WriteLine("            <transparent opaque=\"A_ONE\">");
                            output.WriteLine("              <color>1 1 1 1</color>");
                            output.WriteLine("            </transparent>");

                            output.WriteLine("            <transparency>");
                            output.WriteLine("              <float>1</float>");
                            output.WriteLine("            </transparency>");
                        }
                        output.WriteLine("          </blinn>");
                        output.WriteLine("        </technique>");
                    }
                    output.WriteLine("      </profile_COMMON>");
                    output.WriteLine("    </effect>");
                }
            }
            output.WriteLine("  </library_effects>");
        }

        /// <summary>
        /// Writes one geometry: a position source, a normal source, one source per texture
        /// coordinate set, and a triangle list whose inputs all reuse each vertex's index.
        /// </summary>
        private static void WriteGeometry(StreamWriter output, string submeshName, string materialName, MeshRenderPass renderPass, double meshScale)
        {
            List<MeshVertex> vertexList = renderPass.vertices;
            List<int> indexList = renderPass.indices;
            int normalCount = renderPass.normalCount;
            int texCoordCount = renderPass.texCoordCount;

            // The id "Mesh###-mesh" is what the skin controller names as its source.
            output.WriteLine("    <geometry id=\"{0}-mesh\" name=\"{0}\">", submeshName);
            output.WriteLine("      <mesh>");
            {
                output.WriteLine("        <source id=\"{0}-mesh-positions\">", submeshName);
                // The array count is in floats (three per vertex), while the accessor count below
                // is in vertices.
                output.WriteLine("          <float_array id=\"{0}-mesh-positions-array\" count=\"{1}\">", submeshName, vertexList.Count * 3);
                foreach (MeshVertex vertex in vertexList)
                {
                    // For example, a vertex (1, 2, 0.5) with meshScale 0.01 is written as "0.01
                    // 0.02 0.005".
                    output.WriteLine("            {0} {1} {2}", vertex.x * meshScale, vertex.y * meshScale, vertex.z * meshScale);
                }
                output.WriteLine("          </float_array>");
                output.WriteLine("          <technique_common>");
                output.WriteLine("            <accessor source=\"#{0}-mesh-positions-array\" count=\"{1}\" stride=\"3\">", submeshName, vertexList.Count);
                output.WriteLine("              <param name=\"X\" type=\"float\"/>");
                output.WriteLine("              <param name=\"Y\" type=\"float\"/>");
                output.WriteLine("              <param name=\"Z\" type=\"float\"/>");
                output.WriteLine("            </accessor>");
                output.WriteLine("          </technique_common>");
                output.WriteLine("        </source>");

                output.WriteLine("        <source id=\"{0}-mesh-normals\">", submeshName);
                output.WriteLine("          <float_array id=\"{0}-mesh-normals-array\" count=\"{1}\">", submeshName, vertexList.Count * 3);
                foreach (MeshVertex meshVertex in vertexList)
                {
                    float nx, ny, nz;
                    // Only the first normal set is written. With no normals every vertex gets 0 0
                    // 0, so the NORMAL input at offset 1 still has one entry per vertex.
                    if (normalCount > 0)
                    {
                        nx = meshVertex.nx[0];
                        ny = meshVertex.ny[0];
                        nz = meshVertex.nz[0];
                    }
                    else
                    {
                        nx = ny = nz = 0.0f;
                    }
                    output.WriteLine("            {0} {1} {2}", nx, ny, nz);
                }
                output.WriteLine("          </float_array>");
                output.WriteLine("          <technique_common>");
                output.WriteLine("            <accessor source=\"#{0}-mesh-normals-array\" count=\"{1}\" stride=\"3\">", submeshName, vertexList.Count);
                output.WriteLine("              <param name=\"X\" type=\"float\"/>");
                output.WriteLine("              <param name=\"Y\" type=\"float\"/>");
                output.WriteLine("              <param name=\"Z\" type=\"float\"/>");
                output.WriteLine("            </accessor>");
                output.WriteLine("          </technique_common>");
                output.WriteLine("        </source>");

                // Set i is written as source map-channel(i + 1), so the first set is map-channel1.
                for (int i = 0; i < texCoordCount; ++i)
                {
                    output.WriteLine("        <source id=\"{0}-mesh-map-channel{1}\">", submeshName, i + 1);
                    output.WriteLine("          <float_array id=\"{0}-mesh-map-channel{1}-array\" count=\"{2}\">", submeshName, i + 1, vertexList.Count * 3);
                    foreach (MeshVertex meshVertex in vertexList)
                    {
                        // V is flipped, so tv 0.25 is written as 0.75. The third value is always 0
                        // so each coordinate fills the accessor's stride of 3.
                        output.WriteLine("            {0} {1} {2}", meshVertex.tu[i], 1.0f - meshVertex.tv[i], 0);
                    }
                    output.WriteLine("          </float_array>");
                    output.WriteLine("          <technique_common>");
                    output.WriteLine("            <accessor source=\"#{0}-mesh-map-channel{1}-array\" count=\"{2}\" stride=\"3\">", submeshName, i + 1, vertexList.Count);
                    output.WriteLine("              <param name=\"S\" type=\"float\"/>");
                    output.WriteLine("              <param name=\"T\" type=\"float\"/>");
                    output.WriteLine("              <param name=\"P\" type=\"float\"/>");
                    output.WriteLine("            </accessor>");
                    output.WriteLine("          </technique_common>");
                    output.WriteLine("        </source>");
                }

                output.WriteLine("        <vertices id=\"{0}-mesh-vertices\">", submeshName);
                output.WriteLine("          <input semantic=\"POSITION\" source=\"#{0}-mesh-positions\"/>", submeshName);
                output.WriteLine("        </vertices>");

                // The count is in triangles. The index list is read three at a time, so its length
                // must be a multiple of 3.
                output.WriteLine("        <triangles material=\"{0}\" count=\"{1}\">", materialName, indexList.Count/3); //< Tell the viewer what texture to use
                output.WriteLine("          <input semantic=\"VERTEX\" source=\"#{0}-mesh-vertices\" offset=\"0\"/>", submeshName);
                output.WriteLine("          <input semantic=\"NORMAL\" source=\"#{0}-mesh-normals\" offset=\"1\"/>", submeshName);
                for (int i = 0; i < texCoordCount; i++)
                {
                    // Set i uses offset i + 2, after VERTEX at 0 and NORMAL at 1, and set number i
                    // + 1 to match its channel name.
                    output.WriteLine("          <input semantic=\"TEXCOORD\" source=\"#{0}-mesh-map-channel{1}\" offset=\"{2}\" set=\"{1}\"/>", submeshName, i + 1, i + 2);
                }
                output.WriteLine("          <p>");
                // Every input shares the vertex's index, so each corner repeats it 2 +
                // texCoordCount times. With one texcoord set, triangle 5, 6, 7 writes "5 5 5 6 6 6
                // 7 7 7".
                for (int i = 0; i < indexList.Count; i += 3)
                {
                    output.Write("           ");
                    output.Write(" {0} {0}", indexList[i]);
                    for (int j = 0; j < texCoordCount; j++)
                    {
                        output.Write(" {0}", indexList[i]);
                    }
                    output.Write(" {0} {0}", indexList[i + 1]);
                    for (int j = 0; j < texCoordCount; j++)
                    {
                        output.Write(" {0}", indexList[i + 1]);
                    }
                    output.Write(" {0} {0}", indexList[i + 2]);
                    for (int j = 0; j < texCoordCount; j++)
                    {
                        output.Write(" {0}", indexList[i + 2]);
                    }
                    output.WriteLine();
                }
                output.WriteLine("          </p>");
                output.WriteLine("        </triangles>");
            }
            output.WriteLine("      </mesh>");
            output.WriteLine("    </geometry>");
        }

        /// <summary>
        /// Writes one skin controller binding a pass's geometry to its own bone list: joint names,
        /// inverse bind matrices, a flat weight array, and four joint/weight pairs per vertex.
        /// </summary>
        private static void WriteController(StreamWriter output, string submeshName, List<MeshVertex> vertices, List<int> indices, List<MeshBone> bones, double meshScale)
        {
            // Maps a bone id to its position in this pass's joint list, because the JOINT values
            // in vertex_weights index Name_array. For example, ids 7, 2, 9 map to 0, 1, 2.
            Dictionary<int, int> boneIDTable = new Dictionary<int, int>();
            for (int i = 0; i < bones.Count; i++)
            {
                boneIDTable[bones[i].id] = i;
            }

            output.WriteLine("    <controller id=\"{0}-mesh-skin\">", submeshName);
            output.WriteLine("      <skin source=\"#{0}-mesh\">", submeshName);
            // The identity bind shape matrix leaves geometry positions unchanged before skinning.
            output.WriteLine("        <bind_shape_matrix>1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1</bind_shape_matrix>");

            output.WriteLine("        <source id=\"{0}-mesh-skin-joints\">", submeshName);
            output.WriteLine("          <Name_array id=\"{0}-mesh-skin-joints-array\" count=\"{1}\">", submeshName, bones.Count);
            foreach (MeshBone meshBone in bones)
            {
                output.WriteLine("            {0}", GenerateBoneName(meshBone.id));
            }
            output.WriteLine("          </Name_array>");
            output.WriteLine("          <technique_common>");
            output.WriteLine("            <accessor source=\"#{0}-mesh-skin-joints-array\" count=\"{1}\" stride=\"1\">", submeshName, bones.Count);
            output.WriteLine("              <param name=\"JOINT\" type=\"Name\"/>");
            output.WriteLine("            </accessor>");
            output.WriteLine("          </technique_common>");
            output.WriteLine("        </source>");

            output.WriteLine("        <source id=\"{0}-mesh-skin-bind_poses\">", submeshName);
            output.WriteLine("          <float_array id=\"{0}-mesh-skin-bind_poses-array\" count=\"{1}\">", submeshName, bones.Count * 16);
            foreach (MeshBone meshBone in bones)
            {
                // Each inverse bind matrix is only a translation by minus the bone's absolute
                // position, with no rotation, row-major with the translation in the fourth column.
                // AbsPosition (1, 2, 3) at scale 2 gives "1 0 0 -2 0 1 0 -4 0 0 1 -6 0 0 0 1".
                MeshBone.Point absPosition = meshBone.AbsPosition;
                output.WriteLine("            1 0 0 {0} 0 1 0 {1} 0 0 1 {2} 0 0 0 1",
                    -absPosition.x * meshScale,
                    -absPosition.y * meshScale,
                    -absPosition.z * meshScale);
            }
            output.WriteLine("          </float_array>");
            output.WriteLine("          <technique_common>");
            output.WriteLine("            <accessor source=\"#{0}-mesh-skin-bind_poses-array\" count=\"{1}\" stride=\"16\">", submeshName, bones.Count);
            output.WriteLine("              <param name=\"TRANSFORM\" type=\"float4x4\"/>");
            output.WriteLine("            </accessor>");
            output.WriteLine("          </technique_common>");
            output.WriteLine("        </source>");

            output.WriteLine("        <source id=\"{0}-mesh-skin-weights\">", submeshName);
            // Weights are written flat in vertex order, four per vertex, so vertex k's weights sit
            // at indices 4k to 4k + 3.
            output.WriteLine("          <float_array id=\"{0}-mesh-skin-weights-array\" count=\"{1}\">", submeshName, vertices.Count * 4);
            foreach (MeshVertex vertex in vertices)
            {
                output.WriteLine("            {0} {1} {2} {3}",
                    vertex.boneWeights[0],
                    vertex.boneWeights[1],
                    vertex.boneWeights[2],
                    vertex.boneWeights[3]);
            }
            output.WriteLine("          </float_array>");
            output.WriteLine("          <technique_common>");
            // The accessor reads single floats, so its count is the number of weights, not the
            // number of vertices.
            output.WriteLine("            <accessor source=\"#{0}-mesh-skin-weights-array\" count=\"{1}\" stride=\"1\">", submeshName, vertices.Count * 4);
            output.WriteLine("              <param name=\"WEIGHT\" type=\"float\"/>");
            output.WriteLine("            </accessor>");
            output.WriteLine("          </technique_common>");
            output.WriteLine("        </source>");

            output.WriteLine("        <joints>");
            output.WriteLine("          <input semantic=\"JOINT\" source=\"#{0}-mesh-skin-joints\"/>", submeshName);
            output.WriteLine("          <input semantic=\"INV_BIND_MATRIX\" source=\"#{0}-mesh-skin-bind_poses\"/>", submeshName);
            output.WriteLine("        </joints>");

            output.WriteLine("        <vertex_weights count=\"{0}\">", vertices.Count);
            output.WriteLine("          <input semantic=\"JOINT\" source=\"#{0}-mesh-skin-joints\" offset=\"0\"/>", submeshName);
            output.WriteLine("          <input semantic=\"WEIGHT\" source=\"#{0}-mesh-skin-weights\" offset=\"1\"/>", submeshName);
            output.WriteLine("          <vcount>");
            output.Write("           ");
            foreach (MeshVertex vertex in vertices)
            {
                // Every vertex declares exactly four influences, matching the four bone slots
                // gathered per vertex in ExportXml.
                output.Write(" 4");
            }
            output.WriteLine();
            output.WriteLine("          </vcount>");
            output.WriteLine("          <v>");
            {
                // j counts weights across all vertices and is never reset, so the third vertex's
                // pairs use weight indices 8 to 11.
                int j = 0;
                foreach (MeshVertex vertex in vertices)
                {
                    output.Write("           ");
                    for (int i = 0; i < 4; i++)
                    {
                        int boneID = vertex.boneIndices[i];
                        // Looks up by the raw vertex bone index, so it finds a joint only when
                        // that index equals the id of a bone in this pass's list; otherwise the
                        // dictionary throws KeyNotFoundException.
                        output.Write(" {0} {1}", boneIDTable[boneID], j);
                        j++;
                    }
                    output.WriteLine();
                }
                output.WriteLine("          </v>");
            }
            output.WriteLine("        </vertex_weights>");

            output.WriteLine("      </skin>");
            output.WriteLine("    </controller>");
        }

        /// <summary>
        /// Writes one scene node per pass instancing its skin controller, then every bone of the
        /// full array as a tree of joint nodes under the same visual_scene.
        /// </summary>
        private static void WriteVisualScene(StreamWriter output, List<MeshRenderPass> meshRenderPasses, List<MeshBone>[] bonesTable, MeshBone[] bones, double meshScale)
        {
            output.WriteLine("    <visual_scene id=\"new_scene\" name=\"new_scene\">");
            {
                int meshID = 0;
                foreach (MeshRenderPass renderPass in meshRenderPasses)
                {
                    string materialName = GenerateMaterialName(renderPass.materialID);

                    string submeshName = GenerateSubmeshName(meshID);
                    // Node ids reuse the submesh name, so pass 0 becomes Mesh001-node instancing
                    // #Mesh001-mesh-skin.
                    output.WriteLine("      <node id=\"{0}-node\" name=\"{0}\" type=\"NODE\">", submeshName);
                    output.WriteLine("        <instance_controller url=\"#{0}-mesh-skin\">", submeshName);
                    // Writes one skeleton element per bone the pass uses, each pointing at a joint
                    // node id that is written further down in the same scene.
                    foreach (MeshBone meshBone in bonesTable[meshID])
                    {
                        output.WriteLine("          <skeleton>#{0}</skeleton>", GenerateBoneName(meshBone.id));
                    }
                    output.WriteLine("          <bind_material>");
                    output.WriteLine("            <technique_common>");
                    // The symbol matches the material attribute of the pass's triangles in
                    // WriteGeometry.
                    output.WriteLine("              <instance_material symbol=\"{0}\" target=\"#{0}\">", materialName);
                    // Ties the effect's CHANNEL1 texcoord symbol to the first TEXCOORD set.
                    output.WriteLine("                <bind_vertex_input semantic=\"CHANNEL1\" input_semantic=\"TEXCOORD\" input_set=\"1\"/>");
                    output.WriteLine("              </instance_material>");
                    output.WriteLine("            </technique_common>");
                    output.WriteLine("          </bind_material>");
                    output.WriteLine("        </instance_controller>");
                    output.WriteLine("      </node>");

                    meshID++;
                }
            }

            {
                // Get bones with no parent
                List<MeshBone> rootBones = new List<MeshBone>();
                // Every bone in the array is reached from a root, so joints are written even if no
                // pass uses them. Each root sits beside the mesh nodes.
                foreach (MeshBone bone in bones)
                {
                    if (bone.parent == null) // ie this bone has no parent
                    {
                        rootBones.Add(bone);
                    }
                }

                // Recursively output the nodes in the whole bone tree
                foreach (MeshBone rootBone in rootBones)
                {
                    WriteBoneNode(output, rootBone, 0, meshScale);
                }

                // The scene is closed only after the bone nodes, so the joints sit inside it.
                output.WriteLine("    </visual_scene>");
            }
        }

        /// <summary>
        /// Writes depth first: it opens the node, writes a translate, recurses into the children,
        /// then closes the node. Each level adds two spaces of indent, and no rotation is written.
        /// </summary>
        private static void WriteBoneNode(StreamWriter output, MeshBone bone, int level, double meshScale)
        {
            // write this node
            string boneName = GenerateBoneName(bone.id);
            WriteIndent(output, 6 + (level * 2));
            // id, name and sid all equal the bone name. Skeleton elements find the node by id, and
            // Name_array entries find it by sid.
            output.WriteLine("<node id=\"{0}\" name=\"{0}\" sid=\"{0}\" type=\"JOINT\">", boneName);
            {
                MeshBone.Point relPosition = bone.relPosition;
                WriteIndent(output, 8 + (level * 2));
                // The position is relative to the parent bone and multiplied by the same meshScale
                // as the vertices.
                output.WriteLine("<translate>{0} {1} {2}</translate>", relPosition.x * meshScale, relPosition.y * meshScale, relPosition.z * meshScale);
            }

            // write children of this node
            foreach (MeshBone childBone in bone.children)
            {
                WriteBoneNode(output, childBone, level + 1, meshScale);
            }
            WriteIndent(output, 6 + (level * 2));
            output.WriteLine("</node>");
        }

        /// <summary>
        /// Writes count spaces one at a time; a count of zero or less writes nothing.
        /// </summary>
        private static void WriteIndent(StreamWriter output, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                output.Write(" ");
            }
        }

        /// <summary>
        /// Names are 1-based with at least three digits: 0 gives Mesh001, and 1234 gives Mesh1235.
        /// </summary>
        private static string GenerateSubmeshName(int submeshID) { return string.Format("Mesh{0:D3}", submeshID + 1); }
        /// <summary>
        /// Material and texture names come from the same id, so Material005 always uses Texture005.
        /// </summary>
        private static string GenerateMaterialName(int textureID) { return string.Format("Material{0:D3}", textureID + 1); }
        private static string GenerateTextureName(int textureID) { return string.Format("Texture{0:D3}", textureID + 1); }
        /// <summary>
        /// Produces a relative .dds file name; id 0 gives x001.dds.
        /// </summary>
        private static string GenerateTextureFilename(int textureID) { return string.Format("x{0:D3}.dds", textureID + 1); }
        /// <summary>
        /// Bone id 0 gives Bone001. This one name serves as the Name_array entry, the skeleton
        /// target and the joint node id.
        /// </summary>
        private static string GenerateBoneName(int boneID) { return string.Format("Bone{0:D3}", boneID + 1); }

        /// <summary>
        /// Builds a zero-padded UTC time to the second, ending in Z; ExportXml uses it for both
        /// created and modified.
        /// </summary>
        private static string GetCurrentDateTimeISO8601()
        {
            DateTime dt = DateTime.Now.ToUniversalTime();
            return string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}Z", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }
    }
}

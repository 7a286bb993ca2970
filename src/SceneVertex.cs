/*
 * Data holders for parsed scene geometry. Vertices carry a position plus arrays of normals and
 * texture coordinates. Faces point to three vertices, and each vertex lists the faces that use it.
 * A mesh description groups a vertex format, vertices, index lists and render groups, and each
 * render group links a mesh to its textures and lightmap. ProcessScene receives these as
 * SceneParser.ParseScene's result.
 */
using System.Collections.Generic;

namespace UnpackTRU
{
    class SceneVertex
    {
        public float x;
        public float y;
        public float z;
        public float[] nx;
        public float[] ny;
        public float[] nz;
        public float[] tu;
        public float[] tv;
        /// <summary>
        /// Back-references to the faces that use this vertex; the initial capacity is one.
        /// </summary>
        public List<SceneFace> inFaces = new List<SceneFace>(1);
    }

    class SceneVertexFormat
    {
        public int totalSize;
        public SceneVertexDataTypes[] dataTypes;
        public int[] dataOffsets;
        public int[] dataSizes;
        public int normalCount;
        public int texCoordCount;
    }

    class SceneFace
    {
        public SceneVertex vertex1;
        public SceneVertex vertex2;
        public SceneVertex vertex3;
        public Microsoft.DirectX.Vector3 normal;
    }

    class SceneMeshDesc
    {
        public uint offset;

        public int vertexCount;
        public SceneVertexFormat vertexFormat;
        public List<SceneVertex> vertices = new List<SceneVertex>();
        /// <summary>
        /// One index list per entry, which allows several lists per mesh.
        /// </summary>
        public List<List<int>> indexLists = new List<List<int>>();

        public List<SceneRenderGroup> renderGroups = new List<SceneRenderGroup>();
    }

    class SceneRenderGroup
    {
        public int meshID;
        public int textureGroupID;
        public MaterialTextureEntry[] textures;
        /// <summary>
        /// A DRM entry rather than a texture entry, unlike the textures array above.
        /// </summary>
        public DRMEntry lightmap;
    }
}

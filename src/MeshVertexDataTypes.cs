/*
 * Names the kinds of mesh vertex data; Unknown is zero.
 */
namespace UnpackTRU
{
    enum MeshVertexDataTypes
    {
        Unknown = 0,
        Position,
        Normal,
        TexCoord,
        BoneWeights,
        BoneIndices
    }
}

/*
 * Classifies shader entries: vertex shader, pixel shader, or Other at zero.
 */
namespace UnpackTRU.Unpacker
{
    internal enum ShadersEntryType
    {
        Other = 0,
        VertexShader,
        PixelShader
    }
}

/*
 * Lists the kinds a DRM entry can be classified as; Other is zero.
 */
namespace UnpackTRU
{
    enum DRMEntryType
    {
        Other = 0,
        NotFound,
        Scene,
        Mesh,
        PCD9,
        Material,
        Shaders
    }
}

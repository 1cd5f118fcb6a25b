/*
 * What CheckImage reports about a tile's image.
 */
namespace Rendario.Applications.Common.Pyramid
{
    public enum ImageCacheState
    {
        Cached,
        NotCached,
        DoesNotExist,
        Undefined
    }
}

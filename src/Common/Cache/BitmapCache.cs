using System.Drawing;

namespace Rendario.Common.Cache
{
    /// <summary>
    /// A cache of bitmaps that counts each one's pixel bytes against its limit.
    /// </summary>
    public class BitmapCache : MemoryLimitedCache<Bitmap>
    {
        public BitmapCache(long maxBytes)
            : base(maxBytes)
        {
        }

        protected override long GetItemSize(Bitmap item)
        {
            return (long)item.Width * item.Height * Image.GetPixelFormatSize(item.PixelFormat) / 8;
        }
    }
}

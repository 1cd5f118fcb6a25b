/*
 * Tests MemoryLimitedCache through BitmapCache with 32-bit tiles whose byte counts add up simply.
 * The tests cover the order of eviction while a Reference is held, when GetFreeItem hands an item
 * back, and renaming an entry with Move.
 */
using System.Drawing;
using Rendario.Common.Cache;
using Xunit;

namespace Rendario.Applications.Common.Pyramid.Tests
{
    public class CacheTests
    {
        // A 10x10 bitmap at 32 bits a pixel counts 400 bytes.
        private static Bitmap Tile(int size)
        {
            return new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        [Fact]
        public void LimitDropsTheLeastRecentlyUsedItemThatNothingHolds()
        {
            // The limit fits two 400-byte tiles exactly.
            using (BitmapCache cache = new BitmapCache(800))
            {
                cache.Add("a", Tile(10));
                Reference<Bitmap> held = cache.Get("a");
                cache.Add("b", Tile(10));
                // Adding c makes 1200 bytes; the walk from the least recently used end skips a
                // because it is held, then drops b, which brings the total back to 800.
                cache.Add("c", Tile(10));

                Assert.True(cache.IsCached("a"));
                Assert.False(cache.IsCached("b"));
                Assert.True(cache.IsCached("c"));

                held.Dispose();
                // With a released and now least recently used, adding d drops a and leaves c and d
                // at 800 bytes.
                cache.Add("d", Tile(10));

                Assert.False(cache.IsCached("a"));
                Assert.True(cache.IsCached("c"));
            }
        }

        [Fact]
        public void GetFreeItemHandsBackAnUnheldSuitableItemOnlyWhenFull()
        {
            using (BitmapCache cache = new BitmapCache(850))
            {
                cache.Add("small", Tile(2));
                cache.Add("a", Tile(10));
                MemoryLimitedCache<Bitmap>.IsItemSuitableDelegate tenWide = bitmap => bitmap.Width == 10;

                // Small (16 bytes) fails the delegate, and a fits: 416 + 400 = 816 is no more than
                // 850, so nothing is handed back.
                Assert.Null(cache.GetFreeItem(tenWide));
                Assert.True(cache.IsCached("a"));

                using (cache.Get("a"))
                {
                    Bitmap b = Tile(10);
                    cache.Add("b", b);

                    // Now 816 + 400 = 1216 exceeds 850; the walk passes small as unsuitable and a
                    // as held, then takes b.
                    Assert.Same(b, cache.GetFreeItem(tenWide));
                    Assert.False(cache.IsCached("b"));
                    Assert.True(cache.IsCached("a"));
                    Assert.True(cache.IsCached("small"));
                }
            }
        }

        [Fact]
        public void MoveRenamesTheEntry()
        {
            using (BitmapCache cache = new BitmapCache(1000))
            {
                Bitmap tile = Tile(10);
                cache.Add("old", tile);
                cache.Add("new", Tile(10));

                // The entry already under "new" is removed first, so the old tile takes its key.
                cache.Move("old", "new");

                Assert.False(cache.IsCached("old"));
                Assert.Equal(new[] { "new" }, cache.Keys);
                using (Reference<Bitmap> reference = cache.Get("new"))
                {
                    Assert.Same(tile, reference.Resource);
                }
            }
        }
    }
}

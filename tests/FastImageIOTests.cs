/*
 * Fills a 24-bit bitmap with distinct pixels and checks that CopyImage reproduces its format, size
 * and every pixel. It then checks that ClearImage blacks out the copy and leaves the source alone.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Rendario.Common;
using Xunit;

namespace Rendario.Applications.Common.Pyramid.Tests
{
    public class FastImageIOTests
    {
        [Fact]
        public void CopyKeepsEveryPixelAndClearZeroesThem()
        {
            // Five 24-bit pixels make 15 bytes a row in a 16-byte stride.
            using (Bitmap source = new Bitmap(5, 3, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < 3; y++)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        // Each pixel differs from the others; for example, x = 4 and y = 1 give
                        // (41, 52, 200), checked below.
                        source.SetPixel(x, y, Color.FromArgb(10 * x + 1, 50 * y + 2, 200));
                    }
                }

                using (Bitmap copy = FastImageIO.CopyImage(source))
                {
                    Assert.Equal(PixelFormat.Format24bppRgb, copy.PixelFormat);
                    Assert.Equal(source.Size, copy.Size);
                    for (int y = 0; y < 3; y++)
                    {
                        for (int x = 0; x < 5; x++)
                        {
                            Assert.Equal(source.GetPixel(x, y), copy.GetPixel(x, y));
                        }
                    }

                    FastImageIO.ClearImage(copy);

                    // A 24-bit pixel has no alpha, so a zeroed pixel reads back as opaque black;
                    // (4, 2) is the last pixel of the last row, at the end of its 15 bytes.
                    Assert.Equal(Color.FromArgb(255, 0, 0, 0), copy.GetPixel(4, 2));
                    Assert.Equal(Color.FromArgb(255, 0, 0, 0), copy.GetPixel(0, 0));
                    // The source keeps its pixel, so the copy shares no memory with it.
                    Assert.Equal(Color.FromArgb(41, 52, 200), source.GetPixel(4, 1));
                }
            }
        }
    }
}

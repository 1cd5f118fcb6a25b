/*
 * Tests polygon intersection on squares and a diamond: partial overlap, separation, containment in
 * both argument orders, and bounding boxes that overlap while the shapes stay apart.
 */
using System.Drawing;
using Xunit;

namespace Rendario.Applications.Common.Pyramid.Tests
{
    public class UtilitiesTests
    {
        private static PointF[] Square(float x, float y, float size)
        {
            return new[] { new PointF(x, y), new PointF(x + size, y), new PointF(x + size, y + size), new PointF(x, y + size) };
        }

        [Fact]
        public void ArePolygonsIntersecting()
        {
            Assert.True(Utilities.ArePolygonsIntersecting(Square(0, 0, 10), Square(5, 5, 10)));
            Assert.False(Utilities.ArePolygonsIntersecting(Square(0, 0, 10), Square(20, 0, 10)));
            // The 3-to-5 square sits wholly inside the 0-to-10 one, so no edges cross and
            // containment alone must report an intersection.
            Assert.True(Utilities.ArePolygonsIntersecting(Square(0, 0, 10), Square(3, 3, 2)));
            Assert.True(Utilities.ArePolygonsIntersecting(Square(3, 3, 2), Square(0, 0, 10)));

            // Their bounding boxes overlap, but the diamond lies beyond the square's corner.
            PointF[] diamond = { new PointF(15, 8), new PointF(22, 15), new PointF(15, 22), new PointF(8, 15) };
            Assert.False(Utilities.ArePolygonsIntersecting(Square(0, 0, 10), diamond));
        }
    }
}

/*
 * Maps points and rectangles from a source rectangle onto a destination rectangle, shifting and
 * scaling each axis and rounding to whole pixels.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.Common.Pyramid
{
    public class Scale
    {
        private Rectangle source;
        private Rectangle dest;

        public Scale(Rectangle source, Rectangle dest)
        {
            this.source = source;
            this.dest = dest;
        }

        public Point SourceToDestination(Point pt)
        {
            // For source (0,0,100,100) and dest (10,10,50,50), point (20,40) maps to
            // (20*50/100+10, 40*50/100+10) = (20,30).
            return new Point
                ((int)Math.Round((double)(pt.X - source.X) * dest.Width / source.Width + dest.X),
                (int)Math.Round((double)(pt.Y - source.Y) * dest.Height / source.Height + dest.Y));

        }

        public Rectangle SourceToDestination(Rectangle rect)
        {
 
            Point pt = SourceToDestination(rect.Location);
            // The size comes from two rounded corners, so rectangles that share an edge in the
            // source still share it after mapping.
            Point pt2 = SourceToDestination(rect.Location + rect.Size);
            return new Rectangle(pt, new Size(pt2.X - pt.X, pt2.Y - pt.Y));
        }

        public double SizeScale
        {
            // This is the horizontal ratio only; it matches the vertical one only when both
            // rectangles have the same aspect ratio.
            get { return (double)dest.Width / (double)source.Width; }
        }

    }
}

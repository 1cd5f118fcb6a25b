/*
 * Converts between GDI+ bitmaps and WPF bitmap sources by locking the bitmap's bits and letting
 * BitmapSource.Create or CopyPixels move the bytes, so both sides must share one pixel layout. The
 * two ConvertPixelFormat overloads pair formats through a single switch: MatchedFormats lists its
 * GDI+ side, and the reverse lookup runs each entry through the switch instead of keeping a second
 * table. Formats outside the switch become Default or Undefined. ArePolygonsIntersecting is a
 * separating-axis test built from HasSeparatingEdge and Project, and is correct only for convex
 * polygons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Drawing = System.Drawing;
using Media = System.Windows.Media;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// Moves pixels between GDI+ bitmaps and WPF bitmap sources, and tests polygons for overlap.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// The GDI+ formats that have a WPF format with the same pixel layout.
        /// </summary>
        private static readonly Drawing.Imaging.PixelFormat[] MatchedFormats =
        {
            Drawing.Imaging.PixelFormat.Format1bppIndexed,
            Drawing.Imaging.PixelFormat.Format4bppIndexed,
            Drawing.Imaging.PixelFormat.Format8bppIndexed,
            Drawing.Imaging.PixelFormat.Format16bppGrayScale,
            Drawing.Imaging.PixelFormat.Format16bppRgb555,
            Drawing.Imaging.PixelFormat.Format16bppRgb565,
            Drawing.Imaging.PixelFormat.Format24bppRgb,
            Drawing.Imaging.PixelFormat.Format32bppRgb,
            Drawing.Imaging.PixelFormat.Format32bppArgb,
            Drawing.Imaging.PixelFormat.Format32bppPArgb
        };

        public static BitmapSource GetBitmapSource(Image image)
        {
            // Any other Image is drawn into a temporary Bitmap, which the finally disposes; a
            // Bitmap passed in is used as is and stays the caller's.
            Bitmap bitmap = image as Bitmap ?? new Bitmap(image);
            // Locking in the bitmap's own format gives its native layout, which ConvertPixelFormat
            // maps to the matching WPF format.
            BitmapData data = bitmap.LockBits(new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                // Create copies the locked pixels, so the source stays valid after the unlock.
                return BitmapSource.Create(data.Width, data.Height, 96, 96, ConvertPixelFormat(data.PixelFormat), ConvertPalette(bitmap.Palette), data.Scan0, data.Stride * data.Height, data.Stride);
            }
            finally
            {
                bitmap.UnlockBits(data);
                // Comparing references tells the temporary copy apart from the caller's bitmap,
                // which must not be disposed here.
                if (bitmap != image)
                {
                    bitmap.Dispose();
                }
            }
        }

        public static Bitmap GetBitmap(BitmapSource source)
        {
            // The WPF format is mapped back through MatchedFormats, so the bitmap gets the same
            // layout that CopyPixels will write.
            Bitmap bitmap = new Bitmap(source.PixelWidth, source.PixelHeight, ConvertPixelFormat(source.Format));
            if (source.Palette != null)
            {
                ColorPalette palette = bitmap.Palette;
                // The bound takes the shorter of the two palettes: a two-color source palette in
                // an Indexed8 bitmap sets entries 0 and 1 and leaves the rest as they were.
                for (int i = 0; i < source.Palette.Colors.Count && i < palette.Entries.Length; i++)
                {
                    Media.Color color = source.Palette.Colors[i];
                    palette.Entries[i] = Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
                }
                // Assigning the palette back is what applies the edited entries to the bitmap.
                bitmap.Palette = palette;
            }
            // The pixels are copied after the palette is set, so index values meet their colors.
            CopyToBitmap(source, bitmap);
            return bitmap;
        }

        /// <summary>
        /// Copies the pixels of the source into a bitmap of the same size and format.
        /// </summary>
        public static void CopyToBitmap(BitmapSource source, Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                // Int32Rect.Empty asks for the whole source, written with the bitmap's stride, so
                // the source must have the bitmap's size and layout.
                source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        public static Media.PixelFormat ConvertPixelFormat(Drawing.Imaging.PixelFormat format)
        {
            // GDI+ names the RGB formats by channel significance and WPF by byte order, so
            // Format24bppRgb and Bgr24 are the same bytes in memory.
            switch (format)
            {
                case Drawing.Imaging.PixelFormat.Format1bppIndexed:
                    return PixelFormats.Indexed1;
                case Drawing.Imaging.PixelFormat.Format4bppIndexed:
                    return PixelFormats.Indexed4;
                case Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    return PixelFormats.Indexed8;
                case Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                    return PixelFormats.Gray16;
                case Drawing.Imaging.PixelFormat.Format16bppRgb555:
                    return PixelFormats.Bgr555;
                case Drawing.Imaging.PixelFormat.Format16bppRgb565:
                    return PixelFormats.Bgr565;
                case Drawing.Imaging.PixelFormat.Format24bppRgb:
                    return PixelFormats.Bgr24;
                case Drawing.Imaging.PixelFormat.Format32bppRgb:
                    return PixelFormats.Bgr32;
                case Drawing.Imaging.PixelFormat.Format32bppArgb:
                    return PixelFormats.Bgra32;
                case Drawing.Imaging.PixelFormat.Format32bppPArgb:
                    return PixelFormats.Pbgra32;
                default:
                    // Any format not listed, such as Format48bppRgb, has no counterpart here.
                    return PixelFormats.Default;
            }
        }

        public static Drawing.Imaging.PixelFormat ConvertPixelFormat(Media.PixelFormat format)
        {
            // The first GDI+ format whose forward mapping equals the WPF one wins; for example,
            // Bgra32 gives Format32bppArgb.
            foreach (Drawing.Imaging.PixelFormat candidate in MatchedFormats)
            {
                if (ConvertPixelFormat(candidate) == format)
                {
                    return candidate;
                }
            }
            // PixelFormats.Default and every WPF format the switch never returns end here.
            return Drawing.Imaging.PixelFormat.Undefined;
        }

        /// <summary>
        /// GDI+ gives non-indexed bitmaps an empty palette, which becomes null here.
        /// </summary>
        public static BitmapPalette ConvertPalette(ColorPalette palette)
        {
            // A null palette is treated like the empty one.
            if (palette == null || palette.Entries.Length == 0)
            {
                return null;
            }
            List<Media.Color> colors = new List<Media.Color>();
            foreach (Drawing.Color color in palette.Entries)
            {
                colors.Add(Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            }
            // Colors keep their order, so each index names the same color on both sides.
            return new BitmapPalette(colors);
        }

        /// <summary>
        /// Whether two convex polygons overlap. They are apart only when the edge normal of one of
        /// them is an axis on which their projections do not meet; touching counts as overlap.
        /// </summary>
        public static bool ArePolygonsIntersecting(PointF[] a, PointF[] b)
        {
            // Both directions are needed because a separating edge may belong to either polygon.
            // An empty polygon never overlaps a non-empty one, while two empty ones count as
            // overlapping.
            return !HasSeparatingEdge(a, b) && !HasSeparatingEdge(b, a);
        }

        private static bool HasSeparatingEdge(PointF[] polygon, PointF[] other)
        {
            for (int i = 0; i < polygon.Length; i++)
            {
                PointF p1 = polygon[i];
                // The modulo joins the last vertex back to the first, closing the polygon.
                PointF p2 = polygon[(i + 1) % polygon.Length];
                // The vector (dy, -dx) is perpendicular to the edge; it is not normalized, since
                // only projections onto the same axis are compared.
                double axisX = p2.Y - p1.Y;
                double axisY = p1.X - p2.X;
                double minA, maxA, minB, maxB;
                Project(polygon, axisX, axisY, out minA, out maxA);
                Project(other, axisX, axisY, out minB, out maxB);
                // Strict comparisons treat shared endpoints as meeting. For squares spanning x 0
                // to 1 and 3 to 4, the edge from (1, 0) to (1, 1) gives axis (1, 0), projections
                // [0, 1] and [3, 4], and 1 < 3 separates them.
                if (maxA < minB || maxB < minA)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Project(PointF[] polygon, double axisX, double axisY, out double min, out double max)
        {
            // These starting values leave an empty polygon with min above max, which the test
            // above reads as apart from any non-empty polygon.
            min = double.MaxValue;
            max = double.MinValue;
            foreach (PointF point in polygon)
            {
                // Dot product of the point with the axis.
                double distance = point.X * axisX + point.Y * axisY;
                min = Math.Min(min, distance);
                max = Math.Max(max, distance);
            }
        }
    }
}

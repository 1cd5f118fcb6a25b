/*
 * Builds a 1500 by 1000 test picture, writes it into a tiled pyramid with a physical size and
 * definition files, then loads the pyramid back from the folder to render a scaled overview and a
 * full-resolution crop. The definition files must be written before the first pyramid is disposed,
 * because Load reads them. The program ends by listing every file under the folder.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Rendario.Types;

namespace Rendario.Applications.Common.Pyramid.Example
{
    /// <summary>
    /// Writes a pyramid of a generated picture into the folder given on the command line, then
    /// reopens it and saves an overview and a full-resolution region beside it. The pyramid goes
    /// through WPF imaging, so this runs on Windows only.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any argument count other than one prints the usage text and exits with code 1.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: PyramidExample <output folder>");
                return 1;
            }
            string folder = Path.GetFullPath(args[0]);
            Size imageSize = new Size(1500, 1000);

            // At 256 pixels per tile, 1500 by 1000 pixels needs 6 columns and 4 rows at full
            // resolution.
            using (ImagePyramid pyramid = new ImagePyramid(new Size(256, 256), Point.Empty, imageSize, folder))
            using (Bitmap picture = CreatePicture(imageSize))
            {
                pyramid.DrawImage(picture, new Rectangle(Point.Empty, imageSize));
                // 1500 µm over 1500 pixels gives 1 µm per pixel.
                pyramid.PhysicalSize = new SizeLength { Width = new Length(1500, LinearUnit.Micrometers), Height = new Length(1000, LinearUnit.Micrometers) };
                pyramid.WriteDefinitionFiles(folder);
            }

            using (ImagePyramid pyramid = ImagePyramid.Load(folder))
            {
                // 375 by 250 is the whole image at a quarter scale, so the aspect ratio is kept.
                using (Image overview = pyramid.Paint(new Rectangle(Point.Empty, pyramid.ImageSize), new Size(375, 250)))
                {
                    overview.Save(Path.Combine(folder, "overview.png"), ImageFormat.Png);
                }
                // The region spans 600 to 900 across and 400 to 600 down, inside the image.
                using (Image region = pyramid.ReadImage(new Rectangle(600, 400, 300, 200)))
                {
                    region.Save(Path.Combine(folder, "region.png"), ImageFormat.Png);
                }
                Console.WriteLine("Levels: {0}", pyramid.Levels);
            }

            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                Console.WriteLine(file);
            }
            return 0;
        }

        /// <summary>
        /// A diagonal gradient with a few shapes on it.
        /// </summary>
        private static Bitmap CreatePicture(Size size)
        {
            Bitmap picture = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (Graphics gfx = Graphics.FromImage(picture))
            using (LinearGradientBrush gradient = new LinearGradientBrush(new Rectangle(Point.Empty, size), Color.Navy, Color.Orange, 45f))
            {
                gfx.FillRectangle(gradient, 0, 0, size.Width, size.Height);
                gfx.FillEllipse(Brushes.White, 200, 150, 500, 500);
                gfx.FillRectangle(Brushes.SeaGreen, 900, 300, 400, 250);
                // The border sits 50 pixels inside each edge, since 50 + 1400 = 1450 and 50 + 900
                // = 950.
                gfx.DrawRectangle(Pens.Black, 50, 50, 1400, 900);
            }
            // The caller owns the bitmap, and Main disposes it through its using block.
            return picture;
        }
    }
}

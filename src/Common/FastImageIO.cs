/*
 * Clears or duplicates a bitmap by locking its bits and moving each row through a managed byte
 * array with Marshal.Copy. Each row starts at Scan0 plus y times Stride, and only RowBytes bytes
 * of it are touched, so any padding past the last pixel is neither read nor written.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Common
{
    /// <summary>
    /// Clears and copies bitmap pixels row by row on locked bits.
    /// </summary>
    public static class FastImageIO
    {
        public static void ClearImage(Bitmap image)
        {
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, image.PixelFormat);
            try
            {
                // One zero array serves every row, since all rows of a bitmap fill the same number
                // of bytes.
                byte[] zeros = new byte[RowBytes(data)];
                for (int y = 0; y < data.Height; y++)
                {
                    Marshal.Copy(zeros, 0, IntPtr.Add(data.Scan0, y * data.Stride), zeros.Length);
                }
            }
            finally
            {
                // Unlocking in finally keeps a failed copy from leaving the bitmap locked.
                image.UnlockBits(data);
            }
        }

        public static Bitmap CopyImage(Bitmap srcImage)
        {
            Bitmap destImage = new Bitmap(srcImage.Width, srcImage.Height, srcImage.PixelFormat);
            // Indexed formats need the source's colors; a format without a palette reports no
            // entries, and the new bitmap keeps its own.
            if (srcImage.Palette.Entries.Length > 0)
            {
                destImage.Palette = srcImage.Palette;
            }
            return CopyImage(srcImage, destImage);
        }

        /// <summary>
        /// Copies the pixels of srcImage into destImage, which has the same size and format.
        /// </summary>
        public static Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
        {
            Rectangle rect = new Rectangle(0, 0, srcImage.Width, srcImage.Height);
            BitmapData srcData = srcImage.LockBits(rect, ImageLockMode.ReadOnly, srcImage.PixelFormat);
            try
            {
                // The destination is locked inside the source's try, so the source is unlocked
                // even when this lock throws.
                BitmapData destData = destImage.LockBits(rect, ImageLockMode.WriteOnly, destImage.PixelFormat);
                try
                {
                    byte[] row = new byte[RowBytes(srcData)];
                    for (int y = 0; y < srcData.Height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(srcData.Scan0, y * srcData.Stride), row, 0, row.Length);
                        Marshal.Copy(row, 0, IntPtr.Add(destData.Scan0, y * destData.Stride), row.Length);
                    }
                }
                finally
                {
                    destImage.UnlockBits(destData);
                }
            }
            finally
            {
                srcImage.UnlockBits(srcData);
            }
            return destImage;
        }

        private static int RowBytes(BitmapData data)
        {
            // Rounds bits up to whole bytes: three pixels at 1 bit give (3 + 7) / 8 = 1 byte, and
            // five at 24 bits give (120 + 7) / 8 = 15.
            return (data.Width * Image.GetPixelFormatSize(data.PixelFormat) + 7) / 8;
        }
    }
}

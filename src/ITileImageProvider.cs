/*
 * Declares what a tile store offers, with each tile addressed by level, column and row: reading
 * through the cache, saving, moving, deleting and checking tiles, queuing loads whose outcome
 * arrives through the two events, and turning pixel buffers into WPF bitmap sources.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Rendario.Common.Cache;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// Reads, writes and caches the tile images of a pyramid.
    /// </summary>
    public interface ITileImageProvider
    {
        event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;

        event EventHandler<ImageLoadErrorArgs> QueuedImageError;

        IPreprocessParameters PreprocessParameters { get; set; }

        System.Drawing.Imaging.PixelFormat Format { get; }

        string FilePathTemplate { get; }

        bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow);

        BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage);

        void DeleteAll();

        void DeleteCache();

        /// <summary>
        /// The Reference keeps the tile from being dropped or recycled by the cache until the
        /// caller disposes it.
        /// </summary>
        Reference<Bitmap> GetImage(int level, int column, int row);

        BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, ColorPalette palette);

        void SaveImage(Bitmap image, int level, int column, int row);

        void ImageChanged(int level, int column, int row);

        ImageCacheState CheckImage(int level, int column, int row);

        void QueueLoad(int level, int column, int row);

        void DeleteImage(int level, int column, int row);
    }
}

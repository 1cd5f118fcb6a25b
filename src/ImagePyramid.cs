/*
 * Keeps a large image as a tiled, multi-resolution pyramid on disk and serves reads, drawing,
 * painting and growth of that image. A tree of PyramidTile objects rooted at topLevelTile does the
 * per-tile work, and an ITileImageProvider loads, stores, moves and deletes the tile images. Every
 * public coordinate is in image space and is shifted by ImagePos into pyramid space before it
 * reaches the tiles. Painting and copying pick a level from the requested scale, while drawing and
 * full-resolution reads use level Levels - 1. Inflation adds levels above the current top, moves
 * the existing tile files down with rollback on failure, and replaces the root tile. Definition
 * XML plus an HTML viewer can be written out, and ReadDefinitionFile and Load rebuild a pyramid
 * from that XML.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.IO;
using System.Xml;
using Rendario.Types;


namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// Owns a tile tree and its image provider; Dispose passes disposal on to the provider when the
    /// provider supports it.
    /// </summary>
    public class ImagePyramid : IDisposable
    {
        /// <summary>
        /// Reduction factor between neighbouring levels; the level counts and GetLevelForPixelScale
        /// both take logarithms in this base.
        /// </summary>
        public static readonly int DefaultStep = 2;
        /// <summary>
        /// Relative tile path template handed to TileImageProvider; WriteDefinitionFile writes it
        /// as the url attribute with backslashes turned into forward slashes.
        /// </summary>
        public static readonly string DefaultTilePathTemplate = @"l_{l}\c_{c}\tile_{r}.tif";
        /// <summary>
        /// Upper bound on the numbered channel folders that ReadDefinitionFile probes when no
        /// single-channel definition file exists.
        /// </summary>
        public static readonly int MaxChannels = 10;

        /// <summary>
        /// Written and read inside the data subfolder, both for the pyramid itself and for channel
        /// "0" of a multi-channel layout.
        /// </summary>
        private const string PyramidDefinitionFileName = "pyramid.xml";
        public const string PyramidDataSubfolder = "data";
        private const string HDViewSubfolder = "HDView";
        /// <summary>
        /// Only written out as the maxZoom attribute of the definition file.
        /// </summary>
        private const int MaxZoom = 4;
        /// <summary>
        /// Root of the tile tree, always built for level 0 at origin; InflateInternal replaces it.
        /// Paint, CopyRect, ReadImage and Delete also lock on it.
        /// </summary>
        private PyramidTile topLevelTile;
        /// <summary>
        /// Readonly, so only the constructor chain can set it; it must be the same base the tile
        /// tree was built with.
        /// </summary>
        public readonly int Step = DefaultStep;
        private readonly ITileImageProvider imageProvider;
        /// <summary>
        /// Offset of the real image inside pyramid space; it becomes non-zero after a growth to the
        /// left or top, or when subRect says so.
        /// </summary>
        private Point imagePos;
        private Size imageSize;
        private Rendario.Types.SizeLength pixelSize;

        public Size TileSize { get; private set; }

        /// <summary>
        /// Builds a default provider under the data subfolder with the default template and passes
        /// an explicit cache size value to it, which the template-only overloads do not.
        /// </summary>
        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, string fileSystemLocation)
            : this(tileSize, imagePos, imageSize, DefaultStep, new TileImageProvider(Path.Combine(fileSystemLocation, PyramidDataSubfolder), tileSize, DefaultTilePathTemplate, 104857600L))
        {
        }

        /// <summary>
        /// Each overload from here to the cacheSize one differs only in which of step, template and
        /// cache size it forwards to a TileImageProvider rooted at the data subfolder.
        /// </summary>
        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, string fileSystemLocation, string filePathTemplate)
            : this(tileSize, imagePos, imageSize, DefaultStep, new TileImageProvider(Path.Combine(fileSystemLocation, PyramidDataSubfolder), tileSize, filePathTemplate))
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, string fileSystemLocation, string filePathTemplate)
            : this(tileSize, imagePos, imageSize, step, new TileImageProvider(Path.Combine(fileSystemLocation, PyramidDataSubfolder), tileSize, filePathTemplate))
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, string fileSystemLocation)
            : this(tileSize, imagePos, imageSize, step, new TileImageProvider(Path.Combine(fileSystemLocation, PyramidDataSubfolder), tileSize, DefaultTilePathTemplate))
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, string fileSystemLocation, int cacheSize)
            : this(tileSize, imagePos, imageSize, step, new TileImageProvider(Path.Combine(fileSystemLocation, PyramidDataSubfolder), tileSize, DefaultTilePathTemplate, cacheSize))
        {
        }

        /// <summary>
        /// Uses a caller-supplied provider with DefaultStep, for callers that need their own tile
        /// storage.
        /// </summary>
        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, ITileImageProvider imageProvider)
            : this(tileSize, imagePos, imageSize, DefaultStep, imageProvider)
        {
        }

        /// <summary>
        /// Sets the geometry, hooks the provider's load events and builds the root tile. Example:
        /// tileSize 256x256, imagePos (0,0), imageSize 1000x600 gives blockCount 4x3, log2(4) = 2,
        /// so levels = 2 and Levels = 3.
        /// </summary>
        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, ITileImageProvider imageProvider)
        {
            Step = step;
            ImagePos = imagePos;
            ImageSize = imageSize;
            TileSize = tileSize;

            this.imageProvider = imageProvider;
            // The handlers are attached before the tree exists, so loads that finish while the
            // tree is being built still reach DetailCacheUpdated.
            imageProvider.QueuedImageLoaded += imageProvider_QueuedImageLoaded;
            imageProvider.QueuedImageError += imageProvider_QueuedImageError;
            
            // The block count includes imagePos, because tiles cover pyramid space from its origin
            // and not only the image itself.
            int blockCountX = (int)Math.Ceiling((double)(imagePos.X + imageSize.Width) / (double)tileSize.Width);
            int blockCountY = (int)Math.Ceiling((double)(imagePos.Y + imageSize.Height) / (double)tileSize.Height);
            Size blockCount = new Size(blockCountX, blockCountY);
            // Number of Step-fold reductions needed until the larger side fits in one tile; a 1x1
            // grid gives log 0, so Levels is 1.
            int levels = (int)(Math.Ceiling(Math.Log((double)Math.Max(blockCount.Width, blockCount.Height), step)));
            Levels = levels + 1;
            // Receives levels, the same value as Levels - 1, which is the index of the
            // full-resolution level used by DrawImage and CopyRect.
            topLevelTile = new PyramidTile(0, 0, 0, levels, step, imageSize, tileSize, imageProvider);
        }

        /// <summary>
        /// Reads the definition through ReadDefinitionFile, builds the pyramid with the stored step
        /// and template, then copies the metadata sizes across, because no constructor accepts
        /// them.
        /// </summary>
        public static ImagePyramid Load(string pyramidDirectory)
        {
            PyramidParameters parameters = ReadDefinitionFile(pyramidDirectory);
            ImagePyramid result = new ImagePyramid(parameters.TileSize, parameters.ImagePos, parameters.ImageSize, parameters.Step, pyramidDirectory, parameters.FilePathTemplate);
            result.PhysicalSize = parameters.PhysicalSize;
            result.PixelSize = parameters.PixelSize;
            return result;
        }

        void imageProvider_QueuedImageError(object sender, ImageLoadErrorArgs e)
        {
        }

        /// <summary>
        /// Forwards every completed queued load as DetailCacheUpdated for that level, passing
        /// Rectangle.Empty rather than the tile's area.
        /// </summary>
        void imageProvider_QueuedImageLoaded(object sender, ImageLoadedEventArgs e)
        {
            OnDetailCacheUpdated(e.Level, Rectangle.Empty);
        }

        /// <summary>
        /// Only stored on the provider; the pyramid itself does not use these parameters.
        /// </summary>
        public void SetPreprocessParameters(IPreprocessParameters parameters)
        {
            imageProvider.PreprocessParameters = parameters;
        }

        /// <summary>
        /// Count of levels from 0 (one tile) to Levels - 1 (full resolution); InflateInternal
        /// raises it by maxStep.
        /// </summary>
        public int Levels
        {
            get;
            private set;
        }

        public Point ImagePos
        {
            get
            {
                return imagePos;
            }
            // Skips assignment when the value is equal; there is no change event, so this has no
            // visible effect beyond the store.
            private set
            {
                if (imagePos == value)
                {
                    return;
                }
                imagePos = value;
            }
        }

        public Size ImageSize
        {
            get
            {
                return imageSize;
            }
            private set
            {
                if (imageSize == value)
                {
                    return;
                }
                imageSize = value;
            }
        }

        public Rendario.Types.SizeLength PixelSize
        {
            get
            {
                return pixelSize;
            }
            // Copied into the definition file's metadata and read back by Load; ReadDefinitionFile
            // treats the stored numbers as meters.
            set
            {
                if (pixelSize == value)
                {
                    return;
                }
                pixelSize = value;
            }
        }

        public Rendario.Types.SizeLength PhysicalSize
        {
            get;
            set;
        }

        /// <summary>
        /// Reports the provider's format; ReadImage and CopyRect build their result bitmaps in this
        /// format.
        /// </summary>
        public System.Drawing.Imaging.PixelFormat PixelFormat
        {
            get
            {
                return imageProvider.Format;
            }
        }
        /// <summary>
        /// Moves old images to their new places.
        /// </summary>
        private bool MoveTileImagesDown(int numLevels, int toRight, int toBottom, int step)
        {
            // Collects all moves first, so none is done until every tile in the tree has
            // contributed its records.
            List<MoveTileImageRecord> moveTileImagesBatch = new List<MoveTileImageRecord>();
            List<TilesQueueRecord> tilesQueue = new List<TilesQueueRecord>();

            tilesQueue.Add(new TilesQueueRecord(topLevelTile, numLevels, toRight, toBottom));
            // The loop reads Count again on each pass because PrepareMoveImagesBatch may add child
            // tiles to tilesQueue, which makes this a breadth-first walk.
            for (int q = 0; q < tilesQueue.Count; q++)
            {
                TilesQueueRecord rec = tilesQueue[q];
                rec.Tile.PrepareMoveImagesBatch(moveTileImagesBatch, rec.NumLevels, rec.ToRight, rec.ToBottom, step, tilesQueue);
            }

            // Moves are applied from the last collected record back to the first.
            for (int mi = moveTileImagesBatch.Count - 1; mi >= 0; mi--)
            {
                MoveTileImageRecord rec = moveTileImagesBatch[mi];
                if (!imageProvider.MoveImage(rec.OldLevel, rec.OldColumn, rec.OldRow, rec.NewLevel, rec.NewColumn, rec.NewRow))
                {
                    Rendario.Logging.Log.Write(@"Error while moving image files in the pyramid", Rendario.Logging.LogSeverity.Normal, "PyramidTile");
                    // At failure index mi, only records with a higher index have already moved, so
                    // exactly those are moved back, new position to old.
                    for (int rollback = mi + 1; rollback < moveTileImagesBatch.Count; rollback++)
                    {
                        MoveTileImageRecord recRollback = moveTileImagesBatch[rollback];
                        if (!imageProvider.MoveImage(recRollback.NewLevel, recRollback.NewColumn, recRollback.NewRow, recRollback.OldLevel, recRollback.OldColumn, recRollback.OldRow))
                        {
                            Rendario.Logging.Log.Write(@"Error while rollbacking image files in the pyramid", Rendario.Logging.LogSeverity.Normal, "PyramidTile");
                            // A failed undo stops at once, leaving a mix of moved and unmoved
                            // files; in both failure cases the caller gets false.
                            return false;
                        }
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Changes only ImagePos and ImageSize, leaving the tiles untouched; ProcessInflate must
        /// follow to build the extra levels from these stored values. Example: left 10 turns X 0
        /// into -10 and adds 10 + right to the width.
        /// </summary>
        public void PrepareToInflate(int left, int top, int right, int bottom)
        {
            Point newImagePos = new Point(ImagePos.X - left, ImagePos.Y - top);
            Size newImageSize = new Size(ImageSize.Width + left + right, ImageSize.Height + top + bottom);
            ImagePos = newImagePos;
            ImageSize = newImageSize;
        }

        /// <summary>
        /// Passes the values stored by PrepareToInflate to InflateInternal, which re-derives the
        /// layout from them.
        /// </summary>
        public bool ProcessInflate()
        {
            return InflateInternal(ImagePos, ImageSize);
        }
        
        /// <summary>
        /// Computes the new bounds without storing them, so InflateInternal only commits them once
        /// the tile moves have worked.
        /// </summary>
        public bool Inflate(int left, int top, int right, int bottom)
        {
            Point newImagePos = new Point(ImagePos.X - left, ImagePos.Y - top);
            Size newImageSize = new Size(ImageSize.Width + left + right, ImageSize.Height + top + bottom);
            return InflateInternal(newImagePos, newImageSize);
        }

        /// <summary>
        /// Grows pyramid space so the new image bounds fit, adding whole copies of the current top
        /// tile's area around it and raising the level count until that grid fits one tile.
        /// </summary>
        private bool InflateInternal(Point newImagePos, Size newImageSize)
        {
            if (topLevelTile == null)
            {
                return true;
            }
            // Full-resolution extent covered by the current root tile; the growth is counted in
            // multiples of this block.
            Size sizeInImageCoordinates = topLevelTile.GetSizeInImageCoordinates(Levels, Step);

            // рассчитываем координаты левого верхнего угла и правого нижнего угла изображения в координатах старого пирамидального изображения
            Point startInTopTile = new Point(newImagePos.X, newImagePos.Y);
            Point endInTopTile = new Point(newImagePos.X + newImageSize.Width, newImagePos.Y + newImageSize.Height);

            // количество блоков, отступаемых для расширения, слева, справа, сверху, снизу.
            int left = -startInTopTile.X;
            // Positive values say how far the new bounds reach past the old block on that side;
            // negative values mean the new bounds stay inside.
            int right = endInTopTile.X - sizeInImageCoordinates.Width;
            int top = -startInTopTile.Y;
            int bottom = endInTopTile.Y - sizeInImageCoordinates.Height;

            // расширяем слева
            int leftExtend = 0;
            if (left > 0)
            {
                // Whole old-sized blocks needed on the left. Example: width 1024 and left 300 give
                // 1 block.
                leftExtend = (int)Math.Ceiling((double)left / (double)sizeInImageCoordinates.Width);
            }

            // расширяем справа
            int rightExtend = 0;
            if (right > 0)
            {
                rightExtend = (int)Math.Ceiling((double)right / (double)sizeInImageCoordinates.Width);
            }

            // расширяем сверху
            int topExtend = 0;
            if (top > 0)
            {
                topExtend = (int)Math.Ceiling((double)top / (double)sizeInImageCoordinates.Height);
            }

            // расширяем снизу
            int bottomExtend = 0;
            if (bottom > 0)
            {
                bottomExtend = (int)Math.Ceiling((double)bottom / (double)sizeInImageCoordinates.Height);
            }

            // добавляем 1 для блока исходного изображения
            int horizontalBlocks = leftExtend + rightExtend + 1;
            int verticalBlocks = topExtend + bottomExtend + 1;

            // максимальная степень увеличения вверх
            int maxStep = (int)Math.Ceiling(Math.Log((double)Math.Max(horizontalBlocks, verticalBlocks), Step));

            if (maxStep > 0)
            {
                // понять, какие отступы позволят отцентрировать изображение нового размера
                PyramidTile newTopLevelTile = new PyramidTile(0, 0, 0, Levels + maxStep - 1, Step, newImageSize, TileSize, imageProvider);

                // Blocks per side of the new grid, rounded because Math.Pow works in doubles; Step
                // 2 and maxStep 2 give 4.
                int suggestedHorizontalSquareSize = (int)Math.Round(Math.Pow(Step, maxStep), MidpointRounding.AwayFromZero);

                // Spare blocks are split to centre the image; any blocks not added to leftExtend
                // end up on the right.
                if (suggestedHorizontalSquareSize - horizontalBlocks > 0)
                {
                    int horizontalBlocksSuggestion = suggestedHorizontalSquareSize - horizontalBlocks;
                    // With an odd spare count, the extra block goes to the left only when the left
                    // already has less spare room (leftDistance < rightDistance). Example: 4 cells, 3
                    // blocks gives 1 spare; it goes left only if the left has less slack.
                    if ((horizontalBlocksSuggestion & 1) != 0)
                    {
                        // нечетное число.
                        int leftDistance = leftExtend * sizeInImageCoordinates.Width - left;
                        int rightDistance = rightExtend * sizeInImageCoordinates.Width - right;
                        if (leftDistance < rightDistance)
                        {
                            leftExtend += (horizontalBlocksSuggestion + 1) / 2;
                        }
                        else
                        {
                            leftExtend += horizontalBlocksSuggestion / 2;
                        }
                    }
                    else
                    {
                        leftExtend += horizontalBlocksSuggestion / 2;
                    }
                }

                // Same grid size as horizontally, since the new grid is square in old-block units.
                int suggestedVerticalSquareSize = (int)Math.Round(Math.Pow(Step, maxStep), MidpointRounding.AwayFromZero);
                if (suggestedVerticalSquareSize - verticalBlocks > 0)
                {
                    int verticalBlocksSuggestion = suggestedVerticalSquareSize - verticalBlocks;
                    // Vertical counterpart of the odd split above, with top and bottom slack
                    // deciding which side gets the extra block.
                    if ((verticalBlocksSuggestion & 1) != 0)
                    {
                        // нечетное число.
                        int topDistance = topExtend * sizeInImageCoordinates.Height - top;
                        int bottomDistance = bottomExtend * sizeInImageCoordinates.Height - bottom;
                        if (topDistance < bottomDistance)
                        {
                            topExtend += (verticalBlocksSuggestion + 1) / 2;
                        }
                        else
                        {
                            topExtend += verticalBlocksSuggestion / 2;
                        }
                    }
                    else
                    {
                        topExtend += verticalBlocksSuggestion / 2;
                    }
                }

                // вычисляем координаты левого верхнего угла нового изображения
                newImagePos.X += leftExtend * sizeInImageCoordinates.Width;
                newImagePos.Y += topExtend * sizeInImageCoordinates.Height;

                // перемещаем изображения
                if (!MoveTileImagesDown(maxStep, leftExtend, topExtend, Step))
                {
                    Rendario.Logging.Log.Write(@"Cannot inflate pyramid", Rendario.Logging.LogSeverity.Normal, "PyramidTile");
                    return false;
                }

                // заново берем первый фрагмент
                Point topTileOldRectPos = new Point(leftExtend * sizeInImageCoordinates.Width, topExtend * sizeInImageCoordinates.Height);
                // Passes that area and maxStep - 1, the deepest of the newly added levels, to the
                // new root before it replaces the old one.
                newTopLevelTile.RenewImage(new Rectangle(topTileOldRectPos, sizeInImageCoordinates), maxStep - 1);
                topLevelTile = newTopLevelTile;

                ImagePos = newImagePos;
                ImageSize = newImageSize;
                // The counters change only after the files have moved, keeping Levels in step with
                // the new root tile.
                Levels += maxStep;
            }
            else
            {
                // No new levels are needed, so only the bounds move inside the existing top tile.
                ImagePos = newImagePos;
                ImageSize = newImageSize;
            }
            return true;
        }

        /// <summary>
        /// Converts to a BitmapSource and then to the provider's pixel format before drawing at
        /// full resolution; unlike the paint and read methods, it does not lock.
        /// </summary>
        public void DrawImage(Image sourceImage, Rectangle destRect)
        {
            destRect.Offset(ImagePos);
            BitmapSource bitmapSource = Utilities.GetBitmapSource(sourceImage);
            BitmapSource converted = imageProvider.ConvertDrawnImageToOwnFormat(bitmapSource);            
            topLevelTile.DrawImage(converted, destRect, Levels - 1, null);
        }

        public void DrawImage(BitmapSource sourceImage, Rectangle destRect)
        {
            destRect.Offset(ImagePos);
            BitmapSource converted = imageProvider.ConvertDrawnImageToOwnFormat(sourceImage);
            topLevelTile.DrawImage(converted, destRect, Levels - 1, null);
        }

        /// <summary>
        /// An empty rectangle is passed on unshifted, so it stays empty for the tiles.
        /// </summary>
        public void ImageChanged(Rectangle rect)
        {
            if (!rect.IsEmpty)
            {
                rect.Offset(ImagePos);
            }
            topLevelTile.ImageChanged(rect);
        }

        /// <summary>
        /// deleteFiles chooses between removing everything through the provider and clearing only
        /// its cache.
        /// </summary>
        public void Delete(bool deleteFiles)
        {
            lock (topLevelTile)
            {
                if (deleteFiles)
                {
                    imageProvider.DeleteAll();
                }
                else
                {
                    imageProvider.DeleteCache();
                }
            }
        }

        /// <summary>
        /// Locks the root tile so a paint cannot overlap Delete, CopyRect, ReadImage or another
        /// paint.
        /// </summary>
        public void Paint(Rectangle srcRect, Rectangle destRect, Graphics gfx, System.Drawing.Imaging.ImageAttributes imageAttributes, bool enableLoResFallback)
        {
            lock (topLevelTile)
            {
                PaintInternal(srcRect, destRect, gfx, imageAttributes, enableLoResFallback);
            }
        }

        public void Paint(Rectangle srcRect, PointF[] destPoints, Graphics gfx, System.Drawing.Imaging.ImageAttributes imageAttributes, bool enableLoResFallback)
        {
            lock (topLevelTile)
            {
                PaintInternal(srcRect, destPoints, gfx, imageAttributes, enableLoResFallback);
            }
        }

        /// <summary>
        /// The overloads without the flag always paint with enableLoResFallback set to true.
        /// </summary>
        public void Paint(Rectangle srcRect, PointF[] destPoints, Graphics gfx, System.Drawing.Imaging.ImageAttributes imageAttributes)
        {
            Paint(srcRect, destPoints, gfx, imageAttributes, true);
        }

        public void Paint(Rectangle srcRect, Rectangle destRect, Graphics gfx, System.Drawing.Imaging.ImageAttributes imageAttributes)
        {
            Paint(srcRect, destRect, gfx, imageAttributes, true);
        }

        /// <summary>
        /// Paints into a new 32bpp ARGB bitmap with no image attributes and no low-resolution
        /// fallback; the caller owns and must dispose the result.
        /// </summary>
        public Image Paint(Rectangle srcRect, Size destSize)
        {
            Bitmap result = new Bitmap(destSize.Width, destSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics gfx = Graphics.FromImage(result))
            {
                lock (topLevelTile)
                {
                    PaintInternal(srcRect, new Rectangle(Point.Empty, destSize), gfx, null, false);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies at the full-resolution level into a 96 dpi WriteableBitmap in the provider's
        /// format, sized to srcRect.
        /// </summary>
        public BitmapSource CopyRect(Rectangle srcRect)
        {
            srcRect.Offset(ImagePos);
            WriteableBitmap result = new WriteableBitmap(srcRect.Width, srcRect.Height, 96, 96, Utilities.ConvertPixelFormat(imageProvider.Format), null);
            lock (topLevelTile)
            {
                topLevelTile.CopyFullResTo(result, srcRect, Levels - 1);
            }
            return result;
        }

        /// <summary>
        /// Scale comes from the widths alone. Example: srcRect width 1000 into destSize width 250
        /// gives 0.25, which with Step 2 selects level Levels - 3.
        /// </summary>
        public BitmapSource CopyRect(Rectangle srcRect, Size destSize)
        {
            double scale = (double)destSize.Width / (double)srcRect.Width;

            int level = GetLevelForPixelScale(scale);
            srcRect.Offset(ImagePos);
            WriteableBitmap result = new WriteableBitmap(destSize.Width, destSize.Height, 96, 96, Utilities.ConvertPixelFormat(imageProvider.Format), null);
            lock (topLevelTile)
            {
                topLevelTile.CopyTo(result, srcRect, level);
            }
            return result;
        }

        public event EventHandler<DetailCacheUpdatedEventArgs> DetailCacheUpdated;
        /// <summary>
        /// Copies the delegate to a local before the null test, so a handler removed between the
        /// test and the call does not cause a null invocation.
        /// </summary>
        protected void OnDetailCacheUpdated(int level, Rectangle rect)
        {
            EventHandler<DetailCacheUpdatedEventArgs> handler = DetailCacheUpdated;
            DetailCacheUpdatedEventArgs args;
            if (handler != null)
            {
                args = new DetailCacheUpdatedEventArgs();
                args.Level = level;
                args.ImageRectangle = rect;
                handler(this, args);
            }
        }

        /// <summary>
        /// Zero or negative target sizes draw nothing; otherwise the level is chosen from the
        /// SizeScale of a Scale built from the two rectangles.
        /// </summary>
        private void PaintInternal(Rectangle srcRect, Rectangle destRect, Graphics gfx, System.Drawing.Imaging.ImageAttributes imageAttributes, bool enableLoResFallback)
        {
            if (destRect.Width > 0 && destRect.Height > 0)
            {
                srcRect.Offset(ImagePos);
                Scale painterTransform = new Scale(srcRect, destRect);
                int level = GetLevelForPixelScale(painterTransform.SizeScale);
                topLevelTile.Paint(level, srcRect, destRect, gfx, imageAttributes, new List<Rectangle>(), enableLoResFallback);
            }
        }

        private void PaintInternal(Rectangle srcRect, PointF[] destPoints, Graphics gfx, System.Drawing.Imaging.ImageAttributes imageAttributes, bool enableLoResFallback)
        {
            srcRect.Offset(ImagePos);
            // Only the first three points are used, as for a parallelogram target; they are copied
            // so the transform does not change the caller's array, which is passed on
            // untransformed.
            PointF[] destPointsCopy = new PointF[] { destPoints[0], destPoints[1], destPoints[2] };
            // Graphics.Transform returns a new Matrix, which the using block disposes.
            using (System.Drawing.Drawing2D.Matrix transform = gfx.Transform)
            {
                transform.TransformPoints(destPointsCopy);
            }
            // Scale is the device-space length of the first edge divided by the source width, so
            // rotation and the graphics transform are taken into account.
            double scale = Length(destPointsCopy[0], destPointsCopy[1]) / srcRect.Width;
            int level = GetLevelForPixelScale(scale);
            topLevelTile.Paint(level, srcRect, destPoints, gfx, imageAttributes, new List<Rectangle>(), enableLoResFallback);
        }

        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        private static double Length(PointF a, PointF b)
        {
            double d = Math.Pow((a.X - b.X), 2) + Math.Pow((a.Y - b.Y), 2);
            d = Math.Sqrt(d);
            return d;
        }

        /// <summary>
        /// Reads at full resolution into a Bitmap of the selection's size in the provider's format;
        /// the caller owns the result.
        /// </summary>
        public System.Drawing.Image ReadImage(Rectangle selectionRect)
        {
            selectionRect.Offset(ImagePos);
            Bitmap result = new Bitmap(selectionRect.Width, selectionRect.Height, imageProvider.Format);
            lock (topLevelTile)
            {
                topLevelTile.Read(selectionRect, Levels - 1, result);
            }
            return result;
        }

        private int GetLevelForPixelScale(double scale)
        {
            int highestLevel = Levels - 1;
            // Each Step-fold reduction drops one level, and flooring keeps the finer level.
            // Example: Step 2, scale 0.3 gives log2(3.33) = 1.74, floored to 1, so Levels - 2.
            int level = highestLevel - (int)Math.Floor(Math.Log(1 / scale, Step));
            // A scale above 1 gives a negative log and a level above the finest, which this
            // clamps; tiny scales clamp to 0.
            level = Math.Min(level, highestLevel);
            level = Math.Max(level, 0);
            return level;
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the provider only when it implements IDisposable; the tile tree and the event
        /// subscriptions are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (imageProvider is IDisposable)
            {
                IDisposable disposable = imageProvider as IDisposable;
                disposable.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// The definition file goes into the data subfolder and the viewer into the root, with the
        /// viewer pointing at data/pyramid.xml.
        /// </summary>
        public void WriteDefinitionFiles(string fileSystemLocation)
        {
            WriteDefinitionFile(Path.Combine(fileSystemLocation, PyramidDataSubfolder));
            CreateViewerFiles(fileSystemLocation, PyramidDataSubfolder);
        }

        /// <summary>
        /// Starts from the embedded pyramid_xml template and fills the first imageset element under
        /// the root.
        /// </summary>
        private void WriteDefinitionFile(string fileSystemLocation)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(Rendario.Applications.Common.Pyramid.Properties.Resources.pyramid_xml);

            XmlElement xTop = xDoc.DocumentElement;

            XmlElement xImageSet = (XmlElement)xDoc.SelectSingleNode("/*/imageset");
            xImageSet.SetAttribute("url", imageProvider.FilePathTemplate.Replace('\\','/'));
            xImageSet.SetAttribute("levels", Levels.ToString());
            // Width and height cover the whole pyramid space up to the image's far edge, offset
            // included; subRect below gives the image inside it.
            xImageSet.SetAttribute("width", (ImageSize.Width+ImagePos.X).ToString());
            xImageSet.SetAttribute("height", (ImageSize.Height + ImagePos.Y).ToString());
            xImageSet.SetAttribute("tileWidth", TileSize.Width.ToString());
            xImageSet.SetAttribute("tileHeight", TileSize.Height.ToString());
            xImageSet.SetAttribute("step", Step.ToString());
            xImageSet.SetAttribute("maxZoom", MaxZoom.ToString());
            // Written as x1 y1 x2 y2; ReadDefinitionFile turns it back into ImagePos and
            // ImageSize.
            string subrect = string.Format("{0} {1} {2} {3}", ImagePos.X, ImagePos.Y, ImagePos.X + ImageSize.Width, ImagePos.Y + ImageSize.Height);
            xImageSet.SetAttribute("subRect", subrect);

            // The metadata element is added only when at least one of the two sizes is set, and
            // each child only for a size that is present.
            if (PhysicalSize != null || PixelSize != null)
            {
                XmlElement xMetadata = xDoc.CreateElement("metadata");
                if (PhysicalSize != null)
                {                    
                    XmlElement xPhysicalSize = xDoc.CreateElement("physicalsize");
                    XmlElement xX = xDoc.CreateElement("x");
                    XmlElement xY = xDoc.CreateElement("y");
                    // Exponential format keeps very small lengths exact enough to round-trip
                    // through double.Parse.
                    xX.InnerText = PhysicalSize.Width.RawValue.ToString("e");
                    xY.InnerText = PhysicalSize.Height.RawValue.ToString("e");
                    xPhysicalSize.AppendChild(xX);
                    xPhysicalSize.AppendChild(xY);
                    xMetadata.AppendChild(xPhysicalSize);
                }
                if (PixelSize != null)
                {
                    XmlElement xPixelSize = xDoc.CreateElement("pixelsize");
                    XmlElement xX = xDoc.CreateElement("x");
                    XmlElement xY = xDoc.CreateElement("y");
                    xX.InnerText = PixelSize.Width.RawValue.ToString("e");
                    xY.InnerText = PixelSize.Height.RawValue.ToString("e");
                    xPixelSize.AppendChild(xX);
                    xPixelSize.AppendChild(xY);
                    xMetadata.AppendChild(xPixelSize);
                }
                xTop.AppendChild(xMetadata);
            }

            // Creates the folder first, since a new pyramid may not have its data folder yet.
            Directory.CreateDirectory(fileSystemLocation);
            xDoc.Save(Path.Combine(fileSystemLocation, PyramidDefinitionFileName));
        }

        /// <summary>
        /// Uses data/pyramid.xml when it exists; otherwise it looks for channel folders named 0, 1,
        /// 2 and so on, and reads the definition from channel 0.
        /// </summary>
        public static PyramidParameters ReadDefinitionFile(string fileSystemLocation)
        {
            XmlDocument xDoc = new XmlDocument();
            PyramidParameters result = new PyramidParameters();
            string path = Path.Combine(Path.Combine(fileSystemLocation, PyramidDataSubfolder), PyramidDefinitionFileName);
            if (File.Exists(path))
            {
                xDoc.Load(path);
                result.IsMultiChannel = false;
                result.Channels = 1;
            }
            else
            {
                int existedChannelsFolders = 0;
                string[] directories = Directory.GetDirectories(fileSystemLocation);
                // The loop stops at the first missing number or at MaxChannels. Example: folders
                // 0, 1 and 3 give 2 channels.
                for (int channel = 0; channel < MaxChannels && channel == existedChannelsFolders; channel++)
                {
                    foreach (string directory in directories)
                    {
                        // An exact string match, which works because GetDirectories returns paths
                        // built on the same fileSystemLocation.
                        if (directory.Equals(Path.Combine(fileSystemLocation, channel.ToString())))
                        {
                            existedChannelsFolders++;
                            break;
                        }
                    }
                }

                if (existedChannelsFolders > 0)
                {
                    string pathCh0 = Path.Combine(Path.Combine(Path.Combine(fileSystemLocation, "0"), PyramidDataSubfolder), PyramidDefinitionFileName);
                    xDoc.Load(pathCh0);
                    result.Channels = existedChannelsFolders;
                    result.IsMultiChannel = true;
                }
                else
                {
                    // Neither layout was found, so there is nothing to load.
                    throw new InvalidDataException("Invalid path to pyramid definition file.");
                }
            }
            

            // Any failure inside this block, including a missing imageset element or a bad
            // integer, is rethrown as InvalidDataException with the original as inner exception.
            try
            {
                XmlElement xImageSet = xDoc.SelectSingleNode("/*/imageset") as XmlElement;
                result.Levels = int.Parse(xImageSet.GetAttribute("levels"));
                // Defaults to an image at the origin filling width by height, unless a four-part
                // subRect overrides it.
                result.ImagePos = new Point(0, 0);
                result.ImageSize = new Size(int.Parse(xImageSet.GetAttribute("width")), int.Parse(xImageSet.GetAttribute("height")));
                result.TileSize = new Size(int.Parse(xImageSet.GetAttribute("tileWidth")), int.Parse(xImageSet.GetAttribute("tileHeight")));
                // A missing step attribute falls back to DefaultStep.
                if (!string.IsNullOrEmpty(xImageSet.GetAttribute("step")))
                {
                    result.Step = int.Parse(xImageSet.GetAttribute("step"));
                }
                else
                {
                    result.Step = DefaultStep;
                }
                // Turns the stored forward slashes back into the backslashes used by the default
                // template.
                result.FilePathTemplate = xImageSet.GetAttribute("url").Replace('/', '\\');
                string subrect = xImageSet.GetAttribute("subRect");
                if (subrect.Length > 0)
                {
                    char[] dividers = {' '};
                    string[] parts = subrect.Split(dividers);
                    // Example: "100 50 1124 818" gives ImagePos (100,50) and ImageSize 1024x768;
                    // other part counts keep the defaults.
                    if (parts.Length == 4)
                    {
                        int x1 = int.Parse(parts[0]);
                        int y1 = int.Parse(parts[1]);
                        int x2 = int.Parse(parts[2]);
                        int y2 = int.Parse(parts[3]);
                        result.ImagePos = new Point(x1, y1);
                        result.ImageSize = new Size(x2 - x1, y2 - y1);
                    }
                }

                XmlElement xPhysicalSizeX = xDoc.SelectSingleNode("/*/metadata/physicalsize/x") as XmlElement;
                XmlElement xPhysicalSizeY = xDoc.SelectSingleNode("/*/metadata/physicalsize/y") as XmlElement;
                if (xPhysicalSizeX != null && xPhysicalSizeY != null)
                {
                    // Bad metadata numbers are ignored, so PhysicalSize stays unset rather than
                    // failing the whole read.
                    try
                    {
                        SizeLength physicalSize = new SizeLength();
                        physicalSize.Width = new Length(double.Parse(xPhysicalSizeX.InnerText, System.Globalization.NumberStyles.Float), LinearUnit.Meters);
                        physicalSize.Height = new Length(double.Parse(xPhysicalSizeY.InnerText, System.Globalization.NumberStyles.Float), LinearUnit.Meters);
                        result.PhysicalSize = physicalSize;
                    }
                    catch
                    {
                    }
                }
                // The same variables are reused for the pixel size nodes; these values are also
                // read as meters, and errors are ignored the same way.
                xPhysicalSizeX = xDoc.SelectSingleNode("/*/metadata/pixelsize/x") as XmlElement;
                xPhysicalSizeY = xDoc.SelectSingleNode("/*/metadata/pixelsize/y") as XmlElement;
                if (xPhysicalSizeX != null && xPhysicalSizeY != null)
                {
                    try
                    {
                        SizeLength pixelSize = new SizeLength();
                        pixelSize.Width = new Length(double.Parse(xPhysicalSizeX.InnerText, System.Globalization.NumberStyles.Float), LinearUnit.Meters);
                        pixelSize.Height = new Length(double.Parse(xPhysicalSizeY.InnerText, System.Globalization.NumberStyles.Float), LinearUnit.Meters);
                        result.PixelSize = pixelSize;
                    }
                    catch
                    {
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Invalid definition file.", e);
            }
        }


        

        /// <summary>
        /// Fills placeholders in the embedded HDView_htm template, writes HDView.htm to the root,
        /// and copies the viewer's images and script into the HDView subfolder.
        /// </summary>
        private void CreateViewerFiles(string fileSystemLocation, string pathToPyramidFile)
        {
            string viewerText = Rendario.Applications.Common.Pyramid.Properties.Resources.HDView_htm;
            viewerText = viewerText.Replace("__resourcesFolder__", HDViewSubfolder);
            // The path to the definition file is relative and uses '/', as the viewer expects.
            viewerText = viewerText.Replace("__pyramidFile__", pathToPyramidFile + "/" + PyramidDefinitionFileName);
            viewerText = viewerText.Replace("__pixelSize__", string.Format("{0} x {1}", ImageSize.Width, ImageSize.Height));
            // Physical size is filled only when it is set and its width is positive; otherwise the
            // text is blank and both dimensions are 0.
            if (PhysicalSize != null && PhysicalSize.Width > 0.0)
            {
                viewerText = viewerText.Replace("__physicalSize__", string.Format("{0} x {1}", PhysicalSize.Width.ToString("G4"), (PhysicalSize.Height.ToString("G4"))));
                // Dimensions are given in micrometers to four decimals.
                viewerText = viewerText.Replace("__physicalWidth__", (PhysicalSize.Width.GetValue(LinearUnit.Micrometers)).ToString("F4"));
                viewerText = viewerText.Replace("__physicalHeight__", (PhysicalSize.Height.GetValue(LinearUnit.Micrometers)).ToString("F4"));
            }
            else
            {
                viewerText = viewerText.Replace("__physicalSize__", "");
                viewerText = viewerText.Replace("__physicalWidth__", "0");
                viewerText = viewerText.Replace("__physicalHeight__", "0");
            }

            string resourcesDir = Path.Combine(fileSystemLocation, HDViewSubfolder);
            if (!Directory.Exists(resourcesDir))
            {
                Directory.CreateDirectory(resourcesDir);
            }

            // append is false, so an existing viewer page is overwritten, in UTF-8.
            using (StreamWriter sw = new StreamWriter(Path.Combine(fileSystemLocation, "HDView.htm"), false, System.Text.Encoding.UTF8))
            {
                sw.Write(viewerText);
                sw.Close();
            }

            // Manifest names are built from this type's namespace plus the Resources folder and
            // the file name.
            SaveResourceToFile(GetType().Namespace + ".Resources.rendario.png", Path.Combine(resourcesDir, "rendario.png"));
            SaveResourceToFile(GetType().Namespace + ".Resources.scale.png", Path.Combine(resourcesDir, "scale.png"));
            SaveResourceToFile(GetType().Namespace + ".Resources.HDView2.js", Path.Combine(resourcesDir, "HDView2.js"));
        }

        /// <summary>
        /// File.Create truncates any existing file before the resource stream is copied into it.
        /// </summary>
        private void SaveResourceToFile(string resourceName, string fileName)
        {
            using (Stream input = GetType().Assembly.GetManifestResourceStream(resourceName))
            using (Stream output = File.Create(fileName))
                CopyStream(input, output);
        }

        private static void CopyStream(Stream input, Stream output)
        {
            // Copies through an 8 KB buffer until Read returns 0, which marks the end of the
            // input.
            byte[] buffer = new byte[8 * 1024];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }

        /// <summary>
        /// Value holder filled by ReadDefinitionFile; Load uses its geometry, step, template and
        /// the two metadata sizes.
        /// </summary>
        public class PyramidParameters
        {
            public int Levels
            {
                get;
                set;
            }
            public Point ImagePos
            {
                get;
                set;
            }
            public Size ImageSize
            {
                get;
                set;
            }
            public Size TileSize
            {
                get;
                set;
            }
            public string FilePathTemplate
            {
                get;
                set;
            }
            public int Step
            {
                get;
                set;
            }
            public Rendario.Types.SizeLength PixelSize
            {
                get;
                set;
            }
            public Rendario.Types.SizeLength PhysicalSize
            {
                get;
                set;
            }
            public bool IsMultiChannel
            {
                get;
                set;
            }
            /// <summary>
            /// Number of consecutive numbered channel folders found, or 1 when the single-channel
            /// definition file exists.
            /// </summary>
            public int Channels
            {
                get;
                set;
            }
        }
    }
}

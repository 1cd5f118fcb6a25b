/*
 * Stores an image as a pyramid of fixed-size tiles: level maxLevel holds full resolution, and each
 * level above it shrinks the image by pyramidStep in each direction, so one tile covers
 * pyramidStep × pyramidStep tiles of the next level. A tile keeps its own address, the region it
 * covers in full-resolution image coordinates and a matrix into its own pixels, and it creates its
 * child tiles on demand instead of holding them. New pixels are written at the target level first,
 * and each parent is then rebuilt from its freshly updated children; reading, painting,
 * invalidation and deletion walk down the same tree. Tile bitmaps are fetched, saved, queued,
 * invalidated and deleted through the shared ITileImageProvider, and each fetched bitmap is held
 * under a lock while its pixels are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Rendario.Common.Cache;

using Drawing = System.Drawing;
using Media = System.Windows.Media;

namespace Rendario.Applications.Common.Pyramid
{
	/// <summary>
	/// Represents a tile in a pyramid structure that consists of several scaled instances of the same
	/// image.
	/// </summary>
	internal class PyramidTile
	{
		/// <summary>
		/// Fallback attributes for PaintRegion when the caller passes none. Clamp wrap mode stops
		/// GDI+ from sampling wrapped pixels from the opposite edge when it interpolates at tile
		/// borders.
		/// </summary>
		private static readonly Drawing.Imaging.ImageAttributes DrawAttributes;

		/// <summary>
		/// Address of this tile: its level, plus its column and row among the tiles of that level.
		/// </summary>
		private int level;
		private int column;
		private int row;
		/// <summary>
		/// Level that holds the image at full resolution. Children is empty at this level, which
		/// ends the recursions that walk down through Children.
		/// </summary>
		private int maxLevel;

		private System.Drawing.Size wholeImageSize;
		/// <summary>
		/// Pixel size of each tile bitmap. Children receive the same value unchanged.
		/// </summary>
		private System.Drawing.Size tileSize;
		/// <summary>
		/// Number of child tiles per axis, so a tile has pyramidStep squared children.
		/// </summary>
		private int pyramidStep;

		/// <summary>
		/// Area of the full-resolution image that this tile covers, measured in full-resolution
		/// pixels.
		/// </summary>
		private Drawing.Rectangle imageRegion;
		/// <summary>
		/// Maps full-resolution image coordinates into this tile's own pixel coordinates. Several
		/// methods share it and lock on it around TransformPoints.
		/// </summary>
		private Drawing.Drawing2D.Matrix drawMatrix;

		/// <summary>
		/// Storage for this tile's bitmaps, addressed by level, column and row. It is passed
		/// unchanged to each child.
		/// </summary>
		private readonly ITileImageProvider imageProvider;

		/// <summary>
		/// Initializes the <see cref="PyramidTile"/> class.
		/// </summary>
		static PyramidTile()
		{
			PyramidTile.DrawAttributes = new Drawing.Imaging.ImageAttributes();
			PyramidTile.DrawAttributes.SetWrapMode(Drawing.Drawing2D.WrapMode.Clamp);
		}

		/// <summary>
		/// Gets the children in the pyramid tree of tiles.
		/// </summary>
		/// <value>
		/// A collection of child tiles.
		/// </value>
		private List<PyramidTile> Children
		{
			get
			{
				// A new list of new tile objects is built on each read. Callers that read Children
				// repeatedly therefore get separate instances that address the same stored images.
				List<PyramidTile> output = new List<PyramidTile>();

				// At the full-resolution level there are no children, and the list stays empty.
				if (this.level != this.maxLevel)
				{
					for (int i = 0; i < this.pyramidStep; i++)
					{
						for (int j = 0; j < this.pyramidStep; j++)
						{
							// Child (i, j) sits one level down at column column*step+i and row
							// row*step+j. With step 2, tile (3, 1) has children in columns 6–7 and
							// rows 2–3.
							PyramidTile newTile = new PyramidTile(this.level + 1, this.column * this.pyramidStep + i, this.row * this.pyramidStep + j, this.maxLevel, this.pyramidStep, this.wholeImageSize, this.tileSize, this.imageProvider);
							output.Add(newTile);
						}
					}
				}

				return output;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PyramidTile"/> class.
		/// </summary>
		/// <param name="level">The level.</param>
		/// <param name="column">The column.</param>
		/// <param name="row">The row.</param>
		/// <param name="maxLevel">The maximum level.</param>
		/// <param name="step">The step.</param>
		/// <param name="wholeImageSize">Size of the whole image.</param>
		/// <param name="tileSize">Size of the tile.</param>
		/// <param name="imageProvider">The image provider.</param>
		public PyramidTile(int level, int column, int row, int maxLevel, int step, System.Drawing.Size wholeImageSize, System.Drawing.Size tileSize, ITileImageProvider imageProvider)
		{
			this.level = level;
			this.column = column;
			this.row = row;
			this.wholeImageSize = wholeImageSize;
			this.tileSize = tileSize;
			this.pyramidStep = step;
			this.imageProvider = imageProvider;
			this.maxLevel = maxLevel;

			// Fraction of full resolution at this level, (1/step)^(maxLevel-level). For example,
			// step 2, maxLevel 3 and level 1 give 0.25; at maxLevel the value is 1.
			float scaleFactor = (float)Math.Pow(1.0 / step, maxLevel - level);
			// Starts from the tile's rectangle in its own level's pixel grid, then divides by the
			// scale to get full-resolution coordinates.
			this.imageRegion = new Drawing.Rectangle(column * tileSize.Width, row * tileSize.Height, tileSize.Width, tileSize.Height);
			// With 256-pixel tiles and scale 0.25, column 1 becomes X 1024 with width 1024, so the
			// tile covers full-resolution pixels 1024 to 2047. Convert.ToInt32 rounds halves to
			// even when the division is not exact.
			this.imageRegion.X = Convert.ToInt32(this.imageRegion.X / scaleFactor);
			this.imageRegion.Y = Convert.ToInt32(this.imageRegion.Y / scaleFactor);
			this.imageRegion.Width = Convert.ToInt32(this.imageRegion.Width / scaleFactor);
			this.imageRegion.Height = Convert.ToInt32(this.imageRegion.Height / scaleFactor);

			this.drawMatrix = new Drawing.Drawing2D.Matrix();
			this.drawMatrix.Scale(scaleFactor, scaleFactor);
			// Prepending the translation makes the matrix subtract imageRegion's origin first and
			// scale afterwards. In the example above, full-resolution point (1536, 0) maps to tile
			// pixel (128, 0).
			this.drawMatrix.Translate(-this.imageRegion.X, -this.imageRegion.Y, Drawing.Drawing2D.MatrixOrder.Prepend);
		}
		
		private void UpdateTileParameters(int level, int column, int row, int maxLevel, int step, System.Drawing.Size wholeImageSize)
		{
			// Repositions this tile by recomputing imageRegion and drawMatrix the same way the
			// constructor does. The scale comes from the step and maxLevel arguments, the stored
			// tileSize is reused, and the pyramidStep and maxLevel fields are not changed.
			this.level = level;
			this.column = column;
			this.row = row;
			this.wholeImageSize = wholeImageSize;

			float scaleFactor = (float)Math.Pow(1.0 / step, maxLevel - level);
			this.imageRegion = new Drawing.Rectangle(column * this.tileSize.Width, row * this.tileSize.Height, this.tileSize.Width, this.tileSize.Height);
			this.imageRegion.X = Convert.ToInt32(this.imageRegion.X / scaleFactor);
			this.imageRegion.Y = Convert.ToInt32(this.imageRegion.Y / scaleFactor);
			this.imageRegion.Width = Convert.ToInt32(this.imageRegion.Width / scaleFactor);
			this.imageRegion.Height = Convert.ToInt32(this.imageRegion.Height / scaleFactor);

			this.drawMatrix = new Drawing.Drawing2D.Matrix();
			this.drawMatrix.Scale(scaleFactor, scaleFactor);
			this.drawMatrix.Translate(-this.imageRegion.X, -this.imageRegion.Y, Drawing.Drawing2D.MatrixOrder.Prepend);
		}

		/// <summary>
		/// Gets the size of the tile in picture coordinates.
		/// </summary>
		/// <param name="levels">The level.</param>
		/// <param name="step">The step.</param>
		/// <returns>The size of a tile</returns>
		public Drawing.Size GetSizeInImageCoordinates(int levels, int step)
		{
			// Ratio between full-resolution pixels and this level's pixels when levels is the
			// number of levels. For example, levels 4, level 1 and step 2 give 2^2 = 4, so a
			// 256-pixel tile spans 1024 image pixels, the same width imageRegion gets when
			// maxLevel is 3.
			double scaleFactor = Math.Pow(step, levels - this.level - 1);
			// Halves are rounded away from zero.
			return new Drawing.Size((int)Math.Round(this.tileSize.Width * scaleFactor, MidpointRounding.AwayFromZero), (int)Math.Round(this.tileSize.Height * scaleFactor, MidpointRounding.AwayFromZero));
		}

		/// <summary>
		/// Draws the specified image on the target <paramref name="destRect">destination</paramref>.
		/// </summary>
		public void DrawImage(Image sourceImage, Drawing.Rectangle destRect, int maxLevel, PyramidTile parentTile)
		{
			// Tiles below the requested level do nothing.
			if (this.level > maxLevel)
			{
				return;
			}

			// The image is converted to a BitmapSource only when this tile's region touches
			// destRect; the BitmapSource overload then does the recursion.
			if (this.imageRegion.IntersectsWith(destRect))
			{
				BitmapSource bitmapSource = Utilities.GetBitmapSource(sourceImage);
				this.DrawImage(bitmapSource, destRect, maxLevel, parentTile);
			}
		}

		/// <summary>
		/// Draws the accumulated image based on the current tile image (if available) and the child tiles.
		/// </summary>
		/// <param name="updateRect">The update rect.</param>
		private void DrawFromChildTiles(Drawing.Rectangle updateRect)
		{
			// updateRect is in full-resolution coordinates. Its two corners are moved into this
			// tile's pixels so they can be compared with the child slots below.
			Drawing.Point[] imagePoints = new Drawing.Point[] { new Drawing.Point(updateRect.X, updateRect.Y), new Drawing.Point(updateRect.Right, updateRect.Bottom) };
			lock(this.drawMatrix)
			{
				this.drawMatrix.TransformPoints(imagePoints);
			}

			Drawing.Rectangle transformedUpdateRect = new Drawing.Rectangle(imagePoints[0].X, imagePoints[0].Y, imagePoints[1].X - imagePoints[0].X, imagePoints[1].Y - imagePoints[0].Y);

			// Each child is drawn into a slot of tileSize/step pixels. With 256-pixel tiles and
			// step 2, each of the four children fills a 128×128 quarter.
			int childTileWidth = this.tileSize.Width / this.pyramidStep;
			int childTileHeight = this.tileSize.Height / this.pyramidStep;
			Drawing.Rectangle childTileRect = new Drawing.Rectangle(0, 0, childTileWidth, childTileHeight);
			// Subtracting these first child indices from a child's address gives its slot index.
			// For example, child column 7 under column 3 with step 2 is slot 1, at offset 128.
			int firstChildRow = this.row * this.pyramidStep;
			int firstChildColumn = this.column * this.pyramidStep;
			// The parent image stays locked for the whole loop, and each child image is locked
			// inside it, so the lock order here is parent before child.
			using(Reference<Drawing.Bitmap> nativeImageRef = this.imageProvider.GetImage(this.level, this.column, this.row))
			{
				Drawing.Bitmap nativeImage = nativeImageRef.Resource;
				lock(nativeImage)
				{
					foreach (PyramidTile child in this.Children)
					{
						Drawing.Rectangle destChildTileRect = childTileRect;
						destChildTileRect.Offset((child.column - firstChildColumn) * childTileWidth, (child.row - firstChildRow) * childTileHeight);
						// Only children whose slot overlaps the update area are rescaled; the
						// other slots keep the pixels already in the parent image.
						if (transformedUpdateRect.IntersectsWith(destChildTileRect))
						{
							using(Reference<Drawing.Bitmap> childImageRef = this.imageProvider.GetImage(child.level, child.column, child.row))
							{
								Drawing.Bitmap childImage = childImageRef.Resource;
								lock (childImage)
								{
									// The child's raw pixels go to the provider, which returns
									// them scaled to the slot size. The bits are unlocked in
									// finally even if scaling throws.
									Drawing.Imaging.BitmapData bitmapData = childImage.LockBits(new Drawing.Rectangle(0, 0, childImage.Width, childImage.Height), Drawing.Imaging.ImageLockMode.ReadOnly, childImage.PixelFormat);
									BitmapSource childImageWpf;
									try
									{
										childImageWpf = this.imageProvider.PixelsToScaledBitmapSource(new Drawing.Size(bitmapData.Width, bitmapData.Height), destChildTileRect.Size, Utilities.ConvertPixelFormat(bitmapData.PixelFormat), bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride, childImage.Palette);
									}
									finally
									{
										childImage.UnlockBits(bitmapData);
									}

									// Only the slot is locked for writing, so the copy lands at
									// the slot's offset inside the parent bitmap.
									Drawing.Imaging.BitmapData data = nativeImage.LockBits(destChildTileRect, Drawing.Imaging.ImageLockMode.WriteOnly, nativeImage.PixelFormat);
									try
									{
										// Int32Rect.Empty copies the whole scaled child, which was
										// requested at exactly the slot's size, so it matches the
										// locked region.
										childImageWpf.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
									}
									finally
									{
										nativeImage.UnlockBits(data);
									}
								}
							}
						}
					}

					// The parent is saved once, after all overlapping children are merged and
					// while it is still locked.
					this.imageProvider.SaveImage(nativeImage, this.level, this.column, this.row);
				}
			}
		}

		/// <summary>
		/// Draws the bitmap source in the tile, using its image transformation logic.
		/// </summary>
		private void DrawBitmapSource(BitmapSource bitmapSource, Drawing.Rectangle destRect)
		{
			// destRect is where bitmapSource lies in full-resolution coordinates; transforming it
			// gives the same placement in this tile's pixels.
			Drawing.Point[] imagePoints = new Drawing.Point[] { new Drawing.Point(destRect.X, destRect.Y), new Drawing.Point(destRect.Right, destRect.Bottom) };
			lock(this.drawMatrix)
			{
				this.drawMatrix.TransformPoints(imagePoints);
			}

			Drawing.Rectangle transformedDestRect = new Drawing.Rectangle(imagePoints[0].X, imagePoints[0].Y, imagePoints[1].X - imagePoints[0].X, imagePoints[1].Y - imagePoints[0].Y);

			Drawing.Rectangle srcRect = new Drawing.Rectangle(0, 0, this.tileSize.Width, this.tileSize.Height);
			Drawing.Rectangle intersectRect = srcRect;
			// Clips the placement to the tile's bounds. For example, at full resolution with
			// imageRegion (256, 0, 256, 256), destRect (200, 100, 100, 50) becomes (-56, 100, 100,
			// 50), and the clip is (0, 100, 44, 50).
			intersectRect.Intersect(transformedDestRect);
			if (intersectRect.Width > 0 && intersectRect.Height > 0)
			{
				Drawing.Rectangle intersectSrcRect = intersectRect;
				// Shifts the clip back into source coordinates. In the example it becomes (56, 0,
				// 44, 50), so source columns 56–99 land in tile columns 0–43.
				intersectSrcRect.Offset(-transformedDestRect.X, -transformedDestRect.Y);
				// Below full resolution the source is first scaled to this tile's level, so its
				// pixels line up with transformedDestRect.
				if (this.level < this.maxLevel)
				{
					bitmapSource = PyramidTile.GetScaledSource(transformedDestRect, bitmapSource);
				}
				using(Reference<Drawing.Bitmap> nativeImageRef = this.imageProvider.GetImage(this.level, this.column, this.row))
				{
					Drawing.Bitmap nativeImage = nativeImageRef.Resource;
					lock (nativeImage)
					{
						Media.PixelFormat pf = Utilities.ConvertPixelFormat(nativeImage.PixelFormat);
						BitmapSource bitmapSourceToUse;
						// The source is converted only when the formats differ, because the raw
						// copy below writes bytes in the native bitmap's own layout.
						if (pf == bitmapSource.Format)
						{
							bitmapSourceToUse = bitmapSource;
						}
						else
						{
							bitmapSourceToUse = new FormatConvertedBitmap(bitmapSource, pf, null, 0.0);
						}

						// Locking only intersectRect makes Scan0 point at the clip's top-left
						// corner inside the tile.
						Drawing.Imaging.BitmapData data = nativeImage.LockBits(intersectRect, Drawing.Imaging.ImageLockMode.WriteOnly, nativeImage.PixelFormat);
						try
						{
							bitmapSourceToUse.CopyPixels(new Int32Rect(intersectSrcRect.X, intersectSrcRect.Y, intersectSrcRect.Width, intersectSrcRect.Height), data.Scan0, data.Stride * data.Height, data.Stride);
						}
						finally
						{
							nativeImage.UnlockBits(data);
						}

						// The tile is persisted while its bitmap is still held under the lock.
						this.imageProvider.SaveImage(nativeImage, this.level, this.column, this.row);							
					}
				}
			}
		}

		/// <summary>
		/// Renews the image.
		/// </summary>
		/// <param name="destRect">The dest rect.</param>
		/// <param name="maxLevel">The maximum level.</param>
		public void RenewImage(Drawing.Rectangle destRect, int maxLevel)
		{
			// Rebuilds the tiles covering destRect without new source pixels. Children are renewed
			// first and each parent is then reassembled from them, so changes move upward level by
			// level.
			if (this.level > maxLevel)
			{
				return;
			}

			if (this.imageRegion.IntersectsWith(destRect))
			{
				if (this.level < maxLevel)
				{
					foreach (PyramidTile child in this.Children)
					{
						child.RenewImage(destRect, maxLevel);
					}

					this.DrawFromChildTiles(destRect);
				}
				else
				{
					// When maxLevel equals the stored full-resolution level, Children is empty
					// here, so this call only loads and re-saves the tile's existing image.
					this.DrawFromChildTiles(destRect);
				}
			}
		}

		/// <summary>
		/// Draws the specified image on the target <paramref name="destRect">destination</paramref>.
		/// </summary>
		public void DrawImage(BitmapSource bitmapSource, Drawing.Rectangle destRect, int maxLevel, PyramidTile parentTile)
		{
			if (this.level > maxLevel)
			{
				return;
			}

			if (this.imageRegion.IntersectsWith(destRect))
			{
				// Above the target level, every child is drawn first and this tile is then rebuilt
				// from the children. Reversing the order would build the parent from children that
				// do not yet hold the new pixels.
				if (this.level < maxLevel)
				{
					foreach (PyramidTile child in this.Children)
					{
						child.DrawImage(bitmapSource, destRect, maxLevel, this);
					}

					this.DrawFromChildTiles(destRect);
				}
				else
				{
					// At the target level the source pixels themselves are written into this tile.
					this.DrawBitmapSource(bitmapSource, destRect);
				}
			}
		}

		/// <summary>
		/// Copies the specified source rectangle into a new image.
		/// </summary>
		/// <param name="output">The new image.</param>
		/// <param name="srcRect">The source rectangle.</param>
		/// <param name="maxLevel">The maximum level.</param>
		public void CopyTo(WriteableBitmap output, Drawing.Rectangle srcRect, int maxLevel)
		{
			if (this.level > maxLevel)
			{
				return;
			}
			// Recursion goes down to the target level without testing imageRegion; each tile at
			// that level tests overlap itself after transforming srcRect.
			if (this.level < maxLevel)
			{
				foreach (PyramidTile child in this.Children)
				{
					child.CopyTo(output, srcRect, maxLevel);
				}
			}
			else
			{
				Drawing.Point[] imagePoints = new Drawing.Point[] { new Drawing.Point(srcRect.X, srcRect.Y), new Drawing.Point(srcRect.Right, srcRect.Bottom) };
				lock(this.drawMatrix)
				{
					this.drawMatrix.TransformPoints(imagePoints);
				}

				Drawing.Rectangle transformedSrcRect = new Drawing.Rectangle(imagePoints[0].X, imagePoints[0].Y, imagePoints[1].X - imagePoints[0].X, imagePoints[1].Y - imagePoints[0].Y);
				// Output pixels per tile pixel on each axis. For example, an output 500 pixels
				// wide for a srcRect spanning 1000 tile pixels gives 0.5.
				double zoom = (double)output.PixelWidth / transformedSrcRect.Width;
				double zoomY = (double)output.PixelHeight / transformedSrcRect.Height;

				Drawing.Rectangle tileRect = new Drawing.Rectangle(0, 0, this.tileSize.Width, this.tileSize.Height);
				Drawing.Rectangle intersectionRect = tileRect;
				intersectionRect.Intersect(transformedSrcRect);
				if (intersectionRect.Width > 0 && intersectionRect.Height > 0)
				{
					Drawing.Rectangle intersectionSrcRect = intersectionRect;
					// The part of the tile that falls in srcRect, relative to srcRect's top-left
					// corner, still measured in tile pixels.
					intersectionSrcRect.Offset(-transformedSrcRect.X, -transformedSrcRect.Y);
					Drawing.Rectangle destRect = new Drawing.Rectangle();
					destRect.X = (int)(intersectionSrcRect.X * zoom);
					destRect.Y = (int)(intersectionSrcRect.Y * zoomY);
					// Width and height come from scaling both edges and subtracting, so
					// neighbouring tiles share their truncated edges and leave no gap. For
					// example, zoom 0.5, X 100 and width 51 give X 50 and width 75 - 50 = 25.
					destRect.Width = (int)((intersectionSrcRect.X + intersectionSrcRect.Width) * zoom) - destRect.X;
					destRect.Height = (int)((intersectionSrcRect.Y + intersectionSrcRect.Height) * zoomY) - destRect.Y;

					using(Reference<Drawing.Bitmap> nativeImageRef = this.imageProvider.GetImage(this.level, this.column, this.row))
					{
						Drawing.Bitmap nativeImage = nativeImageRef.Resource;
						lock (nativeImage)
						{
							BitmapSource bitmapSource = Utilities.GetBitmapSource(nativeImage);

							// The tile is cropped to its visible part before scaling, so only that
							// part is resampled.
							CroppedBitmap cropped = new CroppedBitmap(bitmapSource, new Int32Rect(intersectionRect.X, intersectionRect.Y, intersectionRect.Width, intersectionRect.Height));

							// The tiny addition keeps the scaled size from landing just under
							// destRect's size through floating-point error.
							double scaleX = (destRect.Width + 0.000001) / cropped.PixelWidth;
							double scaleY = (destRect.Height + 0.000001) / cropped.PixelHeight;
							ScaleTransform transform = new ScaleTransform(scaleX, scaleY);
							TransformedBitmap transformedSource = new TransformedBitmap(cropped, transform);

							Media.PixelFormat pf = output.Format;
							BitmapSource bitmapSourceToUse;
							// The pixels are converted to the output's format only when they
							// differ, since WritePixels takes bytes in the output's layout.
							if (pf == transformedSource.Format)
							{
								bitmapSourceToUse = transformedSource;
							}
							else
							{
								bitmapSourceToUse = new FormatConvertedBitmap(transformedSource, pf, null, 0.0);
							}

							// Rows are packed with no padding, and the same stride is passed to
							// both CopyPixels and WritePixels.
							int stride = bitmapSourceToUse.PixelWidth * (bitmapSourceToUse.Format.BitsPerPixel / 8);
							byte[] pixels = new byte[stride * bitmapSourceToUse.PixelHeight];
							bitmapSourceToUse.CopyPixels(pixels, stride, 0);
							// The write is placed at destRect's corner and sized from the
							// transformed bitmap, so its pixel count matches the buffer filled
							// from it.
							output.WritePixels(new Int32Rect(destRect.X, destRect.Y, transformedSource.PixelWidth, transformedSource.PixelHeight), pixels, stride, 0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies the specified source rectangle into a new image at full image resolution. The source
		/// image will be stretched if the source rectangle does not fit on the source image resolution,
		/// as determined by the <paramref name="maxLevel"/> parameter.
		/// </summary>
		/// <param name="output">The output.</param>
		/// <param name="srcRect">The source rectangle.</param>
		/// <param name="maxLevel">The maximum level.</param>
		public void CopyFullResTo(WriteableBitmap output, Drawing.Rectangle srcRect, int maxLevel)
		{
			if (this.level > maxLevel)
			{
				return;
			}
			if (this.level < maxLevel)
			{
				foreach (PyramidTile child in this.Children)
				{
					child.CopyFullResTo(output, srcRect, maxLevel);
				}
			}
			else
			{
				Drawing.Point[] imagePoints = new Drawing.Point[] { new Drawing.Point(srcRect.X, srcRect.Y), new Drawing.Point(srcRect.Right, srcRect.Bottom) };
				lock(this.drawMatrix)
				{
					this.drawMatrix.TransformPoints(imagePoints);
				}

				// srcRect is mapped into this tile's pixels. When maxLevel is the stored
				// full-resolution level the scale is 1, so this is only a shift.
				Drawing.Rectangle transformedSrcRect = new Drawing.Rectangle(imagePoints[0].X, imagePoints[0].Y, imagePoints[1].X - imagePoints[0].X, imagePoints[1].Y - imagePoints[0].Y);

				Drawing.Rectangle tileRect = new Drawing.Rectangle(0, 0, this.tileSize.Width, this.tileSize.Height);
				Drawing.Rectangle intersectionRect = tileRect;
				intersectionRect.Intersect(transformedSrcRect);
				if (intersectionRect.Width > 0 && intersectionRect.Height > 0)
				{
					Drawing.Rectangle intersectionSrcRect = intersectionRect;
					// Offsetting by the transformed srcRect origin gives the output position,
					// because output is written 1:1 with no zoom. For example, a clip at (0, 40)
					// with srcRect mapped to (-56, 10) lands at (56, 30) in output.
					intersectionSrcRect.Offset(-transformedSrcRect.X, -transformedSrcRect.Y);
					using(Reference<Drawing.Bitmap> nativeImageRef = this.imageProvider.GetImage(this.level, this.column, this.row))
					{
						Drawing.Bitmap nativeImage = nativeImageRef.Resource;
						lock (nativeImage)
						{
							Media.PixelFormat pf = output.Format;
							BitmapSource bitmapSource = Utilities.GetBitmapSource(nativeImage);
							BitmapSource bitmapSourceToUse;
							// The pixels are converted before cropping, so the stride below uses
							// the output's bits per pixel.
							if (pf == bitmapSource.Format)
							{
								bitmapSourceToUse = bitmapSource;
							}
							else
							{
								bitmapSourceToUse = new FormatConvertedBitmap(bitmapSource, pf, null, 0.0);
							}

							CroppedBitmap cropped = new CroppedBitmap(bitmapSourceToUse, new Int32Rect(intersectionRect.X, intersectionRect.Y, intersectionRect.Width, intersectionRect.Height));

							// Rows are packed with no padding; this stride sizes the buffer and is
							// used by both the copy and the write.
							int stride = cropped.PixelWidth * (bitmapSourceToUse.Format.BitsPerPixel / 8);
							byte[] pixels = new byte[stride * cropped.PixelHeight];
							cropped.CopyPixels(pixels, stride, 0);
							output.WritePixels(new Int32Rect(intersectionSrcRect.X, intersectionSrcRect.Y, intersectionSrcRect.Width, intersectionSrcRect.Height), pixels, stride, 0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Notifies the image provider that the image changed inside the specified rectangle.
		/// </summary>
		/// <param name="rect">The rect.</param>
		public void ImageChanged(Drawing.Rectangle rect)
		{
			// An empty rect means the whole image changed, so every tile beneath this one is
			// notified; otherwise only tiles overlapping rect are. Children are notified before
			// this tile, down to the full-resolution level where Children is empty.
			if (rect.IsEmpty || this.imageRegion.IntersectsWith(rect))
			{
				foreach (PyramidTile child in this.Children)
				{
					child.ImageChanged(rect);
				}

				this.imageProvider.ImageChanged(this.level, this.column, this.row);
			}
		}

		/// <summary>
		/// Gets the scaled source.
		/// </summary>
		/// <param name="targetRect">The target rect.</param>
		/// <param name="bitmapSource">The source.</param>
		/// <returns>A bitmap source</returns>
		private static TransformedBitmap GetScaledSource(Drawing.Rectangle targetRect, BitmapSource bitmapSource)
		{
			TransformedBitmap scaled = new TransformedBitmap();
			scaled.BeginInit();
			scaled.Source = bitmapSource;
			// Scales each axis independently so the result has targetRect's pixel size. For
			// example, a 512×512 source for a 128×128 target uses 0.25 on both axes.
			scaled.Transform = new ScaleTransform((double)targetRect.Width / bitmapSource.PixelWidth, (double)targetRect.Height / bitmapSource.PixelHeight);
			scaled.EndInit();
			return scaled;
		}

		/// <summary>
		/// Paints this tile and its child tiles if they need to be painted to achieve an optimal (or desired) level of zoom.
		/// </summary>
		/// <param name="optimalLevel">The optimal level.</param>
		/// <param name="srcRect">The source rectangle.</param>
		/// <param name="destRect">The destination rectangle.</param>
		/// <param name="gfx">The graphics context.</param>
		/// <param name="imageAttributes">The image attributes.</param>
		/// <param name="regionsNotPainted">The regions not painted.</param>
		/// <param name="enableLoResFallback">if set to <c>true</c>, areas whose tiles are not cached are painted from coarser cached tiles.</param>
		/// <returns>
		///       <c>true</c> if the target optimal level has been reached, otherwise, <c>false</c>.
		/// </returns>
		public bool Paint(int optimalLevel, Drawing.Rectangle srcRect, Drawing.Rectangle destRect, Drawing.Graphics gfx, ImageAttributes imageAttributes, List<Drawing.Rectangle> regionsNotPainted, bool enableLoResFallback)
		{
			// The three points are the upper-left, upper-right and lower-left corners, which is
			// the parallelogram form GDI+ uses for destination points.
			return this.Paint(optimalLevel, srcRect, new Drawing.PointF[] { new Drawing.PointF(destRect.X, destRect.Y), new Drawing.PointF(destRect.X + destRect.Width, destRect.Y), new Drawing.PointF(destRect.X, destRect.Y + destRect.Height) }, gfx, imageAttributes, regionsNotPainted, enableLoResFallback);
		}

		/// <summary>
		/// Paints this tile and its child tiles if they need to be painted to achieve an optimal (or desired) level of zoom.
		/// </summary>
		/// <param name="destPoints">The destination points.</param>
		/// <param name="imageAttributes">The image attributes.</param>
		/// <returns>
		///       <c>true</c> if the target optimal level has been reached, otherwise, <c>false</c>.
		/// </returns>
		public bool Paint(int optimalLevel, Drawing.Rectangle srcRect, Drawing.PointF[] destPoints, Drawing.Graphics gfx, ImageAttributes imageAttributes, List<Drawing.Rectangle> regionsNotPainted, bool enableLoResFallback)
		{
			bool optimalLevelReached = false;

			// Tiles whose image is Undefined are treated like tiles outside srcRect: nothing is
			// drawn, and true is returned.
			ImageCacheState cacheState = this.imageProvider.CheckImage(this.level, this.column, this.row);
			if (this.imageRegion.IntersectsWith(srcRect) && cacheState != ImageCacheState.Undefined)
			{
				Drawing.Rectangle intersection = this.imageRegion;
	
				intersection.Intersect(srcRect);

				// Maps srcRect, in full-resolution coordinates, onto the destination
				// parallelogram, so the visible part of this tile can be placed in client space.
				Drawing.Drawing2D.Matrix visibleImageMatrix = new Drawing.Drawing2D.Matrix(srcRect, destPoints);
				Drawing.PointF[] relativeDestPoints = new Drawing.PointF[]
				{
					new Drawing.PointF(intersection.X, intersection.Y),
					new Drawing.PointF(intersection.Right, intersection.Y),
					new Drawing.PointF(intersection.Right, intersection.Bottom),
					new Drawing.PointF(intersection.X, intersection.Bottom)
				};
				visibleImageMatrix.TransformPoints(relativeDestPoints);
				visibleImageMatrix.Dispose();
				// Client-space rectangle of the current clip, expressed as a polygon for the
				// overlap test.
				Drawing.PointF[] clipPolygon = new Drawing.PointF[]
				{
					new Drawing.PointF(gfx.VisibleClipBounds.X, gfx.VisibleClipBounds.Y),
					new Drawing.PointF(gfx.VisibleClipBounds.Right, gfx.VisibleClipBounds.Y),
					new Drawing.PointF(gfx.VisibleClipBounds.Right, gfx.VisibleClipBounds.Bottom),
					new Drawing.PointF(gfx.VisibleClipBounds.X, gfx.VisibleClipBounds.Bottom)
				};

				// Polygon intersection operations are expensive - don't do them unless really needed.
				if (!Utilities.ArePolygonsIntersecting(relativeDestPoints, clipPolygon))
				{
					// A tile that lands completely outside the clip needs no work and counts as
					// done.
					return true;
				}

				// Entries that children append after this count are regions they could not paint.
				// Remembering the count lets this tile find and handle exactly those entries.
				int rectsInUpdateRegion = regionsNotPainted.Count;
				if (optimalLevel > this.level)
				{
					// Children are painted first, so this tile only has to fill what they report
					// through regionsNotPainted.
					foreach (PyramidTile child in Children)
					{
						child.Paint(optimalLevel, srcRect, destPoints, gfx, imageAttributes, regionsNotPainted, enableLoResFallback);		
					}
				}
				{
					if (enableLoResFallback)
					{
						// A cached tile paints here when its children left holes, or when this
						// tile is itself at the target level.
						if ((regionsNotPainted.Count > rectsInUpdateRegion || optimalLevel == this.level) && cacheState == ImageCacheState.Cached)
						{
							using (Reference<Drawing.Bitmap> nativeImage = imageProvider.GetImage(level, column, row))
							{
								lock (nativeImage.Resource)
								{
									// draw this tile instead
									if (regionsNotPainted.Count > rectsInUpdateRegion)
									{
										// Each hole is filled from this coarser cached image and
										// then removed from the list, so ancestors do not paint it
										// again. optimalLevelReached stays false on this path.
										for (int i = rectsInUpdateRegion; i < regionsNotPainted.Count; i++)
										{
											this.PaintRegion(srcRect, regionsNotPainted[i], destPoints, gfx, imageAttributes, nativeImage.Resource);
										}

										regionsNotPainted.RemoveRange(rectsInUpdateRegion, regionsNotPainted.Count - rectsInUpdateRegion);
									}
									else
									{
										// At the target level, with nothing left over by children,
										// the tile paints its own visible part.
										this.PaintRegion(srcRect, intersection, destPoints, gfx, imageAttributes, nativeImage.Resource);
										optimalLevelReached = true;
									}
								}
							}
						}
						else if (optimalLevel == this.level && cacheState == ImageCacheState.NotCached)
						{
							// Queue image to load - can't paint it in as it's not in cache
							Rectangle queueRect = this.imageRegion;
							queueRect.Intersect(intersection);
							if (!queueRect.IsEmpty)
							{
								// The region is reported back to the caller, so the parent tile
								// can fill it from its coarser cached image while this tile loads.
								regionsNotPainted.Add(queueRect);
							}
							this.imageProvider.QueueLoad(this.level, this.column, this.row);
						}
					}
					else if (optimalLevel == this.level)
					{
						// Without fallback, the image is fetched from the provider whatever its
						// cache state, and only the target level draws.
						using (Reference<Drawing.Bitmap> nativeImage = this.imageProvider.GetImage(this.level, this.column, this.row))
						{
							lock (nativeImage.Resource)
							{
								this.PaintRegion(srcRect, intersection, destPoints, gfx, imageAttributes, nativeImage.Resource);
							}
						}

						optimalLevelReached = true;
					}
				}
			}
			else
			{
				// Nothing of this tile is visible, or its image is Undefined, so there is nothing
				// left to reach.
				optimalLevelReached = true;
			}

			return optimalLevelReached;
		}

		/// <summary>
		/// Paints the intersection in this tile from the src to the dest rectangle.
		/// </summary>
		/// <param name="srcRect">The source.</param>
		/// <param name="intersection">The intersection.</param>
		/// <param name="destPoints">The destination points.</param>
		/// <param name="gfx">The GFX.</param>
		/// <param name="imageAttributes">The image attributes.</param>
		private void PaintRegion(Drawing.Rectangle srcRect, Drawing.Rectangle intersection, Drawing.PointF[] destPoints, Drawing.Graphics gfx, ImageAttributes imageAttributes, Image image)
		{
			// Converts the full-resolution area intersection into a source rectangle in this
			// tile's pixels.
			Drawing.PointF[] relativeSrcPoints = new Drawing.PointF[] { new Drawing.PointF(intersection.X, intersection.Y), new Drawing.PointF(intersection.Right, intersection.Bottom) };
			lock(this.drawMatrix)
			{
				this.drawMatrix.TransformPoints(relativeSrcPoints);
			}

			RectangleF srcRectAtLevel = new RectangleF(relativeSrcPoints[0].X, relativeSrcPoints[0].Y, relativeSrcPoints[1].X - relativeSrcPoints[0].X, relativeSrcPoints[1].Y - relativeSrcPoints[0].Y);

			// Matrix(Rectangle, PointF[]) takes exactly three points, so only the first three are
			// copied.
			Drawing.PointF[] destSubPoints = new Drawing.PointF[] { destPoints[0], destPoints[1], destPoints[2] };
			Drawing.Drawing2D.Matrix visibleImageToClientMatrix = new Drawing.Drawing2D.Matrix(srcRect, destSubPoints);
			// Upper-left, upper-right and lower-left corners of intersection in client space, the
			// parallelogram form DrawImage expects.
			Drawing.PointF[] relativeDestPoints = new Drawing.PointF[]
			{
				new Drawing.PointF(intersection.X, intersection.Y),
				new Drawing.PointF(intersection.Right, intersection.Y),
				new Drawing.PointF(intersection.X, intersection.Bottom)
			};
			visibleImageToClientMatrix.TransformPoints(relativeDestPoints);
			visibleImageToClientMatrix.Dispose();

			// Attributes passed by the caller are used when given; otherwise the shared clamp
			// attributes are used.
			if (imageAttributes != null)
			{
				gfx.DrawImage(image, relativeDestPoints, srcRectAtLevel, GraphicsUnit.Pixel, imageAttributes);
			}
			else
			{
				gfx.DrawImage(image, relativeDestPoints, srcRectAtLevel, GraphicsUnit.Pixel, PyramidTile.DrawAttributes);
			}
		}

		/// <summary>
		/// Reads the correct image in this tile into the specified target image.
		/// </summary>
		/// <param name="targetImage">The target image.</param>
		public void Read(Drawing.Bitmap targetImage)
		{
			// Copies the whole tile bitmap to the target's top-left corner. The target is locked
			// with the tile's width and height, so it must be at least that large, and the bytes
			// keep the tile's layout, so the target needs a matching pixel format.
			ImageCacheState cacheState = this.imageProvider.CheckImage(this.level, this.column, this.row);
			if (cacheState != ImageCacheState.Undefined)
			{
				using (Reference<Drawing.Bitmap> nativeImage = this.imageProvider.GetImage(this.level, this.column, this.row))
				{
					Drawing.Bitmap img = nativeImage.Resource;
					lock (img)
					{
						Drawing.Imaging.BitmapData bitmapData = img.LockBits(new Drawing.Rectangle(0, 0, img.Width, img.Height), Drawing.Imaging.ImageLockMode.ReadOnly, img.PixelFormat);
						BitmapSource bitmapSource;
						try
						{
							// A BitmapSource is created from the locked buffer before UnlockBits
							// runs in finally.
							bitmapSource = BitmapSource.Create(bitmapData.Width, bitmapData.Height, 96, 96, Utilities.ConvertPixelFormat(bitmapData.PixelFormat), Utilities.ConvertPalette(img.Palette), bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
						}
						finally
						{
							img.UnlockBits(bitmapData);
						}

						Drawing.Imaging.BitmapData data = targetImage.LockBits(new Rectangle(0, 0, img.Width, img.Height), Drawing.Imaging.ImageLockMode.WriteOnly, targetImage.PixelFormat);
						try
						{
							// Int32Rect.Empty copies the entire source into the locked target
							// area.
							bitmapSource.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
						}
						finally
						{
							targetImage.UnlockBits(data);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the correct image in this tile into the specified target image.
		/// </summary>
		/// <param name="selectionRect">The bounding rectangle.</param>
		/// <param name="targetImage">The target image.</param>
		public void Read(Drawing.Rectangle selectionRect, int fullResLevel, Drawing.Bitmap targetImage)
		{
			ImageCacheState cacheState = this.imageProvider.CheckImage(this.level, this.column, this.row);
			// Descends only through tiles that overlap the selection and whose image is not
			// Undefined.
			if (this.imageRegion.IntersectsWith(selectionRect) && cacheState != ImageCacheState.Undefined)
			{
				if (this.level < fullResLevel)
				{
					foreach (PyramidTile child in Children)
					{
						child.Read(selectionRect, fullResLevel, targetImage);
					}
				}
				else
				{
					using (Reference<Drawing.Bitmap> nativeImage = this.imageProvider.GetImage(this.level, this.column, this.row))
					{
						Drawing.Bitmap img = nativeImage.Resource;
						lock (img)
						{
							Drawing.Imaging.BitmapData bitmapData = img.LockBits(new Drawing.Rectangle(0, 0, img.Width, img.Height), Drawing.Imaging.ImageLockMode.ReadOnly, img.PixelFormat);
							BitmapSource bitmapSource;
							try
							{
								bitmapSource = BitmapSource.Create(bitmapData.Width, bitmapData.Height, 96, 96, Utilities.ConvertPixelFormat(bitmapData.PixelFormat), Utilities.ConvertPalette(img.Palette), bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
							}
							finally
							{
								img.UnlockBits(bitmapData);
							}

							// For example, imageRegion (256, 256, 256, 256) and selection (300,
							// 200, 100, 100) give intersection (300, 256, 100, 44), source (44, 0,
							// 100, 44) in the tile and target (0, 56, 100, 44) in targetImage.
							// Offsets relative to imageRegion equal tile pixels only when
							// fullResLevel is the stored full-resolution level, where the scale is
							// 1.
							Drawing.Rectangle intersection = this.imageRegion;
							intersection.Intersect(selectionRect);
							Drawing.Rectangle sourceRect = intersection;
							sourceRect.Offset(-this.imageRegion.X, -this.imageRegion.Y);
							Drawing.Rectangle targetRect = intersection;
							targetRect.Offset(-selectionRect.X, -selectionRect.Y);
							Drawing.Imaging.BitmapData data = targetImage.LockBits(targetRect, Drawing.Imaging.ImageLockMode.WriteOnly, targetImage.PixelFormat);
							try
							{
								bitmapSource.CopyPixels(new Int32Rect(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height), data.Scan0, data.Stride * data.Height, data.Stride);
							}
							finally
							{
								targetImage.UnlockBits(data);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Prepares the batch construct to execute the move of the images on the disk.
		/// </summary>
		/// <param name="batch">The batch.</param>
		/// <param name="numLevels">The number levels.</param>
		/// <param name="toRight">To right.</param>
		/// <param name="toBottom">To bottom.</param>
		/// <param name="step">The step.</param>
		/// <param name="tilesQueue">The tiles queue.</param>
		public void PrepareMoveImagesBatch(List<MoveTileImageRecord> batch, int numLevels, int toRight, int toBottom, int step, List<TilesQueueRecord> tilesQueue)
		{
			// Records moving this tile's image numLevels down, toRight columns across and toBottom
			// rows down.
			batch.Add(new MoveTileImageRecord(this.level, this.column, this.row, this.level + numLevels, this.column + toRight, this.row + toBottom));

			// Children are queued in tilesQueue rather than recursed into. Their shifts are
			// multiplied by step because one column at this level spans step columns below; for
			// example, toRight 1 with step 2 moves the children by 2.
			for (int i = 0; i < this.Children.Count; i++)
			{
				tilesQueue.Add(new TilesQueueRecord(this.Children[i], numLevels, toRight * step, toBottom * step));
			}
		}

		/// <summary>
		/// Deletes the image in this tile.
		/// </summary>
		public void Delete()
		{
			// This tile's image is deleted first, then each child's, down to the full-resolution
			// level.
			this.imageProvider.DeleteImage(this.level, this.column, this.row);

			foreach (PyramidTile child in this.Children)
			{
				child.Delete();
			}
		}
	}
}

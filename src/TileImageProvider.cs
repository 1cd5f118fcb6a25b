/*
 * Reads, writes and caches the image tiles of one pyramid level on disk, addressing each tile by a
 * full file path built from a location and a template with level, column and row placeholders.
 * Callers either read synchronously through GetImage and GetImageCopy, or call QueueLoad and
 * receive the result through the QueuedImageLoaded or QueuedImageError events. Those events are
 * raised by a worker thread that the constructor starts and that drains the load queue. Both paths
 * share one BitmapCache, guarded by locking the cache object, and reuse free bitmaps of matching
 * size and format. In memory every tile uses Format, while saved files are converted to
 * DiskFormat. DiskFormat is read from tile (0,0,0) at start, or taken from the first saved image.
 * Dispose stops the worker before it disposes a cache this instance created itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Common;
using Rendario.Common.Cache;
using Rendario.Logging;
using Rendario.Types;
using BitmapCache = Rendario.Common.Cache.BitmapCache;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// This is a class for reading and writing pyramid tiles.
    /// </summary>
    /// <remarks>
    /// Each instance of TileImageProvider can read and write pyramid tiles of ONE
    /// SPECIFIC SIZE!  There can be different pyramid levels of different sizes in
    /// the same directory, but different instances of TileImageProvider must be
    /// created for each one.  The instances create their own thread in
    /// the class constructors, and these threads must be shut down by disposing
    /// the objects.  Otherwise the threads will continue to run
    /// until the application's process exits.
    /// </remarks>
    public class TileImageProvider : ITileImageProvider, IDisposable
    {
        //----------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Constructs a tile provider, caching 100MB
        /// </summary>
        /// <param name="fileSystemLocation">The location of the saved images.</param>
        public TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate)
            : this(fileSystemLocation, tileSize, filePathTemplate, 104857600L)
        {
        }

        /// <summary>
        /// Builds its own BitmapCache of cacheSize bytes, and privateCache records that this
        /// instance owns it, so Dispose disposes it.
        /// </summary>
        public TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize)
            : this(fileSystemLocation, tileSize, filePathTemplate, new BitmapCache(cacheSize))
        {
            privateCache = true;
        }

        /// <summary>
        /// The cache passed in may be shared with other providers. Keys are full file paths, so
        /// tiles from different locations do not collide, and DeleteCache only drops keys under
        /// this provider's location. A cache passed in this way is not disposed by this instance.
        /// </summary>
        public TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, BitmapCache cache)
        {
            this.imageCache = cache;
            this.fileSystemLocation = fileSystemLocation;
            TileSize = tileSize;
            FilePathTemplate = filePathTemplate;

            // Starts as Undefined so that, if Initialize finds no tile (0,0,0) on disk, the first
            // SaveImage sets the disk format from the image it saves.
            diskFormat = PixelFormat.Undefined;

            // Starts the worker thread and probes the disk format, so QueueLoad can be used as
            // soon as the constructor returns.
            Initialize();
        }

        private void Initialize()
        {
            // Created before the thread starts, because ImageLoadThread waits on this event and on
            // the queue at once.
            quitWorkerThreads = new ManualResetEvent(false);

            // The queue is keyed by full file path, which lets QueueLoad and the retry path detect
            // a request already pending for the same tile.
            imageLoadRequestQueue = new Queue<string, ImageLoadRequest>();
            imageLoadThread = new Thread(ImageLoadThread);
            // threadNameId is static and shared by all instances, so thread names get a running
            // suffix: the first provider's worker ends in 0, the next in 1, and so on.
            imageLoadThread.Name = "PerseusImagePyramid_ImageLoadThread" + threadNameId;
            // As a background thread it does not keep the process alive, but it runs until Dispose
            // sets quitWorkerThreads.
            imageLoadThread.IsBackground = true;
            imageLoadThread.Start();
            threadNameId++;

            // Get the format on disk
            DiskFormat = GetImageFormat(0, 0, 0);
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Shared by the worker thread and by caller threads. Code here takes the lock on this
        /// object before it adds, removes or reuses entries.
        /// </summary>
        BitmapCache imageCache;
        /// <summary>
        /// True only when the cacheSize constructor created the cache.
        /// </summary>
        bool privateCache;

        /// <summary>
        /// Root of every generated path. DeleteCache also uses it as the key prefix that marks this
        /// provider's cache entries.
        /// </summary>
        private readonly string fileSystemLocation;
        #endregion

        //----------------------------------------------------------------------------
        #region Queued Loading stuff
        /// <summary>
        /// Describes a request to load an image from file.
        /// </summary>
        private class ImageLoadRequest : Queue<string, ImageLoadRequest>.IQueueItem 
        {
            /// <summary>
            /// A new request allows three load attempts before the worker stops re-queueing it.
            /// </summary>
            public ImageLoadRequest()
            {
                RetryCount = 3;
            }

            /// <summary>
            /// Full path from GenerateFilename. It serves as the queue key, the cache key and the
            /// file to open.
            /// </summary>
            public string Key { get; set; }
            /// <summary>
            /// Set to true by the worker at the moment it takes the request off the queue.
            /// </summary>
            public bool InProgress { get; set; }
            /// <summary>
            /// Level, Row and Column are not used for loading; they are passed back in the loaded
            /// and error events.
            /// </summary>
            public int Level { get; set; }
            public int Row { get; set; }
            public int Column { get; set; }
            public int RetryCount { get; set; } 
        }

        /// <summary>
        /// Holds queued requests to load images from files.
        /// </summary>
        Queue<string, ImageLoadRequest> imageLoadRequestQueue;

        /// <summary>
        /// Set when the worker thread should quit.
        /// </summary>
        private ManualResetEvent quitWorkerThreads;

        /// <summary>
        /// Kept so that Dispose can join the thread after signalling quit.
        /// </summary>
        Thread imageLoadThread;
        private PixelFormat diskFormat;

        /// <summary>
        /// Processes queued image load requests until the quit signal is set.
        /// </summary>
        void ImageLoadThread()
        {
            // Set either by the quit branch of WaitAny or by the zero-timeout check after each
            // request.
            bool quit = false;

            while (!quit)
            {
                // Order matters. When several handles are signalled, WaitAny returns the lowest
                // index, so a pending quit wins over pending work.
                WaitHandle[] handles = new WaitHandle[2];
                handles[0] = quitWorkerThreads;
                handles[1] = imageLoadRequestQueue.QueueNotEmpty;

                switch (WaitHandle.WaitAny(handles))
                {
                    case 0: // Quit signal
                        quit = true;
                        break;

                    case 1: // An image load is queued
                        {
                            bool lockTaken = false;
                            int retryCount;
                            ImageLoadRequest request;

                            // After one wake-up, the loop drains requests one at a time and checks
                            // for quit between them. Loading therefore stops between files, never
                            // in the middle of one.
                            while (true)
                            {
                                try
                                {
                                    // The queue lock is held only while a request is taken, not
                                    // while the file is read, so QueueLoad callers are not blocked
                                    // by disk or decode work.
                                    Monitor.Enter(imageLoadRequestQueue, ref lockTaken);

                                    request = imageLoadRequestQueue.GetLast();

                                    if (request != null)
                                    {
                                        // The request is removed under the lock. From then on,
                                        // QueueLoad for the same path finds nothing pending and
                                        // queues a fresh request.
                                        imageLoadRequestQueue.Remove(request);
                                        request.InProgress = true;
                                    }
                                }
                                finally
                                {
                                    if (lockTaken)
                                    {
                                        Monitor.Exit(imageLoadRequestQueue);
                                        lockTaken = false;
                                    }
                                }

                                if (request != null)
                                {
                                    try
                                    {
                                        // Decoding happens outside the queue lock.
                                        // LoadImageRecycleCache takes the cache lock only while it
                                        // picks and fills the bitmap.
                                        Bitmap img = LoadImageRecycleCache(request.Key);

                                        if (img != null)
                                        {
                                            lockTaken = false;
                                            try
                                            {
                                                // Stores the loaded bitmap under its path, so a
                                                // later GetImage for this tile returns it without
                                                // reading the file again.
                                                Monitor.Enter(imageCache, ref lockTaken);
                                                imageCache.Add(request.Key, img);
                                            }
                                            finally
                                            {
                                                if (lockTaken)
                                                {
                                                    Monitor.Exit(imageCache);
                                                    lockTaken = false;
                                                }
                                            }

                                            // Raised on the worker thread after the cache lock is
                                            // released. Handlers get the cached bitmap itself, not
                                            // a copy. An exception thrown by a handler lands in
                                            // the catch below and is treated like a failed load.
                                            OnQueuedImageLoaded(img, request.Level, request.Column, request.Row);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Pre-decrement: retryCount gets the tries left after this
                                        // failure, so a new request (3) is re-queued after its
                                        // first and second failures and dropped after the third.
                                        retryCount = --request.RetryCount;
                                        if (retryCount > 0)
                                        {
                                            lockTaken = false;
                                            try
                                            {
                                                Monitor.Enter(imageLoadRequestQueue, ref lockTaken);
                                                // Re-queues only if QueueLoad has not already queued
                                                // a new request for this path while the load was
                                                // running; otherwise that newer request stands.
                                                if (imageLoadRequestQueue.Get(request.Key) == null)
                                                {
                                                    imageLoadRequestQueue.Push(request);
                                                }
                                            }
                                            finally
                                            {
                                                if (lockTaken)
                                                {
                                                    Monitor.Exit(imageLoadRequestQueue);
                                                    lockTaken = false;
                                                }
                                            }
                                        }

                                        // Raised for every failed attempt, including ones that
                                        // will be retried, so a tile that fails all three tries
                                        // reports three errors.
                                        OnQueuedImageError(ex, request.Level, request.Column, request.Row);
                                    }
                                }

                                // A zero timeout polls the quit event without blocking, so a
                                // Dispose that arrives during a long drain is seen after the
                                // current request.
                                quit = quitWorkerThreads.WaitOne(0);

                                // A null request means the queue is empty, and control returns to
                                // WaitAny until new work or quit arrives.
                                if (request == null || quit)
                                {
                                    break;
                                }
                            }
                        }
                        break;

                    default:
                        // With an infinite wait on two handles, only indexes 0 and 1 are expected.
                        // Anything else throws and ends the worker thread.
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Virtual hook that CreateImageRecycleCache uses to blank a reused bitmap before handing
        /// it out as an empty tile.
        /// </summary>
        protected virtual void ClearImage(Bitmap image)
        {
            FastImageIO.ClearImage(image);
        }

        /// <summary>
        /// Virtual hook that GetImageCopy uses to give callers their own copy of a cached bitmap.
        /// </summary>
        protected virtual Bitmap CopyImage(Bitmap srcImage)
        {
            return FastImageIO.CopyImage(srcImage);
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
        {
            return FastImageIO.CopyImage(srcImage, destImage);
        }

        static int threadNameId;

        /// <summary>
        /// Decodes a tile into a new bitmap that is not placed in the cache. GetImageCopy uses it,
        /// so the caller owns the result. The decoder is chosen by extension, ignoring case:
        /// "x.PNG" becomes ".png". BitmapCacheOption.OnLoad makes the decoder read all pixels
        /// before the using block closes the stream, which Frames[0] needs after that point.
        /// </summary>
        Bitmap LoadImage(string fullPath)
        {
            BitmapSource bitmapSource;
            using (Stream str = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder bitmapDecoder = null;

                BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;

                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        bitmapDecoder = new PngBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        bitmapDecoder = new TiffBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        bitmapDecoder = new BmpBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        bitmapDecoder = new JpegBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    default:
                        // For queued loads, an unsupported extension counts as a failed attempt
                        // and goes through the retry and error path.
                        throw new Exception("Unknown image format.");
                }

                // Only the first frame is used, so a multi-page TIFF contributes its first page
                // only.
                bitmapSource = bitmapDecoder.Frames[0];
            }

            // Brings the decoded pixels to Format, 32bpp ARGB unless overridden, so cached bitmaps
            // share one pixel format.
            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

            return Utilities.GetBitmap(bitmapSource);
        }

        /// <summary>
        /// Decodes like LoadImage, but fills a bitmap taken from the cache's free items when one
        /// fits. The cache lock is taken only after decoding, so file reads happen outside it.
        /// </summary>
        Bitmap LoadImageRecycleCache(string fullPath)
        {
            BitmapSource bitmapSource;
            using (Stream str = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder bitmapDecoder = null;
                BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;

                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        bitmapDecoder = new PngBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        bitmapDecoder = new TiffBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        bitmapDecoder = new BmpBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        bitmapDecoder = new JpegBitmapDecoder(str, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }

                bitmapSource = bitmapDecoder.Frames[0];
            }

            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(imageCache, ref lockTaken);

                // This case arises when a tile already in the cache is read again, such as the
                // reload that ImageChanged queues. The old entry is dropped and a new bitmap is
                // filled, which leaves the old bitmap's pixels untouched for anyone still holding
                // it.
                if (imageCache.IsCached(fullPath))
                {
                    imageCache.Remove(fullPath);
                    Bitmap img = CreateImage(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                    Utilities.CopyToBitmap(bitmapSource, img);
                    return img;
                }
                else
                {
                    // Matches on the decoded file's own size, not TileSize, and on Format. A
                    // 256x256 file therefore reuses only a free 256x256 bitmap in the in-memory
                    // format.
                    BitmapValidator validator = new BitmapValidator(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight), this.Format);
                    // A recycled bitmap has left the cache; its caller adds it under fullPath.
                    Bitmap img = imageCache.GetFreeItem(new MemoryLimitedCache<Bitmap>.IsItemSuitableDelegate(validator.IsBitmapSuitable));

                    // If no free bitmap fits, a new one is made and added to the cache under
                    // fullPath here, before its pixels are copied.
                    if (img == null)
                    {
                        img = CreateImage(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                        imageCache.Add(fullPath, img);
                    }
                    
                    // The copy runs while the cache lock is still held, so no other thread can
                    // take this bitmap from the cache during the copy.
                    Utilities.CopyToBitmap(bitmapSource, img);
                    return img;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(imageCache);
                    lockTaken = false;
                }
            }
        }

        /// <summary>
        /// Produces a blank tile of TileSize, reusing a free cached bitmap after ClearImage or
        /// creating a new one. It does not add the result to the cache; GetImage does that.
        /// </summary>
        Bitmap CreateImageRecycleCache()
        {
            BitmapValidator validator = new BitmapValidator(this.TileSize, this.Format);

            Bitmap img;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(imageCache, ref lockTaken);
                
                img = imageCache.GetFreeItem(new MemoryLimitedCache<Bitmap>.IsItemSuitableDelegate(validator.IsBitmapSuitable));

                if (img != null)
                {
                    ClearImage(img);
                    return img;
                }
                else
                {
                    return CreateTileImage();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(imageCache);
                    lockTaken = false;
                }
            }
        }

        /// <summary>
        /// Predicate for GetFreeItem: a free bitmap qualifies only if its width, height and pixel
        /// format all equal the ones captured here.
        /// </summary>
        class BitmapValidator
        {
            /// <summary>
            /// Captures the size and pixel format of an existing bitmap, so bitmaps just like it
            /// can be found.
            /// </summary>
            public BitmapValidator(Bitmap fileBitmap)
            {
                size = fileBitmap.Size;
                pixelFormat = fileBitmap.PixelFormat;
            }

            public BitmapValidator(Size size, PixelFormat pixelFormat)
            {
                this.size = size;
                this.pixelFormat = pixelFormat;
            }

            private Size size;
            private PixelFormat pixelFormat;

            public bool IsBitmapSuitable(Bitmap bitmap)
            {
                return (bitmap.Width == size.Width) && (bitmap.Height == size.Height) && (bitmap.PixelFormat == pixelFormat);
            }
        }

        /// <summary>
        /// Returns at once; the outcome arrives through QueuedImageLoaded or QueuedImageError on
        /// the worker thread. Repeated calls for a tile still waiting in the queue collapse into
        /// one request. A tile the worker has already taken is no longer queued, so calling again
        /// schedules a second load.
        /// </summary>
        public void QueueLoad(int level, int column, int row)
        {
            string fullPath = GenerateFilename(level, column, row);

            ImageLoadRequest request = new ImageLoadRequest { Key = fullPath, Level = level, Column = column, Row = row };

            bool lockTaken = false;
            try
            {
                Monitor.Enter(imageLoadRequestQueue, ref lockTaken);

                ImageLoadRequest oldRequest = imageLoadRequestQueue.Get(request.Key);

                if (oldRequest == null)
                {
                    imageLoadRequestQueue.Push(request);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(imageLoadRequestQueue);
                    lockTaken = false;
                }
            }
        }

        /// <summary>
        /// Backing delegate for QueuedImageLoaded. Subscriptions change it through a
        /// compare-and-swap loop instead of a lock.
        /// </summary>
        private EventHandler<ImageLoadedEventArgs> queuedImageLoaded;
        /// <summary>
        /// Triggered when an enqueued Load is complete.
        /// </summary>
        public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded
        {
            // Combines the handler with a snapshot of the field. CompareExchange installs the
            // result only if the field still holds that snapshot. If two threads subscribe at
            // once, one wins, the other sees the changed value and combines again, and neither
            // handler is lost.
            add
            {
                EventHandler<ImageLoadedEventArgs> originalValue = queuedImageLoaded;
                EventHandler<ImageLoadedEventArgs> assumedValue;

                do
                {
                    assumedValue = originalValue;
                    EventHandler<ImageLoadedEventArgs> newValue = (EventHandler<ImageLoadedEventArgs>)Delegate.Combine(assumedValue, value);
                    originalValue = Interlocked.CompareExchange(ref queuedImageLoaded,
                        newValue, assumedValue);

                } while (originalValue != assumedValue);
            }
            // Same loop as add, using Delegate.Remove. Removing a handler that was never added
            // leaves the list as it was.
            remove
            {
                EventHandler<ImageLoadedEventArgs> originalValue = queuedImageLoaded;
                EventHandler<ImageLoadedEventArgs> assumedValue;

                do
                {
                    assumedValue = originalValue;
                    EventHandler<ImageLoadedEventArgs> newValue = (EventHandler<ImageLoadedEventArgs>)Delegate.Remove(assumedValue, value);
                    originalValue = Interlocked.CompareExchange(ref queuedImageLoaded,
                       newValue, assumedValue);

                } while (originalValue != assumedValue);
            }
        }

        /// <summary>
        /// Copying the field to a local first means an unsubscribe between the null check and the
        /// call cannot leave a null delegate to invoke.
        /// </summary>
        protected void OnQueuedImageLoaded(Image image, int level, int column, int row)
        {
            EventHandler<ImageLoadedEventArgs> handler = queuedImageLoaded;
            if (handler != null)
            {
                ImageLoadedEventArgs args = new ImageLoadedEventArgs { Image = image, Level = level, Column = column, Row = row };
                handler(this, args);
            }
        }

        /// <summary>
        /// Backing delegate for QueuedImageError, changed with the same compare-and-swap pattern as
        /// QueuedImageLoaded.
        /// </summary>
        private EventHandler<ImageLoadErrorArgs> queuedImageError;
        /// <summary>
        /// Triggered when an enqueued Load causes an exception to be thrown.
        /// </summary>
        public event EventHandler<ImageLoadErrorArgs> QueuedImageError
        {
            // Lock-free subscribe: retries until the combined delegate replaces the unchanged
            // snapshot.
            add
            {
                EventHandler<ImageLoadErrorArgs> originalValue = queuedImageError;
                EventHandler<ImageLoadErrorArgs> assumedValue;

                do
                {
                    assumedValue = originalValue;
                    EventHandler<ImageLoadErrorArgs> newValue = (EventHandler<ImageLoadErrorArgs>)Delegate.Combine(assumedValue, value);
                    originalValue = Interlocked.CompareExchange(ref queuedImageError,
                        newValue, assumedValue);

                } while (originalValue != assumedValue);
            }
            // Lock-free unsubscribe, using the same retry loop with Delegate.Remove.
            remove
            {
                EventHandler<ImageLoadErrorArgs> originalValue = queuedImageError;
                EventHandler<ImageLoadErrorArgs> assumedValue;

                do
                {
                    assumedValue = originalValue;
                    EventHandler<ImageLoadErrorArgs> newValue = (EventHandler<ImageLoadErrorArgs>)Delegate.Remove(assumedValue, value);
                    originalValue = Interlocked.CompareExchange(ref queuedImageError,
                       newValue, assumedValue);

                } while (originalValue != assumedValue);
            }
        }

        /// <summary>
        /// Reads the delegate into a local before the null check for the same reason as
        /// OnQueuedImageLoaded.
        /// </summary>
        protected void OnQueuedImageError(Exception ex, int level, int column, int row)
        {
            EventHandler<ImageLoadErrorArgs> handler = queuedImageError;
            if (handler != null)
            {
                ImageLoadErrorArgs args = new ImageLoadErrorArgs { Exception = ex, Level = level, Column = column, Row = row };
                handler(this, args);
            }
        }

        /// <summary>
        /// The cache is checked first, so a cached tile reports Cached whatever is on disk. That
        /// includes a blank tile GetImage cached for a file that does not exist.
        /// </summary>
        public ImageCacheState CheckImage(int level, int column, int row)
        {
            string fullPath = GenerateFilename(level, column, row);
            if (imageCache.IsCached(fullPath))
            {
                return ImageCacheState.Cached;
            }
            else if (File.Exists(fullPath))
            {
                return ImageCacheState.NotCached;
            }
            else
            {
                return ImageCacheState.DoesNotExist;
            }
        }

        #endregion
        //----------------------------------------------------------------------------

        #region Public Methods for Reading

        public virtual Bitmap GetImageCopy(int level, int column, int row)
        {
            // The whole lookup runs under the cache lock. The caller gets a bitmap it owns in each
            // case: a copy of the cached one, a freshly decoded file that is not cached, or a new
            // blank tile when no file exists.
            lock (imageCache)
            {
                string fullPath = GenerateFilename(level, column, row);

                // The Reference from the cache is disposed when this using block ends, after the
                // copy has been made.
                using (Reference<Bitmap> reference = imageCache.Get(fullPath))
                {
                    if (reference == null)
                    {
                        if (File.Exists(fullPath))
                        {
                            return LoadImage(fullPath);
                        }
                        else
                        {
                            return CreateTileImage();
                        }
                    }
                    else
                    {
                        // Locks the bitmap itself while copying, so the copy does not overlap
                        // other code that locks the same bitmap.
                        lock (reference.Resource)
                        {
                            return CopyImage(reference.Resource);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike GetImageCopy, this returns a Reference to the cached bitmap. On a miss it loads
        /// the file, or makes a blank tile if the file is missing, adds it to the cache and then
        /// fetches the Reference. A missing file therefore leaves a blank tile cached under that
        /// path.
        /// </summary>
        public Reference<Bitmap> GetImage(int level, int column, int row)
        {
            Reference<Bitmap> reference;

            lock (imageCache)
            {
                string fullPath = GenerateFilename(level, column, row);

                reference = imageCache.Get(fullPath);
                if (reference == null)
                {
                    Bitmap img;

                    if (File.Exists(fullPath))
                    {
                        img = LoadImageRecycleCache(fullPath);
                    }
                    else
                    {
                        img = CreateImageRecycleCache();
                    }

                    imageCache.Add(fullPath, img);
                    // The Reference is fetched again after the Add, so the returned handle comes
                    // from the cache rather than wrapping the local bitmap.
                    reference = imageCache.Get(fullPath);
                    return reference;
                }
                else
                {
                    return reference;
                }
            }
        }

        /// <summary>
        /// Virtual, so subclasses can change what an empty tile looks like. It is used when no file
        /// exists for a tile.
        /// </summary>
        protected virtual Bitmap CreateTileImage()
        {
            return CreateImage(TileSize);
        }

        /// <summary>
        /// Every bitmap made here uses Format, which matches what BitmapValidator requires for
        /// reuse.
        /// </summary>
        public virtual Bitmap CreateImage(Size size)
        {
            return new Bitmap(size.Width, size.Height, this.Format);
        }

        /// <summary>
        /// Returns the input itself when it already has the in-memory format, so callers may get
        /// back the same instance. Otherwise it returns a FormatConvertedBitmap, whose Source and
        /// DestinationFormat must be set between BeginInit and EndInit.
        /// </summary>
        public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != Utilities.ConvertPixelFormat(this.Format))
            {
                FormatConvertedBitmap newFormat = new FormatConvertedBitmap();
                newFormat.BeginInit();
                newFormat.Source = sourceImage;
                newFormat.DestinationFormat = Utilities.ConvertPixelFormat(this.Format);
                newFormat.EndInit();
                return newFormat;
            }
            else
            {
                return sourceImage;
            }
        }

        /// <summary>
        /// Same conversion as ConvertDrawnImageToOwnFormat, but applied to decoded files in
        /// LoadImage and LoadImageRecycleCache. Subclasses can override it separately.
        /// </summary>
        protected virtual BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != Utilities.ConvertPixelFormat(this.Format))
            {
                FormatConvertedBitmap newFormat = new FormatConvertedBitmap();
                newFormat.BeginInit();
                newFormat.Source = sourceImage;
                newFormat.DestinationFormat = Utilities.ConvertPixelFormat(this.Format);
                newFormat.EndInit();
                return newFormat;
            }
            else
            {
                return sourceImage;
            }
        }

        /// <summary>
        /// The first save into a level with no known disk format adopts that image's format and
        /// writes it unchanged. Later saves are converted to it. For example, if the first tile
        /// saved is 32bpp ARGB, a later 24bpp image is converted to 32bpp ARGB before encoding.
        /// </summary>
        protected virtual BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
        {
            if (DiskFormat == PixelFormat.Undefined)
            {
                DiskFormat = Utilities.ConvertPixelFormat(sourceImage.Format);
                return sourceImage;
            }
            else if (sourceImage.Format != Utilities.ConvertPixelFormat(DiskFormat))
            {
                FormatConvertedBitmap newFormat = new FormatConvertedBitmap();
                newFormat.BeginInit();
                newFormat.Source = sourceImage;
                newFormat.DestinationFormat = Utilities.ConvertPixelFormat(DiskFormat);
                newFormat.EndInit();
                return newFormat;
            }
            else
            {
                return sourceImage;
            }
        }

        #endregion

        #region Public Methods for Modifying

        #region Updating, Deleting, Ect.

        /// <summary>
        /// Clears this provider's cache entries, then renames the directory to its name plus
        /// "_ToDelete" and deletes it on the thread pool. The caller does not wait for the
        /// deletion, and the original path is free at once. Any failure of the move, such as the
        /// target name already existing, is logged and the files stay in place.
        /// </summary>
        public void DeleteAll()
        {
            lock (imageCache)
            {
                DeleteCache();

                string newLoc = fileSystemLocation + "_ToDelete";

                try
                {
                    if (Directory.Exists(fileSystemLocation))
                    {
                        Directory.Move(fileSystemLocation, newLoc);
                        ThreadPool.QueueUserWorkItem(new WaitCallback(DeleteDirectory), newLoc);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error caught while trying to delete pyramid files.", "InternalError", "TileImageProvider", ex);
                }
            }
        }

        /// <summary>
        /// Removes only the keys under fileSystemLocation, so providers sharing the cache keep
        /// their entries. Keys are collected first because removing entries while enumerating Keys
        /// would break the enumeration.
        /// </summary>
        public void DeleteCache()
        {
            lock (imageCache)
            {
                List<string> keysToDelete = new List<string>();

                foreach (string key in imageCache.Keys)
                {
                    if (key.StartsWith(fileSystemLocation))
                    {
                        keysToDelete.Add(key);
                    }
                }

                foreach (string key in keysToDelete)
                {
                    imageCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Tries up to 10 times and sleeps 10 seconds after each failure. A directory that never
        /// goes away is abandoned silently after about 100 seconds.
        /// </summary>
        void DeleteDirectory(object o)
        {
            string dir = (string)o;
            bool success = false;
            int tryCount = 10;
            while (!success && tryCount > 0)
            {
                try
                {
                    Directory.Delete(dir, true);
                    success = true;
                }
                catch
                {
                    Thread.Sleep(TimeSpan.FromSeconds(10.0));
                }
                tryCount--;
            }
        }

        /// <summary>
        /// Writes the tile and then adds the caller's own bitmap, not a copy, to the cache under
        /// its path. The whole save runs under the cache lock, so readers of any tile wait until it
        /// finishes.
        /// </summary>
        public virtual void SaveImage(Bitmap image, int level, int column, int row)
        {
            lock (imageCache)
            {
                string fullPath = GenerateFilename(level, column, row);

                // Ensure the directories exist.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                BitmapSource bitmapSource = Utilities.GetBitmapSource(image);

                bitmapSource = ConvertSavedImageToDiskFormat(bitmapSource);

                BitmapEncoder encoder = null;
                // The encoder is chosen by extension; TIFF is written uncompressed. Any other
                // extension goes through Bitmap.Save, which skips the disk-format conversion and
                // the retry loop.
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        encoder = new PngBitmapEncoder();
                        break;
                    case ".tif":
                    case ".tiff":
                        TiffBitmapEncoder tiffEncoder = new TiffBitmapEncoder();
                        tiffEncoder.Compression = TiffCompressOption.None;
                        encoder = tiffEncoder;
                        break;
                    case ".bmp":
                        encoder = new BmpBitmapEncoder();
                        break;
                    case ".jpg":
                    case ".jpeg":
                        encoder = new JpegBitmapEncoder();
                        break;
                    default:
                        image.Save(fullPath);
                        break;
                }

                if (encoder != null)
                {
                    // The frame is built once and reused by every retry attempt.
                    encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                    // Up to four attempts, 2 seconds apart. The fourth failure rethrows, after
                    // three sleeps in total. FileMode.Create truncates an existing file, so a
                    // partial write is overwritten by the next attempt.
                    int tryCount = 4;
                    bool success = false;
                    while (!success && tryCount > 0)
                    {
                        try
                        {
                            using (Stream saveStream = new FileStream(fullPath, FileMode.Create))
                            {
                                encoder.Save(saveStream);
                                success = true;
                            }
                        }
                        catch
                        {
                            if (--tryCount <= 0)
                            {
                                throw;
                            }
                            Thread.Sleep(2000);
                        }
                    }
                }
                // Reached only after a successful write, so a save that throws leaves the cache
                // unchanged.
                imageCache.Add(fullPath, image);
            }
        }
        #endregion

        /// <summary>
        /// Drops the cache entry before deleting the file. A tile with no file only loses its cache
        /// entry.
        /// </summary>
        public void DeleteImage(int level, int column, int row)
        {
            lock (imageCache)
            {
                string fullPath = GenerateFilename(level, column, row);
                imageCache.Remove(fullPath);

                if (File.Exists(fullPath))
                    File.Delete(fullPath);
            }
        }
        /// <summary>
        /// Supports renaming images.
        /// </summary>
        public bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            // Moves the cache entry first if one exists, then the file, creating the target
            // directory. It returns false only when File.Move throws, by which point the cache
            // entry has already moved. It returns true when there was no file to move.
            lock (imageCache)
            {
                string oldPath = GenerateFilename(oldLevel, oldColumn, oldRow);
                string newPath = GenerateFilename(newLevel, newColumn, newRow);

                // The Reference is fetched only to test whether the old path is cached, and is
                // disposed before the file move.
                using (Reference<Bitmap> reference = imageCache.Get(oldPath))
                {
                    if (reference != null)
                    {
                        imageCache.Move(oldPath, newPath);
                    }
                }

                if (File.Exists(oldPath))
                {
                    Log.Write(string.Format("MoveImage(): Moving file {0} to {1}", oldPath, newPath), LogSeverity.Notification, "Notification", "TileImageProvider");
                    Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                    try
                    {
                        File.Move(oldPath, newPath);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Error while trying to rename file", "InternalError", "TileImageProvider", ex);
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Only cached tiles are reloaded, since an uncached tile is read fresh on its next access
        /// anyway. The reload goes through the worker, whose LoadImageRecycleCache replaces the
        /// cached bitmap. This takes the queue lock inside the cache lock; the worker never holds
        /// both at once.
        /// </summary>
        public void ImageChanged(int level, int column, int row)
        {
            lock (imageCache)
            {
                string fullPath = GenerateFilename(level, column, row);
                if (imageCache.IsCached(fullPath))
                    QueueLoad(level, column, row);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Set once in the constructor. It sizes blank tiles and the free bitmaps
        /// CreateImageRecycleCache looks for.
        /// </summary>
        public Size TileSize { get; private set; }

        /// <summary>
        /// Path template containing {l}, {c} and {r} placeholders, relative to fileSystemLocation.
        /// </summary>
        public string FilePathTemplate { get; private set; }

        /// <summary>
        /// In-memory pixel format used for created bitmaps, load conversion and bitmap reuse. It is
        /// 32bpp ARGB unless a subclass overrides it.
        /// </summary>
        public virtual PixelFormat Format
        {
            get 
            {
                return PixelFormat.Format32bppArgb;
            }
        }

        /// <summary>
        /// Undefined until it is read from tile (0,0,0) or set by the first SaveImage. It then
        /// decides the format of every saved file.
        /// </summary>
        public virtual PixelFormat DiskFormat
        {
            get
            {
                return diskFormat;
            }
            set
            {
                if (diskFormat != value)
                {
                    diskFormat = value;
                }
            }
        }


        IPreprocessParameters preprocessParameters;
        /// <summary>
        /// Moves the PropertyChanged subscription from the old parameters object to the new one,
        /// then applies the change. A value that object.Equals considers equal changes nothing.
        /// Setting null unsubscribes and still applies the change.
        /// </summary>
        public IPreprocessParameters PreprocessParameters
        {
            get
            {
                return preprocessParameters;
            }
            set
            {
                if (!object.Equals(preprocessParameters, value))
                {
                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged -= new PropertyChangedEventHandler(PreprocessParameters_PropertyChanged);
                    }
                    preprocessParameters = value;
                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged += new PropertyChangedEventHandler(PreprocessParameters_PropertyChanged);
                    }
                    ApplyNewPreprocessParameters();
                }
            }
        }

        /// <summary>
        /// Any property change on the current parameters applies them the same way as replacing the
        /// whole object.
        /// </summary>
        private void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyNewPreprocessParameters();
        }

        /// <summary>
        /// By default this drops this provider's cached tiles, so later reads come from disk again.
        /// Files are not touched.
        /// </summary>
        protected virtual void ApplyNewPreprocessParameters()
        {
            DeleteCache();
        }

        #endregion

        /// <summary>
        /// Replaces every occurrence of each placeholder. For template "{l}/{c}_{r}.png" with level
        /// 2, column 5 and row 7, the relative part is "2/5_7.png", which Path.Combine then puts
        /// under fileSystemLocation. A rooted template would make Path.Combine ignore the location.
        /// </summary>
        public static string GenerateFilename(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            string retval = filepathTemplate;
            retval = retval.Replace("{l}", level.ToString());
            retval = retval.Replace("{c}", column.ToString());
            retval = retval.Replace("{r}", row.ToString());
            retval = Path.Combine(fileSystemLocation, retval);
            return retval;
        }

        /// <summary>
        /// Binds the static overload to this instance's location and template.
        /// </summary>
        private string GenerateFilename(int level, int column, int row)
        {
            return GenerateFilename(this.fileSystemLocation, this.FilePathTemplate, level, column, row);
        }

        /// <summary>
        /// Returns Undefined when the file does not exist. BitmapDecoder.Create picks the decoder
        /// from the file's content, unlike LoadImage, which goes by extension. The format is read
        /// before the using block closes the stream.
        /// </summary>
        public static PixelFormat GetImageFormat(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            string fullPath = GenerateFilename(fileSystemLocation, filepathTemplate, level, column, row);

            PixelFormat format;
            if (File.Exists(fullPath))
            {
                using (Stream str = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder db = BitmapDecoder.Create(str, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);

                    format = Utilities.ConvertPixelFormat(db.Frames[0].Format);
                }
            }
            else
            {
                return PixelFormat.Undefined;
            }

            return format;
        }

        /// <summary>
        /// Instance version of the static probe. Initialize calls it for tile (0,0,0) to set
        /// DiskFormat.
        /// </summary>
        private PixelFormat GetImageFormat(int level, int column, int row)
        {
            string fullPath = GenerateFilename(level, column, row);

            PixelFormat format;
            if (File.Exists(fullPath))
            {
                using (Stream str = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder db = BitmapDecoder.Create(str, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);

                    format = Utilities.ConvertPixelFormat(db.Frames[0].Format);
                }
            }
            else
            {
                return PixelFormat.Undefined;
            }

            return format;
        }

        #region IDisposable Members

        /// <summary>
        /// Order matters: signal quit, wait for the worker, and only then dispose a cache this
        /// instance created. A cache passed in from outside is left to its owner.
        /// </summary>
        public void Dispose()
        {
            if (quitWorkerThreads != null)
            {
                quitWorkerThreads.Set();
                // Waits for the worker to finish its current request, so it no longer adds to the
                // cache disposed below.
                imageLoadThread.Join();
            }

            if (privateCache)
            {
                imageCache.Dispose();
            }
        }

        #endregion

        #region BitmapSource Buffers


        /// <summary>
        /// Buffers reused across PixelsToScaledBitmapSource calls. They are WPF objects tied to the
        /// thread that created them, so a call from another thread rebuilds them.
        /// </summary>
        WriteableBitmap bitmapSourceBuffer;
        TransformedBitmap transformedBitmapBuffer;
        FormatConvertedBitmap formatBitmapBuffer;

        /// <summary>
        /// Writes a raw pixel buffer into a reusable 96 DPI WriteableBitmap. stride and bufferSize
        /// must describe buffer: a 256-pixel-wide 32bpp image has a stride of 1024 bytes and, at
        /// 256 rows, needs at least 262144 bytes.
        /// </summary>
        private BitmapSource PixelsToBitmapSource(int pixelsWide,
                                            int pixelsHigh,
                                            System.Windows.Media.PixelFormat pixelFormat,
                                            IntPtr buffer,
                                            int bufferSize,
                                            int stride,
                                            ColorPalette palette)
        {
            // The buffer is rebuilt on the first call or when called from another thread, and the
            // scaled view is reset because it points at the old WriteableBitmap. After that, every
            // call must pass the same width, height and format, or it throws.
            if (bitmapSourceBuffer == null || !(bitmapSourceBuffer.CheckAccess()))
            {
                // main image settings have changed, so we need a new buffer
                // we set transformedBitmap to null
                transformedBitmapBuffer = null;
                bitmapSourceBuffer = new WriteableBitmap(pixelsWide,
                                            pixelsHigh, 96.0, 96.0, pixelFormat,
                                            Utilities.ConvertPalette(palette));
            }
            else if (
                     bitmapSourceBuffer.PixelWidth != pixelsWide ||
                     bitmapSourceBuffer.PixelHeight != pixelsHigh ||
                     bitmapSourceBuffer.Format != pixelFormat
                    )
            {
                // unexpected change, stop everything
                throw new ArgumentException("Buffer parameters changed.");
            }

            // write the pixel data to the WriteableBitmap
            bitmapSourceBuffer.WritePixels(new System.Windows.Int32Rect(0, 0, pixelsWide,
                    pixelsHigh), buffer, bufferSize, stride);

            // bitmapSource is WriteableBitmap
            // which is a subclass of BitmapSource
            return bitmapSourceBuffer;
        }

        /// <summary>
        /// Builds a chain from WriteableBitmap to a scaling TransformedBitmap, and to a
        /// FormatConvertedBitmap when formats differ. Each stage is built once and reused, so later
        /// calls only write new pixels into the first stage. The scale is set only when the
        /// TransformedBitmap is built: a 256x256 source and 128x128 target give 0.5 on both axes.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource PixelsToScaledBitmapSource(Size sourceSize,
            Size targetSize, System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, ColorPalette palette)
        {
            BitmapSource bitmap = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);

            if (transformedBitmapBuffer == null || !(transformedBitmapBuffer.CheckAccess()))
            {
                // Cleared so the format stage is rebuilt over the new TransformedBitmap rather
                // than the previous one.
                formatBitmapBuffer = null;

                transformedBitmapBuffer = new TransformedBitmap();
                transformedBitmapBuffer.BeginInit();
                transformedBitmapBuffer.Source = bitmap;
                transformedBitmapBuffer.Transform = new ScaleTransform((double)targetSize.Width / (double)bitmap.PixelWidth,
                                                                        (double)targetSize.Height / (double)bitmap.PixelHeight);
                transformedBitmapBuffer.EndInit();
            }

            // The format stage is added only when the scaled image differs from Format. It takes
            // the caller's palette as its destination palette.
            if (transformedBitmapBuffer.Format != Utilities.ConvertPixelFormat(this.Format))
            {
                if (formatBitmapBuffer == null || !(formatBitmapBuffer.CheckAccess()))
                {
                    formatBitmapBuffer = new FormatConvertedBitmap();
                    formatBitmapBuffer.BeginInit();
                    formatBitmapBuffer.Source = transformedBitmapBuffer;
                    formatBitmapBuffer.DestinationFormat = Utilities.ConvertPixelFormat(this.Format);
                    formatBitmapBuffer.DestinationPalette = Utilities.ConvertPalette(palette);
                    formatBitmapBuffer.AlphaThreshold = 1;
                    formatBitmapBuffer.EndInit();
                }

                return formatBitmapBuffer;
            }
            else
            {
                return transformedBitmapBuffer;
            }
        }

        #endregion

   }
}

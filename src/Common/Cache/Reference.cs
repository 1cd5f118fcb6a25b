using System;
using System.Threading;

namespace Rendario.Common.Cache
{
    /// <summary>
    /// A handle on a cached item. Until it is disposed, the cache counts the item as in use and
    /// neither drops nor recycles it. Dispose may be called from any thread.
    /// </summary>
    public class Reference<T> : IDisposable where T : class
    {
        private readonly MemoryLimitedCache<T>.Entry entry;
        private int disposed;

        internal Reference(MemoryLimitedCache<T>.Entry entry)
        {
            this.entry = entry;
        }

        public T Resource
        {
            get { return entry.Item; }
        }

        public void Dispose()
        {
            // A second Dispose must not release the item a second time.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                Interlocked.Decrement(ref entry.Holders);
            }
        }
    }
}

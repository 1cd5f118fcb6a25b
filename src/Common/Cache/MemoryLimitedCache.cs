using System;
using System.Collections.Generic;
using System.Threading;

namespace Rendario.Common.Cache
{
    /// <summary>
    /// Keeps items by key up to a number of bytes. When an Add goes over the limit, the least
    /// recently used items that no Reference holds are dropped until the cache fits again.
    /// </summary>
    public abstract class MemoryLimitedCache<T> : IDisposable where T : class
    {
        public delegate bool IsItemSuitableDelegate(T item);

        internal class Entry
        {
            public string Key;
            public T Item;
            public long Size;
            public int Holders;
        }

        private readonly long maxBytes;
        private long usedBytes;
        private readonly object syncRoot = new object();

        // The most recently used entry comes first.
        private readonly LinkedList<Entry> entries = new LinkedList<Entry>();
        private readonly Dictionary<string, LinkedListNode<Entry>> nodes = new Dictionary<string, LinkedListNode<Entry>>();

        protected MemoryLimitedCache(long maxBytes)
        {
            this.maxBytes = maxBytes;
        }

        protected abstract long GetItemSize(T item);

        public IEnumerable<string> Keys
        {
            get
            {
                lock (syncRoot)
                {
                    return new List<string>(nodes.Keys);
                }
            }
        }

        public void Add(string key, T item)
        {
            lock (syncRoot)
            {
                LinkedListNode<Entry> node;
                if (nodes.TryGetValue(key, out node))
                {
                    if (node.Value.Item == item)
                    {
                        // The same item again only counts as a use.
                        entries.Remove(node);
                        entries.AddFirst(node);
                        return;
                    }
                    RemoveNode(node);
                }

                node = entries.AddFirst(new Entry { Key = key, Item = item, Size = GetItemSize(item) });
                nodes.Add(key, node);
                usedBytes += node.Value.Size;

                // The item just added is never dropped, so its caller can still get it.
                LinkedListNode<Entry> candidate = entries.Last;
                while (usedBytes > maxBytes && candidate != node)
                {
                    LinkedListNode<Entry> previous = candidate.Previous;
                    if (Volatile.Read(ref candidate.Value.Holders) == 0)
                    {
                        RemoveNode(candidate);
                    }
                    candidate = previous;
                }
            }
        }

        /// <summary>
        /// Returns a new Reference to the item, or null, and makes the item the most recently used.
        /// </summary>
        public Reference<T> Get(string key)
        {
            lock (syncRoot)
            {
                LinkedListNode<Entry> node;
                if (!nodes.TryGetValue(key, out node))
                {
                    return null;
                }
                entries.Remove(node);
                entries.AddFirst(node);
                Interlocked.Increment(ref node.Value.Holders);
                return new Reference<T>(node.Value);
            }
        }

        public bool IsCached(string key)
        {
            lock (syncRoot)
            {
                return nodes.ContainsKey(key);
            }
        }

        /// <summary>
        /// Takes the item out of the cache without disposing it, as holders may still use it.
        /// </summary>
        public void Remove(string key)
        {
            lock (syncRoot)
            {
                LinkedListNode<Entry> node;
                if (nodes.TryGetValue(key, out node))
                {
                    RemoveNode(node);
                }
            }
        }

        public void Move(string oldKey, string newKey)
        {
            lock (syncRoot)
            {
                LinkedListNode<Entry> node;
                if (oldKey == newKey || !nodes.TryGetValue(oldKey, out node))
                {
                    return;
                }
                Remove(newKey);
                nodes.Remove(oldKey);
                node.Value.Key = newKey;
                nodes.Add(newKey, node);
            }
        }

        /// <summary>
        /// When the cache is full, so that one more item of the size of the one found would not
        /// fit, takes the least recently used item that no Reference holds and that the delegate
        /// accepts out of the cache and returns it for reuse. Otherwise returns null.
        /// </summary>
        public T GetFreeItem(IsItemSuitableDelegate isItemSuitable)
        {
            lock (syncRoot)
            {
                for (LinkedListNode<Entry> node = entries.Last; node != null; node = node.Previous)
                {
                    Entry entry = node.Value;
                    if (Volatile.Read(ref entry.Holders) == 0 && isItemSuitable(entry.Item))
                    {
                        if (usedBytes + entry.Size <= maxBytes)
                        {
                            return null;
                        }
                        RemoveNode(node);
                        return entry.Item;
                    }
                }
                return null;
            }
        }

        private void RemoveNode(LinkedListNode<Entry> node)
        {
            entries.Remove(node);
            nodes.Remove(node.Value.Key);
            usedBytes -= node.Value.Size;
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                foreach (Entry entry in entries)
                {
                    IDisposable disposable = entry.Item as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                entries.Clear();
                nodes.Clear();
                usedBytes = 0;
            }
        }
    }
}

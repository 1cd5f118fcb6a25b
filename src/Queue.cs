/*
 * Keeps keyed items in insertion order in a list. An auto-reset event is set when Push takes the
 * count from zero to one, so a waiting consumer can wake. Items are read as the first, the last or
 * by key, and removed by reference or by predicate.
 */
using System.Collections.Generic;
using System.Threading;

namespace Rendario.Applications.Common.Pyramid
{
    public class Queue<TKey, TItem> where TItem : Queue<TKey, TItem>.IQueueItem
    {
        public interface IQueueItem
        {
            TKey Key { get; }
        }

        private readonly List<TItem> queue = new List<TItem>();

        private readonly AutoResetEvent queueNotEmpty = new AutoResetEvent(false);

        public AutoResetEvent QueueNotEmpty
        {
            get { return queueNotEmpty; }
        }
        
        public void Push(TItem newItem)
        {
            queue.Add(newItem);
            // Only the move from empty to one item sets the event. Pushing onto a nonempty queue
            // adds no new signal, so a consumer woken once has to keep reading until Count is
            // zero.
            if (queue.Count == 1)
            {
                queueNotEmpty.Set();
            }
        }

        public void Remove(TItem item)
        {
            queue.Remove(item);
        }

        public TItem GetFirst()
        {
            if (queue.Count > 0)
            {
                return queue[0];
            }
            // An empty queue yields default(TItem), which is null when TItem is a class.
            return default(TItem);
        }

        public TItem Get(TKey key)
        {
            foreach (TItem item in queue)
            {
                // A linear scan where the earliest match wins, so a duplicate key pushed later is
                // never returned.
                if (EqualityComparer<TKey>.Default.Equals(item.Key, key))
                {
                    return item;
                }
            }
            return default(TItem);
        }

        public TItem GetLast()
        {
            if (queue.Count > 0)
            {
                return queue[queue.Count - 1];
            }
            return default(TItem);
        }

        public int Count 
        {
            get { return queue.Count; }
        }

        public void RemoveAll(System.Predicate<TItem> match)
        {
            queue.RemoveAll(match);
        }
    }
}

using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Welvaren.Threading
{
    /// <summary>
    /// A first-in first-out queue that many threads share. Readers can wait for an item; a
    /// negative timeout waits without limit.
    /// </summary>
    public class SynchronizedQueue<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();

        public int Count
        {
            get { lock (_queue) return _queue.Count; }
        }

        public void Enqueue(T item)
        {
            lock (_queue)
            {
                _queue.Enqueue(item);
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// Blocks until an item is there.
        /// </summary>
        public T Dequeue()
        {
            T item;
            TryDequeue(Timeout.Infinite, out item);
            return item;
        }

        public bool TryDequeue(int millisecondsTimeout, out T item)
        {
            lock (_queue)
            {
                if (!WaitItem(millisecondsTimeout))
                {
                    item = default(T);
                    return false;
                }
                item = _queue.Dequeue();
                return true;
            }
        }

        /// <summary>
        /// Waits until the queue holds an item, without taking it.
        /// </summary>
        public bool Wait(int millisecondsTimeout)
        {
            lock (_queue) return WaitItem(millisecondsTimeout);
        }

        private bool WaitItem(int millisecondsTimeout)
        {
            var watch = Stopwatch.StartNew();
            while (_queue.Count == 0)
            {
                if (millisecondsTimeout < 0)
                {
                    Monitor.Wait(_queue);
                    continue;
                }
                var remaining = millisecondsTimeout - watch.ElapsedMilliseconds;
                if (remaining <= 0)
                {
                    return false;
                }
                Monitor.Wait(_queue, (int)remaining);
            }
            return true;
        }
    }
}

/*
 * Keeps a pool of equal-size GlobalMemory blocks in a synchronized queue. Prepare fills the pool,
 * callers take blocks with TryGetFreeMemory or GetFreeMemory, and they give them back with
 * RecycleMemory. Clear disposes only the blocks currently in the queue; blocks held by callers at
 * that moment are untouched.
 */
using System;




using Welvaren.Memory;
using Welvaren.Threading;



namespace Welvaren.GEV
{
    internal class MemoryBufferQueue
    {
        SynchronizedQueue<GlobalMemory> _freeMemoryQueue = new SynchronizedQueue<GlobalMemory>();
        int _memorySize;

        public int MemorySize { get { return _memorySize; } }
        public int FreeMemoryCount { get { return _freeMemoryQueue.Count; } }

        public bool Wait(int millisecondsTimeout)
        {
            return _freeMemoryQueue.Wait(millisecondsTimeout);
        }

        /// <summary>
        /// Disposes the old free blocks first, so a second call replaces the pool. MemorySize
        /// changes only after the new blocks are queued.
        /// </summary>
        public void Prepare(int memorySize, int bufferCount)
        {
            Clear();
            for (int i = 0; i < bufferCount; ++i)
            {
                _freeMemoryQueue.Enqueue(new GlobalMemory(memorySize));
            }
            _memorySize = memorySize;
        }

        public void Clear()
        {
            int timeout = 1000;
            while (_freeMemoryQueue.Count > 0)
            {
                GlobalMemory gm;
                // A block taken by another thread since the count was read leaves nothing to
                // dispose.
                if (_freeMemoryQueue.TryDequeue(timeout, out gm))
                {
                    gm.Dispose();
                }
            }
        }

        public bool TryGetFreeMemory(int millisecondsTimeout, out GlobalMemory memory)
        {
            return _freeMemoryQueue.TryDequeue(millisecondsTimeout, out memory);
        }

        public GlobalMemory GetFreeMemory()
        {
            return _freeMemoryQueue.Dequeue();
        }

        public void RecycleMemory(GlobalMemory memory)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            if (memory.IsDisposed) throw new ObjectDisposedException("memory");
            // Rejects blocks of any other size: after Prepare(4096, 8), a 2048-byte block is
            // refused, including one taken before a Prepare that changed the size.
            if (memory.Size != MemorySize) throw new ArgumentOutOfRangeException("memory.Size");
            _freeMemoryQueue.Enqueue(memory);
        }
    }
}

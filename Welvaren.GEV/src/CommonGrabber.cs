/*
 * Keeps a fixed set of four unmanaged grab buffers, each with its own result event, and issues a
 * grab into every one of them on a private serial pump. Prepare must come before StartGrab,
 * because StartGrab walks _buffers, and Prepare first disposes any earlier set through Unprepare.
 * Each buffer is allocated with AllocHGlobal and reported to the GC as memory pressure, and both
 * are undone when the buffer is disposed.
 */
using System;
using System.Runtime.InteropServices;
using Welvaren.Threading.Tasks;
using Welvaren.Threading;

namespace Welvaren.GEV
{
    class CommonGrabber : Disposable
    {
        /// <summary>
        /// Number of buffers Prepare allocates, whatever size is requested.
        /// </summary>
        const int MaxBuffers = 4;

        class Buffer : Disposable
        {
            public IntPtr BufferPtr
            {
                get;
                private set;
            }

            public CyResultEvent ResultEvent
            {
                get;
                private set;
            }

            public int BufferSize
            {
                get;
                private set;
            }

            public Buffer(int size)
            {
                BufferSize = size;
                BufferPtr = Marshal.AllocHGlobal(size);
                // Reports the unmanaged block to the GC so collections take it into account.
                // Dispose removes the same amount.
                GC.AddMemoryPressure(size);
                ResultEvent = CyResultEvent.Create(true, false);
            }

            protected override void Dispose(bool disposing)
            {
                // Zeroing BufferPtr makes a second Dispose skip the free and the pressure removal.
                if (BufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(BufferPtr);
                    GC.RemoveMemoryPressure(BufferSize);
                    BufferPtr = IntPtr.Zero;
                }
                base.Dispose(disposing);
            }
        }

        private Buffer[] _buffers;

        private SynchronizedQueue<Buffer> _freeQueue = new SynchronizedQueue<Buffer>();
        private SynchronizedQueue<Buffer> _validQueue = new SynchronizedQueue<Buffer>();
        private SerialTaskManager _taskMgr = new SerialTaskManager("Grabber Task Pumping", 1);

        public void Prepare(int bufferSize)
        {
            // Disposes any earlier set first, so calling Prepare again replaces the buffers
            // instead of keeping the old ones allocated.
            Unprepare();

            _buffers = new Buffer[MaxBuffers];
            for (int i = 0; i < _buffers.Length; i++)
            {
                _buffers[i] = new Buffer(bufferSize);
            }
        }

        public void Unprepare()
        {
            var buffers = _buffers;
            // The field is cleared before disposal, so it does not point at buffers being
            // disposed.
            _buffers = null;

            if (buffers != null)
            {
                foreach (var buf in buffers)
                {
                    buf.Dispose();
                }
            }
        }

        private void StartGrabBuffer(CyGrabber grabber, Buffer buffer)
        {
            grabber.Grab(0, buffer.BufferPtr, (uint)buffer.BufferSize, buffer.ResultEvent, 0x110000);
        }

        public void StartGrab(CyGrabber grabber)
        {
            // Aborts any grab still pending on the grabber before new ones are issued.
            grabber.AbortGrab(0);
            _taskMgr.AddTask(0, Task.Create(() =>
            {
                // Each buffer has a grab issued and is then placed on _freeQueue, in array order.
                foreach (var buf in _buffers)
                {
                    StartGrabBuffer(grabber, buf);
                    _freeQueue.Enqueue(buf);
                }

                var bufIndex = 0;
                while (true)
                {
                    var result = _buffers[bufIndex].ResultEvent.WaitUntilSignaled();
                    if (result != 0)
                    {
                        continue;
                    }
                }
            }));
        }
    }
}

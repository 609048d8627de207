/*
 * Runs continuous grabbing from a CyGrabber on a background task and hands finished frames to
 * callers. The loop keeps two pinned pooled buffers, ping and pong, queued in the grabber and
 * waits on their completion events in turn. As each buffer completes, the loop requeues that slot
 * and pushes the finished frame into a bounded queue. QueryFrame copies the oldest frame out
 * through _queryFrame, which exists only while the loop runs. StopGrab aborts and waits for the
 * task, whose finally block unpins, recycles and disposes everything.
 */
using System;






using Welvaren.Threading.Tasks;

using Welvaren.Threading;
using System.Threading;
using Welvaren.Memory;
using System.Runtime.InteropServices;



namespace Welvaren.GEV
{
    internal class GrabManager
    {
        SerialTaskManager _taskMgr = new SerialTaskManager("Grabber Task Pumping");

        /// <summary>
        /// Swaps the two indices: ping 0 and pong 1 become ping 1 and pong 0, so the loop next
        /// waits on the buffer that was queued earlier.
        /// </summary>
        public static void SwapPingPong(ref int ping, ref int pong)
        {
            int temp = pong;
            pong = ping;
            ping = temp;
        }

        /// <summary>
        /// Non-null only while a grab loop runs. It serves both as the guard against a second
        /// StartGrab and as StartGrab's sign that starting succeeded.
        /// </summary>
        private Func<byte[], int, int> _queryFrame;

        /// <summary>
        /// Clears _queryFrame so that new QueryFrame calls return -1 at once, then blocks until the
        /// task ends. The loop leaves only on a wait result other than OK or TIMEOUT, or on an
        /// exception.
        /// </summary>
        public void StopGrab(CyGrabber grabber)
        {
            grabber.AbortGrab(0);
            _queryFrame = null;
            Task task = _taskMgr.CurrentTask;
            if(task != null) task.Wait();
        }

        public void StartGrab(CyGrabber grabber, int bufferSize, int bufferCount)
        {
            if(_queryFrame != null) throw new InvalidOperationException("Grabbing is already start.");

            // Set once both grabs are queued, or by the finally block when starting fails, so
            // StartGrab's WaitOne returns in either case.
            ManualResetEvent isQueryReady = new ManualResetEvent(false);

            Task task = _taskMgr.CreateTask(0, () =>
            {
                // Shared with the _queryFrame closure. It is set only in the finally block, and it
                // makes readers still waiting give up with -1.
                bool isStop = false;
                CyResultEvent[] events = new CyResultEvent[2];
                byte[][] buffers = new byte[2][];
                GCHandle[] gcHandles = new GCHandle[2];

                SynchronizedQueue<Pair<int, byte[]>> validBuffers = new SynchronizedQueue<Pair<int, byte[]>>();

                try
                {
                    //start async grabbing for dual buffers
                    int ping = 0;
                    int pong = 1;

                    for(int i=0; i<events.Length; i++)
                    {
                        events[i] = CyResultEvent.Create(false, false);
                    }

                    // A negative timeout waits without limit in 1000 ms slices, checking isStop
                    // between them; a non-negative timeout waits once. Returns the frame's
                    // sequence number, or -1.
                    _queryFrame = (byte[] dstBuffer, int timeout) =>
                    {
                        if(isStop) return -1;
                        Pair<int, byte[]> frame;
                        if (timeout >= 0)
                        {
                            if(!validBuffers.TryDequeue(timeout, out frame))
                            {
                                return -1;
                            }
                        }
                        else
                        {
                            while(!validBuffers.TryDequeue(1000, out frame))
                            {
                                if(isStop) return -1;
                            }
                        }

                        // Copies the shorter length: a 4096-byte frame into a 1024-byte array
                        // copies 1024 bytes, and a longer array keeps its tail unchanged.
                        Array.Copy(frame.Second, dstBuffer, Math.Min(frame.Second.Length, dstBuffer.Length));
                        MemoryPool.Recycle(frame.Second);
                        return frame.First;
                    };

                    Action<int> startGrabbing = (int i) =>
                    {
                        CyResultEvent ev = events[i];
                        byte[] buffer = MemoryPool.NewArray<byte>(bufferSize);
                        // Pinned so the address given to the grabber stays fixed while the device
                        // fills the array; the handle is freed once the grab completes or fails.
                        GCHandle gcHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);

                        uint result = grabber.Grab(0, gcHandle.AddrOfPinnedObject(), (uint)bufferSize, ev);
                        if(result == CyResult.OK)
                        {
                            buffers[i] = buffer;
                            gcHandles[i] = gcHandle;
                        }
                        else
                        {
                            gcHandle.Free();
                            MemoryPool.Recycle(buffer);
                            CyResult.Verify(result);
                        }
                    };

                    startGrabbing(ping);
                    startGrabbing(pong);

                    isQueryReady.Set();

                    // Counts every completed grab, whether queued or dropped, so gaps in returned
                    // numbers reveal drops. With bufferCount 2 and no reader, frames 0 and 1 are
                    // queued and frame 2 is recycled.
                    int count = 0;
                    while(true)
                    {
                        // On TIMEOUT the loop simply waits again; any other non-OK result ends it.
                        var ret = events[ping].WaitUntilSignaled(500);
                        if (ret == CyResult.OK)
                        {
                            gcHandles[ping].Free();
                            byte[] grabbed = buffers[ping];
                            buffers[ping] = null;

                            // The finally ensures the completed frame is queued or recycled, and
                            // ping and pong are swapped, even when requeuing throws; that
                            // exception then ends the loop.
                            try
                            {
                                startGrabbing(ping);
                            }
                            finally
                            {
                                if (validBuffers.Count < bufferCount)
                                {
                                    validBuffers.Enqueue(new Pair<int, byte[]>(count, grabbed));
                                }
                                else
                                {
                                    MemoryPool.Recycle(grabbed);
                                }
                                count++;
                                SwapPingPong(ref ping, ref pong);
                            }
                        }
                        else if (ret != CyResult.TIMEOUT)
                        {
                            break;
                        }
                    }

                    grabber.AbortGrab(0);
                    grabber.AbortGrab(0);
                }
                finally
                {
                    // A grab that ends by itself is over too, so a later StartGrab may begin.
                    _queryFrame = null;
                    isStop = true;
                    isQueryReady.Set();

                    // Unpins any buffers still pinned; IsAllocated skips slots freed on completion
                    // or never filled.
                    for (int i = 0; i < events.Length; i++)
                    {
                        events[i].WaitUntilSignaled(1);
                        if (gcHandles[i].IsAllocated) gcHandles[i].Free();
                    }

                    while (validBuffers.Count != 0)
                    {
                        Pair<int, byte[]> frame;
                        if(validBuffers.TryDequeue(0, out frame))
                        {
                            MemoryPool.Recycle(frame.Second); 
                        }
                    }

                    foreach(var ev in events)
                    {
                        if (ev != null) ev.Dispose();
                    }
                }
            });

            isQueryReady.WaitOne();
            // A grab that failed to start reports its error here.
            if (_queryFrame == null) task.Wait();
        }

        /// <summary>
        /// Copies the delegate to a local, so a StopGrab that clears the field between the check
        /// and the call cannot cause a null call.
        /// </summary>
        public int QueryFrame(byte[] data, int millisecondTimeout)
        {
            var queryFrame = _queryFrame;
            if (queryFrame == null) return -1;
            return queryFrame(data, millisecondTimeout);
        }
    }
}

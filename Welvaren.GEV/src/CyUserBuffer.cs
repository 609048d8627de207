/*
 * Wraps a native user buffer from CyComLib64.dll that describes caller-supplied memory by address,
 * size and id. Create builds the native object and the wrapper attaches its handle, and
 * DestroyHandle passes that handle to the native destroy call. The buffer's completion event and
 * image info come back as new wrappers around handles the native buffer reports, each attached
 * with false, as CyResultEvent.Attach does.
 */
using System;




using System.Runtime.InteropServices;



namespace Welvaren.GEV
{
    internal class CyUserBuffer: CyObject
    {
        [DllImport("CyComLib64.dll", EntryPoint = "CyUserBuffer_Init")]
        private static extern IntPtr CyUserBuffer_Init(IntPtr aBuffer, uint aBufferSize, uint aID);

        [DllImport("CyComLib64.dll", EntryPoint = "CyUserBuffer_Destroy")]
        private static extern IntPtr CyUserBuffer_Destroy(IntPtr aHandle);

        [DllImport("CyComLib64.dll", EntryPoint = "CyMonitoredBuffer_Init")]
        private static extern IntPtr CyMonitoredBuffer_Init(IntPtr aBuffer, uint aBufferSize, uint aID);

        [DllImport("CyComLib64.dll", EntryPoint = "CyUserBuffer_GetID")]
        private static extern uint CyUserBuffer_GetID(IntPtr aHandle);

        [DllImport("CyComLib64.dll", EntryPoint = "CyUserBuffer_GetCompletionEvent")]
        private static extern IntPtr CyUserBuffer_GetCompletionEvent(IntPtr aHandle);

        [DllImport("CyComLib64.dll", EntryPoint = "CyUserBuffer_GetImageInfo")]
        private static extern IntPtr CyUserBuffer_GetImageInfo(IntPtr aHandle);

        [DllImport("CyComLib64.dll", EntryPoint = "CyUserBuffer_GetBuffer")]
        private static extern IntPtr CyUserBuffer_GetBuffer(IntPtr aHandle);


        /// <summary>
        /// Holds the last completion-event wrapper without keeping it alive, so the garbage
        /// collector can reclaim it once callers drop it.
        /// </summary>
        private WeakReference _evRef;

        protected CyUserBuffer(IntPtr handle) { Attach(handle); }

        protected override void DestroyHandle(IntPtr handle)
        {
            CyUserBuffer_Destroy(handle);
        }

        public static CyUserBuffer Create(IntPtr aBuffer, uint aBufferSize, uint aID)
        {
            return new CyUserBuffer(CyUserBuffer_Init(aBuffer, aBufferSize, aID));
        }

        public uint GetID()
        {
            return CyUserBuffer_GetID(Handle);
        }

        public IntPtr GetBuffer()
        {
            return CyUserBuffer_GetBuffer(Handle);
        }

        /// <summary>
        /// Reuses the cached wrapper while it is still alive. On the first call, or after the
        /// wrapper has been collected, a new one is attached to the handle the native buffer
        /// reports and then cached, so two calls may return different wrapper objects for one
        /// native event.
        /// </summary>
        public CyResultEvent GetCompletionEvent()
        {
            if(_evRef != null)
            {
                CyResultEvent resultEvent = _evRef.Target as CyResultEvent;
                if (resultEvent != null) return resultEvent;
            }
            CyResultEvent ev = CyResultEvent.Attach(CyUserBuffer_GetCompletionEvent(Handle));
            _evRef = new WeakReference(ev);
            return ev;
        }

        /// <summary>
        /// Builds a new CyImageInfo on every call; nothing is cached.
        /// </summary>
        public CyImageInfo GetImageInfo()
        {
            IntPtr hInfo = CyUserBuffer_GetImageInfo(Handle);
            CyImageInfo info = new CyImageInfo();
            info.Attach(hInfo, false);
            return info;
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    /// <summary>
    /// Holds one native object of the camera library. An owned handle is destroyed with the
    /// wrapper; one attached without ownership is left alive.
    /// </summary>
    internal class CyObject : Disposable
    {
        [DllImport("CyComLib64.dll")]
        private static extern void CyObject_Destroy(IntPtr aHandle);

        private IntPtr _handle;
        private bool _ownsHandle;

        protected CyObject()
        {
        }

        protected CyObject(IntPtr handle)
        {
            Attach(handle);
        }

        public IntPtr Handle
        {
            get { return _handle; }
        }

        public void Attach(IntPtr handle, bool ownsHandle = true)
        {
            _handle = handle;
            _ownsHandle = ownsHandle;
        }

        protected virtual void DestroyHandle(IntPtr handle)
        {
            CyObject_Destroy(handle);
        }

        protected override void Dispose(bool disposing)
        {
            if (_ownsHandle && _handle != IntPtr.Zero)
            {
                DestroyHandle(_handle);
            }
            _handle = IntPtr.Zero;
            base.Dispose(disposing);
        }
    }
}

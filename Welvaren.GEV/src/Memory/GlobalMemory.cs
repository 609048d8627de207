/*
 * Allocates the block once in the constructor and frees it in Dispose, whether that is reached
 * from Dispose() or from the finalizer. Access hands the address and size to a callback and
 * refuses once the block is disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace Welvaren.Memory
{
    /// <summary>
    /// A block of unmanaged memory that stays at one address until it is disposed, so native code
    /// can fill it.
    /// </summary>
    public class GlobalMemory : Disposable
    {
        private readonly int _size;
        private IntPtr _ptr;
        private bool _isDisposed;

        public GlobalMemory(int size)
        {
            _size = size;
            // AllocHGlobal does not zero the memory, so the block holds arbitrary bytes until it
            // is filled.
            _ptr = Marshal.AllocHGlobal(size);
        }

        public int Size
        {
            get { return _size; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        public void Access(Action<IntPtr, int> action)
        {
            if (_isDisposed) throw new ObjectDisposedException("GlobalMemory");
            // The pointer stays valid only until Dispose; the disposal check is made once, at
            // entry.
            action(_ptr, _size);
        }

        public T Access<T>(Func<IntPtr, int, T> func)
        {
            if (_isDisposed) throw new ObjectDisposedException("GlobalMemory");
            return func(_ptr, _size);
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes a second Dispose a no-op, so the block is freed once.
            if (!_isDisposed)
            {
                Marshal.FreeHGlobal(_ptr);
                _ptr = IntPtr.Zero;
                _isDisposed = true;
            }
            base.Dispose(disposing);
        }
    }
}

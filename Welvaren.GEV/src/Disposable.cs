using System;

namespace Welvaren
{
    /// <summary>
    /// Base of the classes that own resources: Dispose() runs Dispose(true) once and takes the
    /// object off the finalizer queue.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        ~Disposable()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

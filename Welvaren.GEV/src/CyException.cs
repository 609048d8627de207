using System;

namespace Welvaren.GEV
{
    /// <summary>
    /// A camera library call that failed, with its result code (see CyResult).
    /// </summary>
    public class CyException : Exception
    {
        public CyException(uint result)
            : this(result, null)
        {
        }

        public CyException(uint result, string message)
            : base(string.Format("{0} (result {1})", message ?? "Camera library call failed", result))
        {
        }
    }
}

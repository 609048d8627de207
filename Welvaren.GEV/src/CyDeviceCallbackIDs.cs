using System;

namespace Welvaren.GEV
{
    /// <summary>
    /// Callback identifiers. QUANTITY is the count of IDs, not a callback itself.
    /// </summary>
    internal static class CyDeviceCallbackIDs
    {
        /// <summary>
        /// Camera reset callback function.
        /// </summary>
        public const UInt32 ON_DEVICE_RESET = 0;

        /// <summary>
        /// GPIO interruption callback function. Corresponds to GPIO Interruption.
        /// </summary>
        public const UInt32 ON_INTERRUPT_GPIO = 1;

        /// <summary>
        /// GigE event callback function. Corresponds to event sent not by command 
        /// and not by data stream.
        /// </summary>
        public const UInt32 ON_GEV_EVENT = 2;
        
        /// <summary>
        /// GigE packet callback function. Corresponds to packet sent by data stream 
        /// not in regular order.
        /// </summary>
        public const UInt32 ON_GEV_EVENT_DATA = 3;

        /// <summary>
        /// Callback ID quantity.
        /// </summary>
        public const UInt32 QUANTITY = 4;
    }
}

using System;

namespace Welvaren.GEV
{
    /// <summary>
    /// Stream delivery modes for DATA_SENDING_MODE. The connection code selects UNICAST, which is
    /// 0.
    /// </summary>
    internal static class CyDeviceDataSendingModes
    {
        /// <summary>
        /// Master mode.
        /// </summary>
        public const UInt32 UNICAST = 0;

        /// <summary>
        /// Multicast mode.
        /// </summary>
        public const UInt32 MULTICAST = 1;

        /// <summary>
        /// Multi-unicast mode.
        /// </summary>
        public const UInt32 MULTI_UNICAST = 2;
        
        /// <summary>
        /// Mode of some masters round-robin master stream control.
        /// </summary>
        public const UInt32 ROUND_ROBIN = 3;
        
        /// <summary>
        /// Master mode using queue of triggering commands.
        /// </summary>
        public const UInt32 TRIGGER_QUEUE = 4;
    }
}

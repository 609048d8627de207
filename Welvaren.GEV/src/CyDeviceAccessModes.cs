using System;

namespace Welvaren.GEV
{
    /// <summary>
    /// Access-mode codes passed as CyConfigParams.ACCESS_MODE. The values must match what the
    /// device library expects.
    /// </summary>
    internal static class CyDeviceAccessModes
    {
        /// <summary>
        /// Mode constant corresponds to device driver access mode.
        /// </summary>
        public const UInt32 DRV = 0;

        /// <summary>
        /// Mode constant corresponds to camera link access mode by UDP or Gigabit Ethernet interface.
        /// </summary>
        public const UInt32 UDP = 1;

        /// <summary>
        /// Mode constant corresponds to camera link access mode by TCP or Gigabit Ethernet interface.
        /// </summary>
        public const UInt32 TCP = 2;

        /// <summary>
        /// Mode constant corresponds to camera link access mode by Filter Driver.
        /// </summary>
        public const UInt32 FILTER = 3;

        /// <summary>
        /// Mode constant corresponds to camera link access mode by 10 Gigabit Ethernet interface.
        /// </summary>
        public const UInt32 EBUS = 4;
        
        /// <summary>
        /// Mode constant corresponds to camera link access mode by GigE Vision 
        /// Protocol for 10 Gigabit Ethernet interface.
        /// </summary>
        public const UInt32 GEV = 5;
        
        /// <summary>
        /// Mode constant corresponds to camera link access mode by Filter Driver and using 
        /// GigE Vision Protocol for 10 Gigabit Ethernet interface.
        /// </summary>
        public const UInt32 GEV_EBUS = 6;
    }
}

namespace Welvaren.GEV
{
    internal static class CyRS_232_485Port
    {
        /// <summary>
        /// The camera's control port, the first serial port of the device.
        /// </summary>
        public const uint CY_COMM_PORT_232_485 = CyDevicePorts.SERIAL_0;
    }
}

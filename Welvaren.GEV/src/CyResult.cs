/*
 * Defines the uint result codes returned by the native Cy calls, from OK at 0 to NETWORK_LINK_DOWN
 * at 40, plus a few aliases. Verify turns any non-OK code into a CyException. Callers either
 * compare results with these constants, as the grab loop does with OK and TIMEOUT, or pass them to
 * Verify.
 */
namespace Welvaren.GEV
{
    internal static class CyResult
    {
        public const uint OK = 0;
        public const uint ABORTED = 1;
        public const uint ARGUMENT_TOO_LONG = 2;
        public const uint BAD_ADDRESS = 3;
        public const uint BUFFER_TOO_SMALL = 4;
        public const uint CANNOT_CREATE_EVENT = 5;
        public const uint CANNOT_OPEN_FILE = 6;
        public const uint CANNOT_SET_EVENT = 7;
        public const uint CONSTRUCTOR_FAILED = 8;
        public const uint CORRUPTED_FILE = 9;
        public const uint D3D_ERROR = 10;
        public const uint DD_ERROR = 11;
        public const uint DEVICE_ERROR = 12;
        public const uint DEVICE_RESET = 13;
        public const uint DRIVER_ERROR = 14;
        public const uint EMPTY_SEQUENCE = 15;
        public const uint FILE_ERROR = 16;
        public const uint INTERNAL_ERROR = 17;
        public const uint INVALID_ARGUMENT = 18;
        public const uint NETWORK_ERROR = 19;
        public const uint NO_AVAILABLE_DATA = 20;
        public const uint NO_MORE_ITEM = 21;
        public const uint NO_SELECTED_ITEM = 22;
        public const uint NOT_CONNECTED = 23;
        public const uint NOT_ENOUGH_MEMORY = 24;
        public const uint NOT_FOUND = 25;
        public const uint NOT_SUPPORTED = 26;
        public const uint OVERFLOW = 27;
        public const uint STATE_ERROR = 28;
        public const uint THREAD_ERROR = 29;
        public const uint TIMEOUT = 30;
        public const uint UNDERFLOW = 31;
        public const uint UNEXPECTED_ERROR = 32;
        public const uint UNEXPECTED_EXCEPTION = 33;
        public const uint UNKNOWN_ERROR = 34;
        public const uint UNSUPPORTED_CONVERSION = 35;
        public const uint OPERATION_PENDING = 36;
        public const uint IMAGE_ERROR = 37;
        public const uint CORRUPTED_IMAGE = 38;
        public const uint MISSING_PACKETS = 39;
        public const uint NETWORK_LINK_DOWN = 40;
        /// <summary>
        /// One past the last code, so it equals the number of codes, 41; it is not itself a result.
        /// </summary>
        public const uint MAX = 41;

        // The same codes under the names the MVC3000 camera uses.
        public const uint CY_RESULT_OK = OK;
        public const uint CY_RESULT_NOT_FOUND = NOT_FOUND;
        /// <summary>
        /// Maps to UNKNOWN_ERROR, 34, which the I2C register write also returns when the echoed
        /// byte is wrong. By value alone, this case cannot be told apart from any other
        /// UNKNOWN_ERROR.
        /// </summary>
        public const uint CY_RESULT_RS_232_NAK = UNKNOWN_ERROR;

        /// <summary>
        /// Throws for every code other than OK, including TIMEOUT and OPERATION_PENDING, so call it
        /// only where those count as failures.
        /// </summary>
        public static void Verify(uint result)
        {
            if (result != OK) throw new CyException(result);
        }
    }
}

/*
 * Reads and writes 16-bit camera registers over a device's serial port, as extension methods on
 * CyDevice. Each public call first prepares port 1 with "8N1-9600", disabling the system serial
 * port if it is on. It then sends a two-part byte command, sleeps 10 ms and checks the length of
 * the answer. The raw helpers return the native status, or 41 for an unexpected answer, and the
 * public methods turn any non-zero status into CyException.
 */
using System.Threading;

namespace Welvaren.GEV
{
    static class CyDeviceOperations
    {
        /// <summary>
        /// Zero passes, and anything else becomes a CyException, with the message when one is
        /// given.
        /// </summary>
        static void VerifyResult(uint result, string message)
        {
            if (result != 0)
            {
                throw new CyException(result, message);
            }
        }

        static void VerifyResult(uint result)
        {
            if (result != 0)
            {
                throw new CyException(result);
            }
        }

        //------------------------------------------------------------------------------------
        // Function: WriteRawRegister
		// Purpose:  update the register
		// Input:    address: the register address
		//			 value: the value the register to be updated
		// Output:   > 0 : error
		//			 0 : success
        //-------------------------------------------------------------------------------------
        static uint WriteRawRegister(this CyDevice device, uint aPort, uint address, uint value)
        {
            // Clearing queued answers first keeps the reply read below from being left over from
            // an earlier command.
            uint result = device.ResetAnswerQueue(aPort);
            if (result != 0)
            {
                return result;
            }

            // 14 bytes make two 7-byte commands. Each command is a mode byte, four address or
            // value bytes, and CR+LF.
            byte[] buffer = new byte[14];
            buffer[0] = 0xA0;                           // write acknowledge mode
            buffer[1] = (byte)((address >> 24) & 0xff); // address byte 1 (MSB first)
            buffer[2] = (byte)((address >> 16) & 0xff); // address byte 2 
            buffer[3] = (byte)((address >> 8) & 0xff);  // address byte 3
            buffer[4] = (byte)((address) & 0xff);       // address byte 4
                                                        //
            buffer[5] = 0x0D;                           // termination characters CR+LF
            buffer[6] = 0x0A;                           //
                                                        // --- above: first command, below: second command
                                                        //
            buffer[7] = 0xA1;                           // write no acknowledge mode
            buffer[8] = (byte)((value >> 24) & 0xff);   // write value 
            buffer[9] = (byte)((value >> 16) & 0xff);   // write value 
            buffer[10] = (byte)((value >> 8) & 0xff);   // write value 
            buffer[11] = (byte)((value) & 0xff);        // write value 
                                                        //                         
            buffer[12] = 0x0D;                          // termination characters CR+LF
            buffer[13] = 0x0A;                          //

            result = device.SendCommand(aPort, buffer, (uint)buffer.Length, 0);
            if (result != 0)
            {
                return result;
            }

            // Gives the device 10 ms to answer before the reply is read.
            Thread.Sleep(10);

            byte[] response = new byte[5];
            uint size = 2;

            // size goes in as the wanted count of 2 and comes back as the count received. The
            // check below also requires the first answer byte to echo the command's first byte.
            result = device.ReceiveAnswer(aPort, response, ref size, 0, 0);
            if (result != 0)
            {
                return result;
            }

            // 41 is returned when the size or the first byte differs from what is expected.
            if (size != 2 || response[0] != buffer[0])
            {
                return 41;
            }

            return result;
        }

        /// <summary>
        /// Sends the address the same way WriteRawRegister does, followed by a fixed second
        /// command. The value is then assembled from answer bytes 1 to 4, high byte first.
        /// </summary>
        static uint ReadRawRegister(this CyDevice device, uint aPort, uint address, out uint value)
        {
            value = 0;

            uint result = device.ResetAnswerQueue(aPort);
            if (result != 0)
            {
                return result;
            }

            // 10 bytes: a 7-byte address command followed by a 3-byte command with no terminator.
            byte[] Buffer = new byte[10];
            Buffer[0] = 0xA0;                           // write acknowledge mode
            Buffer[1] = (byte)((address >> 24) & 0xff); // address byte 1 (MSB first)
            Buffer[2] = (byte)((address >> 16) & 0xff); // address byte 2
            Buffer[3] = (byte)((address >> 8) & 0xff);  // address byte 3
            Buffer[4] = (byte)((address) & 0xff);       // address byte 4
                                                        //
            Buffer[5] = 0x0D;                           // termination characters CR+LF
            Buffer[6] = 0x0A;                           //
                                                        // --- above: first command, below: second command
                                                        //
            Buffer[7] = 0xA1;                           // read command
            Buffer[8] = 0x1D;                           // register address(MSB first)
            Buffer[9] = 0x1A;                           // register address(LSB)

            result = device.SendCommand(aPort, Buffer, (uint)Buffer.Length, 0);
            if (result != 0)
            {
                return result;
            }

            Thread.Sleep(10);

            int size = 8;
            byte[] response = new byte[size];
            // Asks for 7 bytes into an 8-byte array. Any other count received returns 41.
            uint received = (uint)(size - 1);

            result = device.ReceiveAnswer(aPort, response, ref received, 0, 0);
            if (result != 0)
            {
                return result;
            }

            if (received != size - 1)
            {
                return 41;
            }

            // Big-endian assembly: bytes 00 00 01 2C at positions 1 to 4 give 300.
            value = ((uint)response[1] << 24) + ((uint)response[2] << 16) + ((uint)response[3] << 8) + response[4];
            return result;
        }

        public static void WriteRegister(this CyDevice device, Register16 register, ushort value)
        {
            uint address = (uint)register.Address;
            // Bits outside WriteMask are cleared before sending. For example, value 0x1234 with
            // mask 0x00FF sends 0x0034.
            value &= register.WriteMask;

            uint port = 1;

            // The port is prepared on every call, so no earlier set-up is assumed.
            VerifyResult(device.PreparePort(port, "8N1-9600"));
            VerifyResult(WriteRawRegister(device, port, address, value));
        }

        public static ushort ReadRegister(this CyDevice device, Register16 register)
        {
            uint address = (uint)register.Address;
            uint port = 1;

            VerifyResult(device.PreparePort(port, "8N1-9600"));

            uint value;
            VerifyResult(ReadRawRegister(device, port, address, out value));
            // Only the low 16 bits of the 32-bit read are returned, so 0x0001002C becomes 0x002C.
            return (ushort)value;
        }

        public static uint PreparePort(this CyDevice device, uint port, string config)
        {
            // The system serial port is disabled only when it is enabled. If disabling fails, that
            // status is returned without configuring the port.
            if (device.IsSystemSerialPortEnabled())
            {
                var result = device.DisableSystemSerialPort();
                if (result != 0)
                {
                    return result;
                }
            }
            return device.ConfigPort(port, config);
        }
    }
}

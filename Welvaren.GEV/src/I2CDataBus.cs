using System;






using System.Threading;



namespace Welvaren.GEV
{
    internal class I2CDataBus : IDataBus<byte, ushort>
    {
        CyDevice _device;

        public I2CDataBus(CyDevice device)
        {
            _device = device;
        }

        #region [Verifying]
        private static void VerifyResult(uint result, string message)
        {
            if (result != 0) throw new CyException(result, message);
        }

        private static void VerifyResult(uint result)
        {
            if (result != 0) throw new CyException(result);
        }
        #endregion

        #region [Write]
        /// <summary>
        /// Write an I2C Master command.
        /// </summary>
        private static void I2CWriteRegister(CyDevice device, byte aAddress, ushort aValue)
        {
            // A register write takes two transfers: the target address goes to 0xa0 first, then
            // the value to 0xa1.
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_ADDR, aAddress)); //write the address
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_VALUE, aValue)); //write the data
        }

        private static uint WriteRegisterMVC(CyDevice device, byte aAddress, ushort aValue)
        {
            const uint serialPortIndex = 1;

            // If the system serial port is enabled, it is disabled first; only a failure to
            // disable it is returned without sending anything.
            if (device.IsSystemSerialPortEnabled())
            {
                uint disabled = device.DisableSystemSerialPort();
                if (disabled != 0) return disabled;
            }

            uint result;

            result = device.ConfigPort(serialPortIndex, "8N1-9600");
            if (result != 0) return result;

            result = device.ResetAnswerQueue(serialPortIndex);
            if (result != 0) return result;

            // Frame layout: address, two zero bytes, the value big-endian, then CR LF. For
            // example, 0x1234 is sent as bytes 0x12, 0x34.
            byte[] buffer = new byte[7];
            buffer[0] = aAddress;
            buffer[1] = 0;
            buffer[2] = 0;
            buffer[3] = (byte)((aValue >> 8) & 0xff);
            buffer[4] = (byte)((aValue) & 0xff);
            buffer[5] = 13; //<CR>
            buffer[6] = 10; //<LF>

            uint bufferSize = 1;
            result = device.SendCommand(serialPortIndex, buffer, (uint)buffer.Length, 0);
            if (result != 0) return result;
            // Short pause before reading the reply.
            Thread.Sleep(5);
            byte[] answer = new byte[5];
            bufferSize = 1;
            result = device.ReceiveAnswer(serialPortIndex, answer, ref bufferSize, 0, 0);
            if (result != 0) return result;
            // The reply is rejected when either check fails: the size is not 1 or the echoed byte
            // differs from the sent address.
            if (bufferSize != 1 || answer[0] != buffer[0]) return CyResult.UNKNOWN_ERROR;

            return result;
        }



        public void Write(byte address, ushort value)
        {
            I2CWriteRegister(_device, address, value);
        }
        #endregion

        #region [Read]
        public ushort Read(byte address)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}

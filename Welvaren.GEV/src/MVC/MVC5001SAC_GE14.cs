/*
 * Controls a GigE camera through the Cy grabber library. It finds the device by MAC address, gives
 * it an IP address if needed, connects a CyGrabber, and programs the image sensor by sending
 * register address/value pairs over the device's serial port. All device work runs as tasks on a
 * single SerialTaskManager, one at a time. Property setters only store a value, clear
 * _isInitialized and queue a re-initialization. That re-initialization loads sensor defaults and
 * then rewrites the window, integration time, gains, binning and shutter mode. Frames go through
 * GrabManager. The nested RGBColorGain and SmartGainControl types convert gain codes and search
 * for a gain setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Welvaren.Imaging;
using Welvaren.Threading.Tasks;

namespace Welvaren.GEV.MVC
{
    public partial class MVC5001SAC_GE14 : MarshalByRefObject, ISoftTrigger, ICamera, IRGBColorGain, IWhiteBalance, INotifyPropertyChanged
    {
        /// <summary>
        /// When non-empty, ConnectGrabber wraps this in brackets and assigns it to the camera. The
        /// setter of IP changes it without reconnecting.
        /// </summary>
        string _ip;
        /// <summary>
        /// Stored with ':' replaced by '-' and compared against each enumerated AddressMAC. Null or
        /// empty selects the first device found.
        /// </summary>
        string _mac;
        /// <summary>
        /// Null while disconnected, and IsConnected is just a non-null test. Only the queued
        /// Connect and Disconnect actions assign it.
        /// </summary>
        CyGrabber _grabber;
        ushort _shutterType;
        /// <summary>
        /// Both sizes are longs because they go straight to CyGrabber.SetParameter. Both stay 0
        /// until Width and Height are set.
        /// </summary>
        long _pixelWidth;
        long _pixelHeight;
        /// <summary>
        /// Offsets within the image. InitializeDevice adds 28 to X and 16 to Y before SetImageSize
        /// clamps them.
        /// </summary>
        int _offsetX;
        int _offsetY;
        /// <summary>
        /// A value of 0 makes InitializeDevice write 1944 instead.
        /// </summary>
        int _inttime;
        /// <summary>
        /// Cleared by every parameter setter and set only after InitializeDevice completes without
        /// throwing. The task queued by InvalidParameters reinitializes only while this is still
        /// false.
        /// </summary>
        bool _isInitialized;
        /// <summary>
        /// Every operation that touches _grabber is queued here, so two device operations never run
        /// at the same time.
        /// </summary>
        SerialTaskManager _taskMgr = new SerialTaskManager("Camera Task Pumping", 1, 3000);
        GrabManager _grabManager = new GrabManager();

        /// <summary>
        /// These three values pass unchanged to the grabber's PIXEL_DEPTH, PIXEL_SHIFTING and
        /// PIXEL_TYPE parameters in InitializeDevice.
        /// </summary>
        long _pixelDepth = 8;
        long _pixelShifting = 2;
        long _pixelType = 0x020010;
        /// <summary>
        /// StartGrab uses 3 in place of 0.
        /// </summary>
        int _bufferCount = 2;

        /// <summary>
        /// Result code 0 means success; any other code becomes a CyException carrying that code.
        /// </summary>
        static void VerifyResult(UInt32 result, string message)
        {
            if (result != 0)
            {
                throw new CyException(result, message);
            }
        }

        // Verify operation result
        static void VerifyResult(UInt32 result)
        {
            if (result != 0)
            {
                throw new CyException(result);
            }
        }

        /// <summary>
        /// Two checked writes go to camera registers: the sensor register address to I2C_ADDR, then
        /// the value to I2C_VALUE. If the first write fails, it throws before the value is ever
        /// sent.
        /// </summary>
        static void I2CWriteRegister(CyDevice device, byte aAddress, UInt16 aValue)
        {
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_ADDR, aAddress));
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_VALUE, aValue));
        }

        /// <summary>
        /// Returns a result code instead of throwing, and stops at the first non-zero step. The
        /// steps are: turn off the system serial port if it is on, configure port 1 as "8N1-9600",
        /// clear the answer queue, send a 7-byte frame, wait 5 ms, read the reply, and check that
        /// it echoes the address. Returns 0 when every step passes.
        /// </summary>
        static UInt32 WriteRegisterMVC(CyDevice device, byte aAddress, UInt16 aValue)
        {
            UInt32 uPortNum = 1; // Serial port number is constant value '1' for all Magnity cameras

            // Serial port should be openned
            if (device.IsSystemSerialPortEnabled())
            {
                UInt32 uDisable = device.DisableSystemSerialPort();
                if (uDisable != 0)
                {
                    return uDisable;
                }
            }

            // Serial port configuration
            UInt32 uRes = device.ConfigPort(uPortNum, "8N1-9600");
            if (uRes != 0)
            {
                return uRes;
            }

            // Clear buffers for I2C data
            uRes = device.ResetAnswerQueue(uPortNum);
            if (uRes != 0)
            {
                return uRes;
            }

            // Frame layout is the register byte, two zero bytes, the value's high byte then low
            // byte, and CR LF. For example, register 0x10 with value 0x1234 becomes {0x10, 0, 0,
            // 0x12, 0x34, 0x0D, 0x0A}.
            byte[] pucData = { aAddress, 0, 0, (byte)((aValue >> 8) & 0xFF), (byte)(aValue & 0xFF), 0x0D, 0x0A };
            UInt32 uSize = 1;
            // Send I2C command
            uRes = device.SendCommand(uPortNum, pucData, (UInt32)(pucData.Length), 0);
            if (uRes != 0)
            {
                return uRes;
            }

            /* Here is adding waiting ( System::Threading::Thread::Sleep(UINT) )
               or waiting loop */
            Thread.Sleep(5);

            // Receive data in I2C bus
            byte[] answer = new byte[5];
            // Passed by ref to ReceiveAnswer and then checked below as the length of the reply.
            uSize = 1;
            uRes = device.ReceiveAnswer(uPortNum, answer, ref uSize, 0, 0);
            if (uRes != 0)
            {
                return uRes;
            }

            // I2C_ERROR (0x22) is returned when the reply length is not 1 or its first byte does
            // not echo the address.
            if ((uSize != 1) || (answer[0] != pucData[0]))
            {
                return 0x22; // Resulte code is I2C_ERROR
            }

            // uRes is 0 at this point, because every earlier non-zero result has already been
            // returned.
            return uRes;
        }
        /// <summary>
        /// Uses the same nibble duplication as the bus-based sensor helper. xBinning 1 gives 0x11,
        /// and InitializeDevice passes 0 for both axes, which writes 0.
        /// </summary>
        static void SetBinning(CyDevice device, UInt16 xBinning, UInt16 yBinning)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.BINNING_HORZ, (ushort)((xBinning & 0x07) + ((xBinning & 0x07) << 4)));
            I2CWriteRegister(device, (byte)MVC_I2C.BINNING_VERT, (ushort)((yBinning & 0x07) + ((yBinning & 0x07) << 4)));
        }
        /// <summary>
        /// A shutterType of 0 writes SHUTTER_TYPE, pulses RESET_ON, waits 10 ms and then writes
        /// CONTROL_BITS 0x8000. Any other value writes SHUTTER_TYPE and CONTROL_BITS 0x4100 with no
        /// reset or wait.
        /// </summary>
        static void SetShutterType(CyDevice device, UInt16 shutterType)
        {
            // Pixel reset type
            if (shutterType == 0)
            {
                I2CWriteRegister(device, (byte)MVC_I2C.SHUTTER_TYPE, 0x0001);
                I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
                Thread.Sleep(10);
                I2CWriteRegister(device, (byte)MVC_I2C.CONTROL_BITS, 0x8000);
            }
            // Rolling shutter type
            else
            {
                I2CWriteRegister(device, (byte)MVC_I2C.SHUTTER_TYPE, 0x0001);
                I2CWriteRegister(device, (byte)MVC_I2C.CONTROL_BITS, 0x4100);
            }
        }
        /// <summary>
        /// Each gain keeps only its low 7 bits, so valid codes are 0 to 127. The green value is
        /// written to both green registers, and the writes go green, blue, red, green.
        /// </summary>
        static void SetColorGains(CyDevice device, UInt16 redGain, UInt16 greenGain, UInt16 blueGain)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.GREEN1_GAIN, (UInt16)(greenGain & 0x7F));
            I2CWriteRegister(device, (byte)MVC_I2C.BLUE_GAIN, (UInt16)(blueGain & 0x7F));
            I2CWriteRegister(device, (byte)MVC_I2C.RED_GAIN, (UInt16)(redGain & 0x7F));
            I2CWriteRegister(device, (byte)MVC_I2C.GREEN2_GAIN, (UInt16)(greenGain & 0x7F));
        }
        /// <summary>
        /// RESET_ON... correction: LOAD_DEFAULTS is switched ON, held for 20 ms, then switched OFF.
        /// InitializeDevice calls this before any other sensor write, so those writes come after
        /// the defaults load.
        /// </summary>
        static void LoadDefault(CyDevice device)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.LOAD_DEFAULTS, (ushort)MVC_LoadDefaults.ON);
            Thread.Sleep(20);
            I2CWriteRegister(device, (byte)MVC_I2C.LOAD_DEFAULTS, (ushort)MVC_LoadDefaults.OFF);
        }
        /// <summary>
        /// Example: width 2593 clamps to 2592. Height 961 evens to 960. offsetx 1500 is capped at
        /// 2622 - 2592 = 30, and offsety 40 stays 40. V_SIZE gets 959 and H_SIZE gets 2591. Offsets
        /// are evened after capping, so they stay within the cap. The subtractions cannot go
        /// negative because width is at most 2592 and height at most 1944.
        /// </summary>
        static void SetImageSize(CyDevice device, UInt16 width, UInt16 height, UInt16 offsetx, UInt16 offsety)
        {
            // For more safity
            // Row size only even
            width = Math.Min(width, (UInt16)2592);
            height = Math.Min(height, (UInt16)1944);
            width &= 0xFFFE;
            height &= 0xFFFE;

            // Offsets only even
            offsetx = Math.Min(offsetx, (UInt16)(2622 - width));
            offsety = Math.Min(offsety, (UInt16)(1960 - height));
            offsetx &= 0xFFFE;
            offsety &= 0xFFFE;

            I2CWriteRegister(device, (byte)MVC_I2C.VERT_OFFSET, offsety);
            I2CWriteRegister(device, (byte)MVC_I2C.HORZ_OFFSET, offsetx);
            I2CWriteRegister(device, (byte)MVC_I2C.V_SIZE, (ushort)(height - 1));
            I2CWriteRegister(device, (byte)MVC_I2C.H_SIZE, (ushort)(width - 1));
        }
        static void SetIntTime(CyDevice device, UInt16 inttime)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.INTEGRATION, (UInt16)(inttime & 0xFFFF));
        }

        /// <summary>
        /// Packs the trigger mode into bits: bit 5 is frame-rate control (off), bits 2-3 the
        /// source, bit 1 overlap (off), and bit 0 the polarity. Source 2 with polarity 1 gives 8 +
        /// 1 = 9. This goes directly to a camera register, not through I2C.
        /// </summary>
        static void SetTrigger(CyDevice device, UInt16 triggerSource, UInt16 triggerPolarity)
        {
            int triggerFrameRateCtrl = 0; // 1 - on, 0 - off
            int triggerOverlap = 0;       // 1 - on, 0 - off
            ushort triggerMode = (ushort)((((triggerFrameRateCtrl & 1) << 5) + ((triggerSource & 3) << 2) + ((triggerOverlap & 1) << 1) + (triggerPolarity & 1)));
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.EXSYNC_SETUP_REG, triggerMode));
        }
        /// <summary>
        /// Converts milliseconds into units of 0.1 ms, rounded, with a minimum of 1. For example,
        /// 2.34 ms gives 23, and 0.02 ms rounds to 0 and is raised to 1.
        /// </summary>
        static void SetTriggerPulseWidth(CyDevice device, double millisecond)
        {
            ushort pulseWidth = (ushort)Math.Round(millisecond * 10);
            pulseWidth = Math.Max(pulseWidth, (ushort)1);

            WriteRegisterMVC(device, (byte)MVC_Register.EXSYNC_DELAY_REG, pulseWidth);
        }

        /// <summary>
        /// Does the same RESET write as FrameRestart and as the reset step of SetShutterType.
        /// </summary>
        static void SoftTrigger(CyDevice device)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
        }
        static void FrameRestart(CyDevice device)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
        }

        /// <summary>
        /// Range 0 to 65535 so it fits the 16-bit INTEGRATION register. Setting it reinitializes
        /// the whole device when connected.
        /// </summary>
        public int IntTime
        {
            get
            {
                return _inttime;
            }
            set
            {
                if (value < 0 || value > 65535)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _inttime = value;

                // InvalidParameters waits for the queued task, so this setter blocks until the
                // re-initialization has run or been skipped.
                InvalidParameters();
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="mac"></param>
		public MVC5001SAC_GE14(string ip, string mac)
        {
            // A null MAC stays null, which makes ConnectGrabber pick the first device found.
            _ip = ip;
            if (mac != null)
            {
                _mac = mac.Replace(':', '-');
            }
        }
        /// <summary>
        /// 创建对象
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static MVC5001SAC_GE14 Create(string ip, string mac)
        {
            return new MVC5001SAC_GE14(ip, mac);
        }
        uint DeviceResetCallback(IntPtr aContext, UInt32 aCallbackId, UInt32 aTimeStamp, UInt32 aStatus)
        {
            // Returns accepted command (do not interrupt device reset)
            return 0;
        }

        /// <summary>
        /// 图像缓冲数
        /// </summary>
        public int BufferCount
        {
            get
            {
                return _bufferCount;
            }
            set
            {
                _bufferCount = value;
            }
        }

        /// <summary>
        /// 快门类型
        /// 0-通过复位信号复位
        /// 1-滚动快门
        /// </summary>
        public int ShutterType
        {
            get
            {
                return _shutterType;
            }
            set
            {
                if (value < 0 || value > 1)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _shutterType = (ushort)value;

                InvalidParameters();
            }
        }

        /// <summary>
        /// 图像宽度
        /// </summary>
        public int Width
        {
            get
            {
                return (int)_pixelWidth;
            }
            set
            {
                if (value < 0 || value > 2592)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _pixelWidth = value;

                InvalidParameters();
            }
        }

        /// <summary>
        /// 图像高度
        /// </summary>
        public int Height
        {
            get
            {
                return (int)_pixelHeight;
            }
            set
            {
                if (value < 0 || value > 1944)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _pixelHeight = value;

                InvalidParameters();
            }
        }

        /// <summary>
        /// X轴偏移
        /// </summary>
        public int OffsetX
        {
            get
            {
                return _offsetX;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _offsetX = value;

                InvalidParameters();
            }
        }

        /// <summary>
        /// Y轴偏移
        /// </summary>
        public int OffsetY
        {
            get
            {
                return _offsetY;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _offsetY = value;

                InvalidParameters();
            }
        }

        /// <summary>
        /// IP
        /// </summary>
        public string IP
        {
            get
            {
                return _ip;
            }
            set
            {
                _ip = value;
            }
        }

        /// <summary>
        /// 触发采集
        /// </summary>
        public void Trigger()
        {
            SerialExecute(() =>
            {
                if (!IsConnected)
                {
                    throw new InvalidOperationException("Not connected.");
                }

                SoftTrigger(_grabber.GetDevice());
            });
        }

        /// <summary>
        /// 初始化设备
        /// </summary>
        void InitializeDevice()
        {
            VerifyResult(_grabber.StopContinuous(0));

            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.PIXEL_TYPE, _pixelType));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.PIXEL_DEPTH, _pixelDepth));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.PIXEL_SHIFTING, _pixelShifting));
            
            // The grabber offsets are always 0; the offsets and size place the sensor window,
            // which is written after the defaults are loaded.
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.OFFSET_X, 0));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.OFFSET_Y, 0));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.SIZE_X, _pixelWidth));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.SIZE_Y, _pixelHeight));

            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.LINE_SCAN, 0));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.INTERLACED, 0));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.PACKED, 0));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.NORMALIZED, 0));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.PIPE_COUNT, CyGrabberPipeCount.TWO));
            VerifyResult(_grabber.SetParameter((UInt32)CyGrabberParams.WATER_LEVEL, 3));

            // The sensor writes go through the grabber's device, so the grabber must already be
            // connected.
            CyDevice device = _grabber.GetDevice();

            LoadDefault(device);
            // OffsetX 0 and OffsetY 0 reach SetImageSize as 28 and 16.
            SetImageSize(device, (ushort)_pixelWidth, (ushort)_pixelHeight, (ushort)(_offsetX + 28), (ushort)(_offsetY + 16));
            SetIntTime(device, (ushort)((_inttime == 0) ? 1944 : _inttime));
            // The double gains are truncated to integers before the 7-bit mask, so 8.9 is written
            // as 8.
            SetColorGains(device, (ushort)_rGain, (ushort)_gGain, (ushort)_bGain);
            SetBinning(device, 0, 0);
            SetShutterType(device, _shutterType);

            VerifyResult(_grabber.SaveConfig());

            _isInitialized = true;
        }

        /// <summary>
        /// 该方法不安全
        /// </summary>
        /// <returns></returns>
        CyGrabber ConnectGrabber()
        {
            CyDeviceFinder deviceFinder = CyDeviceFinder.Create();
            CyDeviceEntry[] devices = deviceFinder.EnumerateDevices(1000);
            if (devices.Length == 0)
            {
                throw new InvalidOperationException("Camera not found.");
            }

            CyDeviceEntry targetDevice = new CyDeviceEntry();
            bool findFlag = false;
            if (string.IsNullOrEmpty(_mac))
            {
                // With no MAC to match, the first enumerated device is taken.
                targetDevice = devices[0];
                findFlag = true;
            }
            else
            {
                foreach (CyDeviceEntry dev in devices)
                {
                    if (dev.AddressMAC == _mac)
                    {
                        targetDevice = dev;
                        findFlag = true;
                        break;
                    }
                }
            }
            if (!findFlag)
            {
                throw new InvalidOperationException("Camera not found.");
            }
            // Starts as the device's reported IP; the branches below may replace it with a
            // bracketed address.
            string address = targetDevice.AddressIP;
            // 应使用指定IP
            if (!string.IsNullOrEmpty(_ip))
            {
                address = string.Format("[{0}]", _ip);
                VerifyResult(deviceFinder.SetIP(targetDevice.Mode, targetDevice.AdapterID, targetDevice.AddressMAC, address, String.Empty, String.Empty));
            }
            // 取消IP冲突
            else if (string.IsNullOrEmpty(address))
            {
                CyAdapterID adapter = new CyAdapterID(targetDevice.AdapterID);
                System.Net.IPAddress toSet = adapter.GetIP(targetDevice.Mode);
                if (toSet != null)
                {
                    byte[] octets = toSet.GetAddressBytes();
                    // Byte arithmetic here is unchecked, so a last byte of 255 wraps to 0.
                    octets[octets.Length - 1]++;
                    toSet = new System.Net.IPAddress(octets);
                    address = string.Format("[{0}]", toSet.ToString());
                    VerifyResult(deviceFinder.SetIP(targetDevice.Mode, targetDevice.AdapterID, targetDevice.AddressMAC, address, String.Empty, String.Empty));
                }
            }

            CyConfig configs = CyConfig.Create();
            VerifyResult(configs.AddDevice());
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.ACCESS_MODE, targetDevice.Mode));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.ADDRESS_MAC, targetDevice.AddressMAC));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.ADDRESS_IP, address));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.ADAPTER_ID, targetDevice.AdapterID));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.PACKET_SIZE, 1440));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.ANSWER_TIMEOUT, 700));
            // Both request and first-packet timeouts get uint.MaxValue; the answer and per-packet
            // timeouts are finite (700 and 1000).
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.REQUEST_TIMEOUT, uint.MaxValue));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.FIRST_PACKET_TIMEOUT, uint.MaxValue));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.PACKET_TIMEOUT, 1000));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.DATA_SENDING_MODE, CyDeviceDataSendingModes.UNICAST));
            VerifyResult(configs.SetParameter((UInt32)CyConfigParams.DATA_SENDING_MODE_MASTER, 1));

            CyGrabber grabber = CyGrabber.Create();
            if (grabber.Connect(configs, 0) != 0)
            {
                grabber.Dispose();
                throw new InvalidOperationException("Can not open camera.");
            }

            return grabber;
        }

        /// <summary>
        /// The default is to wait, so most public methods block until their queued action has run.
        /// </summary>
        void SerialExecute(Action action)
        {
            SerialExecute(action, true);
        }

        /// <summary>
        /// With isWait false it returns as soon as the task is created, and the caller does not
        /// wait for the task's outcome.
        /// </summary>
        void SerialExecute(Action action, bool isWait)
        {
            Task task = _taskMgr.CreateTask(0, action);
            if (isWait)
            {
                task.Wait();
            }
        }

        /// <summary>
        /// Called only from inside queued actions (Disconnect and StopGrab), so it does not race
        /// with other grabber use.
        /// </summary>
        void CancelGrabbing()
        {
            _grabManager.StopGrab(_grabber);
        }

        /// <summary>
        /// Clears the flag on the caller's thread, then queues and waits for a task. That task
        /// reinitializes only if the device is connected. When disconnected, the stored values take
        /// effect during the next Connect.
        /// </summary>
        void InvalidParameters()
        {
            _isInitialized = false;

            SerialExecute(() =>
            {
                if (IsConnected && !_isInitialized)
                {
                    InitializeDevice();
                }
            });
        }

        /// <summary>
        /// Does its own enumeration with the same 1000 argument that ConnectGrabber uses, and does
        /// not go through the task queue. Returns one MAC string per device found, or an empty
        /// array.
        /// </summary>
        public static string[] ListDevices()
        {
            CyDeviceFinder deviceFinder = CyDeviceFinder.Create();
            CyDeviceEntry[] devices = deviceFinder.EnumerateDevices(1000);

            return Array.ConvertAll(devices, dev => dev.AddressMAC);
        }
        /// <summary>
        /// If already connected, it returns without reinitializing. Otherwise it connects, raises
        /// IsConnected and IsOpened, and then runs InitializeDevice. If that fails, the grabber
        /// stays connected with _isInitialized false.
        /// </summary>
        public void Connect(bool isWait)
        {
            SerialExecute(() =>
            {
                if (IsConnected)
                {
                    return;
                }

                if (_grabber == null)
                {
                    _grabber = ConnectGrabber();

                    OnPropertyChanged("IsConnected");
                    OnPropertyChanged("IsOpened");
                }

                InitializeDevice();
            }, isWait);
        }

        /// <summary>
        /// Unlike the setters, this always reruns InitializeDevice. It throws a CyException with
        /// NOT_CONNECTED when there is no grabber.
        /// </summary>
        public void Reset()
        {
            SerialExecute(() =>
            {
                if (_grabber == null)
                {
                    throw new CyException(CyResult.NOT_CONNECTED);
                }

                InitializeDevice();
            });
        }
        /// <summary>
        /// Grabbing is cancelled before the grabber is disconnected and disposed, because
        /// GrabManager was started with this grabber. It does nothing if already disconnected.
        /// </summary>
        public void Disconnect()
        {
            SerialExecute(() =>
            {
                if (_grabber != null)
                {
                    CancelGrabbing();

                    _grabber.Disconnect();
                    _grabber.Dispose();
                    _grabber = null;

                    OnPropertyChanged("IsConnected");
                    OnPropertyChanged("IsOpened");
                }
            });
        }
        public bool IsConnected
        {
            get
            {
                return _grabber != null;
            }
        }
        /// <summary>
        /// The frame size is width times height from the stored properties, for example 2592 × 1944
        /// = 5,038,848. The buffer count falls back to 3 when it is 0.
        /// </summary>
        public void StartGrab(int number)
        {
            SerialExecute(() =>
            {
                if (!IsConnected)
                {
                    throw new InvalidOperationException("Not connected.");
                }

                Int32 width = Width;
                Int32 height = Height;
                Int32 size = (width * height);
                _grabManager.StartGrab(_grabber, size, _bufferCount == 0 ? 3 : _bufferCount);
            });
        }

        /// <summary>
        /// Runs CancelGrabbing on the queue and waits for it to finish.
        /// </summary>
        public void StopGrab(bool isTimeout)
        {
            SerialExecute(() =>
            {
                CancelGrabbing();
            });
        }

        /// <summary>
        /// Bypasses the task queue and calls GrabManager directly, so it can wait for a frame while
        /// queued actions run.
        /// </summary>
        public int QueryFrame(byte[] buffer, int millisecondsTimeout)
        {
            return _grabManager.QueryFrame(buffer, millisecondsTimeout);
        }

        public void StartPumpFrame(int iCount)
        {

        }

        public void StopPumpFrame()
        {

        }

        public void ResetPumpFrame()
        {

        }

        public bool QueryNextFrame(ref byte[] buffer, ref int blockID)
        {
            return false;
        }

        /// <summary>
        /// Passes int.MaxValue as the count to StartGrab.
        /// </summary>
        public void GrabContinuous()
        {
            this.StartGrab(int.MaxValue);
        }

        /// <summary>
        /// Open, Open(bool) and Connect share one path; Open() waits for the connection.
        /// </summary>
        public void Open()
        {
            Open(true);
        }

        public void Open(bool isWait)
        {
            this.Connect(isWait);
        }

        public int OpenEx(bool isWait)
        {
            return 0;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            Disconnect();
        }

        /// <summary>
        /// 是否已打开
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return this.IsConnected;
            }
        }

        /// <summary>
        /// Reports Bayer GRBG as the only format, which matches IsSupportFormat.
        /// </summary>
        public PixelFormat[] PixelFormats
        {
            get
            {
                return new PixelFormat[] { PixelFormat.BayerGRBG };
            }
        }

        public bool IsSupportFormat(PixelFormat pixelFormat)
        {
            return pixelFormat == PixelFormat.BayerGRBG;
        }

        /// <summary>
        /// 初始化图像白平衡参数
        /// </summary>
        double _rGain = 128 / 16;
        double _gGain = 128 / 16;
        double _bGain = 128 / 16;

        #region IWhiteBalance成员

        /// <summary>
        /// Accepts 0 up to, but not including, 128, matching the 7-bit field. Fractions are dropped
        /// when written. Setting it reinitializes the whole device, while IncreaseGain and
        /// DecreaseGain rewrite only the gains.
        /// </summary>
        public double RedGain
        {
            get
            {
                return _rGain;
            }
            set
            {
                if (value < 0 || value >= 128)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _rGain = value;

                InvalidParameters();
            }
        }

        public double GreenGain
        {
            get
            {
                return _gGain;
            }
            set
            {
                if (value < 0 || value >= 128)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _gGain = value;

                InvalidParameters();
            }
        }

        public double BlueGain
        {
            get
            {
                return _bGain;
            }
            set
            {
                if (value < 0 || value >= 128)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _bGain = value;

                InvalidParameters();
            }
        }


        /// <summary>
        /// The getter reports the green gain.
        /// </summary>
        public double OutGain
        {
            get
            {
                return _gGain;
            }
            set
            {
            }
        }

        /// <summary>
        /// Holds three 16-bit raw gains. In each, bits 0-6 are the analog code, with bit 6 doubling
        /// it, and bits 8-14 are the digital code. The setters keep all other bits. Total gain is
        /// ((analog &gt;&gt; 6) + 1) × (analog &amp; 0x3F) × (digital + 1) × 0.125.
        /// </summary>
        struct RGBColorGain
        {
            ushort3 _rawGain;

            /// <summary>
            /// Masks with 0xFF80 so bits 7 to 15, including the digital field, survive.
            /// </summary>
            static ushort SetRawAnalogGain(ushort rawGain, byte analogGain)
            {
                return (ushort)((rawGain & 0xFF80) | (analogGain & 0x7f));
            }

            static ushort3 SetRawAnalogGain(ushort3 rawGain, byte3 analogGain)
            {
                return new ushort3(SetRawAnalogGain(rawGain.X, analogGain.X), SetRawAnalogGain(rawGain.Y, analogGain.Y), SetRawAnalogGain(rawGain.Z, analogGain.Z));
            }

            static byte GetRawAnalogGain(ushort rawGain)
            {
                return (byte)(rawGain & 0x7f);
            }

            static byte3 GetRawAnalogGain(ushort3 rawGain)
            {
                return new byte3(GetRawAnalogGain(rawGain.X), GetRawAnalogGain(rawGain.Y), GetRawAnalogGain(rawGain.Z));
            }

            /// <summary>
            /// Masks with 0x80FF so the analog bits and bit 15 survive while the 7-bit digital code
            /// moves to bits 8-14.
            /// </summary>
            static ushort SetRawDigitalGain(ushort rawGain, byte digitalGain)
            {
                return (ushort)((rawGain & 0x80ff) | ((digitalGain & 0x7f) << 8));
            }

            static ushort3 SetRawDigitalGain(ushort3 rawGain, byte3 DigitalGain)
            {
                return new ushort3(SetRawDigitalGain(rawGain.X, DigitalGain.X), SetRawDigitalGain(rawGain.Y, DigitalGain.Y), SetRawDigitalGain(rawGain.Z, DigitalGain.Z));
            }

            static byte GetRawDigitalGain(ushort rawGain)
            {
                return (byte)((rawGain >> 8) & 0x7f);
            }

            static byte3 GetRawDigitalGain(ushort3 rawGain)
            {
                return new byte3(GetRawDigitalGain(rawGain.X), GetRawDigitalGain(rawGain.Y), GetRawDigitalGain(rawGain.Z));
            }

            /// <summary>
            /// Example: analog 0x20 with digital 0 gives 1 × 32 × 1 × 0.125 = 4.0. Analog 0x60
            /// gives 2 × 32 × 0.125 = 8.0, and digital 1 doubles either result.
            /// </summary>
            static double GetTotalGain(ushort rawGain)
            {
                byte analogGain = GetRawAnalogGain(rawGain);
                byte digitalGain = GetRawDigitalGain(rawGain);
                return (((analogGain >> 6) + 1) * (analogGain & 0x3f)) * (digitalGain + 1) * 0.125;
            }

            static double3 GetTotalGain(ushort3 rawGain)
            {
                return new double3(GetTotalGain(rawGain.X), GetTotalGain(rawGain.Y), GetTotalGain(rawGain.Z));
            }

            /// <summary>
            /// Accepts totals from 1.0 up to, but not including, 9, with digital left at 0. Below
            /// 4.25 the code is round(g × 8), so 2.0 becomes 16. From 4.25 it is round(g × 4) with
            /// bit 6 set, so 6.0 becomes 0x58, which decodes to 2 × 24 × 0.125 = 6.0. Math.Round
            /// rounds halves to even, so 2.0625 × 8 = 16.5 gives 16.
            /// </summary>
            static ushort TotalGainToRawGain(double totalGain)
            {
                if (totalGain < 1.0)
                {
                    throw new ArgumentOutOfRangeException("totalGain");
                }
                else if (totalGain < 4.25)
                {
                    return SetRawAnalogGain(0, (byte)Math.Round(totalGain * 8));
                }
                else if (totalGain < 9)
                {
                    return SetRawAnalogGain(0, (byte)((int)Math.Round(totalGain * 4) | 0x40));
                }
                else
                {
                    throw new ArgumentOutOfRangeException("totalGain");
                }
            }

            static ushort3 TotalGainToRawGain(double3 rawGain)
            {
                return new ushort3(TotalGainToRawGain(rawGain.X), TotalGainToRawGain(rawGain.Y), TotalGainToRawGain(rawGain.Z));
            }

            byte3 RawAnalogGain
            {
                get
                {
                    return GetRawAnalogGain(_rawGain);
                }
                set
                {
                    _rawGain = SetRawAnalogGain(_rawGain, value);
                }
            }

            byte3 RawDigitalGain
            {
                get
                {
                    return GetRawDigitalGain(_rawGain);
                }
                set
                {
                    _rawGain = SetRawDigitalGain(_rawGain, value);
                }
            }

            /// <summary>
            /// The setter replaces the whole raw value, so any digital gain is cleared.
            /// </summary>
            public double3 TotalGain
            {
                get
                {
                    return GetTotalGain(_rawGain);
                }
                set
                {
                    _rawGain = TotalGainToRawGain(value);
                }
            }

            public ushort3 RawGain
            {
                get
                {
                    return _rawGain;
                }
                set
                {
                    _rawGain = value;
                }
            }
        }

        /// <summary>
        /// The getter treats the stored channel gains as raw codes and decodes them through
        /// RGBColorGain. The setter encodes each total and stores the raw codes, for example 2.0
        /// becomes 16. It throws outside 1 to 9 and does not push the new values to the device.
        /// </summary>
        public double3 TotalGain
        {
            get
            {
                RGBColorGain color = new RGBColorGain();
                color.RawGain = (ushort3)new double3(_rGain, _gGain, _bGain);
                return color.TotalGain;
            }
            set
            {
                RGBColorGain color = new RGBColorGain();
                color.TotalGain = value;
                var rawGain = color.RawGain;
                _rGain = rawGain.X;
                _gGain = rawGain.Y;
                _bGain = rawGain.Z;
            }
        }

        /// <summary>
        /// Rewrites only the four gain registers on the queue and waits for it. When disconnected,
        /// the stored values wait for the next InitializeDevice.
        /// </summary>
        void InvalidGain()
        {
            SerialExecute(() =>
            {
                if (IsConnected)
                {
                    SetColorGains(_grabber.GetDevice(), (ushort)_rGain, (ushort)_gGain, (ushort)_bGain);
                }
            });
        }

        /// <summary>
        /// Channels 0, 1 and 2 are red, green and blue. There is no range check: the new value is
        /// written at once and masked to 7 bits, so 127 + 1 is sent as 0.
        /// </summary>
        public bool IncreaseGain(int channel)
        {
            switch (channel)
            {
                case 0:
                    _rGain += 1;
                    break;
                case 1:
                    _gGain += 1;
                    break;
                case 2:
                    _bGain += 1;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("channel");
            }

            InvalidGain();

            return true;
        }

        /// <summary>
        /// Uses the same channel mapping as IncreaseGain, with no lower bound before the value is
        /// written.
        /// </summary>
        public bool DecreaseGain(int channel)
        {
            switch (channel)
            {
                case 0:
                    _rGain -= 1;
                    break;
                case 1:
                    _gGain -= 1;
                    break;
                case 2:
                    _bGain -= 1;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("channel");
            }

            InvalidGain();

            return true;
        }

        public double GetRawGain(int channel)
        {
            switch (channel)
            {
                case 0:
                    return this.RedGain;
                case 1:
                    return this.GreenGain;
                case 2:
                    return this.BlueGain;
                default:
                    throw new ArgumentOutOfRangeException("channel");
            }
        }

        /// <summary>
        /// Resets the stored values to code 8 and pushes only the gains, not a full
        /// re-initialization.
        /// </summary>
        public void ResetGain()
        {
            _gGain = 128 / 16;
            _bGain = 128 / 16;
            _rGain = 128 / 16;

            InvalidGain();
        }

        /// <summary>
        /// Performs a binary search over a table of 96 analog gain codes. Indices 0 to 63 hold
        /// codes 0 to 63, each worth i × 0.125. Indices 64 to 95 hold codes 0x60 to 0x7F, worth 8 +
        /// 0.25k, up to 15.75. Higher and Lower narrow the search range from either side and apply
        /// the new code through the callback.
        /// </summary>
        class SmartGainControl : ISmartGainControl
        {
            static readonly ushort[] __rawAnalogGains;

            static SmartGainControl()
            {
                List<ushort> rawAnalogGains = new List<ushort>();

                for (ushort gain = 0; gain < 64; ++gain)
                {
                    rawAnalogGains.Add(gain);
                }

                // The second segment adds values 32 to 63 with bit 6 (0x40) set, which doubles
                // them, to extend the range beyond plain codes 0 to 63.
                for (ushort gain = 32; gain < 64; ++gain)
                {
                    rawAnalogGains.Add((ushort)(gain | 0x40));
                }

                __rawAnalogGains = rawAnalogGains.ToArray();
            }

            int _curIndex;

            int _lowIndex;

            int _highIndex;

            Action<ushort> _applyAction;

            /// <summary>
            /// The constructor resets without applying, so the device is unchanged until the first
            /// Reset(), Higher or Lower.
            /// </summary>
            public SmartGainControl(Action<ushort> applyAction)
            {
                _applyAction = applyAction;

                this.Reset(false);
            }

            void Apply()
            {
                _applyAction(__rawAnalogGains[this._curIndex]);
            }

            /// <summary>
            /// Index 8 holds code 8, which CurrentValue reports as 1.0, and the bounds span the
            /// whole table.
            /// </summary>
            void Reset(bool apply)
            {
                this._curIndex = 8;

                this._lowIndex = 0;
                this._highIndex = __rawAnalogGains.Length - 1;

                if (apply)
                {
                    Apply();
                }
            }

            public void Reset()
            {
                Reset(true);
            }

            /// <summary>
            /// Example: starting at index 8 with bounds 0 and 95, Higher sets the low bound to 8
            /// and moves up by (87 + 1) / 2 = 44 to index 52, which is 6.5. The half-step rounds
            /// up, so a gap of 1 still moves onto the bound.
            /// </summary>
            public void Higher()
            {
                this._lowIndex = this._curIndex;

                int interval = this._highIndex - this._curIndex;
                if (interval <= 0)
                {
                    return;
                }

                interval = (interval + 1) / 2;
                this._curIndex += interval;

                Apply();
            }

            /// <summary>
            /// Continuing that example, Lower sets the high bound to 52 and moves down by (44 + 1)
            /// / 2 = 22 to index 30, which is 3.75. If the gap is already 0, it returns without
            /// applying.
            /// </summary>
            public void Lower()
            {
                this._highIndex = this._curIndex;

                int interval = this._curIndex - this._lowIndex;
                if (interval <= 0)
                {
                    return;
                }

                interval = (interval + 1) / 2;
                this._curIndex -= interval;

                Apply();
            }

            public double CurrentValue
            {
                get
                {
                    ushort value = __rawAnalogGains[this._curIndex];
                    return ((value >> 6) + 1) * (value & 0x3f) * 0.125;
                }
            }

            /// <summary>
            /// True once the current index sits on either bound, which is where both Higher and
            /// Lower stop moving.
            /// </summary>
            public bool IsDone
            {
                get
                {
                    return _highIndex == _curIndex || _lowIndex == _curIndex;
                }
            }
        }

        /// <summary>
        /// Each control keeps its own search state. Its callback writes the table code straight
        /// into that channel's stored gain and calls InvalidGain, so only the gain registers are
        /// rewritten. Table codes stay within the range that RedGain and the other gain properties
        /// accept.
        /// </summary>
        public ISmartGainControl CreateSmartGainControl(int channel)
        {
            Action<ushort> action;
            switch (channel)
            {
                case 0:
                    action = (gain) =>
                    {
                        _rGain = gain;

                        this.InvalidGain();
                    };
                    break;
                case 1:
                    action = (gain) =>
                    {
                        _gGain = gain;

                        this.InvalidGain();
                    };
                    break;
                case 2:
                    action = (gain) =>
                    {
                        _bGain = gain;

                        this.InvalidGain();
                    };
                    break;
                default:
                    throw new ArgumentOutOfRangeException("channel");
            }

            return new SmartGainControl(action);
        }
        #endregion

        #region INotifyPropertyChanged 成员

        /// <summary>
        /// Raised with "IsConnected" and "IsOpened" from inside the queued Connect and Disconnect
        /// actions.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        #endregion
    }
}

/*
 * Drives a networked colour camera through the Cy grabber and device API. It finds and connects a
 * grabber, then sets image geometry, integration time, gains and shutter mode in two places: in
 * the grabber's parameters, and in sensor registers that are written by I2C over the device's
 * serial control port. Public operations are queued as actions on the `_taskMgr` task manager and
 * by default awaited. The grab loop runs on a second manager, `_grabTaskMgr`, so it can be
 * cancelled from there. Property setters store the value and queue a re-initialization that runs
 * only while connected. Grabbed frames go into a synchronized frame queue; `QueryFrame` copies
 * them out and returns their memory to the free-buffer pool.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Welvaren.Threading;
using Welvaren.Threading.Tasks;
using Welvaren.Imaging;
using Welvaren.Memory;

using TaskManager = Welvaren.Threading.Tasks.SerialTaskManager;

namespace Welvaren.GEV
{
    [DebuggerDisplay("{IP}")]
    public class Camera : MarshalByRefObject, ISoftTrigger, ICamera, IRGBColorGain, INotifyPropertyChanged
    {
        /// <summary>
        /// `_mac` is kept with '-' separators, because the constructor rewrites every ':'.
        /// `ConnectGrabber` compares it verbatim with each device's `AddressMAC`.
        /// </summary>
        private string _ip, _mac;

        /// <summary>
        /// Every action passed to `SerialExecute` runs here. `_grabTaskMgr` runs only the grab
        /// loop, so `CancelGrabbing` can find that loop as its `CurrentTask` without touching this
        /// manager.
        /// </summary>
        private TaskManager _taskMgr = new TaskManager("Camera Task Pumping", 1);
        private TaskManager _grabTaskMgr = new TaskManager("Grabber Task Pumping", 1);

        /// <summary>
        /// Null means not connected. `IsConnected` is exactly this test; `Connect` sets the field
        /// and `Disconnect` disposes and clears it.
        /// </summary>
        private CyGrabber _grabber;

        /// <summary>
        /// These three grabber pixel settings are pushed unchanged by `InitializeDevice`, and no
        /// member of the class changes them.
        /// </summary>
        private long _pixelDepth = 10L;
        private long _pixelShifting = 2L;
        private long _pixelType = 131089L;
        /// <summary>
        /// A value of 0 selects the rolling branch of `SetShutterType` and any other value the
        /// global branch; the `ShutterType` setter admits only 0 or 1.
        /// </summary>
        private ushort _shutterType;
        /// <summary>
        /// Width and height start at zero until set. They feed the grabber's `SIZE_X`/`SIZE_Y`, the
        /// sensor size registers, and the per-buffer size in `StartGrab`.
        /// </summary>
        private long _pixelWidth;
        private long _pixelHeight;
        private int _offsetX;
        private int _offsetY;
        /// <summary>
        /// Zero makes `InitializeDevice` write 1536 to the integration register instead.
        /// </summary>
        private int _inttime;

        /// <summary>
        /// Cleared by every parameter setter and set only at the end of a successful
        /// `InitializeDevice`. An exception part way through leaves it false.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Read by the grab task when it starts and passed to the free pool's `Prepare`. Changing
        /// it does not reinitialize the device.
        /// </summary>
        private int _bufferCount = 2;

        private double _outGain = 15;
        /// <summary>
        /// Gains are cast to ushort (fraction dropped) when written. For example, 30.9 becomes 30,
        /// which `SetColorGains` then masks to 7 bits.
        /// </summary>
        private double _rGain = 30;
        private double _gGain = 18;
        private double _bGain = 18;

        #region Helper Methods

        /// <summary>
        /// Turns a non-OK Cy status into a `CyException` carrying that status; only `CyResult.OK`
        /// passes through.
        /// </summary>
        private static void VerifyResult(uint result, string message)
        {
            if (result != CyResult.OK)
            {
                throw new CyException(result, message);
            }
        }

        private static void VerifyResult(uint result)
        {
            if (result != CyResult.OK)
            {
                throw new CyException(result);
            }
        }

        /// <summary>
        /// `Invalid` marks an empty slot. `OK` frames carry pooled memory; `Lost` and `Cancelled`
        /// frames are built without any.
        /// </summary>
        private enum FrameStatus { Invalid, OK, Lost, Cancelled };

        /// <summary>
        /// Value type. The grab loop keeps one in a captured local that holds the previous
        /// completed frame until the next `Grab` has been issued, and compares its `Data` with the
        /// current buffer to decide ownership.
        /// </summary>
        private struct FrameData
        {
            public FrameStatus Status;
            public GlobalMemory Data;
            public int ID;

            public Boolean IsValid()
            {
                return Status != FrameStatus.Invalid;
            }

            /// <summary>
            /// `Data` is cleared too, so that after the frame has been enqueued the grab loop's
            /// finally block no longer sees this slot as owning a buffer.
            /// </summary>
            public void Invalid()
            {
                Status = FrameStatus.Invalid;
                Data = null;
            }
        }

        /// <summary>
        /// Writes a sensor register indirectly: first the register address goes to the I2C address
        /// register, then the value to the I2C value register. If the first write fails,
        /// `CyException` is thrown and the value is never sent.
        /// </summary>
        private static void I2CWriteRegister(CyDevice device, byte aAddress, ushort aValue)
        {
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_ADDR, aAddress));
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_VALUE, aValue));
        }

        /// <summary>
        /// Returns the first non-OK status instead of throwing. Callers either wrap it in
        /// `VerifyResult` or receive the status directly.
        /// </summary>
        private static uint WriteRegisterMVC(CyDevice device, byte aAddress, ushort aValue)
        {
            const uint uControlPortIndex = 1;
            uint result;
            byte[] control;
            byte[] answer = new byte[5];
            uint answersize = 1;

            // Port index 1 is the control port. If the system serial port is enabled it is turned
            // off before the port is configured.
            if (device.IsSystemSerialPortEnabled())
            {
                result = device.DisableSystemSerialPort();
                if (result != CyResult.OK)
                {
                    return result;
                }
            }

            result = device.ConfigPort(uControlPortIndex, "8N1-9600");
            if (result != CyResult.OK)
            {
                return result;
            }

            // Empties the answer queue so a leftover byte from an earlier command cannot be taken
            // as the echo checked below.
            result = device.ResetAnswerQueue(uControlPortIndex);
            if (result != CyResult.OK)
            {
                return result;
            }

            // Seven-byte command: register address, two zero bytes, the value high byte then low
            // byte, then CR LF. For example, address 0x20 with value 0x1234 sends 20 00 00 12 34
            // 0D 0A.
            control = new byte[7];
            control[0] = aAddress;
            control[1] = 0x00;
            control[2] = 0x00;
            control[3] = (byte)((aValue >> 8) & 0xFF);
            control[4] = (byte)((aValue >> 0) & 0xFF);
            control[5] = 0x0d;
            control[6] = 0x0a;

            answersize = 1;

            result = device.SendCommand(uControlPortIndex, control, (uint)control.Length, 0);
            if (result != CyResult.OK)
            {
                return result;
            }

            // Pauses 5 ms between sending and reading the answer.
            Thread.Sleep(5);

            answer = new byte[5];
            answersize = 1;
            // `answersize` is in-out: it requests one byte and comes back holding the number
            // actually received.
            result = device.ReceiveAnswer(uControlPortIndex, answer, ref answersize, 0, 0);
            if (result != CyResult.OK)
            {
                return result;
            }

            // Success needs exactly one answer byte equal to the register address just sent;
            // anything else becomes `UNKNOWN_ERROR`.
            if ((answersize != 1) || (answer[0] != control[0]))
            {
                return CyResult.UNKNOWN_ERROR;
            }
            return result;
        }

        /// <summary>
        /// Each factor is masked to 3 bits and copied into both the low and high nibble. For
        /// example, 2 gives 0x22 and 9 gives 0x11, since 9 &amp; 7 = 1.
        /// </summary>
        private static void SetBinning(CyDevice device, ushort xBinning, ushort yBinning)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.BINNING_HORZ, (ushort)(((xBinning) & 7) + (((xBinning) & 7) << 4)));
            I2CWriteRegister(device, (byte)MVC_I2C.BINNING_VERT, (ushort)(((yBinning) & 7) + (((yBinning) & 7) << 4)));
        }

        /// <summary>
        /// A value of 0 takes the rolling path, which also pulses the reset register and waits 10
        /// ms before the control-bit write. Any other value takes the global path with a different
        /// control word.
        /// </summary>
        private static void SetShutterType(CyDevice device, ushort shutterType)
        {
            if (shutterType == 0)
            {
                // Shutter register = ROLLING
                I2CWriteRegister(device, (byte)MVC_I2C.SHUTTER_TYPE, 1);

                // Forcing  RESET register bit 0 => to synchronize every SNAPSHOT pulse with imager 
                I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);

                // Delay to synchronize every Synch pulse with imager.
                Thread.Sleep(10);

                // Control bit register
                I2CWriteRegister(device, (byte)MVC_I2C.CONTROL_BITS, 0x8000);
            }
            else
            {
                // Shutter register = GLOBAL
                I2CWriteRegister(device, (byte)MVC_I2C.SHUTTER_TYPE, 0);

                // Control bit register
                I2CWriteRegister(device, (byte)MVC_I2C.CONTROL_BITS, 0x8300);
            }
        }

        /// <summary>
        /// Callers pass gains already truncated to ushort. The 7-bit mask would turn 200 into 72,
        /// but the public setters cap gains at 64, so their values pass unchanged.
        /// </summary>
        private static void SetColorGains(CyDevice device, ushort redGain, ushort greenGain, ushort blueGain)
        {
            // Every gain is masked to 7 bits (0 to 127). Both green registers take the green value.
            I2CWriteRegister(device, (byte)MVC_I2C.GREEN1_GAIN, (ushort)(greenGain & 0x7F));
            I2CWriteRegister(device, (byte)MVC_I2C.BLUE_GAIN, (ushort)(blueGain & 0x7F));
            I2CWriteRegister(device, (byte)MVC_I2C.RED_GAIN, (ushort)(redGain & 0x7F));
            I2CWriteRegister(device, (byte)MVC_I2C.GREEN2_GAIN, (ushort)(greenGain & 0x7F));
        }

        /// <summary>Load the factory default configuration.</summary>
        private static void LoadDefault(CyDevice device)
        {
            // write 1 to load_defaults bit                                                                 
            I2CWriteRegister(device, (byte)MVC_I2C.LOAD_DEFAULTS, (ushort)MVC_LoadDefaults.ON);

            Thread.Sleep(20);                                                          // 20 ms delay
            // write 0 to load_defaults bit                                                                 
            I2CWriteRegister(device, (byte)MVC_I2C.LOAD_DEFAULTS, (ushort)MVC_LoadDefaults.OFF);
        }

        /// <summary>
        /// Worked example: width 1001 is rounded down to 1000, so `offsetx` may be at most 2078 −
        /// 1000 = 1078. The size register then receives 999, the size minus one. With width 2048,
        /// height 1536 and the offsets 28 and 16 added by `InitializeDevice`, the clamps give
        /// min(28, 30) = 28 and min(16, 16) = 16.
        /// </summary>
        private static void SetImageSize(CyDevice device, ushort width, ushort height, ushort offsetx, ushort offsety)
        {
            // make sure width/height/offsets are within bounds
            width = Math.Min(width, (ushort)2048);
            height = Math.Min(height, (ushort)1536);

            // make sure width/height/offsets are even numbers
            width = (ushort)(width & ~1);
            height = (ushort)(height & ~1);

            // make sure rectangle is within the sensor array
            offsetx = Math.Min(offsetx, (ushort)(2078 - width));
            // The offset clamp comes after the size clamp, so 2078 − width and 1552 − height
            // cannot go below zero.
            offsety = Math.Min(offsety, (ushort)(1552 - height));

            // make sure width/height/offsets are even numbers
            offsetx = (ushort)(offsetx & ~1);
            offsety = (ushort)(offsety & ~1);

            // set vertical/horizontal offset registers
            I2CWriteRegister(device, (byte)MVC_I2C.VERT_OFFSET, offsety);
            I2CWriteRegister(device, (byte)MVC_I2C.HORZ_OFFSET, offsetx);

            // set vertical/horizontal size registers
            I2CWriteRegister(device, (byte)MVC_I2C.V_SIZE, (ushort)(height - 1));
            I2CWriteRegister(device, (byte)MVC_I2C.H_SIZE, (ushort)(width - 1));
        }

        private static void SetIntTime(CyDevice device, ushort inttime)
        {
            I2CWriteRegister(device, (byte)MVC_I2C.INTEGRATION, (ushort)(inttime & 0xFFFF));
        }

        /// <summary>
        /// `triggerEnable` and `triggerOverlap` are fixed at 0, so bits 5 and 1 are always clear.
        /// For example, source 1 with polarity 1 gives (1 &lt;&lt; 2) + 1 = 5.
        /// </summary>
        private static void SetTrigger(CyDevice device, ushort triggerSource, ushort triggerPolarity)
        {
            int triggerEnable = 0, triggerOverlap = 0;
            ushort result;

            /// write EXSYNC_SETUP_REG 0xBB/187d with                                                        
            /// bit 5 trigger enable bit                                                                    
            /// bits 3-2 ExSync source (Hirose/SMM N/A)                                                     
            /// bit 1 trigger overlap bit                                                                   
            /// bits 0 expose/trigger polarity                                                              

            // form data word                                                                               
            result = (ushort)(((triggerEnable & 0x01) << 5) +                            // trigger enable bit                      
                ((triggerSource & 0x03) << 2) +                         // trigger source (SMM N/A)                
                ((triggerOverlap & 0x01) << 1) +                        // trigger overlap bit                     
                (triggerPolarity & 0x01));				                 // polarity bit                            

            // write to register                                                                            
            VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.EXSYNC_SETUP_REG, result));
        }

        /// <summary>
        /// Milliseconds are multiplied by 10 and rounded with `Math.Round`'s default to-even rule,
        /// then raised to at least 1. For example, 0.25 ms becomes 2.5, which rounds to 2; 0.04 ms
        /// becomes 0 and is raised to 1.
        /// </summary>
        private static void SetTriggerPulseWidth(CyDevice device, double millisecond)
        {
            // convert to delay                                                                             
            ushort delay = (ushort)Math.Round(millisecond * 10.0);
            delay = Math.Max(delay, (ushort)1);

            // write to register b0/176d                                                                    
            WriteRegisterMVC(device, (byte)MVC_Register.EXSYNC_DELAY_REG, delay);
        }

        /// <summary>
        /// Writes the same reset register value as `Reset`. `Trigger` calls it to fire a software
        /// trigger.
        /// </summary>
        private static void SoftTrigger(CyDevice device)
        {
            // write the reset low order bit (0) to register 11                                             
            I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
        }

        private static void Reset(CyDevice device)
        {
            // write the reset low order bit (0) to register 11                                             
            I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
        }
        #endregion

        /// <summary>
        /// The range check keeps the value within ushort for the register write. Zero is accepted
        /// and is replaced by 1536 when the device is initialized.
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
                InvalidParameters();
            }
        }

        /// <summary>
        /// A null or empty MAC makes `ConnectGrabber` take the first device found. A null or empty
        /// IP keeps the address the device reports.
        /// </summary>
        public Camera(string mac, string ip)
        {
            _ip = ip;
            if (mac != null)
            {
                _mac = mac.Replace(':', '-');
            }
        }

        uint DeviceResetCallback(IntPtr aContext, uint aCallbackId, uint aTimeStamp, uint aStatus)
        {
            return CyResult.OK;
        }

        #region Properties

        /// <summary>
        /// No range check and no re-initialization; the value is used only when the next grab task
        /// starts.
        /// </summary>
        public int BufferCount
        {
            get { return _bufferCount; }
            set
            {
                _bufferCount = value;
            }
        }

        public int ShutterType
        {
            get { return _shutterType; }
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
        /// Values up to 2048 are accepted, including odd ones. The grabber's `SIZE_X` receives the
        /// value as set, while the sensor size register receives it rounded down to even.
        /// </summary>
        public int Width
        {
            get { return (int)_pixelWidth; }
            set
            {
                if (value < 0 || value > 2048)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                _pixelWidth = value;
                InvalidParameters();
            }
        }

        public int Height
        {
            get { return (int)_pixelHeight; }
            set
            {
                if (value < 0 || value > 1536)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                _pixelHeight = value;
                InvalidParameters();
            }
        }

        /// <summary>
        /// Only negative values are rejected here. The upper bound is enforced in `SetImageSize`,
        /// after `InitializeDevice` has added 28.
        /// </summary>
        public int OffsetX
        {
            get { return _offsetX; }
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
        /// As with `OffsetX`, `SetImageSize` clamps the value after `InitializeDevice` has added
        /// 16.
        /// </summary>
        public int OffsetY
        {
            get { return _offsetY; }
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
        /// Changing the IP does not touch a live connection; the value is applied on the next
        /// `ConnectGrabber`.
        /// </summary>
        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }

        #endregion

        /// <summary>
        /// The connection check runs inside the queued action, so the state tested is the one after
        /// any earlier queued `Connect` or `Disconnect`.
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
        /// Streaming is stopped first. Then the grabber parameters are set, then the sensor
        /// registers through the device: defaults are loaded first so the size, integration, gain,
        /// binning and shutter writes are applied on top of them. After a reset, the configuration
        /// is saved and the free pool emptied. Any failing step throws before `_isInitialized` is
        /// set.
        /// </summary>
        private void InitializeDevice()
        {
            VerifyResult(_grabber.StopContinuous(0));

            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.PIXEL_TYPE, _pixelType, false));
            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.PIXEL_DEPTH, _pixelDepth, false));
            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.PIXEL_SHIFTING, _pixelShifting, false));

            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.OFFSET_X, _offsetX, false));
            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.OFFSET_Y, _offsetY, false));
            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.SIZE_X, _pixelWidth, false));
            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.SIZE_Y, _pixelHeight, false));

            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.LINE_SCAN, 0, false));
            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.INTERLACED, 0, false));

            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.PACKED, 0, false));
            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.NORMALIZED, 0, false));

            VerifyResult(_grabber.SetParameter((uint)CyGrabberParams.PIPE_COUNT, CyGrabberPipeCount.TWO, false));

            var device = _grabber.GetDevice();
            LoadDefault(device);

            // The sensor receives the offsets shifted by 28 and 16, while the grabber's
            // `OFFSET_X`/`OFFSET_Y` received them unshifted. For example, `OffsetX` 10 is written
            // to the sensor as 38, subject to the clamp in `SetImageSize`.
            SetImageSize(device, (ushort)_pixelWidth, (ushort)_pixelHeight, (ushort)(_offsetX + 28), (ushort)(_offsetY + 16));
            SetIntTime(device, (ushort)((_inttime == 0) ? 1536 : _inttime));

            SetColorGains(device, (ushort)_rGain, (ushort)_gGain, (ushort)_bGain);

            // Binning 0 in both directions makes both nibbles of each binning register zero.
            SetBinning(device, 0, 0);
            SetShutterType(device, _shutterType);

            Reset(device);

            VerifyResult(_grabber.SaveConfig());

            ClearBuffers();

            _isInitialized = true;
        }

        /// <summary>
        /// Enumerates devices, with 1000 passed as the wait. It picks the first device when no MAC
        /// was given, or the one whose `AddressMAC` matches exactly, and throws "Camera not found."
        /// when the list is empty or nothing matches.
        /// </summary>
        private CyGrabber ConnectGrabber()
        {
            CyDeviceFinder finder = CyDeviceFinder.Create();
            CyDeviceEntry[] devices = finder.EnumerateDevices(1000);

            if (devices.Length == 0)
            {
                throw new InvalidOperationException("Camera not found.");
            }

            var info = default(CyDeviceEntry);
            bool found = false;

            if (string.IsNullOrEmpty(_mac))
            {
                info = devices[0];
                found = true;
            }
            else
            {
                foreach (var dev in devices)
                {
                    if (dev.AddressMAC == _mac)
                    {
                        info = dev;
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                throw new InvalidOperationException("Camera not found.");
            }

            string ip = info.AddressIP;
            if (!string.IsNullOrEmpty(_ip))
            {
                // When an IP was supplied, it is wrapped in brackets and assigned to the device
                // through the finder. The same bracketed string is then used as the connection
                // address.
                ip = string.Format("[{0}]", _ip);

                VerifyResult(finder.SetIP(info.Mode, info.AdapterID, info.AddressMAC, ip, string.Empty, string.Empty));
            }

            CyConfig config = CyConfig.Create();
            VerifyResult(config.AddDevice());

            VerifyResult(config.SetParameter((uint)CyConfigParams.ACCESS_MODE, info.Mode, false));
            VerifyResult(config.SetParameter((uint)CyConfigParams.ADDRESS_MAC, info.AddressMAC, false));
            VerifyResult(config.SetParameter((uint)CyConfigParams.ADDRESS_IP, ip, false));
            VerifyResult(config.SetParameter((uint)CyConfigParams.ADAPTER_ID, info.AdapterID, false));

            // Fixed transport settings: packet size and the four timeout values are passed to
            // `CyConfig` as given.
            VerifyResult(config.SetParameter((uint)CyConfigParams.PACKET_SIZE, 1440, false));

            VerifyResult(config.SetParameter((uint)CyConfigParams.ANSWER_TIMEOUT, 700, false));
            VerifyResult(config.SetParameter((uint)CyConfigParams.FIRST_PACKET_TIMEOUT, 1000, false));
            VerifyResult(config.SetParameter((uint)CyConfigParams.PACKET_TIMEOUT, 500, false));
            VerifyResult(config.SetParameter((uint)CyConfigParams.REQUEST_TIMEOUT, 1200, false));

            VerifyResult(config.SetParameter((uint)CyConfigParams.DATA_SENDING_MODE, CyDeviceDataSendingModes.UNICAST, false));
            // Unicast sending, with the camera acting as data-sending master.
            VerifyResult(config.SetParameter((uint)CyConfigParams.DATA_SENDING_MODE_MASTER, 1, false));	// Camera will send data itself, no need for heartbeat

            CyGrabber grabber = CyGrabber.Create();

            // On a failed connect the new grabber is disposed before throwing, so `_grabber` stays
            // null and `IsConnected` stays false.
            if (grabber.Connect(config, 0) != CyResult.OK)
            {
                grabber.Dispose();
                throw new InvalidOperationException("Can not open camera.");
            }

            return grabber;
        }

        private void SerialExecute(Action action)
        {
            SerialExecute(action, true);
        }

        /// <summary>
        /// With `isWait` false the action is only queued and this returns at once; with true the
        /// caller blocks in `task.Wait()` until the action has run.
        /// </summary>
        private void SerialExecute(Action action, bool isWait)
        {
            Task task = _taskMgr.CreateTask(0, action);
            if (isWait)
            {
                task.Wait();
            }
        }

        /// <summary>
        /// Cancels the running grab task and waits for it to end, so its `StopContinuous` call has
        /// run before the caller goes on. With no current task it returns immediately.
        /// </summary>
        private void CancelGrabbing()
        {
            var task = _grabTaskMgr.CurrentTask;
            if (task == null)
            {
                return;
            }

            task.CancelAndWait();
        }

        /// <summary>
        /// The flag is cleared before queuing, so the queued action sees it false unless an earlier
        /// action has already reinitialized. When disconnected the action does nothing, and
        /// `Connect` later applies the stored values through `InitializeDevice`.
        /// </summary>
        private void InvalidParameters()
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

        #region Public Methods

        /// <summary>
        /// Runs directly on the calling thread, not through the task manager. It returns each
        /// device's `AddressMAC` in enumeration order.
        /// </summary>
        public static string[] ListDevices()
        {
            var deviceList = CyDeviceFinder.Create().EnumerateDevices(1000);
            return Array.ConvertAll(deviceList, dev => dev.AddressMAC);
        }

        /// <summary>
        /// If already connected it returns without reinitializing. Otherwise it connects when
        /// needed and then always runs `InitializeDevice`. If initialization throws, `_grabber`
        /// remains set, so `IsConnected` is true and a later `Reset` or setter retries the
        /// initialization.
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
        /// Re-runs the full initialization on the existing grabber; it throws `CyException` with
        /// `NOT_CONNECTED` when there is none.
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
        /// The grab task is cancelled and awaited before the grabber is disconnected and disposed,
        /// so the loop no longer uses it. The change notifications fire after `_grabber` is null.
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

        public Boolean IsConnected
        {
            get
            {
                return _grabber != null;
            }
        }

        /// <summary>
        /// A count of zero or less returns silently. Otherwise the queued action cancels any
        /// previous grab, drains leftover frames back to the pool, and starts a new grab task
        /// without waiting for it. `StartGrab` therefore returns once the grab is launched, not
        /// when frames are done.
        /// </summary>
        public void StartGrab(int number)
        {
            if (number <= 0)
            {
                return;
            }

            SerialExecute(() =>
            {
                if (!IsConnected)
                {
                    throw new InvalidOperationException("Not connected.");
                }

                CancelGrabbing();
                ClearFrames();

                _grabTaskMgr.CreateTask(0, queryCancel =>
                {
                    // The queue reference is taken once for the whole run.
                    var frameQueue = _frameQueue;

                    // Calculate image size
                    int imageWidth = Width;
                    int imageHeight = Height;
                    // Buffer size is the product of the current width and height. For example,
                    // 2048 × 1536 gives 3,145,728 per buffer, and `BufferCount` buffers are
                    // prepared.
                    int imageSize = imageWidth * imageHeight;
                    int bufferNum = BufferCount;

                    // Holds the previously completed frame between iterations; it starts `Invalid`
                    // so the first iteration enqueues nothing.
                    FrameData frame = new FrameData { Status = FrameStatus.Invalid };

                    _freeMemoryQueue.Prepare(imageSize, bufferNum);

                    VerifyResult(_grabber.StartContinuous(0, 0, 0));

                    // Stops after `number` frames or on cancellation; `GrabContinuous` passes
                    // `int.MaxValue`.
                    for (int i = 0; i < number && !queryCancel(); i++)
                    {
                        int id = i;
                        GlobalMemory globalMem;
                        // Polls the pool in 50 ms tries until a buffer is free or cancellation is
                        // requested. A null buffer afterwards ends the loop.
                        while (!_freeMemoryQueue.TryGetFreeMemory(50, out globalMem) && !queryCancel())
                        {
                        }
                        if (globalMem == null)
                        {
                            break;
                        }

                        try
                        {
                            frame = globalMem.Access(delegate(IntPtr ptr, int len)
                            {
                                // Allocate a buffer object for the image data
                                using (var imageBuffer = CyUserBuffer.Create(ptr, (uint)len, (uint)id))
                                {
                                    // The next grab is issued before the previous frame is
                                    // enqueued, so the camera can fill this buffer while consumers
                                    // read the last one. `Invalid()` then stops the same frame
                                    // from being enqueued again after the loop.
                                    _grabber.Grab(0, imageBuffer, CyGrabberFlags.NO_WAIT);

                                    if (frame.Status == FrameStatus.OK)
                                    {
                                        frameQueue.Enqueue(frame);
                                        frame.Invalid();
                                    }

                                    while (true)
                                    {
                                        // A zero result is treated as a finished grab and a
                                        // non-`TIMEOUT` status as a lost frame. On `TIMEOUT` the
                                        // code checks for cancellation, re-issues `Grab` and waits
                                        // again.
                                        var result = imageBuffer.GetCompletionEvent().WaitUntilSignaled();

                                        // grab complete? -> exit loop
                                        if (result == 0)
                                        {
                                            return new FrameData
                                            {
                                                ID = id,
                                                Status = FrameStatus.OK,
                                                Data = globalMem,
                                            };
                                        }

                                        // grab failed or incomplete? -> exit
                                        else if (result != CyResult.TIMEOUT)
                                        {
                                            return new FrameData
                                            {
                                                ID = id,
                                                Status = FrameStatus.Lost,
                                            };
                                        }

                                        // check for cancellation
                                        if (queryCancel())
                                        {
                                            return new FrameData
                                            {
                                                ID = id,
                                                Status = FrameStatus.Cancelled,
                                            };
                                        }

                                        // wait some more
                                        _grabber.Grab(0, imageBuffer, CyGrabberFlags.NO_WAIT);
                                    }
                                }
                            });
                        }
                        finally
                        {
                            // The buffer goes back to the pool unless the new frame owns it.
                            // `Lost`, `Cancelled` or an exception therefore recycle it, while an
                            // `OK` frame keeps it until `QueryFrame` or `ClearFrames` returns it.
                            if (frame.Data != globalMem)
                            {
                                _freeMemoryQueue.RecycleMemory(globalMem);
                            }
                        }
                    }

                    // The in-loop enqueue happens only when the next grab starts, so the last good
                    // frame is enqueued here. With `number` = 1, the single frame reaches the
                    // queue only at this point.
                    if (frame.Status == FrameStatus.OK)
                    {
                        frameQueue.Enqueue(frame);
                    }

                    _grabber.StopContinuous(0);
                });
            });
        }

        /// <summary>
        /// Cancels the running grab inside a queued action and waits until the grab task has
        /// finished.
        /// </summary>
        public void StopGrab(bool isTimeout)
        {
            SerialExecute(() =>
            {
                CancelGrabbing();
            });
        }

        /// <summary>
        /// Skips frames that are not `OK`, waiting up to `millisecondsTimeout` on each dequeue, so
        /// skipped frames can lengthen the total wait. It returns -1 when a dequeue times out,
        /// otherwise the frame's loop index. The copy writes `len` bytes from index 0, so the
        /// buffer must be at least that long, or `Marshal.Copy` throws. The memory is recycled in
        /// the finally block either way.
        /// </summary>
        public int QueryFrame(byte[] buffer, int millisecondsTimeout)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            FrameData frame;
            do
            {
                if (!_frameQueue.TryDequeue(millisecondsTimeout, out frame))
                {
                    return -1;
                }
            }
            while (frame.Status != FrameStatus.OK);

            var mem = frame.Data;
            if (mem != null)
            {
                try
                {
                    mem.Access(delegate(IntPtr ptr, int len)
                    {
                        Marshal.Copy(ptr, buffer, 0, len);
                    });
                }
                finally
                {
                    _freeMemoryQueue.RecycleMemory(mem);
                }
            }

            return frame.ID;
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

        public Boolean QueryNextFrame(ref byte[] buffer, ref int blockID)
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Empties the free pool; `InitializeDevice` calls it as its last step before marking the
        /// device initialized.
        /// </summary>
        private void ClearBuffers()
        {
            _freeMemoryQueue.Clear();
        }

        #region Private Fields

        /// <summary>
        /// Filled by the grab task, emptied by `QueryFrame` and `ClearFrames`. Each dequeued `OK`
        /// frame's memory must be handed back to `_freeMemoryQueue`.
        /// </summary>
        private SynchronizedQueue<FrameData> _frameQueue = new SynchronizedQueue<FrameData>();
        private MemoryBufferQueue _freeMemoryQueue = new MemoryBufferQueue();

        /// <summary>
        /// Drains while the count is positive, waiting up to 1000 ms per dequeue, and recycles any
        /// attached memory. `StartGrab` calls it only after the previous grab task has been
        /// cancelled and awaited.
        /// </summary>
        private void ClearFrames()
        {
            const int Timeout = 1000;
            while (_frameQueue.Count > 0)
            {
                FrameData frame;
                if (_frameQueue.TryDequeue(Timeout, out frame))
                {
                    if (frame.Data != null)
                    {
                        _freeMemoryQueue.RecycleMemory(frame.Data);
                    }
                }
            }
        }

        #endregion

        #region ICamera Members

        /// <summary>
        /// Uses `int.MaxValue` as the frame count; such a grab is ended by `StopGrab`, `Disconnect`
        /// or a new `StartGrab`.
        /// </summary>
        public void GrabContinuous()
        {
            StartGrab(int.MaxValue);
        }

        /// <summary>
        /// `Open()` waits for the connect to finish; `Open(false)` only queues it.
        /// </summary>
        public void Open()
        {
            Open(true);
        }

        public void Open(bool isWait)
        {
            Connect(isWait);
        }

        public int OpenEx(bool isWait)
        {
            return 0;
        }

        /// <summary>
        /// Same as `Disconnect`: the action is queued and awaited.
        /// </summary>
        public void Close()
        {
            Disconnect();
        }

        public Boolean IsOpened
        {
            get { return IsConnected; }
        }

        #endregion
        /// <summary>
        /// A single format is reported, and `IsSupportFormat` accepts only that one.
        /// </summary>
        public PixelFormat[] PixelFormats
        {
            get { return new PixelFormat[] { PixelFormat.BayerGRBG }; }
        }

        public Boolean IsSupportFormat(PixelFormat pixelFormat)
        {
            return pixelFormat == PixelFormat.BayerGRBG;
        }

        /// <summary>
        /// Values 0 to 64 are accepted, which stays inside the 7-bit register mask. The fraction is
        /// dropped on the write, so 12.7 reaches the register as 12.
        /// </summary>
        public double RedGain
        {
            get { return _rGain; }
            set
            {
                if (value < 0 || value > 64)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _rGain = value;
                InvalidParameters();
            }
        }

        public double GreenGain
        {
            get { return _gGain; }
            set
            {
                if (value < 0 || value > 64)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _gGain = value;
                InvalidParameters();
            }
        }

        public double BlueGain
        {
            get { return _bGain; }
            set
            {
                if (value < 0 || value > 64)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _bGain = value;
                InvalidParameters();
            }
        }

        /// <summary>
        /// Same range check and re-initialization as the colour gains.
        /// </summary>
        public double OutGain
        {
            get { return _outGain; }
            set
            {
                if (value < 0 || value > 64)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _outGain = value;
                InvalidParameters();
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called from inside the queued `Connect` and `Disconnect` actions after `_grabber` has
        /// changed, so a handler reading `IsConnected` sees the new state.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
            {
                return;
            }

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

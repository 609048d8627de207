/*
 * Drives a GigE area camera through a CyGrabber connection. It keeps size, offsets, integration
 * time, shutter type and RGB gains in fields and pushes them to the sensor as register writes sent
 * over the device's serial port. Public operations post their work to one SerialTaskManager
 * through SerialExecute and, by default, wait for it to finish. Connect finds and opens the
 * device, then InitializeDevice sets the grabber parameters and writes every sensor setting;
 * parameter setters clear _isInitialized and queue a re-run of that setup while connected. Gain
 * changes take a shorter path through InvalidGain, and SmartGainControl offers a stepwise search
 * over raw analog gain values.
 */
using System;
using System.ComponentModel;
using System.Threading;

using Welvaren.Imaging;
using Welvaren.Threading.Tasks;

namespace Welvaren.GEV.MVC
{
	public class MVC3000SAC_GE12
		: MarshalByRefObject, 
		ISoftTrigger, ICamera,
		IRGBColorGain, IWhiteBalance,
		INotifyPropertyChanged
	{
		/// <summary>
		/// Every device action in this class is posted to this manager through SerialExecute.
		/// </summary>
		private SerialTaskManager _taskMgr = new SerialTaskManager("Camera Task Pumping", 1, 3000);
		
		private string _ip;
		private string _mac;
		/// <summary>
		/// Frame buffer count handed to GrabManager.StartGrab; StartGrab replaces a value of zero
		/// with three.
		/// </summary>
		private int _bufferCount = 2;

		private CyGrabber _grabber = null;
		private GrabManager _grabManager = new GrabManager();
		
		/// <summary>
		/// Held to 0 or 1 by the ShutterType setter; SetShutterType chooses its register sequence
		/// by whether it is 0.
		/// </summary>
		private ushort _shutterType;
		private long _pixelDepth = 10;
		private long _pixelShifting = 2;
		private long _pixelType = 0x20011;
		private long _pixelWidth;
		private long _pixelHeight;
		private int _offsetX;
		private int _offsetY;
		private int _inttime;

		/// <summary>
		/// True only after InitializeDevice has completed, including SaveConfig; setters clear it,
		/// and the queued re-initialization checks it.
		/// </summary>
		private bool _isInitialized;
		/// <summary>
		/// These are raw gain values, not multipliers: 8 decodes to a total gain of
		/// (0+1)*8*(0+1)*0.125 = 1.0.
		/// </summary>
		private double _rGain = 8;
		private double _gGain = 8;
		private double _bGain = 8;

		private static void VerifyResult(uint result, string message)
		{
			if (result != CyResult.CY_RESULT_OK)
			{
				throw new CyException(result, message);
			}
		}

		private static void VerifyResult(uint result)
		{
			if (result != CyResult.CY_RESULT_OK)
			{
				throw new CyException(result);
			}
		}

		/// <summary>
		/// Sets an I2C register through two MVC register writes: the target address goes into
		/// I2C_ADDR, then the value into I2C_VALUE. Each write is checked, so if the address write
		/// fails a CyException is thrown and the value is never sent.
		/// </summary>
		private static void I2CWriteRegister(CyDevice device, byte aAddress, ushort aValue)
		{
			VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_ADDR, aAddress));
			VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.I2C_VALUE, aValue));
		}

		/// <summary>
		/// Sends a 7-byte frame over the device's RS-232/485 port and returns a CyResult code
		/// instead of throwing; each failing step returns its own code at once. The frame holds the
		/// address, two zero bytes, the value's high and low bytes, then CR LF. For the value
		/// 0x8300, bytes 3 and 4 are 0x83 and 0x00.
		/// </summary>
		private static uint WriteRegisterMVC(CyDevice device, byte aAddress, ushort aValue)
		{
			uint port = CyRS_232_485Port.CY_COMM_PORT_232_485;

			// Disable System Port if it was enable.
			if (device.IsSystemSerialPortEnabled())
			{
				// The system port holds the control port, so it is disabled before the frame is
				// sent; only a failure to disable it ends the write.
				uint disabled = device.DisableSystemSerialPort();
				if (disabled != CyResult.CY_RESULT_OK)
				{
					return disabled;
				}
			}

			uint result = device.ConfigPort(port, "8N1-9600");
			if (result != CyResult.CY_RESULT_OK)
			{
				return result;
			}

			// The answer queue is reset before the frame goes out, so the reply read below comes
			// after this send.
			result = device.ResetAnswerQueue(port);
			if (result != CyResult.CY_RESULT_OK)
			{
				return result;
			}

			// Sending data
			byte[] aCommandReq = new byte[7];
			aCommandReq[0] = aAddress;
			aCommandReq[1] = 0x00;
			aCommandReq[2] = 0x00;
			aCommandReq[3] = (byte)((aValue >> 8) & 0xFF);
			aCommandReq[4] = (byte)((aValue) & 0xFF);
			aCommandReq[5] = 0x0D;
			aCommandReq[6] = 0x0A;

			uint qlen = 1;
			result = device.SendCommand(port, aCommandReq, (uint)aCommandReq.Length, 0);
			if (result != CyResult.CY_RESULT_OK)
			{
				return result;
			}

			// Waiting answer...
			Thread.Sleep(5);

			// Get answer
			byte[] aAckReq = new byte[5];
			// qlen is passed by reference and is read back below as the number of bytes received;
			// the 5 ms sleep above gives the camera time to answer before this read.
			qlen = 1;
			result = device.ReceiveAnswer(port, aAckReq, ref qlen, 0, 0);
			if (result != CyResult.CY_RESULT_OK)
			{
				return result;
			}

			// Only a one-byte reply that echoes the address byte counts as an acknowledgement.
			if ((qlen != 1) || (aAckReq[0] != aCommandReq[0]))
			{
				return CyResult.CY_RESULT_RS_232_NAK;
			}

			return result;
		}

		private static void SetBinning(CyDevice device, ushort xBinning, ushort yBinning)
		{
			// The low 3 bits of the binning value are written into both nibbles, so xBinning 2
			// gives 0x22; InitializeDevice passes 0, which gives 0.
			I2CWriteRegister(device, (byte)MVC_I2C.BINNING_HORZ, (ushort)((xBinning & 0x7) + ((xBinning & 0x7) << 4)));
			I2CWriteRegister(device, (byte)MVC_I2C.BINNING_VERT, (ushort)((yBinning & 0x7) + ((yBinning & 0x7) << 4)));
		}

		private static void SetShutterType(CyDevice device, ushort shutterType)
		{
			// Both branches write 0x01 to SHUTTER_TYPE. Shutter type 0 then pulses RESET and waits
			// 10 ms before writing 0x8000 to CONTROL_BITS, while any other value writes 0x8300
			// directly.
			if (shutterType == 0)
			{
				I2CWriteRegister(device, (byte)MVC_I2C.SHUTTER_TYPE, 0x01);
				I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
				Thread.Sleep(10);
				I2CWriteRegister(device, (byte)MVC_I2C.CONTROL_BITS, 0x8000);
			}
			else
			{
				I2CWriteRegister(device, (byte)MVC_I2C.SHUTTER_TYPE, 0x01);
				I2CWriteRegister(device, (byte)MVC_I2C.CONTROL_BITS, 0x8300);
			}
		}

		private static void SetColorGains(CyDevice device, ushort redGain, ushort greenGain, ushort blueGain)
		{
			// Each gain keeps only its low 7 bits, so only the analog bits reach the sensor. Green
			// is written to both green registers, in the order green1, blue, red, green2.
			I2CWriteRegister(device, (byte)MVC_I2C.GREEN1_GAIN, (ushort)(greenGain & 0x7F));
			I2CWriteRegister(device, (byte)MVC_I2C.BLUE_GAIN, (ushort)(blueGain & 0x7F));
			I2CWriteRegister(device, (byte)MVC_I2C.RED_GAIN, (ushort)(redGain & 0x7F));
			I2CWriteRegister(device, (byte)MVC_I2C.GREEN2_GAIN, (ushort)(greenGain & 0x7F));
		}

		private static void LoadDefault(CyDevice device)
		{
			// LOAD_DEFAULTS is switched on, held for 20 ms, then switched off again.
			I2CWriteRegister(device, (byte)MVC_I2C.LOAD_DEFAULTS, (ushort)MVC_LoadDefaults.ON);
			Thread.Sleep(20);
			I2CWriteRegister(device, (byte)MVC_I2C.LOAD_DEFAULTS, (ushort)MVC_LoadDefaults.OFF);
		}

		private static void SetImageSize(CyDevice device, ushort width, ushort height, ushort offsetx, ushort offsety)
		{
			// Width and height are capped at 2048 and 1536, then rounded down to even by clearing
			// bit 0, so a requested width of 1001 becomes 1000.
			width = Math.Min(width, (ushort)2048);
			height = Math.Min(height, (ushort)1536);
			width &= 0xfffe;
			height &= 0xfffe;

			// Offsets are capped so that offset plus size stays within 2078 by 1552, then made
			// even. At width 2048 the horizontal offset can be at most 30, so the 28 added by
			// InitializeDevice plus a user offset of 4 (32) is cut to 30.
			offsetx = Math.Min(offsetx, (ushort)(2078 - width));
			offsety = Math.Min(offsety, (ushort)(1552 - height));
			offsetx &= 0xfffe;
			offsety &= 0xfffe;

			I2CWriteRegister(device, (byte)MVC_I2C.VERT_OFFSET, offsety);
			I2CWriteRegister(device, (byte)MVC_I2C.HORZ_OFFSET, offsetx);
			// The size registers take the size minus one, so a height of 1536 is written as 1535.
			I2CWriteRegister(device, (byte)MVC_I2C.V_SIZE, (ushort)(height - 1));
			I2CWriteRegister(device, (byte)MVC_I2C.H_SIZE, (ushort)(width - 1));
		}

		private static void SetIntTime(CyDevice device, ushort inttime)
		{
			// The range 0..65535 is already enforced by the IntTime setter.
			I2CWriteRegister(device, (byte)MVC_I2C.INTEGRATION, (ushort)(inttime & 0xFFFF));
		}

		private static void SetTrigger(CyDevice device, ushort triggerSource, ushort triggerPolarity)
		{
			int triggerMode = 0;			// 0 for Edge trigger, 1 for overlapping trigger
			ushort triggerDebounce = 0;		// 1 for on, 0 for off
			// Bit 5 holds the mode, bits 2-3 the source, bit 1 debounce and bit 0 polarity. With
			// mode and debounce fixed at 0, source 1 with polarity 1 gives 0x05. This value goes
			// straight to an MVC register, not through the I2C pair.
			ushort wTriggerReg10 = (ushort)(((triggerMode & 0x01) << 5) + ((triggerSource & 0x3) << 2) + ((triggerDebounce & 0x01) << 1) + (triggerPolarity & 0x01));
			VerifyResult(WriteRegisterMVC(device, (byte)MVC_Register.EXSYNC_SETUP_REG, wTriggerReg10));
		}

		private static void SetTriggerPulseWidth(CyDevice device, double millisecond)
		{
			ushort wValue;

			// Converts milliseconds to 0.1 ms steps: 2.34 ms rounds to 23, and anything that
			// rounds to 0 is raised to 1.
			wValue = (ushort)Math.Round(millisecond * 10);
			wValue = Math.Max(wValue, (ushort)1);	// 0.1ms step, at least 0.1ms
			WriteRegisterMVC(device, (byte)MVC_Register.EXSYNC_DELAY_REG, wValue);
		}

		private static void SoftTrigger(CyDevice device)
		{
			// SoftTrigger and FrameRestart both perform the same single write of RESET_ON to the
			// RESET register.
			I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
		}

		private static void FrameRestart(CyDevice device)
		{
			I2CWriteRegister(device, (byte)MVC_I2C.RESET, (ushort)MVC_Reset.RESET_ON);
		}

		public int BufferCount
		{
			get { return _bufferCount; }
			set { _bufferCount = value; }
		}

		public int IntTime
		{
			get { return _inttime; }
			set
			{
				// The range matches the ushort that InitializeDevice casts the value to. A stored
				// 0 makes InitializeDevice write 1536 instead.
				if (value < 0 || value > 65535)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				_inttime = value;
				// The setters here follow one pattern: validate, store, then call
				// InvalidParameters, which waits until its queued re-initialization action has
				// run.
				InvalidParameters();
			}
		}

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

		public int Width
		{
			get { return (int)_pixelWidth; }
			set
			{
				// Odd widths are accepted here and rounded down to even when SetImageSize writes
				// the sensor window.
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

		public int OffsetX
		{
			get { return _offsetX; }
			set
			{
				// Only the lower bound is checked; SetImageSize clamps the upper bound after
				// InitializeDevice adds 28.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				_offsetX = value;
				InvalidParameters();
			}
		}

		public int OffsetY
		{
			get { return _offsetY; }
			set
			{
				// Works like OffsetX: InitializeDevice adds 16 before SetImageSize clamps the
				// value against 1552 minus the height.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				_offsetY = value;
				InvalidParameters();
			}
		}

		public string IP
		{
			get { return _ip; }
			// _ip is read only in ConnectGrabber, so a change here applies at the next connection.
			set { _ip = value; }
		}

		public MVC3000SAC_GE12(string ip, string mac)
		{
			_ip = ip;
			if (mac != null)
			{
				// Colons become dashes because ConnectGrabber compares this string with each
				// entry's AddressMAC by plain equality. A null MAC leaves _mac null, which selects
				// the first device found.
				_mac = mac.Replace(':', '-');
			}
		}

		public static MVC3000SAC_GE12 Create(string ip, string mac)
		{
			return new MVC3000SAC_GE12(ip, mac);
		}

		private uint DeviceResetCallback(IntPtr aContext, uint aCallbackId, uint aTimeStamp, uint aStatus)
		{
			return CyResult.CY_RESULT_OK;
		}

		public void Trigger()
		{
			// Runs on the task queue and waits for it; the action throws if no grabber is
			// connected.
			SerialExecute(() =>
			{
				if (!IsConnected)
				{
					throw new InvalidOperationException("Not connected.");
				}

				CyDevice device = _grabber.GetDevice();
				SoftTrigger(device);
			});
		}

		private void InitializeDevice()
		{
			// Continuous acquisition is stopped before the grabber parameters are set. The
			// grabber's own offsets are set to 0, while the sensor window offsets are written
			// separately by SetImageSize below.
			VerifyResult(_grabber.StopContinuous());
			VerifyResult(_grabber.SetParameter(CyGrabberParams.PIXEL_TYPE, _pixelType, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.PIXEL_DEPTH, _pixelDepth, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.PIXEL_SHIFTING, _pixelShifting, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.OFFSET_X, 0, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.OFFSET_Y, 0, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.SIZE_X, _pixelWidth, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.SIZE_Y, _pixelHeight, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.LINE_SCAN, 0, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.INTERLACED, 0, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.PACKED, 0, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.NORMALIZED, 0, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.PIPE_COUNT, CyGrabberPipeCount.TWO, false));
			VerifyResult(_grabber.SetParameter(CyGrabberParams.WATER_LEVEL, 3, false));

			// Sensor settings are written in a fixed order: defaults, window, integration time,
			// gains, binning 0, shutter type. Each write throws on failure, which skips the rest.
			CyDevice device = _grabber.GetDevice();

			// 出厂默认设置
			LoadDefault(device);

			// 输出区域
			SetImageSize(device, (ushort)_pixelWidth, (ushort)_pixelHeight, (ushort)(_offsetX + 28), (ushort)(_offsetY + 16));

			// 快门速度
			SetIntTime(device, (ushort)(_inttime == 0 ? 1536 : _inttime));

			// 增益设置
			SetColorGains(device, (ushort)_rGain, (ushort)_gGain, (ushort)_bGain);

			// 区域采集
			SetBinning(device, 0, 0);

			// 快门设置
			SetShutterType(device, _shutterType);

			// Save 
			VerifyResult(_grabber.SaveConfig());
			// Set only after SaveConfig succeeds. An exception anywhere above leaves it false, so
			// the next queued InvalidParameters action tries again.
			_isInitialized = true;
		}

		/// <summary>
		/// Picks a camera, assigns its IP when needed and returns a connected grabber. It throws
		/// InvalidOperationException when nothing is found, when the MAC matches no entry, or when
		/// Connect fails.
		/// </summary>
		private CyGrabber ConnectGrabber()
		{
			CyDeviceFinder deviceFinder = CyDeviceFinder.Create();
			
			CyDeviceEntry[] aList = deviceFinder.EnumerateDevices(1000);
			if (aList.Length == 0)
			{
				throw new InvalidOperationException("Camera not found.");
			}

			// Choose device
			CyDeviceEntry camInfo = default(CyDeviceEntry);
			bool succeed = false;
			
			// With no MAC the first enumerated device is used; otherwise it takes the first entry
			// whose AddressMAC equals _mac exactly.
			if (String.IsNullOrEmpty(_mac))
			{
				camInfo = aList[0];
				succeed = true;
			}
			else
			{
				foreach (CyDeviceEntry dev in aList)
				{
					if (dev.AddressMAC == _mac)
					{
						camInfo = dev;
						succeed = true;
						break;
					}
				}
			}

			if (!succeed)
			{
				throw new InvalidOperationException("Camera not found.");
			}

			// Set ip
			string ip = camInfo.AddressIP;
			// An IP the device already reports is used as it is. A configured IP is wrapped in
			// brackets and pushed to the camera with SetIP. With neither, the adapter's own
			// address is taken with its last byte plus one (10 becomes 11, and 255 wraps to 0),
			// then pushed the same way. If the adapter has no IP, ip stays empty.
			if (!String.IsNullOrEmpty(_ip))
			{
				ip = String.Format("[{0}]", _ip);
				VerifyResult(deviceFinder.SetIP(camInfo.Mode, camInfo.AdapterID, camInfo.AddressMAC, ip, string.Empty, string.Empty)); 
			}
			else if (String.IsNullOrEmpty(ip))
			{
				CyAdapterID adapterId = new CyAdapterID(camInfo.AdapterID);
				System.Net.IPAddress defIp = adapterId.GetIP(camInfo.Mode);
				if (defIp != null)
				{
					byte[] bytes = defIp.GetAddressBytes();
					bytes[bytes.Length - 1]++;
					defIp = new System.Net.IPAddress(bytes);

					ip = String.Format("[{0}]", defIp.ToString());
					VerifyResult(deviceFinder.SetIP(camInfo.Mode, camInfo.AdapterID, camInfo.AddressMAC, ip, string.Empty, string.Empty)); 
				}
			}

			// Configure device
			CyConfig config = CyConfig.Create();
			VerifyResult(config.AddDevice());
			VerifyResult(config.SetParameter(CyConfigParams.ACCESS_MODE, (long)camInfo.Mode, false));
			VerifyResult(config.SetParameter(CyConfigParams.ADDRESS_MAC, camInfo.AddressMAC, false));
			VerifyResult(config.SetParameter(CyConfigParams.ADDRESS_IP, ip, false));
			VerifyResult(config.SetParameter(CyConfigParams.ADAPTER_ID, camInfo.AdapterID, false));
			VerifyResult(config.SetParameter(CyConfigParams.PACKET_SIZE, 1440, false));
			VerifyResult(config.SetParameter(CyConfigParams.ANSWER_TIMEOUT, 700, false));
			VerifyResult(config.SetParameter(CyConfigParams.REQUEST_TIMEOUT, (long)uint.MaxValue, false));
			VerifyResult(config.SetParameter(CyConfigParams.FIRST_PACKET_TIMEOUT, (long)uint.MaxValue, false));
			VerifyResult(config.SetParameter(CyConfigParams.PACKET_TIMEOUT, 1000, false));
			VerifyResult(config.SetParameter(CyConfigParams.DATA_SENDING_MODE, CyDeviceDataSendingModes.UNICAST, false));
			VerifyResult(config.SetParameter(CyConfigParams.DATA_SENDING_MODE_MASTER, 0x01, false));

			// Connect
			CyGrabber grabber = CyGrabber.Create();
			// On failure the new grabber is disposed before the exception is thrown, so no
			// half-open grabber is kept.
			if (grabber.Connect(config) != CyResult.CY_RESULT_OK)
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
		/// Posts the action to _taskMgr. With isWait the caller blocks until that task finishes;
		/// otherwise the call returns at once.
		/// </summary>
		private void SerialExecute(Action action, bool isWait)
		{
			Task task = _taskMgr.CreateTask(0, action);
			if (isWait)
			{
				task.Wait();
			}
		}
		
		private void CancelGrabbing()
		{
			_grabManager.StopGrab(_grabber);
		}

		private void InvalidParameters()
		{
			// The flag is cleared on the calling thread before the action is queued. When setters
			// on several threads queue re-initializations, the first one to run calls
			// InitializeDevice and sets the flag. Later ones skip unless another setter has
			// cleared it again in between.
			_isInitialized = false;
			SerialExecute(() =>
			{
				if (IsConnected && !_isInitialized)
				{
					InitializeDevice();
				}
			});
		}

		public static string[] ListDevices()
		{
			CyDeviceFinder deviceFinder = CyDeviceFinder.Create();
			CyDeviceEntry[] aList = deviceFinder.EnumerateDevices(1000);
			// Enumerates once and returns only the MAC strings, as the finder reports them.
			return Array.ConvertAll(aList, (dev) => dev.AddressMAC);
		}

		public void Connect(bool isWait)
		{
			SerialExecute(() =>
			{
				// Connect while already connected does nothing. A new connection raises
				// IsConnected and IsOpened changes from inside the queued action; after that the
				// device is initialized.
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

		public void Reset()
		{
			// Re-runs InitializeDevice. With no grabber it throws CyException with
			// CY_RESULT_NOT_FOUND.
			SerialExecute(() =>
			{
				if (_grabber == null)
				{
					throw new CyException(CyResult.CY_RESULT_NOT_FOUND);
				}

				InitializeDevice();
			});
		}

		public void Disconnect()
		{
			SerialExecute(() =>
			{
				if (_grabber != null)
				{
					// Cancel if grabbing.
					CancelGrabbing();

					// Disconnect.
					_grabber.Disconnect();
					// Disconnect and Dispose follow the grab cancel. Setting the field to null is
					// what makes IsConnected false.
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
				return (_grabber != null) ? true : false;
			}
		}

		public void StartGrab(int number)
		{
			SerialExecute(() =>
			{
				if (!IsConnected)
				{
					throw new InvalidOperationException("Not connected.");
				}

				int width = Width;
				int height = Height;
				// The buffer size is width times height from the stored properties, for example
				// 2048*1536 = 3145728. A BufferCount of 0 is replaced by 3.
				int bufferSize = width * height;
				_grabManager.StartGrab(_grabber, bufferSize, _bufferCount == 0 ? 3 : _bufferCount);
			});
		}

		public void StopGrab(bool isTimeout)
		{
			SerialExecute(() =>
			{
				// Cancelling goes through GrabManager on the task queue.
				CancelGrabbing();
			});
		}

		public int QueryFrame(byte[] buffer, int millisecondsTimeout)
		{
			// This call goes to GrabManager directly, not through the task queue, so it does not
			// wait behind queued actions.
			return _grabManager.QueryFrame(buffer, millisecondsTimeout);
		}

		public void StartPumpFrame(int iCount)
		{
			return;
		}

		public void StopPumpFrame()
		{
			return;
		}

		public void ResetPumpFrame()
		{
			return;
		}

		public bool QueryNextFrame(ref byte[] buffer, ref int blockID)
		{
			return false;
		}

		public void GrabContinuous()
		{
			// Continuous grabbing is StartGrab with int.MaxValue.
			StartGrab(int.MaxValue);
		}

		public void Open()
		{
			Open(true);
		}

		public void Open(bool isWait)
		{
			// Open and Close map onto Connect and Disconnect, and IsOpened mirrors IsConnected.
			Connect(isWait);
		}

		public int OpenEx(bool isWait)
		{
			return (int)CyResult.CY_RESULT_OK;
		}

		public void Close()
		{
			Disconnect();
		}

		public bool IsOpened
		{
			get { return IsConnected; }
		}
		
		public PixelFormat[] PixelFormats
		{
			get
			{
				return new PixelFormat[]
				{
					PixelFormat.BayerGRBG,
				};
			}
		}

		public bool IsSupportFormat(PixelFormat pixelFormat)
		{
			// Only BayerGRBG is accepted, matching PixelFormats.
			return pixelFormat == PixelFormat.BayerGRBG;
		}

		public double RedGain
		{
			get
			{
				return _rGain;
			}

			set
			{
				// The accepted range runs from 0 up to but not including 128, the span of the 7
				// bits that SetColorGains writes. The same rule applies to GreenGain and BlueGain.
				if (value < 0.0 || value >= 128)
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
				if (value < 0.0 || value >= 128)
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
				if (value < 0.0 || value >= 128)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				_bGain = value;
				InvalidParameters();
			}
		}

		public double OutGain
		{
			get
			{
				// Reports the stored green gain.
				return _gGain;
			}

			set
			{
			}
		}

		public double3 TotalGain
		{
			get
			{
				// Builds raw values from the three stored gains and decodes them with
				// GetTotalGain, so the stored default of 8 reads back as 1.0 on each channel.
				RGBColorGain rgbGain = new RGBColorGain();
				rgbGain.RawGain = (ushort3)new double3(_rGain, _gGain, _bGain);
				return rgbGain.TotalGain;
			}

			set
			{
				// Encodes each channel with TotalGainToRawGain, which throws outside the range 1.0
				// up to below 9.0, and stores the raw values. No device write is queued here, so
				// the values reach the sensor at the next InitializeDevice or InvalidGain.
				RGBColorGain rgbGain = new RGBColorGain();
				rgbGain.TotalGain = value;
				ushort3 rawValue = rgbGain.RawGain;
				_rGain = rawValue.X;
				_gGain = rawValue.Y;
				_bGain = rawValue.Z;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Packs a per-channel raw gain word, with analog gain in bits 0-6 and digital gain in bits
		/// 8-14, and converts it to and from a total gain multiplier.
		/// </summary>
		struct RGBColorGain
		{
			ushort3 _rawGain;

			private static ushort SetRawAnalogGain(ushort rawGain, byte analogGain)
			{
				// Keeps bits 7-15 and replaces bits 0-6, so raw 0x0310 with analog 0x20 gives
				// 0x0320.
				return (ushort)((rawGain & 0xff80) | (analogGain & 0x007f));
			}

			private static ushort3 SetRawAnalogGain(ushort3 rawGain, byte3 analogGain)
			{
				return new ushort3(
					SetRawAnalogGain(rawGain.X, analogGain.X),
					SetRawAnalogGain(rawGain.Y, analogGain.Y),
					SetRawAnalogGain(rawGain.Z, analogGain.Z));
			}

			private static byte GetRawAnalogGain(ushort rawGain)
			{
				return (byte)(rawGain & 0x007f);
			}

			private static byte3 GetRawAnalogGain(ushort3 rawGain)
			{
				return new byte3(
					GetRawAnalogGain(rawGain.X),
					GetRawAnalogGain(rawGain.Y),
					GetRawAnalogGain(rawGain.Z));
			}


			private static ushort SetRawDigitalGain(ushort rawGain, byte digitalGain)
			{
				// Keeps bits 0-7 and bit 15 and puts the 7-bit digital gain into bits 8-14, so
				// digital 3 on raw 0x0010 gives 0x0310.
				return (ushort)((rawGain & 0x80ff) | ((digitalGain & 0x007f) << 8));
			}

			private static ushort3 SetRawDigitalGain(ushort3 rawGain, byte3 DigitalGain)
			{
				return new ushort3(
					SetRawDigitalGain(rawGain.X, DigitalGain.X),
					SetRawDigitalGain(rawGain.Y, DigitalGain.Y),
					SetRawDigitalGain(rawGain.Z, DigitalGain.Z));
			}

			private static byte GetRawDigitalGain(ushort rawGain)
			{
				return (byte)((rawGain & 0x7f00) >> 8);
			}

			private static byte3 GetRawDigitalGain(ushort3 rawGain)
			{
				return new byte3(
					GetRawDigitalGain(rawGain.X),
					GetRawDigitalGain(rawGain.Y),
					GetRawDigitalGain(rawGain.Z));
			}


			private static double GetTotalGain(ushort rawGain)
			{
				byte rawAnalogGain = GetRawAnalogGain(rawGain);
				byte rawDigitalGain = GetRawDigitalGain(rawGain);

				// Bit 6 of the analog byte doubles the gain, bits 0-5 count eighths, and the
				// digital byte multiplies by its value plus one. Raw 0x0310 gives 1*16*4*0.125 =
				// 8.0, and analog 0x62 (bit 6 plus 34) gives 2*34*0.125 = 8.5.
				return (((rawAnalogGain >> 6) + 1) * (rawAnalogGain & 0x3F) * (rawDigitalGain + 1)) * 0.125;
			}

			private static double3 GetTotalGain(ushort3 rawGain)
			{
				return new double3(
					GetTotalGain(rawGain.X),
					GetTotalGain(rawGain.Y),
					GetTotalGain(rawGain.Z));
			}

			private static ushort TotalGainToRawGain(double totalGain)
			{
				// Only totals from 1.0 up to below 9.0 convert, and the digital bits are always
				// left at zero.
				if (totalGain < 1.0)
				{
					throw new ArgumentOutOfRangeException("totalGain");
				}

				// 1~4.25
				if (totalGain < 4.25)
				{
					// Below 4.25 the total is stored in eighths: 2.0 becomes 16, and 4.2 becomes
					// round(33.6) = 34, which decodes to 4.25.
					return SetRawAnalogGain(0, (byte)(Math.Round(totalGain * 8)));
				}

				// 4.5~8.5
				if (totalGain < 9.0)
				{
					// From 4.25 up to 9.0, bit 6 is set and the rest counts quarters. 6.0 becomes
					// 24|0x40 = 88, which decodes to 2*24*0.125 = 6.0; 8.9 becomes 36|0x40, which
					// decodes to 9.0.
					return SetRawAnalogGain(0, (byte)(((int)Math.Round(totalGain * 4) | 0x40)));
				}

				throw new ArgumentOutOfRangeException("totalGain");
			}

			private static ushort3 TotalGainToRawGain(double3 rawGain)
			{
				return new ushort3(
					TotalGainToRawGain(rawGain.X),
					TotalGainToRawGain(rawGain.Y),
					TotalGainToRawGain(rawGain.Z));
			}

			private byte3 RawAnalogGain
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

			private byte3 RawDigitalGain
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

		private void InvalidGain()
		{
			// Writes only the three gains, without the full InitializeDevice. When not connected,
			// the stored values wait for the next initialization.
			SerialExecute(() =>
			{
				if (IsConnected)
				{
					CyDevice device = _grabber.GetDevice();
					SetColorGains(device, (ushort)_rGain, (ushort)_gGain, (ushort)_bGain);
				}
			});
		}

		public bool IncreaseGain(int channel)
		{
			// Channel 0 is red, 1 green and 2 blue, as in GetRawGain and CreateSmartGainControl;
			// any other value throws. The stored gain moves by one raw step before InvalidGain
			// writes all three gains.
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
					return RedGain;
				case 1:
					return GreenGain;
				case 2:
					return BlueGain;
				default:
					throw new ArgumentOutOfRangeException("channel");
			}
		}

		public void ResetGain()
		{
			// 8 is the raw value that decodes to a total gain of 1.0.
			_gGain = 8;
			_bGain = 8;
			_rGain = 8;

			InvalidGain();
		}

		public ISmartGainControl CreateSmartGainControl(int channel)
		{
			// Each channel gets a closure that stores the chosen raw gain in that channel's field
			// and writes the gains to the device through InvalidGain.
			Action<ushort> action;
			switch (channel)
			{
				case 0:
					action = (ushort gain) =>
					{
						_rGain = gain;
						InvalidGain();
					};
					break;

				case 1:
					action = (ushort gain) =>
					{
						_gGain = gain;
						InvalidGain();
					};
					break;

				case 2:
					action = (ushort gain) =>
					{
						_bGain = gain;
						InvalidGain();
					};
					break;

				default:
					throw new ArgumentOutOfRangeException("channel");

			}

			return new SmartGainControl(action);
		}

		private class SmartGainControl : ISmartGainControl
		{
			/// <summary>
			/// The 96 entries are ordered so the total gain rises with the index: 0 to 7.875 in
			/// eighths, then 8.0 to 15.75 in quarters.
			/// </summary>
			static ushort[] __rawAnalogGains;

			/// <summary>
			/// The search table holds raw analog gains 0..63, followed by 32 more entries built
			/// from 32..63 with bit 6 (0x40) set, which doubles them. The search walks this table
			/// by index.
			/// </summary>
			static SmartGainControl()
			{
				System.Collections.Generic.List<ushort> rawAnalogGainStates = new System.Collections.Generic.List<ushort>();
				
				for (ushort i = 0; i < 64; i++)
				{
					rawAnalogGainStates.Add(i);
				}

				for (ushort i = 32; i < 64; i++)
				{
					rawAnalogGainStates.Add((ushort)(i | 0x40));
				}

				__rawAnalogGains = rawAnalogGainStates.ToArray();
			}


			private int _curIndex;
			private int _lowIndex;
			private int _highIndex;
			private Action<ushort> _applyAction;

			public SmartGainControl(Action<ushort> applyAction)
			{
				_applyAction = applyAction;
				// Reset(false) sets the start state without applying it, so creating a control
				// does not change the gain.
				Reset(false);
			}

			private void Apply()
			{
				_applyAction.Invoke(__rawAnalogGains[_curIndex]);
			}

			private void Reset(bool apply)
			{
				// Index 8 holds raw 8, a total gain of 1.0, and the bounds span the whole table.
				_curIndex = 8;
				_lowIndex = 0;
				_highIndex = __rawAnalogGains.Length - 1;
				if (apply)
				{
					Apply();
				}
			}

			public void Reset()
			{
				Reset(true);
			}

			public void Higher()
			{
				// Narrows the search: the current index becomes the lower bound, and the index
				// moves up by half the remaining span, rounded up. From the start state (index 8,
				// bounds 0..95) it moves to 8 + 44 = 52, which is raw 52, a gain of 6.5.
				_lowIndex = _curIndex;
				int value = _highIndex - _curIndex;
				// When the index is already at the upper bound, nothing moves and nothing is
				// applied.
				if (value <= 0) return;
				value = (value + 1) / 2;
				_curIndex += value;

				Apply();
			}

			public void Lower()
			{
				// Mirrors Higher. From index 52 with a lower bound of 8, it steps down (44+1)/2 =
				// 22 to index 30, which is raw 30, a gain of 3.75.
				_highIndex = _curIndex;
				int value = _curIndex - _lowIndex;
				if (value <= 0) return;
				value = (value + 1) / 2;
				_curIndex -= value;

				Apply();
			}

			public double CurrentValue
			{
				get
				{
					ushort rawAnalogGain = __rawAnalogGains[_curIndex];
					// Uses the same decoding as GetTotalGain with a digital gain of 0. Index 70
					// holds raw 38|0x40 and reads as 2*38*0.125 = 9.5.
					return (((rawAnalogGain >> 6) + 1) * (rawAnalogGain & 0x3F)) * 0.125;
				}
			}

			public bool IsDone
			{
				get
				{
					// Becomes true once a step lands on a bound: when one index separates the
					// current index from a bound, the step (1+1)/2 = 1 puts it on that bound.
					return _highIndex == _curIndex || _lowIndex == _curIndex;
				}
			}
		}
	}
}

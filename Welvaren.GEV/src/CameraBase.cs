/*
 * Holds a network camera's connection, its capture settings and a pipeline that grabs frames into
 * pooled unmanaged buffers, which callers then copy out. Connect, reset, disconnect, grab start
 * and stop, and re-initialisation after a setting change are all queued on one serial task
 * manager, so they run one after another. Frame capture runs on a second serial manager. The
 * capture loop fills buffers taken from _freeMemoryQueue and passes finished frames through
 * _frameQueue to QueryFrame, which copies the bytes and returns the buffer to the pool. Subclasses
 * supply InitializeDevice, which runs after connecting and again when a setting changes while
 * connected.
 */
using System;
using Welvaren.Threading.Tasks;
using Welvaren.Imaging;
using Welvaren.Memory;
using Welvaren.Threading;
using System.Runtime.InteropServices;

namespace Welvaren.GEV
{
    /// <summary>
    /// The base class for all camera objects.
    /// </summary>
    public abstract class CameraBase : MarshalByRefObject, ICamera, IRGBColorGain
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CameraBase"/> class.
        /// </summary>
        /// <param name="mac">The mac address of the camera.</param>
        /// <param name="ip">The IP address of the camera.</param>
        protected CameraBase(string mac, string ip)
        {
            _ip = ip;
            // A null mac leaves _mac null, which makes ConnectGrabber take the first device it
            // enumerates. Otherwise colons become dashes so the stored value can be compared by
            // plain string equality against AddressMAC during device selection.
            if (mac != null)
            {
                _mac = mac.Replace(':', '-');
            }
        }

        /// <summary>
        /// Optional target IP. When it is set, ConnectGrabber assigns it to the found device in
        /// bracketed form before building the connection config.
        /// </summary>
        private string _ip;
        /// <summary>
        /// Dash-separated MAC used to pick a device. Null or empty means the first enumerated
        /// device is used.
        /// </summary>
        private string _mac;
        /// <summary>
        /// Non-null exactly while connected. IsConnected tests it, Connect creates it and
        /// Disconnect disposes and clears it, both inside tasks on _taskMgr.
        /// </summary>
        private CyGrabber _grabber;

        /// <summary>
        /// Initializes the camera device after connected.
        /// </summary>
        protected abstract void InitializeDevice();

        /// <summary>
        /// Turns a non-zero native status into a CyException carrying that code and the message.
        /// Zero means success and returns silently.
        /// </summary>
        private static void VerifyResult(uint result, string message)
        {
            if (result != 0)
            {
                throw new CyException(result, message);
            }
        }

        /// <summary>
        /// Same check without a message. ConnectGrabber wraps each native configuration call in it,
        /// so the first failing step stops the connection.
        /// </summary>
        private static void VerifyResult(uint result)
        {
            if (result != 0)
            {
                throw new CyException(result);
            }
        }

        /// <summary>
        /// Holds 0 or 1, as enforced by the ShutterType setter.
        /// </summary>
        private ushort _shutterType;

        private long _pixelWidth; /* maximum 2048 */
        private long _pixelHeight; /* maximum 1536 */
        private int _offsetX;
        private int _offsetY;
        private int _inttime = 0;
        public int IntTime
        {
            get
            {
                return _inttime;
            }
            set
            {
                // Accepts 0 to 65535 so the value fits in a ushort. Each accepted write blocks
                // until a re-initialisation task has run through InvalidParameters.
                if (value < 0 || value > ushort.MaxValue)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _inttime = value;

                InvalidParameters();
            }
        }
        /// <summary>
        /// Cleared by each setting change before the re-initialisation task is queued. That task
        /// checks this flag together with IsConnected.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Every control operation reaches this manager through SerialExecute. With a worker count
        /// of 1, they are pumped one at a time, off the caller's thread.
        /// </summary>
        private SerialTaskManager _taskMgr = new SerialTaskManager("Camera Task Pumping", 1);
        /// <summary>
        /// Separate pump for capture. StartGrab queues the buffer set-up future and then the
        /// capture loop here, and CancelGrabbing cancels its current task.
        /// </summary>
        private SerialTaskManager _grabTaskMgr = new SerialTaskManager("Grabber Task Pumping", 1);
        /// <summary>
        /// Completed frames waiting for QueryFrame. Each OK entry holds a buffer from
        /// _freeMemoryQueue until that frame is read or cleared.
        /// </summary>
        private SynchronizedQueue<FrameData> _frameQueue = new SynchronizedQueue<FrameData>();

        /// <summary>
        /// Pool of image buffers, sized by StartGrab through Prepare(Width*Height, BufferCount).
        /// Buffers cycle between this pool, the capture loop and _frameQueue.
        /// </summary>
        private MemoryBufferQueue _freeMemoryQueue = new MemoryBufferQueue();

        long _pixelDepth = 10;
        long _pixelShifting = 2;

        long _pixelType = 0x20011;
        int _bufferCount = 2;
        /// <summary>
        /// Starting values reported by OutGain, RedGain, GreenGain and BlueGain until they are set.
        /// Each setter limits its value to 0 to 64.
        /// </summary>
        double _outGain = 15;
        double _rGain = 30;
        double _gGain = 18;
        double _bGain = 18;

        /// <summary>
        /// Returns 0 for every call. Its signature matches CyDevice.CyDeviceCallback2.
        /// </summary>
        private uint DeviceResetCallback(IntPtr aContext, uint aCallbackId, uint aTimeStamp, uint aStatus)
        {
            return 0;
        }

        /// <summary>
        /// Gets or sets the buffer count that grabber allocated.
        /// </summary>
        /// <value>The buffer count.</value>
        public int BufferCount
        {
            get { return _bufferCount; }
            // There is no range check and no InvalidParameters call. The value is read when
            // StartGrab prepares the pool, so a change takes effect from the next grab.
            set
            {
                _bufferCount = value;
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
                if (value < 0 || value > 2048)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                // The ushort cast leaves the checked value unchanged. StartGrab multiplies Width
                // by Height for the pool's buffer size, so 2048 by 1536 gives 3145728.
                _pixelWidth = (ushort)value;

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

                _pixelHeight = (ushort)value;

                InvalidParameters();
            }
        }

        public int OffsetX
        {
            get { return _offsetX; }
            set
            {
                // Only negative values are rejected. No upper bound is checked against Width or
                // Height here.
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
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                _offsetY = value;

                InvalidParameters();
            }
        }

        /// <summary>
        /// Used to connect a camera with specified IP address.
        /// </summary>
        public string IP
        {
            get { return _ip; }
            // Setting this does not reconnect. It takes effect in ConnectGrabber the next time a
            // grabber is created.
            set { _ip = value; }
        }

        /// <summary>
        /// Finds the camera, optionally assigns its IP, builds a connection config and returns a
        /// connected grabber. Any failure throws, and a grabber that fails to connect is disposed
        /// before the exception.
        /// </summary>
        private CyGrabber ConnectGrabber()
        {
            var finder = CyDeviceFinder.Create();
            // Uses the overload that tries several access modes in turn with a timeout of 1000. An
            // empty result throws at once.
            var devices = finder.EnumerateDevices(1000);
            if (devices.Length == 0)
            {
                throw new InvalidOperationException("Camera not found.");
            }

            var deviceEntry = new CyDeviceEntry();
            var found = false;
            // Without a MAC, the first enumerated device is taken.
            if (string.IsNullOrEmpty(_mac))
            {
                deviceEntry = devices[0];
                found = true;
            }
            else
            {
                // Exact, case-sensitive comparison against the dash form stored by the
                // constructor. If no device matches, found stays false and the method throws
                // below.
                foreach (var dev in devices)
                {
                    if (dev.AddressMAC == _mac)
                    {
                        deviceEntry = dev;
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                throw new InvalidOperationException("Camera not found.");
            }

            // Keeps the address the device reported, unless an IP was configured.
            var ip = deviceEntry.AddressIP;
            if (!string.IsNullOrEmpty(_ip))
            {
                // The configured IP is wrapped in brackets, the same form CyAdapterID.GetIP strips
                // from adapter addresses. This bracketed string is also what ADDRESS_IP is set to
                // below.
                ip = string.Format("[{0}]", _ip);
                // Empty subnet mask and gateway strings are passed on. A non-zero status throws
                // before any config is built.
                VerifyResult(finder.SetIP(deviceEntry.Mode, deviceEntry.AdapterID, deviceEntry.AddressMAC, ip, string.Empty, string.Empty));
            }

            // Each SetParameter result is checked in order, so the first rejected setting throws
            // CyException with its code.
            var config = CyConfig.Create();
            VerifyResult(config.AddDevice());
            VerifyResult(config.SetParameter((uint)CyConfigParams.ACCESS_MODE, deviceEntry.Mode));
            VerifyResult(config.SetParameter((uint)CyConfigParams.ADDRESS_MAC, deviceEntry.AddressMAC));
            VerifyResult(config.SetParameter((uint)CyConfigParams.ADDRESS_IP, ip));
            VerifyResult(config.SetParameter((uint)CyConfigParams.ADAPTER_ID, deviceEntry.AdapterID));
            VerifyResult(config.SetParameter((uint)CyConfigParams.PACKET_SIZE, 1440)); //ased on MTU(Maximum transmission unit) of the network, adj iustable
            VerifyResult(config.SetParameter((uint)CyConfigParams.ANSWER_TIMEOUT, 700));
            VerifyResult(config.SetParameter((uint)CyConfigParams.FIRST_PACKET_TIMEOUT, 1000));
            VerifyResult(config.SetParameter((uint)CyConfigParams.PACKET_TIMEOUT, 500));
            VerifyResult(config.SetParameter((uint)CyConfigParams.REQUEST_TIMEOUT, 1200));
            VerifyResult(config.SetParameter((uint)CyConfigParams.DATA_SENDING_MODE, CyDeviceDataSendingModes.UNICAST));
            VerifyResult(config.SetParameter((uint)CyConfigParams.DATA_SENDING_MODE_MASTER, 1));

            var grabber = CyGrabber.Create();
            // The Connect status is checked here instead of through VerifyResult. This lets the
            // grabber be disposed, releasing its handle, before the exception is thrown.
            if (grabber.Connect(config) != 0)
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
        /// Queues the action on _taskMgr. When isWait is true, the caller blocks on task.Wait until
        /// the action has run; otherwise the call returns at once.
        /// </summary>
        private void SerialExecute(Action action, bool isWait)
        {
            var task = _taskMgr.CreateTask(0, action);
            if (isWait)
            {
                task.Wait();
            }
        }

        /// <summary>
        /// Cancels the capture loop currently on _grabTaskMgr and waits for it to end, so the
        /// caller can then use _grabber or the buffer pool. Returns immediately when nothing is
        /// running.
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
        /// Called by every checked setting setter, and it blocks because it uses the waiting
        /// overload of SerialExecute. While disconnected, the queued task does nothing, and the
        /// stored value is applied later by the InitializeDevice call in Connect.
        /// </summary>
        private void InvalidParameters()
        {
            // Cleared on the caller's thread before queuing, so the check inside the task sees the
            // change.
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
        /// Lists all cameras avaiable.
        /// </summary>
        /// <returns></returns>
        public static string[] ListDevices()
        {
            // Returns the MAC of each device found by the first access mode that finds any, or an
            // empty array.
            var finder = CyDeviceFinder.Create();
            var devices = finder.EnumerateDevices(1000);
            return Array.ConvertAll(devices, dev => dev.AddressMAC);
        }

        /// <summary>
        /// Creates an instance of camera.
        /// </summary>
        /// <param name="mac">The mac address of the camera.</param>
        /// <param name="ip">The IP address of the camera.</param>
        /// <returns>An instance of <see cref="Camera"/> class.</returns>
        public static Camera Create(string mac, string ip)
        {
            return new Camera(mac, ip);
        }

        /// <summary>
        /// Connect the camera synchronously,
        /// </summary>
        /// <param name="isWait"></param>
        public void Connect(bool isWait)
        {
            // A Connect while already connected returns without re-running InitializeDevice.
            // Otherwise a grabber is created and the subclass sets the device up, all on _taskMgr.
            SerialExecute(() =>
            {
                if (IsConnected)
                {
                    return;
                }

                if (_grabber == null)
                {
                    _grabber = ConnectGrabber();
                }
                InitializeDevice();
            }, isWait);
        }

        /// <summary>
        /// Resets the camera.
        /// </summary>
        public void Reset()
        {
            // Re-runs InitializeDevice on the existing connection. If there is no connection, it
            // throws NOT_CONNECTED from inside the task, which the caller waits for.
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
        /// Disconnect the camera synchronously.
        /// </summary>
        public void Disconnect()
        {
            SerialExecute(() =>
            {
                // Capture is cancelled first so the loop stops using _grabber before the grabber
                // is disconnected and disposed. With no grabber this does nothing.
                if (_grabber != null)
                {
                    CancelGrabbing();
                    _grabber.Disconnect();
                    _grabber.Dispose();
                    _grabber = null;
                }
            });
        }

        /// <summary>
        /// Gets a value indicating whether the camera is connected.
        /// </summary>
        /// <value>
        /// True if the camera is connected, otherwise false.
        /// </value>
        public bool IsConnected
        {
            get
            {
                if (_grabber == null)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Starts the camera acquiring data asynchronously.
        /// </summary>
        /// <param name="number">The maximum number of images to acquire.</param>
        public void StartGrab(int number)
        {
            // A count of zero or less returns without queuing anything, so a grab that is already
            // running keeps going.
            if (number <= 0)
            {
                return;
            }

            // The control task cancels any earlier capture, runs set-up on the grab pump and waits
            // for it, and queues the capture loop only if set-up succeeded. StartGrab therefore
            // returns once the loop is queued, not when it finishes.
            SerialExecute(() =>
            {
                if (!IsConnected)
                {
                    throw new InvalidOperationException("Not connected.");
                }
                CancelGrabbing();

                // Set-up recycles frames left from an earlier grab, sizes the pool to Width*Height
                // with BufferCount buffers, and starts continuous acquisition. It returns false
                // when StartContinuous returns non-zero.
                var future = _grabTaskMgr.CreateFuture(0, () =>
                {
                    var width = Width;
                    var height = Height;
                    var imageSize = width * height;

                    ClearFrames();
                    _freeMemoryQueue.Prepare(imageSize, BufferCount);

                    var result = _grabber.StartContinuous(0, 0, 0);
                    return result == 0;
                });
                if (!future.Value)
                {
                    return;
                }

                // For each id from 0 to number-1, the loop takes a free buffer, grabs into it, and
                // publishes the previous frame. One finished frame is held back until the next
                // grab has been issued.
                _grabTaskMgr.CreateTask(0, queryCancel =>
                {
                    // Holds the last finished frame. Invalid means there is nothing waiting to be
                    // published.
                    FrameData frame = new FrameData { Status = FrameStatus.Invalid };

                    var frameQueue = _frameQueue;

                    var width = Width;
                    var height = Height;
                    var bufferCount = BufferCount;

                    // GrabContinuous passes Int32.MaxValue, so such a loop ends through cancel or
                    // a missing buffer unless it reaches that many frames.
                    for (var id = 0; id < number; id++)
                    {
                        if (queryCancel())
                        {
                            break;
                        }

                        // A free buffer is awaited only until a cancel is asked, so StopGrab returns
                        // when frames go unread.
                        GlobalMemory globalMem;
                        while (!_freeMemoryQueue.TryGetFreeMemory(50, out globalMem) && !queryCancel())
                        {
                        }
                        // Ends the loop when no buffer was obtained.
                        if (globalMem == null)
                        {
                            break;
                        }

                        try
                        {
                            // Access exposes the buffer's pointer and length. The lambda wraps
                            // them in a CyUserBuffer tagged with the frame number, and its result
                            // becomes the new held frame.
                            frame = globalMem.Access(
                                (ptr, len) =>
                                {
                                    using (var buffer = CyUserBuffer.Create(ptr, (uint)len, (uint)id))
                                    {
                                        // The grab into this buffer is issued before the previous
                                        // frame is published, so the camera already has a target
                                        // while that frame is handed on.
                                        _grabber.Grab(0, buffer);

                                        // Publishing hands the previous buffer to _frameQueue.
                                        // Invalid() then clears Data on the local copy, so if
                                        // Access throws, the finally block sees a mismatch and
                                        // recycles the current buffer.
                                        if (frame.Status == FrameStatus.OK)
                                        {
                                            frameQueue.Enqueue(frame);
                                            frame.Invalid();
                                        }

                                        // Waits for this grab to complete. Success gives an OK
                                        // frame that keeps the buffer, and any status other than
                                        // TIMEOUT gives Lost. On TIMEOUT the grab is reissued into
                                        // the same buffer, unless cancel was requested, which
                                        // gives Cancelled.
                                        while (true)
                                        {
                                            var result = buffer.GetCompletionEvent().WaitUntilSignaled();
                                            if (result == 0)
                                            {
                                                return new FrameData { ID = id, Status = FrameStatus.OK, Data = globalMem };
                                            }

                                            if (result != CyResult.TIMEOUT)
                                            {
                                                return new FrameData { ID = id, Status = FrameStatus.Lost };
                                            }

                                            if (queryCancel())
                                            {
                                                return new FrameData { ID = id, Status = FrameStatus.Cancelled };
                                            }

                                            _grabber.Grab(0, buffer);
                                        }
                                    }
                                });
                        }
                        finally
                        {
                            // Only an OK frame has Data equal to this buffer. For Lost, Cancelled
                            // or an exception, the buffer goes straight back to the pool.
                            if (frame.Data != globalMem)
                            {
                                _freeMemoryQueue.RecycleMemory(globalMem);
                            }
                        }
                    }

                    // Publishes the frame still held back when the loop ends, so the last grabbed
                    // image reaches QueryFrame.
                    if (frame.Status == FrameStatus.OK)
                    {
                        frameQueue.Enqueue(frame);
                    }

                    // Acquisition is stopped when the loop ends by count, cancel or a missing
                    // buffer.
                    _grabber.StopContinuous(0);
                });
            });
        }

        /// <summary>
        /// Stops the camera acquiring data.
        /// </summary>
        public void StopGrab(bool isTimeout)
        {
            // Cancels the capture loop and waits for it on the control pump. Frames already queued
            // stay readable by QueryFrame.
            SerialExecute(() =>
            {
                CancelGrabbing();
            });
        }

        enum FrameStatus
        {
            /// <summary>
            /// Invalid marks an empty slot. OK carries a filled buffer, while Lost and Cancelled
            /// carry none.
            /// </summary>
            Invalid = 0, OK, Lost, Cancelled
        }

        /// <summary>
        /// Because this is a struct, the copy placed in _frameQueue keeps its Status and Data when
        /// the capture loop later calls Invalid() on its own local.
        /// </summary>
        struct FrameData
        {
            public FrameStatus Status;
            public GlobalMemory Data;
            public int ID;

            public bool IsValid() { return Status != FrameStatus.Invalid; }
            public void Invalid() { Status = FrameStatus.Invalid; Data = null; }
        }

        /// <summary>
        /// Gets a image from the camera.
        /// </summary>
        /// <param name="buffer">The image data returned.</param>
        /// <param name="millisecondsTimeout">The time to wait an image come.</param>
        /// <returns>The image frame index.</returns>
        public int QueryFrame(byte[] buffer, int millisecondsTimeout)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            FrameData frame;
            // Frames that are not OK are discarded while dequeuing. Each dequeue waits up to
            // millisecondsTimeout, so skipping frames can stretch the total wait.
            do
            {
                if (!_frameQueue.TryDequeue(millisecondsTimeout, out frame))
                {
                    // -1 means no frame arrived in time. Real IDs start at 0.
                    return -1;
                }
            }
            while (frame.Status != FrameStatus.OK);

            var data = frame.Data;
            if (data != null)
            {
                try
                {
                    data.Access(
                        (ptr, len) =>
                        {
                            // Copies the whole buffer length, so buffer must be at least that
                            // long, or Marshal.Copy throws.
                            Marshal.Copy(ptr, buffer, 0, len);
                        });
                }
                finally
                {
                    // The buffer returns to the pool even if the copy throws, so the capture loop
                    // can reuse it.
                    _freeMemoryQueue.RecycleMemory(data);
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
        /// <summary>
        /// Returns false without changing its arguments.
        /// </summary>
        public bool QueryNextFrame(ref byte[] buffer, ref int blockID)
        {
            return false;
        }

        private void ClearBuffers()
        {
            _freeMemoryQueue.Clear();
        }

        private void ClearFrames()
        {
            // Recycles the buffer of each queued frame. A dequeue waits up to 1000 if another
            // reader empties the queue between the Count check and the call.
            var maxWaitTime = 1000;
            while (_frameQueue.Count > 0)
            {
                FrameData frame;
                if (_frameQueue.TryDequeue(maxWaitTime, out frame))
                {
                    if (frame.Data != null)
                    {
                        _freeMemoryQueue.RecycleMemory(frame.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Starts grabbing images continuously.
        /// </summary>
        public void GrabContinuous()
        {
            // Runs until StopGrab, Disconnect or a new StartGrab cancels it.
            StartGrab(Int32.MaxValue);
        }

        /// <summary>
        /// Opens the camera synchronously.
        /// </summary>
        public void Open()
        {
            Open(true);
        }

        /// <summary>
        /// Opens the camera.
        /// </summary>
        /// <param name="isWait">True if need to wait.</param>
        public void Open(bool isWait)
        {
            Connect(isWait);
        }

        public int OpenEx(bool isWait)
        {
            // Returns 0 without opening anything.
            return 0;
        }

        /// <summary>
        /// Closes the camera.
        /// </summary>
        public void Close()
        {
            Disconnect();
        }

        /// <summary>
        /// Gets a value indicating whether the camera is opened.
        /// </summary>
        public bool IsOpened
        {
            get { return IsConnected; }
        }

        /// <summary>
        /// Gets all the pixel formats supported by the camera.
        /// </summary>
        public PixelFormat[] PixelFormats
        {
            // A new single-entry array is built on each read, so changing it does not affect later
            // reads.
            get { return new[] { PixelFormat.BayerGRBG }; }
        }

        /// <summary>
        /// Determine whether the camera is supported the specified pixel formats.
        /// </summary>
        /// <param name="pixelFormat">The pixel format need to be tested.</param>
        /// <returns>Returns true if supported, otherwise returns false.</returns>
        public bool IsSupportFormat(PixelFormat pixelFormat)
        {
            return pixelFormat == PixelFormat.BayerGRBG;
        }

        public double RedGain
        {
            get { return _rGain; }
            set
            {
                // Like the other gains, accepts 0 to 64, then blocks until the re-initialisation
                // task has run through InvalidParameters.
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


    }
}

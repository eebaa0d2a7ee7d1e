using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using NLog;

namespace Bradenix.UsbDevice
{
    /// <summary>
    /// Looks for the USB panic button and polls its state on a background thread. Events are
    /// raised on that thread.
    /// </summary>
    public class PanicButtonDeviceService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int PollIntervalMillis = 250;
        private const int DiscoveryIntervalMillis = 3000;
        private const int ReportLength = 9;

        /// <summary>
        /// Output report asking the device for its state; the answer's byte 1 is the state.
        /// </summary>
        private static readonly byte[] StatusRequest = { 0, 0, 0, 0, 0, 0, 0, 0, 2 };

        private readonly string _deviceSearchPattern;
        private readonly object _lock = new object();
        private CancellationTokenSource _stop;
        private SafeFileHandle _handle;
        /// <summary>
        /// What the poll thread last reported: null before its first pass, true while the device
        /// is open, false while it is not, with _deviceExists telling whether it is present.
        /// </summary>
        private bool? _connected;
        private bool _deviceExists;

        /// <summary>
        /// Raised when the device has been found and opened.
        /// </summary>
        public event EventHandler DeviceConnected;

        /// <summary>
        /// Raised when the device is lost or, after Start, not found. The argument tells whether
        /// the device is still present in the system.
        /// </summary>
        public event EventHandler<bool> DeviceConnectionLost;

        /// <summary>
        /// Raised when the state read from the device changes; the first read after connecting
        /// always raises it.
        /// </summary>
        public event EventHandler<PanicButtonDeviceState> DeviceStateChanged;

        /// <param name="deviceSearchPattern">A string that should be part of the device instance id.</param>
        public PanicButtonDeviceService(string deviceSearchPattern)
        {
            _deviceSearchPattern = deviceSearchPattern;
        }

        /// <summary>
        /// Starts looking for the device and polling it. When already started, reports again what
        /// it knows, as a first start does.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_stop != null)
                {
                    if (_connected == true)
                    {
                        DeviceConnected?.Invoke(this, EventArgs.Empty);
                    }
                    else if (_connected == false)
                    {
                        DeviceConnectionLost?.Invoke(this, _deviceExists);
                    }
                    return;
                }
                Logger.Info("Starting panic button device service.");
                _connected = null;
                _stop = new CancellationTokenSource();
                new Thread(Poll) { IsBackground = true, Name = "PanicButtonDevice" }.Start(_stop.Token);
            }
        }

        /// <summary>
        /// Ends the polling and closes the device.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_stop == null)
                {
                    return;
                }
                Logger.Info("Stopping panic button device service.");
                _stop.Cancel();
                _stop = null;
                // A read in progress keeps the handle open until it returns.
                _handle?.Dispose();
                _handle = null;
            }
        }

        private void Poll(object token)
        {
            var stop = (CancellationToken)token;
            var report = new byte[ReportLength];
            SafeFileHandle handle = null;
            var deviceState = PanicButtonDeviceState.None;

            while (!stop.IsCancellationRequested)
            {
                try
                {
                    if (handle == null)
                    {
                        string path = DeviceDiscovery.FindDevicePath(_deviceSearchPattern);
                        handle = path == null ? null : Open(path, stop);
                        if (handle != null)
                        {
                            Logger.Info("Panic button device connected.");
                            _connected = true;
                            deviceState = PanicButtonDeviceState.None;
                            DeviceConnected?.Invoke(this, EventArgs.Empty);
                        }
                        else if (_connected != false)
                        {
                            Logger.Info($"Panic button device not available. Device found: {path != null}");
                            _deviceExists = path != null;
                            _connected = false;
                            DeviceConnectionLost?.Invoke(this, _deviceExists);
                        }
                    }
                    else if (Kernel32.WriteFile(handle, StatusRequest, ReportLength, out _, IntPtr.Zero)
                             && Kernel32.ReadFile(handle, report, ReportLength, out int read, IntPtr.Zero) && read > 1)
                    {
                        var state = (PanicButtonDeviceState)report[1];
                        if (state != deviceState)
                        {
                            deviceState = state;
                            DeviceStateChanged?.Invoke(this, state);
                        }
                    }
                    else
                    {
                        Logger.Info($"Panic button device connection lost. Error: {Marshal.GetLastWin32Error()}");
                        Close(handle);
                        handle = null;
                        _deviceExists = DeviceDiscovery.FindDevicePath(_deviceSearchPattern) != null;
                        _connected = false;
                        DeviceConnectionLost?.Invoke(this, _deviceExists);
                    }
                }
                catch (Exception ex)
                {
                    // Stop disposes the handle under a running poll; that exception is expected.
                    if (!stop.IsCancellationRequested)
                    {
                        Logger.Warn($"Panic button device polling failed. Reason: {ex.Message}");
                        Logger.Debug(ex, "Panic button device polling exception.");
                    }
                }

                stop.WaitHandle.WaitOne(handle == null ? DiscoveryIntervalMillis : PollIntervalMillis);
            }

            Close(handle);
        }

        private SafeFileHandle Open(string path, CancellationToken stop)
        {
            var handle = Kernel32.CreateFile(path, DeviceConstants.GenericRead | DeviceConstants.GenericWrite,
                DeviceConstants.FileShareRead | DeviceConstants.FileShareWrite, IntPtr.Zero, DeviceConstants.OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                Logger.Warn($"Failed to open panic button device. Error: {Marshal.GetLastWin32Error()}");
                handle.Dispose();
                return null;
            }
            lock (_lock)
            {
                if (stop.IsCancellationRequested)
                {
                    handle.Dispose();
                    return null;
                }
                _handle = handle;
            }
            return handle;
        }

        private void Close(SafeFileHandle handle)
        {
            lock (_lock)
            {
                if (_handle == handle)
                {
                    _handle = null;
                }
            }
            handle?.Dispose();
        }
    }
}

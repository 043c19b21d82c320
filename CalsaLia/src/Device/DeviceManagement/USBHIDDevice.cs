using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceManagement
{
    /// <summary>
    /// A HID interface of a device, opened on the path in DeviceID: its strings and report lengths
    /// (hid.dll), a read loop that raises each input report, and output reports through HIDStream.
    /// </summary>
    public class USBHIDDevice : USBDevice, IDisposable
    {
        #region Fields

        // USB string descriptors hold at most 126 UTF-16 characters.
        private const int STRING_BUFFER_SIZE = 256;

        private HIDStream hidStream;
        private CancellationTokenSource readCancel;

        private int inputReportByteLength;
        private int outputReportByteLength;

        #endregion

        #region Events

        /// <summary>
        /// An input report of the interface; the sender is this object.
        /// </summary>
        public event OnDeviceDataReceivedEvent OnHIDInputReport;

        /// <summary>
        /// An input report of a VoxBox interface, for its firmware upgrade; the sender is this object.
        /// </summary>
        public event OnDeviceDataReceivedEvent OnDfuInputReport;

        #endregion

        #region Construction

        public USBHIDDevice(DeviceMode deviceMode)
        {
            DeviceMode = deviceMode;
            _deviceType = DeviceType.USBHID;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Progress of a VoxBox upgrade, in percent.
        /// </summary>
        public int UpgradePecentage { get; set; }

        #endregion

        #region Public members

        public override bool OpenDevice()
        {
            if (string.IsNullOrEmpty(DeviceID))
            {
                return false;
            }
            // An open device is not reopened, and its handle and stream are kept.
            if (isDeviceOpened)
            {
                return true;
            }
            Win32Api.NativeFileAccess access = Win32Api.NativeFileAccess.FILE_APPEND_DATA | Win32Api.NativeFileAccess.FILE_READ_DATA | Win32Api.NativeFileAccess.FILE_WRITE_DATA
                | Win32Api.NativeFileAccess.FILE_READ_EA | Win32Api.NativeFileAccess.FILE_WRITE_EA | Win32Api.NativeFileAccess.FILE_READ_ATTRIBUTES
                | Win32Api.NativeFileAccess.FILE_WRITE_ATTRIBUTES | Win32Api.NativeFileAccess.READ_CONTROL | Win32Api.NativeFileAccess.SYNCHRONIZE;
            Win32Api.NativeFileShare share = Win32Api.NativeFileShare.FILE_SHARE_READ | Win32Api.NativeFileShare.FILE_SHARE_WRITE;
            // Both share flags let other handles open the same interface while this one is open.
            SafeFileHandle handle = Win32Api.CreateFile(DeviceID, access, share, IntPtr.Zero, Win32Api.NativeFileMode.OPEN_EXISTING,
                Win32Api.NativeFileFlag.FILE_ATTRIBUTE_NORMAL | Win32Api.NativeFileFlag.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                LogHelper.Error("[USBHIDDevice.OpenDevice] CreateFile failed for {0}, error {1}", DeviceID, Marshal.GetLastWin32Error());
                return false;
            }
            // Shandle is set before the Populate calls because they query it. isDeviceOpened is
            // set first so that Dispose on failure clears it.
            Shandle = handle;
            isDeviceOpened = true;
            PopulateBasicInfo();
            // Must run before OpenHIDStream, which needs the input report length.
            PopulateCaps();
            if (!OpenHIDStream(Shandle))
            {
                // Releases the handle and clears isDeviceOpened, so a later OpenDevice starts
                // again from CreateFile.
                Dispose();
                return false;
            }
            return true;
        }

        public override void GetProperties()
        {
        }

        /// <summary>
        /// Sends an output report (report ID first).
        /// </summary>
        public bool WriteData(byte[] data)
        {
            // A local copy, so StopReadingData nulling the field between the check and the Write
            // cannot cause a NullReferenceException.
            HIDStream stream = hidStream;
            if (stream == null)
            {
                LogHelper.Error("[{0}][USBHIDDevice.WriteData] The device is not open", SerialNumber);
                return false;
            }
            return stream.Write(data);
        }

        /// <summary>
        /// The USB string descriptor at index, or "" when it cannot be read.
        /// </summary>
        public string GetIndexedString(int index)
        {
            // 126 characters take 252 bytes, plus 2 for the terminating NUL, which is 254 and fits
            // in 256.
            byte[] buffer = new byte[STRING_BUFFER_SIZE];
            if (!IsValidHandle() || !Win32Api.HidD_GetIndexedString(Shandle, index, buffer, buffer.Length))
            {
                LogHelper.Warn("[{0}][USBHIDDevice.GetIndexedString] String {1} cannot be read", SerialNumber, index);
                return "";
            }
            return DecodeString(buffer);
        }

        public override void StopReadingData()
        {
            if (readCancel != null)
            {
                readCancel.Cancel();
            }
            if (hidStream != null)
            {
                // Closing the stream closes the handle it reads from.
                hidStream.CloseStream();
                // With the field null, WriteData reports that the device is not open.
                hidStream = null;
            }
        }

        public void Dispose()
        {
            StopReadingData();
            // The stream may already have closed this handle.
            if (Shandle != null && !Shandle.IsClosed)
            {
                Shandle.Dispose();
            }
            isDeviceOpened = false;
        }

        #endregion

        #region Protected members

        protected bool IsValidHandle()
        {
            return (Shandle != null) && (!Shandle.IsInvalid) && (!Shandle.IsClosed);
        }

        /// <summary>
        /// Fills SerialNumber, SerialNumberWithHW (the USB serial string as it is) and ProductName.
        /// </summary>
        protected override void PopulateBasicInfo()
        {
            byte[] buffer = new byte[STRING_BUFFER_SIZE];
            if (Win32Api.HidD_GetSerialNumberString(Shandle, buffer, buffer.Length))
            {
                string serial = DecodeString(buffer);
                SerialNumberWithHW = serial;
                // As on the DFU interfaces: the White's serial string carries the hardware version after a '.'.
                if ((ProductType == ProductType.White || ProductType == ProductType.WhiteDFU) && serial.Contains("."))
                {
                    // For example, "12345.02" gives "12345". A string that starts with '.' gives
                    // an empty serial.
                    serial = serial.Split('.')[0];
                }
                SerialNumber = serial;
            }
            else
            {
                // On failure, SerialNumber and SerialNumberWithHW keep their earlier values.
                LogHelper.Error("[USBHIDDevice.PopulateBasicInfo] HidD_GetSerialNumberString failed for {0}, error {1}", DeviceID, Marshal.GetLastWin32Error());
            }

            buffer = new byte[STRING_BUFFER_SIZE];
            if (Win32Api.HidD_GetProductString(Shandle, buffer, buffer.Length))
            {
                ProductName = DecodeString(buffer);
            }
            else
            {
                LogHelper.Error("[USBHIDDevice.PopulateBasicInfo] HidD_GetProductString failed for {0}, error {1}", DeviceID, Marshal.GetLastWin32Error());
            }
            LogHelper.Debug("[USBHIDDevice.PopulateBasicInfo] SN {0}, product {1}", SerialNumberWithHW, ProductName);
        }

        /// <summary>
        /// Reads the input, output and feature report lengths from the HID capabilities.
        /// </summary>
        protected override void PopulateCaps()
        {
            IntPtr preparsedData;
            // On failure, the report lengths keep their earlier values.
            if (!Win32Api.HidD_GetPreparsedData(Shandle, out preparsedData))
            {
                LogHelper.Error("[{0}][USBHIDDevice.PopulateCaps] HidD_GetPreparsedData failed, error {1}", SerialNumber, Marshal.GetLastWin32Error());
                return;
            }
            try
            {
                Win32Api.HIDP_CAPS caps;
                if (Win32Api.HidP_GetCaps(preparsedData, out caps) == Win32Api.HIDP_STATUS_SUCCESS)
                {
                    inputReportByteLength = caps.InputReportByteLength;
                    outputReportByteLength = caps.OutputReportByteLength;
                    LogHelper.Debug("[{0}][USBHIDDevice.PopulateCaps] input {1}, output {2}, feature {3} bytes", SerialNumber,
                        inputReportByteLength, outputReportByteLength, caps.FeatureReportByteLength);
                }
                else
                {
                    LogHelper.Error("[{0}][USBHIDDevice.PopulateCaps] HidP_GetCaps failed", SerialNumber);
                }
            }
            finally
            {
                // The preparsed data is freed whether or not HidP_GetCaps succeeded.
                Win32Api.HidD_FreePreparsedData(preparsedData);
            }
        }

        protected override void FillHIDReport()
        {
        }

        /// <summary>
        /// Opens a HIDStream on the handle and starts the loop that raises each input report.
        /// </summary>
        protected bool OpenHIDStream(SafeFileHandle handle)
        {
            // The length stays 0 when PopulateCaps failed on a first open, and then no stream is
            // opened.
            if (inputReportByteLength <= 0)
            {
                LogHelper.Error("[{0}][USBHIDDevice.OpenHIDStream] Unknown input report length", SerialNumber);
                return false;
            }
            HIDStream stream = new HIDStream(DeviceID, SerialNumber, inputReportByteLength, outputReportByteLength);
            if (!stream.OpenStream(handle))
            {
                return false;
            }
            hidStream = stream;
            readCancel = new CancellationTokenSource();
            // The loop gets its own stream and token source, so a later open that replaces these
            // fields never redirects or stops an older loop.
            CancellationTokenSource cancel = readCancel;
            Task.Run(() => ReadLoop(stream, cancel));
            return true;
        }

        #endregion

        #region Privates

        private async Task ReadLoop(HIDStream stream, CancellationTokenSource cancel)
        {
            // The loop also ends when the stream closes without cancellation.
            while (!cancel.IsCancellationRequested && stream.IsStreamOpened())
            {
                byte[] report = await stream.ReadAsync(cancel).ConfigureAwait(false);
                // A failed read disposes the stream (unplugged device): the loop ends.
                if (cancel.IsCancellationRequested || !stream.IsStreamOpened())
                {
                    break;
                }
                HIDDataReceivedEventArgs args = new HIDDataReceivedEventArgs
                {
                    DataBytes = (byte[])report.Clone(),
                    device = this
                };
                // VoxBox reports go only to OnDfuInputReport, all others only to OnHIDInputReport;
                // a handler on the other event never sees them.
                if (ProductType == ProductType.VoxBox || ProductType == ProductType.VoxBoxDFU)
                {
                    OnDfuInputReport?.Invoke(this, args);
                }
                else
                {
                    OnHIDInputReport?.Invoke(this, args);
                }
            }
            LogHelper.Debug("[{0}][USBHIDDevice.ReadLoop] Stopped", SerialNumber);
        }

        /// <summary>
        /// The UTF-16LE text of a hid.dll string buffer, up to its terminating NUL.
        /// </summary>
        private static string DecodeString(byte[] buffer)
        {
            string text = Encoding.Unicode.GetString(buffer);
            int end = text.IndexOf('\0');
            // With no NUL, the whole buffer is returned. For example, "AB\0\0..." gives "AB".
            return end < 0 ? text : text.Substring(0, end);
        }

        #endregion
    }
}

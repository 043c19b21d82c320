/*
 * Opens a USB device in DFU mode through WinUSB and reads its identity from USB string
 * descriptors. OpenDevice opens the DeviceID path with CreateFile and initializes WinUSB, which
 * yields DfuInterfaceHandle. With that handle it reads the device descriptor, then fills serial
 * number, product, manufacturer, revision and name through GetPropertyString, which reads a string
 * descriptor via GetDescriptor. The handle in safeFileHandle is what IsValidHandle checks, so a
 * second OpenDevice call is refused while it stays open.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using DirectShowLib;
using Microsoft.Win32.SafeHandles;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceManagement
{
    public class USBDFUDevice : USBDevice, IDisposable
    {
        #region Construction & Finalization
        public USBDFUDevice()
        {
            _deviceType = DeviceType.USBDFU;
        }

        #endregion

        public void Dispose()
        {
        }

        #region Public members
       
       
        public override void GetProperties()
        {
        }

        #endregion


        #region Privates
        /// <summary>
        /// True only when a handle exists and is neither invalid nor closed; OpenDevice uses this
        /// to refuse opening twice.
        /// </summary>
        private bool IsValidHandle()
        {
            return ((safeFileHandle != null) && (!safeFileHandle.IsInvalid) && (!safeFileHandle.IsClosed));
        }

        /// <summary>
        /// Reads a descriptor through the WinUSB interface handle set up in OpenDevice, so it must
        /// only be called after WinUsb_Initialize succeeded; transferLength receives the byte count
        /// written into buffer.
        /// </summary>
        private bool GetDescriptor(byte descriptorType, byte index, short langId, IntPtr buffer, int bufferLength, out int transferLength)
        {
            Win32Api.WinUsb_GetDescriptor(DfuInterfaceHandle, descriptorType, index, (UInt16)langId, buffer, bufferLength, out transferLength);
            return true;
        }

        #endregion


        /// <summary>
        /// Set by OpenDevice from CreateFile and closed there again when WinUSB initialization
        /// fails.
        /// </summary>
        private SafeFileHandle safeFileHandle;

        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Returns the string descriptor at stringIndex in language langId, or String.Empty when
        /// the reply fails the length check below.
        /// </summary>
        public string GetPropertyString(short langId, byte stringIndex)
        {
            string result = String.Empty;

            int transferLength;
            LangStringDescriptor stringDescriptor = new LangStringDescriptor(255);

            // Descriptor type 3 is the standard USB string descriptor type.
            if (GetDescriptor(3, stringIndex, langId, stringDescriptor.Ptr, stringDescriptor.MaxSize, out transferLength))
            {
                // Accepts the reply only if more than the descriptor header arrived and the
                // descriptor's own length field matches the bytes transferred; a header-only reply
                // yields an empty string.
                if ((transferLength > UsbDescriptor.Size) && (stringDescriptor.Length == transferLength))
                {
                    stringDescriptor.Get(out result);

                }
            }
            return result;
        }

        public override bool OpenDevice()
        {
            // Check if there is no device to open
            if (DeviceID == null)
                return false;

            // A still-valid handle makes this return false instead of reopening.
            if (IsValidHandle())
                return false;

            bool opened = true;

            try
            {
                Win32Api.NativeFileAccess access = Win32Api.NativeFileAccess.FILE_APPEND_DATA | Win32Api.NativeFileAccess.FILE_READ_DATA | Win32Api.NativeFileAccess.FILE_WRITE_DATA | Win32Api.NativeFileAccess.FILE_READ_EA | Win32Api.NativeFileAccess.FILE_WRITE_EA | Win32Api.NativeFileAccess.FILE_READ_ATTRIBUTES | Win32Api.NativeFileAccess.FILE_WRITE_ATTRIBUTES | Win32Api.NativeFileAccess.READ_CONTROL | Win32Api.NativeFileAccess.SYNCHRONIZE;
                Win32Api.NativeFileShare sharemode = Win32Api.NativeFileShare.FILE_SHARE_READ | Win32Api.NativeFileShare.FILE_SHARE_WRITE;

                // WinUSB requires a handle opened with FILE_FLAG_OVERLAPPED.
                safeFileHandle = Win32Api.CreateFile(DeviceID, access, sharemode, IntPtr.Zero, Win32Api.NativeFileMode.OPEN_EXISTING, Win32Api.NativeFileFlag.FILE_ATTRIBUTE_NORMAL | Win32Api.NativeFileFlag.FILE_FLAG_OVERLAPPED, IntPtr.Zero);

                //safeFileHandle is invalid
                if (safeFileHandle.IsInvalid)
                {
                    isDeviceOpened = false;
                    return false;
                }

                // WinUsb_Initialize fills DfuInterfaceHandle, which every GetDescriptor and so
                // every GetPropertyString call below depends on.
                if (Win32Api.WinUsb_Initialize(safeFileHandle, ref DfuInterfaceHandle))
                {
                    LogHelper.Debug("WinUsb_Initialize suc");
                    // Device is opened. Update Flag. 
                    isDeviceOpened = true;
                    GetDeviceDescriptor(DfuInterfaceHandle);
                    // 0x409 is the US English language ID; SerialNumberWithHW keeps the untrimmed
                    // serial.
                    string serial = GetPropertyString(0x409, deviceDescriptor.SerialStringIndex);
                    SerialNumberWithHW = serial;
                    // For White products the serial is cut at its first dot, e.g. "ABC.01" becomes
                    // "ABC", before it is stored in SerialNumber.
                    if (this.ProductType == ProductType.White || this.ProductType == ProductType.WhiteDFU)
                    {
                        if (!string.IsNullOrEmpty(serial) && serial.Contains("."))
                        {
                            serial = serial.Split('.')[0];
                        }
                    }
                    SerialNumber = serial;
                    // White product IDs take the product string index from the device descriptor;
                    // all others read fixed index 2.
                    if (Pid == (int)USBProductId.White || Pid == (int)USBProductId.WhiteDFU)
                    {
                        ProductName = GetPropertyString(0x409, deviceDescriptor.ProductStringIndex);
                        LogHelper.Debug("Get White product name from descriptor, ProductStringIndex is {0}, product name is {1}, device type is {2}", deviceDescriptor.ProductStringIndex, ProductName, _deviceType);
                    }
                    else
                        ProductName = GetPropertyString(0x409, 0x02);
                    ManufacturerName = GetPropertyString(0x409, deviceDescriptor.ManufacturerStringIndex);
                    LogHelper.Debug("Get device ManufacturerName: {0}", ManufacturerName);
                    LogHelper.Debug("Get device BCD description: {0}", deviceDescriptor.BcdDevice);
                    // BcdDevice is formatted as four uppercase hex digits, e.g. 0x0102 gives
                    // "0102".
                    Revision = deviceDescriptor.BcdDevice.ToString("X4");
                    // Fixed string indices 0x58 and 0x59 supply FullRevision and Name; a device
                    // without them leaves these empty.
                    FullRevision = GetPropertyString(0x409, 0x58);
                    LogHelper.Debug("Get device full version from string description: {0}", FullRevision);
                    Name = GetPropertyString(0x409, 0x59);
                    LogHelper.Debug("Get device name from string description: {0}", Name);
                }
                else
                {
                    LogHelper.Error("WinUsb_Initialize failed, error code is:" + Marshal.GetLastWin32Error());
                    opened = false;
                    isDeviceOpened = false; // Device is not opened any more.
                    // Closing the handle lets a later OpenDevice pass the IsValidHandle check.
                    safeFileHandle.Close();
                }


            }
            catch (Exception)
            {
                // Any exception reports failure; isDeviceOpened keeps whatever value it had been
                // given before the throw.
                opened = false;
            }

            return opened;
        }

        /// <summary>
        /// These overrides are empty for DFU devices.
        /// </summary>
        public override void StopReadingData()
        {
        }

        protected override void FillHIDReport()
        {
        }

        protected override void PopulateBasicInfo()
        {
        }

        protected override void PopulateCaps()
        {
        }


    }
}

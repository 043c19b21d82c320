using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceManagement
{
    /// <summary>
    /// One USB interface of a Dratavia device (HID, DFU runtime or DFU mode): its WMI identity,
    /// VID/PID/revision, usage page, strings, handles and the heartbeat of the detection.
    /// </summary>
    public abstract class USBDevice : DeviceObject
    {
        #region Fields

        /// <summary>
        /// The bDescriptorType value of the USB device descriptor; it is requested with index 0 and
        /// language ID 0.
        /// </summary>
        private const byte USB_DEVICE_DESCRIPTOR_TYPE = 1;

        /// <summary>
        /// True once the interface has been opened.
        /// </summary>
        protected bool isDeviceOpened = false;

        /// <summary>
        /// The WinUSB interface handle of a DFU interface (WinUsb_Initialize fills it by ref).
        /// The DFU upgrader sends its control transfers on it.
        /// </summary>
        protected internal IntPtr DfuInterfaceHandle = IntPtr.Zero;

        /// <summary>
        /// The 18-byte USB device descriptor, read by GetDeviceDescriptor.
        /// </summary>
        protected UsbDeviceDescriptor deviceDescriptor;

        #endregion

        #region Properties

        /// <summary>
        /// The file handle of the interface (CreateFile on DeviceID).
        /// </summary>
        protected SafeFileHandle Shandle { get; set; }

        /// <summary>
        /// Parsed from hex in the first HardwareID entry by USBDeviceManager. It stays -1 when that
        /// entry does not match.
        /// </summary>
        public int Vid { get; set; }

        public int Pid { get; set; }

        /// <summary>
        /// bcdDevice as 4 hex digits, e.g. "0102".
        /// </summary>
        public string Revision { get; set; }

        public string FullRevision { get; set; }

        /// <summary>
        /// -1 when no HID_DEVICE_UP entry was found.
        /// </summary>
        public int UsagePage { get; set; }

        public string Name { get; set; }

        public string ProductName { get; set; }

        public string ManufacturerName { get; set; }

        // Win32_PnPEntity identity
        public string Caption { get; set; }

        public string Description { get; set; }

        public string Manufacturer { get; set; }

        public string PNPDeviceID { get; set; }

        public string ClassGUID { get; set; }

        /// <summary>
        /// The Win32_PnPEntity properties and system properties, by name.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; }

        public Dictionary<string, object> SysProperties { get; set; }

        /// <summary>
        /// The detection tick at which the interface was last seen.
        /// </summary>
        public int HeartBeat { get; set; }

        #endregion

        #region DeviceObject

        /// <summary>
        /// Reports only that the interface was opened, not that it is still attached.
        /// </summary>
        public override bool ActiveDevice()
        {
            return isDeviceOpened;
        }

        public override void SetProperty(string propName)
        {
        }

        /// <summary>
        /// Base interfaces exchange no reports here; the completed task lets awaiting callers
        /// continue at once.
        /// </summary>
        public override Task ReadReport()
        {
            return Task.FromResult(0);
        }

        public override Task WriteReport()
        {
            return Task.FromResult(0);
        }

        #endregion

        #region Abstract members

        protected abstract void PopulateBasicInfo();

        protected abstract void PopulateCaps();

        protected abstract void FillHIDReport();

        #endregion

        #region Descriptors

        /// <summary>
        /// Reads the USB device descriptor through WinUsb_GetDescriptor into deviceDescriptor.
        /// </summary>
        protected bool GetDeviceDescriptor(IntPtr winUsbInterfaceHandle)
        {
            // The read counts only if exactly this many bytes arrive. A short or failed read
            // leaves deviceDescriptor as it was and returns false.
            int size = Marshal.SizeOf(typeof(UsbDeviceDescriptor));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                int transferred;
                if (Win32Api.WinUsb_GetDescriptor(winUsbInterfaceHandle, USB_DEVICE_DESCRIPTOR_TYPE, 0, 0, buffer, size, out transferred)
                    && transferred == size)
                {
                    deviceDescriptor = (UsbDeviceDescriptor)Marshal.PtrToStructure(buffer, typeof(UsbDeviceDescriptor));
                    return true;
                }
                LogHelper.Error("[USBDevice.GetDeviceDescriptor] Reading the device descriptor failed ({0} bytes), error {1}", transferred, Marshal.GetLastWin32Error());
                return false;
            }
            finally
            {
                // Freed on every path. PtrToStructure has already copied the bytes into the
                // managed struct, so nothing refers to the buffer afterwards.
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion
    }
}

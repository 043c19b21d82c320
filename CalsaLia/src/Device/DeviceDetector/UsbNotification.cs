/*
 * Builds a filter for the USB device interface class and passes it with a window handle to
 * RegisterDeviceNotification, so that window receives WM_DEVICECHANGE when USB devices come and
 * go; a failure is only logged.
 */
using System;
using System.Runtime.InteropServices;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.DeviceDetector
{
    /// <summary>
    /// Registers a window for USB device-interface notifications, so that it receives WM_DEVICECHANGE.
    /// </summary>
    public static class UsbNotification
    {
        #region Fields

        // GUID_DEVINTERFACE_USB_DEVICE (usbiodef.h)
        private static readonly Guid GuidDevInterfaceUsbDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        /// <summary>
        /// Stays zero until a registration succeeds; every call overwrites it, so only the latest
        /// handle is kept.
        /// </summary>
        private static IntPtr notificationHandle = IntPtr.Zero;

        #endregion

        #region Registration

        public static void RegisterUsbDeviceNotification(IntPtr hwnd)
        {
            // dbcc_size must equal the marshalled size of the struct, and
            // DBT_DEVTYP_DEVICEINTERFACE makes Windows read dbcc_classguid as the interface class
            // to filter on.
            Win32Api.DEV_BROADCAST_DEVICEINTERFACE filter = new Win32Api.DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_size = Marshal.SizeOf(typeof(Win32Api.DEV_BROADCAST_DEVICEINTERFACE)),
                dbcc_devicetype = Win32Api.DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_reserved = 0,
                dbcc_classguid = GuidDevInterfaceUsbDevice
            };

            // DEVICE_NOTIFY_WINDOW_HANDLE tells Windows that hwnd is a window handle and not a
            // service status handle.
            notificationHandle = Win32Api.RegisterDeviceNotification(hwnd, ref filter, Win32Api.DEVICE_NOTIFY_WINDOW_HANDLE);
            if (notificationHandle == IntPtr.Zero)
            {
                LogHelper.Error("[UsbNotification] RegisterDeviceNotification failed, error {0}", Marshal.GetLastWin32Error());
            }
        }

        #endregion
    }
}

/*
 * Opens a HID device by path and exchanges feature reports with it. OpenDevice stores a new handle
 * in Shandle only when none is valid, then marks the device opened, fills basic and capability
 * info and opens the input stream, in that order. SendFeatureReport and GetFeatureReport act only
 * after OpenDevice has set isDeviceOpened; otherwise, or on an exception, they return false.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceManagement
{
    public class USBHIDDeviceN : USBHIDDevice
    {
        #region Construction

        public USBHIDDeviceN(DeviceMode deviceMode)
            : base(deviceMode)
        {

        }


        #endregion
        /// <summary>
        /// Returns the HidD_SetFeature result; exceptions are logged at debug level and give false.
        /// </summary>
        public bool SendFeatureReport(byte[] reportBuffer, int bufferLength)
        {
            bool ret = false;
            try
            {
                if (isDeviceOpened)
                {
                    //HidD_SetFeature internally calls ioctl_hid_set_feature
                    ret = Win32Api.HidD_SetFeature(Shandle, reportBuffer, bufferLength);

                    Marshal.GetLastWin32Error();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Debug("HidD_SetFeature exception:" + ex.ToString());
            }
            return ret;
        }
        /// <summary>
        /// The report is written into the passed array in place; neither ref argument is reassigned
        /// here.
        /// </summary>
        public bool GetFeatureReport(ref byte[] reportBuffer, ref int bufferLength)
        {
            bool ret = false;
            try
            {
                if (isDeviceOpened)
                {
                    //HidD_GetFeature internally calls ioctl_hid_get_feature
                    ret = Win32Api.HidD_GetFeature(Shandle, reportBuffer, bufferLength);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Debug("HidD_GetFeature exception:" + ex.ToString());
            }
            return ret;
        }
        public override bool OpenDevice()
        {
            // An empty or null DeviceID cannot be opened.
            if (String.IsNullOrEmpty(DeviceID))
                return false;

            // Unlike the DFU device, an already opened HID device reports success.
            if (isDeviceOpened)
                return true;

            if (!this.IsValidHandle())
            {
                Win32Api.NativeFileAccess dwDesiredAccess = Win32Api.NativeFileAccess.FILE_APPEND_DATA | Win32Api.NativeFileAccess.FILE_READ_DATA | Win32Api.NativeFileAccess.FILE_WRITE_DATA | Win32Api.NativeFileAccess.FILE_READ_EA | Win32Api.NativeFileAccess.FILE_WRITE_EA | Win32Api.NativeFileAccess.FILE_READ_ATTRIBUTES | Win32Api.NativeFileAccess.FILE_WRITE_ATTRIBUTES | Win32Api.NativeFileAccess.READ_CONTROL | Win32Api.NativeFileAccess.SYNCHRONIZE;
                Win32Api.NativeFileShare dwShareMode = Win32Api.NativeFileShare.FILE_SHARE_READ | Win32Api.NativeFileShare.FILE_SHARE_WRITE;

                SafeFileHandle hFile = Win32Api.CreateFile(DeviceID, dwDesiredAccess, dwShareMode, IntPtr.Zero, Win32Api.NativeFileMode.OPEN_EXISTING, Win32Api.NativeFileFlag.FILE_ATTRIBUTE_NORMAL | Win32Api.NativeFileFlag.FILE_FLAG_OVERLAPPED, IntPtr.Zero);

                // A failed CreateFile leaves Shandle unchanged, so the validity check below
                // decides the outcome.
                if (!hFile.IsInvalid && !hFile.IsClosed)
                {
                    Shandle = hFile;
                }
            }

            if (IsValidHandle())
            {
                // Device is opened. Update Flag. 
                isDeviceOpened = true;

                // Fill in basic Capability information
                PopulateBasicInfo();

                // Fill in Input and Output Caps
                PopulateCaps();

                // Open the actual input stream from the device.
                OpenHIDStream(Shandle);
            }

            // The result reflects only whether Shandle is valid.
            return IsValidHandle();
        }
    }
}

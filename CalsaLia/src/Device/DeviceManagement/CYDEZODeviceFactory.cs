/*
 * Identifies USB and HID devices whose WMI DeviceID carries the CYDEZO vendor ID and turns their
 * WMI records into device objects. GetVidPidInfo reads vendor ID, product ID and revision from the
 * first HardwareID entry. GetCYDEZODevice and GetUSBDevice both use that product ID to choose
 * which class to build. GetUSBDevice first decides between HID mode and DFU mode. For White
 * product IDs, it decides by probing the device through WinUSB in GetDFUFlag. It then builds a
 * device path from the DeviceID and an interface GUID, and copies the WMI properties onto the new
 * object.
 */
namespace CalsaLia.Device.DeviceManagement {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Management;
    using System.Text.RegularExpressions;
    using CalsaLia.Win32ApiWrap;
    using Microsoft.Win32.SafeHandles;
    using System.Globalization;
    using System.Linq;

    public class CYDEZODeviceFactory {

        #region static interface

        /// <summary>
        /// Formatted with "X4" and lower-cased, this becomes "095d", so every vendor check below
        /// looks for the substring "vid_095d" in the lower-cased DeviceID.
        /// </summary>
        public const int DEV_CYDEZO_VID = 0x95D;

        #endregion

        /// <summary>
        /// The out values default to 0, 0 and "" and stay that way when hardwareIdProp is null, is
        /// not an array, or its first entry does not match. Only the first HardwareID entry is
        /// examined, and the prefix HID or USB is chosen by whether deviceID contains "HID" in any
        /// case.
        /// </summary>
        public static void GetVidPidInfo(object hardwareIdProp, string deviceID, out int pid, out int vid, out string revision)
        {
            revision = "";
            vid = 0;
            pid = 0;
            if ((hardwareIdProp != null) && (hardwareIdProp.GetType().IsArray))
            {
                string[] arrayProps =
                    (hardwareIdProp as IEnumerable).Cast<object>()
                                                .Select(x => x.ToString())
                                                .ToArray();

                // The regex is unanchored, so it can match anywhere in the entry. The text is
                // upper-cased first, so [0-9A-Z] covers hex digits in either case. The revision
                // group takes any four characters.
                string pattern = "";
                if (deviceID.ToUpper().Contains("HID"))
                {
                    pattern = @"HID\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})&REV_([\s\S]{4})";
                }
                else
                {
                    pattern = @"USB\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})&REV_([\s\S]{4})";
                }
                Match m = Regex.Match(arrayProps.ToList().First().ToUpper(), pattern);
                if (m.Success)
                {
                    // Both IDs are parsed as hex. For example, "USB\VID_095D&PID_0A1B&REV_0100"
                    // gives vid 2397, pid 2587 and revision "0100".
                    vid = int.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                    pid = int.Parse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);
                    revision = m.Groups[3].Value;
                }
            }

        }

        /// <summary>
        /// Replaces usbDevice.Properties and usbDevice.SysProperties with new dictionaries holding
        /// each WMI property name and its raw value, including null values. A dictionary is created
        /// only when its enumerator is non-null.
        /// </summary>
        public static void GetProperties(ManagementBaseObject mgmtObj, ref USBDevice usbDevice)
        {

            PropertyDataCollection.PropertyDataEnumerator properties = mgmtObj.Properties.GetEnumerator();
            if (properties != null)
            {
                usbDevice.Properties = new Dictionary<string, object>();
                while (properties.MoveNext())
                {
                    string name = properties.Current.Name;
                    object val = properties.Current.Value;
                    usbDevice.Properties.Add(name, val);
                }
            }
            PropertyDataCollection.PropertyDataEnumerator systemProperties = mgmtObj.SystemProperties.GetEnumerator();
            if (systemProperties != null)
            {
                usbDevice.SysProperties = new Dictionary<string, object>();
                while (systemProperties.MoveNext())
                {
                    string name = systemProperties.Current.Name;
                    object val = systemProperties.Current.Value;
                    usbDevice.SysProperties.Add(name, val);
                }
            }
        }

        /// <summary>
        /// Returns false for a null object. Otherwise it does a case-insensitive substring test of
        /// DeviceID for "vid_095d" and nothing more; it does not check the product ID.
        /// </summary>
        public static bool IsCYDEZODevice(ManagementBaseObject mgmtObj)
        {
            bool ret = true;
            if (mgmtObj == null)
                return false;

            // whether is dratavia device
            string devID = mgmtObj["DeviceID"].ToString().ToLower();
            if (!devID.Contains("vid_" + DEV_CYDEZO_VID.ToString("X4").ToLower()))
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Returns null unless the vendor check passes and the product ID is one of the D40/D41
        /// pairs of the Slash, Utopia or White families. Each pair maps to one class, which
        /// receives the raw WMI object.
        /// </summary>
        public static PLCMUSBDevice GetCYDEZODevice(ManagementBaseObject mgmtObj)
        {
            PLCMUSBDevice device = null;

            string devID = "";

            if (mgmtObj == null)
                return null;

            // whether is dratavia device
            devID = mgmtObj["DeviceID"].ToString();
            if (!devID.ToLower().Contains("vid_" + DEV_CYDEZO_VID.ToString("X4").ToLower()))
            {
                return null;
            }

            int vid = -1;
            int pid = -1;
            string rev = string.Empty;

            object hardwareIdProp = mgmtObj.GetPropertyValue("HardwareID");
            // The out arguments are written as pid, then vid, matching GetVidPidInfo's parameter
            // order. The -1 initial values are always overwritten, with 0 when nothing matches.
            GetVidPidInfo(hardwareIdProp, devID, out pid, out vid, out rev);

            if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D40 ||
                pid == (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D41)
            {
                device = new CYDEZOSlash(mgmtObj);
            }
            else if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D40 ||
                pid == (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D41)
            {
                device = new CYDEZOUtopia(mgmtObj);
            }
            else if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D40 ||
                pid == (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D41)
            {
                device = new CYDEZOWhite(mgmtObj);
            }
            else
            {
                return null;
            }
            return device;
        }
        /// <summary>
        /// Builds a USBDevice only for a vendor-matched device that is in HID mode or DFU mode.
        /// Anything else returns null, as does a DFU-mode device whose product ID belongs to none
        /// of the three families.
        /// </summary>
        public static USBDevice GetUSBDevice(ManagementBaseObject mgmtObj)
        {
            USBDevice device = null;

            string devID = "";

            if (mgmtObj == null)
                return null;

            // whether is dratavia device
            devID = mgmtObj["DeviceID"].ToString();
            if (!devID.ToLower().Contains("vid_" + DEV_CYDEZO_VID.ToString("X4").ToLower()))
            {
                return null;
            }
            string desc = mgmtObj["Description"].ToString();

            int vid = -1;
            int pid = -1;
            string rev = string.Empty;

            object hardwareIdProp = mgmtObj.GetPropertyValue("HardwareID");
            GetVidPidInfo(hardwareIdProp, devID, out pid, out vid, out rev);

            bool isHidMode = false;
            bool isDfuMode = false;
            // HID mode is decided by the DeviceID text alone and takes precedence over every DFU
            // check.
            if (devID.ToLower().Contains("hid"))
            {
                isHidMode = true;
            }
            else if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D40 ||
                pid == (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D41)
            {
                isDfuMode = GetDFUFlag(@"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_WHITE.ToString("B"));
            }
            else
            {
                // For other product IDs, DFU mode is inferred from the text of Description or
                // Name.
                if (desc.ToLower().Contains("dfu") ||
                    desc.ToLower().Contains("winusb device") ||
                    mgmtObj["Name"].ToString().ToLower().Contains("dfu"))
                {
                    isDfuMode = true;
                }
            }

            if (isHidMode)
            {
                // Only the D40 product IDs and the two VoxBox IDs get a ProductType and a
                // rewritten HID interface path. Any other HID product ID keeps the raw WMI
                // DeviceID and leaves ProductType unset.
                device = new USBHIDDeviceN(DeviceMode.Noraml);
                if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D40)
                {
                    devID = @"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_HID.ToString("B");
                    device.ProductType = ProductType.Slash;
                }
                else if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D40)
                {
                    devID = @"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_HID.ToString("B");
                    device.ProductType = ProductType.Utopia;
                }
                else if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D40)
                {
                    devID = @"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_HID.ToString("B");
                    device.ProductType = ProductType.White;
                }
                else if (pid == (int)USBProductId.VoxBox || pid == (int)USBProductId.VoxDFU)
                {
                    devID = @"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_HID.ToString("B");
                    device.ProductType = pid == (int)USBProductId.VoxBox ? ProductType.VoxBox : ProductType.VoxBoxDFU;
                    // A VoxBox is upgraded as a plain USB device: the update page takes one in this mode (DeviceUpgradeViewModel)
                    device.DeviceMode = DeviceMode.Mode550p60;
                }
                // Unlike GetVidPidInfo, this loop scans every HardwareID entry and stops at the
                // first usage-page match. For example, "HID_DEVICE_UP:FF00_U:0001" gives a
                // UsagePage of 65280. UsagePage is -1 when no entry matches, and it is left unset
                // when HardwareID is not an array.
                if ((hardwareIdProp != null) && (hardwareIdProp.GetType().IsArray))
                {
                    string[] arrayProps =
                        (hardwareIdProp as IEnumerable).Cast<object>()
                                                    .Select(x => x.ToString())
                                                    .ToArray();


                    int usagePage = -1;
                    foreach (var item in arrayProps)
                    {
                        Match m = Regex.Match(item.ToUpper(), @"HID_DEVICE_UP:([0-9A-Z]{4})_U:[0-9A-Z]{4}");
                        if (m.Success)
                        {
                            usagePage = int.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                            break;
                        }
                    }
                    device.UsagePage = usagePage;
                }
            }
            else if (isDfuMode)
            {
                // In each family, the D40 product ID gets a USBDFURTDevice and the D41 product ID
                // gets a USBDFUDevice. Both share the family's DFU ProductType. The path is built
                // with that family's own interface GUID rather than the HID one.
                if ((int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D40 == pid ||
                    (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D41 == pid)
                {
                    if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D40)
                    {
                        device = new USBDFURTDevice();
                        device.ProductType = ProductType.SlashDFU;
                    }
                    else
                    {
                        device = new USBDFUDevice();
                        device.ProductType = ProductType.SlashDFU;
                    }
                    devID = @"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_SLASH.ToString("B");
                }
                else if ((int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D40 == pid ||
                    (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D41 == pid)
                {
                    if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D40)
                    {
                        device = new USBDFURTDevice();
                        device.ProductType = ProductType.UtopiaDFU;
                    }
                    else
                    {
                        device = new USBDFUDevice();
                        device.ProductType = ProductType.UtopiaDFU;
                    }
                    devID = @"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_UTOPIA.ToString("B");
                }
                else if ((int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D40 == pid ||
                    (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D41 == pid)
                {
                    if (pid == (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D40)
                    {
                        device = new USBDFURTDevice();
                        device.ProductType = ProductType.WhiteDFU;
                    }
                    else
                    {
                        device = new USBDFUDevice();
                        device.ProductType = ProductType.WhiteDFU;
                    }
                    devID = @"\\?\" + devID.ToLower().Replace(@"\", "#") + "#" + HIDConstants.GUID_DEVINTERFACE_WHITE.ToString("B");
                }
            }
            else
            {
                return null;
            }

            if (device != null)
            {
                // Properties are copied first, then the typed fields. DeviceID receives the
                // rewritten interface path where a branch built one. The null-conditional reads
                // leave a field null when its WMI property is null.
                GetProperties(mgmtObj, ref device);
                device.DeviceID = devID;
                device.Vid = vid;
                device.Pid = pid;
                device.Revision = rev;
                device.Caption = mgmtObj["Caption"]?.ToString();
                device.Description = mgmtObj["Description"]?.ToString();
                device.Manufacturer = mgmtObj["Manufacturer"]?.ToString();
                device.PNPDeviceID = mgmtObj["PNPDeviceID"]?.ToString();
                device.ClassGUID = mgmtObj["ClassGUID"]?.ToString();
            }
            return device;
        }

        /// <summary>
        /// Exact, case-sensitive, ordinal comparison of the two IDs; deviceIdArrive must be
        /// non-null.
        /// </summary>
        public static bool IsSameDevice(string deviceIdArrive, string deviceIdExists)
        {
            bool isSame = false;
            if (deviceIdArrive.Equals(deviceIdExists))
            {
                isSame = true;
            }
            return isSame;
        }

        /// <summary>
        /// Returns true only when the device at this path opens and WinUSB initializes. In
        /// addition, alternate setting 0 of its interface must report class 0xfe and subclass 0x01.
        /// Any failure or exception yields false.
        /// </summary>
        public static bool GetDFUFlag(string deviceId)
        {
            bool ret = false;
            SafeFileHandle safeHandle = null;
            IntPtr winUsbHandle = IntPtr.Zero;

            try
            {
                Win32Api.NativeFileAccess fileAccess = Win32Api.NativeFileAccess.FILE_APPEND_DATA
                                                    | Win32Api.NativeFileAccess.FILE_READ_DATA
                                                    | Win32Api.NativeFileAccess.FILE_WRITE_DATA
                                                    | Win32Api.NativeFileAccess.FILE_READ_EA
                                                    | Win32Api.NativeFileAccess.FILE_WRITE_EA
                                                    | Win32Api.NativeFileAccess.FILE_READ_ATTRIBUTES
                                                    | Win32Api.NativeFileAccess.FILE_WRITE_ATTRIBUTES
                                                    | Win32Api.NativeFileAccess.READ_CONTROL
                                                    | Win32Api.NativeFileAccess.SYNCHRONIZE;
                Win32Api.NativeFileShare fileShared = Win32Api.NativeFileShare.FILE_SHARE_READ | Win32Api.NativeFileShare.FILE_SHARE_WRITE;
                // The handle is opened for overlapped I/O.
                safeHandle = Win32Api.CreateFile(
                                deviceId,
                                fileAccess,
                                fileShared,
                                System.IntPtr.Zero,
                                Win32Api.NativeFileMode.OPEN_EXISTING,
                                Win32Api.NativeFileFlag.FILE_ATTRIBUTE_NORMAL | Win32Api.NativeFileFlag.FILE_FLAG_OVERLAPPED,
                                System.IntPtr.Zero);

                if (!safeHandle.IsInvalid)
                {
                    if (Win32Api.WinUsb_Initialize(safeHandle, ref winUsbHandle))
                    {
                        // Get Interface Decriptor
                        InterfaceDescriptor usbDfuSettingInterface = new InterfaceDescriptor();

                        if (Win32Api.WinUsb_QueryInterfaceSettings(winUsbHandle, 0, ref usbDfuSettingInterface))
                        {
                            ret = (usbDfuSettingInterface.InterfaceClass == 0xfe && usbDfuSettingInterface.InterfaceSubClass == 0x01);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // WinUsb_Free runs even when initialization never happened, which means
                // winUsbHandle can still be IntPtr.Zero here. The file handle is closed only if it
                // was opened validly and is not already closed.
                Win32Api.WinUsb_Free(winUsbHandle);
                if (safeHandle != null && !safeHandle.IsInvalid && !safeHandle.IsClosed)
                {
                    safeHandle.Close();
                }
            }
            return ret;

        }
    }
}

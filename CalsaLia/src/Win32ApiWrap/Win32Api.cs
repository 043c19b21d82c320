using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalsaLia.Win32ApiWrap
{
    /// <summary>
    /// The application's P/Invoke declarations: kernel32, hid.dll, winusb.dll, user32 and dwmapi.
    /// Windows is the host; these call the real APIs.
    /// </summary>
    public static class Win32Api
    {
        #region kernel32

        /// <summary>
        /// Access rights for CreateFile (winnt.h).
        /// </summary>
        [Flags]
        public enum NativeFileAccess : uint
        {
            FILE_READ_DATA = 0x00000001,
            FILE_WRITE_DATA = 0x00000002,
            FILE_APPEND_DATA = 0x00000004,
            FILE_READ_EA = 0x00000008,
            FILE_WRITE_EA = 0x00000010,
            FILE_READ_ATTRIBUTES = 0x00000080,
            FILE_WRITE_ATTRIBUTES = 0x00000100,
            READ_CONTROL = 0x00020000,
            SYNCHRONIZE = 0x00100000
        }

        /// <summary>
        /// Share mode for CreateFile (winnt.h).
        /// </summary>
        [Flags]
        public enum NativeFileShare : uint
        {
            FILE_SHARE_READ = 0x00000001,
            FILE_SHARE_WRITE = 0x00000002
        }

        /// <summary>
        /// Creation disposition for CreateFile (fileapi.h).
        /// </summary>
        public enum NativeFileMode : uint
        {
            OPEN_EXISTING = 3
        }

        /// <summary>
        /// Flags and attributes for CreateFile (winnt.h, fileapi.h).
        /// </summary>
        [Flags]
        public enum NativeFileFlag : uint
        {
            FILE_ATTRIBUTE_NORMAL = 0x00000080,
            FILE_FLAG_OVERLAPPED = 0x40000000
        }

        /// <summary>
        /// INVALID_HANDLE_VALUE, (HANDLE)-1.
        /// </summary>
        public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// This overload's handle is closed when the SafeFileHandle is disposed or finalized. On
        /// failure IsInvalid is true, and with SetLastError Marshal.GetLastWin32Error gives the
        /// cause.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(
            string lpFileName,
            NativeFileAccess dwDesiredAccess,
            NativeFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            NativeFileMode dwCreationDisposition,
            NativeFileFlag dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// CreateFile with the System.IO enums. Their numeric values go to Windows unchanged:
        /// FileAccess.ReadWrite is 3 (FILE_READ_DATA | FILE_WRITE_DATA), FileShare.ReadWrite is
        /// FILE_SHARE_READ | FILE_SHARE_WRITE and FileMode.Open is OPEN_EXISTING.
        /// Returns InvalidHandleValue on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateFile(
            string lpFileName,
            FileAccess dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Use this only for raw handles from the IntPtr overload. A handle owned by a
        /// SafeFileHandle must not also be closed here.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        #endregion

        #region hid.dll

        /// <summary>
        /// HIDP_STATUS_SUCCESS, the NTSTATUS that HidP_GetCaps returns on success (hidpi.h).
        /// </summary>
        public const int HIDP_STATUS_SUCCESS = 0x00110000;

        /// <summary>
        /// HIDP_CAPS (hidpi.h), 64 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            /// <summary>
            /// HIDP_CAPS report lengths include the report ID byte, so a feature buffer must be
            /// FeatureReportByteLength bytes long.
            /// </summary>
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            /// <summary>
            /// 5 fields × 2 + 17 reserved × 2 + 10 counts × 2 = 64 bytes, the size HidP_GetCaps
            /// writes. A different SizeConst shifts every count after it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        // The HidD_* functions return BOOLEAN (one byte), hence MarshalAs U1.

        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_SetFeature(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

        /// <summary>
        /// ReportBuffer[0] must hold the report ID before the call (0 if the device uses none). The
        /// driver fills the rest.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_GetFeature(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

        /// <summary>
        /// Fills Buffer with a NUL-terminated UTF-16LE string; BufferLength is in bytes (USB allows at most 4093 bytes).
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_GetSerialNumberString(SafeFileHandle HidDeviceObject, byte[] Buffer, int BufferLength);

        /// <summary>
        /// Fills Buffer with a NUL-terminated UTF-16LE string; BufferLength is in bytes.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_GetProductString(SafeFileHandle HidDeviceObject, byte[] Buffer, int BufferLength);

        /// <summary>
        /// Reads the USB string descriptor StringIndex as a NUL-terminated UTF-16LE string; BufferLength is in bytes.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_GetIndexedString(SafeFileHandle HidDeviceObject, int StringIndex, byte[] Buffer, int BufferLength);

        /// <summary>
        /// The PreparsedData it returns must be released with HidD_FreePreparsedData.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_GetPreparsedData(SafeFileHandle HidDeviceObject, out IntPtr PreparsedData);

        /// <summary>
        /// Call once for each successful HidD_GetPreparsedData, after the last HidP_GetCaps on that
        /// pointer.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool HidD_FreePreparsedData(IntPtr PreparsedData);

        /// <summary>
        /// Returns an NTSTATUS: HIDP_STATUS_SUCCESS on success.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern int HidP_GetCaps(IntPtr PreparsedData, out HIDP_CAPS Capabilities);

        #endregion

        #region winusb.dll

        /// <summary>
        /// WINUSB_SETUP_PACKET (winusbio.h), 8 bytes, packed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WINUSB_SETUP_PACKET
        {
            /// <summary>
            /// Pack = 1 keeps the size at 1 + 1 + 2 + 2 + 2 = 8 bytes, the setup packet layout. Bit
            /// 7 of RequestType is the direction (1 = device to host).
            /// </summary>
            public byte RequestType;
            public byte Request;
            /// <summary>
            /// For GET_DESCRIPTOR the high byte is the descriptor type and the low byte the index,
            /// e.g. 0x0302 for string descriptor 2.
            /// </summary>
            public ushort Value;
            public ushort Index;
            /// <summary>
            /// Size of the data stage. It must not exceed the BufferLength passed with it.
            /// </summary>
            public ushort Length;
        }

        /// <summary>
        /// DeviceHandle comes from CreateFile with FILE_FLAG_OVERLAPPED; InterfaceHandle receives
        /// the WinUSB interface handle, which WinUsb_Free releases.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle, ref IntPtr InterfaceHandle);

        /// <summary>
        /// Releases only the WinUSB interface handle. The device handle from CreateFile stays open
        /// and is closed on its own.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinUsb_Free(IntPtr InterfaceHandle);

        /// <summary>
        /// For string descriptors LanguageID picks the language. Index 0 returns the list of
        /// supported language IDs. BufferLength and LengthTransferred are in bytes.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinUsb_GetDescriptor(IntPtr InterfaceHandle, byte DescriptorType, byte Index, ushort LanguageID, IntPtr Buffer, int BufferLength, out int LengthTransferred);

        /// <summary>
        /// Fills the caller's InterfaceDescriptor. Alternate setting 0 is the interface's default
        /// setting.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle, byte AlternateInterfaceNumber, ref InterfaceDescriptor UsbAltInterfaceDescriptor);

        /// <summary>
        /// Control transfer on the default pipe. SetupPacket goes by value; Overlapped is IntPtr.Zero for a synchronous call.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinUsb_ControlTransfer(IntPtr InterfaceHandle, WINUSB_SETUP_PACKET SetupPacket, byte[] Buffer, int BufferLength, out int LengthTransferred, IntPtr Overlapped);

        #endregion

        #region user32

        /// <summary>
        /// wParam carries one of the DBT_ codes below. For arrival and removal, lParam points to a
        /// DEV_BROADCAST header whose device type must be checked first.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// Sent with no lParam data; it only says the device tree changed.
        /// </summary>
        public const int DBT_DEVNODES_CHANGED = 0x0007;
        public const int DBT_CONFIGCHANGED = 0x0018;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;
        public const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        public const int DBT_DEVICEREMOVEPENDING = 0x8003;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// dbcc_devicetype of a DEV_BROADCAST_DEVICEINTERFACE. Read a device path only when the
        /// header carries this type.
        /// </summary>
        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

        /// <summary>
        /// hRecipient is a window handle, and notifications arrive on it as WM_DEVICECHANGE.
        /// </summary>
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        /// <summary>
        /// DEV_BROADCAST_DEVICEINTERFACE_W (dbt.h), 32 bytes. dbcc_name is the first character of the
        /// device path; read the whole path with Marshal.PtrToStringUni at
        /// Marshal.OffsetOf(typeof(DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name").
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// Must be set before RegisterDeviceNotification. Marshal.SizeOf gives 32: 3 × 4 + 16 +
            /// 2, padded to a multiple of 4.
            /// </summary>
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public char dbcc_name;
        }

        /// <summary>
        /// Returns the HDEVNOTIFY, or IntPtr.Zero on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE NotificationFilter, int Flags);

        #endregion

        #region dwmapi

        /// <summary>
        /// MARGINS (uxtheme.h), as DwmExtendFrameIntoClientArea takes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MARGINS
        {
            /// <summary>
            /// Negative values, e.g. -1 on all four sides, extend the frame over the whole client
            /// area.
            /// </summary>
            public int leftWidth;
            public int rightWidth;
            public int topHeight;
            public int bottomHeight;
        }

        /// <summary>
        /// Returns an HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Returns an HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        #endregion

        #region wintrust.dll

        /// <summary>
        /// Passed as pgActionID. UnmanagedType.LPStruct marshals the Guid as a pointer to it.
        /// </summary>
        public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        public const uint WTD_UI_NONE = 2;
        public const uint WTD_REVOKE_NONE = 0;
        public const uint WTD_CHOICE_FILE = 1;
        public const uint WTD_STATEACTION_IGNORE = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Set to Marshal.SizeOf of the struct; WinVerifyTrust reads it to tell which layout it
            /// was given.
            /// </summary>
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_DATA
        {
            /// <summary>
            /// Set to Marshal.SizeOf of WINTRUST_DATA before the call.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            /// <summary>
            /// With dwUnionChoice = WTD_CHOICE_FILE this points to an unmanaged WINTRUST_FILE_INFO.
            /// That block must stay allocated until WinVerifyTrust returns.
            /// </summary>
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Returns 0 when the file's signature verifies. Any other value is a failure code.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        public static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        #endregion

        #region setupapi.dll

        /// <summary>
        /// Notification codes passed to PSP_FILE_CALLBACK as the notification argument.
        /// </summary>
        public const uint SPFILENOTIFY_FILEINCABINET = 0x00000011;
        public const uint SPFILENOTIFY_NEEDNEWCABINET = 0x00000012;
        public const uint SPFILENOTIFY_FILEEXTRACTED = 0x00000013;
        /// <summary>
        /// Returned for SPFILENOTIFY_FILEINCABINET, it extracts the file to the path written into
        /// FullTargetName.
        /// </summary>
        public const uint FILEOP_DOIT = 1;
        public const uint NO_ERROR = 0;
        public const uint ERROR_FILE_NOT_FOUND = 2;
        public const int MAX_PATH = 260;

        /// <summary>
        /// The delegate instance must stay referenced until SetupIterateCabinet returns. Otherwise
        /// the GC can collect it while native code still calls it.
        /// </summary>
        public delegate uint PSP_FILE_CALLBACK(IntPtr context, uint notification, IntPtr param1, IntPtr param2);

        [DllImport("setupapi.dll", EntryPoint = "SetupIterateCabinetW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupIterateCabinet(string cabinetFile, uint reserved, PSP_FILE_CALLBACK msgHandler, IntPtr context);

        /// <summary>
        /// FILE_IN_CABINET_INFO_W; only FullTargetName is written back, at its own offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FILE_IN_CABINET_INFO
        {
            /// <summary>
            /// param1 of SPFILENOTIFY_FILEINCABINET points to this struct. NameInCabinet is a
            /// native string pointer to be read with PtrToStringUni.
            /// </summary>
            public IntPtr NameInCabinet;
            public uint FileSize;
            public uint Win32Error;
            public ushort DosDate;
            public ushort DosTime;
            public ushort DosAttribs;
            /// <summary>
            /// MAX_PATH UTF-16 characters including the terminating NUL. A longer target path does
            /// not fit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string FullTargetName;
        }

        /// <summary>
        /// FILEPATHS_W.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FILEPATHS
        {
            /// <summary>
            /// param1 of SPFILENOTIFY_FILEEXTRACTED points here. Target and Source are native
            /// string pointers, and Win32Error is that file's result.
            /// </summary>
            public IntPtr Target;
            public IntPtr Source;
            public uint Win32Error;
            public uint Flags;
        }

        #endregion
    }
}

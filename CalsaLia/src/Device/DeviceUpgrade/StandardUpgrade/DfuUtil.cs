using System;
using System.Runtime.InteropServices;
using System.Threading;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceUpgrade.StandardUpgrade
{
    /// <summary>
    /// USB DFU 1.1 helpers, after dfu-util: the file suffix and its CRC, the class requests
    /// sent over a WinUSB interface handle, and the local-upgrade flag.
    /// </summary>
    public static class DfuUtil
    {
        #region Constants

        // DFU 1.1 class requests (bRequest).
        public const byte DFU_DETACH = 0;
        public const byte DFU_DNLOAD = 1;
        public const byte DFU_GETSTATUS = 3;
        public const byte DFU_CLRSTATUS = 4;
        public const byte DFU_ABORT = 6;

        // bmRequestType: class request to an interface, host-to-device / device-to-host.
        private const byte REQUEST_TYPE_OUT = 0x21;
        /// <summary>
        /// 0xA1 is 0x21 with the direction bit 0x80 set, so the data stage of GETSTATUS is read
        /// from the device.
        /// </summary>
        private const byte REQUEST_TYPE_IN = 0xA1;

        // bStatus and bState values of a GETSTATUS reply.
        public const byte STATUS_OK = 0x00;
        /// <summary>
        /// WaitWhileBusy treats only dfuDNLOAD-SYNC, dfuDNBUSY, dfuMANIFEST-SYNC and dfuMANIFEST as
        /// busy; any other state ends the wait.
        /// </summary>
        public const byte STATE_DFU_IDLE = 2;
        public const byte STATE_DFU_DNLOAD_SYNC = 3;
        public const byte STATE_DFU_DNBUSY = 4;
        public const byte STATE_DFU_DNLOAD_IDLE = 5;
        public const byte STATE_DFU_MANIFEST_SYNC = 6;
        public const byte STATE_DFU_MANIFEST = 7;
        public const byte STATE_DFU_ERROR = 10;

        // The DFU suffix: bcdDevice, idProduct, idVendor, bcdDFU, "UFD", bLength, dwCRC.
        private const int DFU_SUFFIX_MIN_LENGTH = 16;
        // The DfuSe prefix: "DfuSe", bVersion, DFUImageSize, bTargets.
        private const int DFUSE_PREFIX_LENGTH = 11;

        /// <summary>
        /// 0x21 is also the HID descriptor type, which is why the configuration walk tracks the
        /// interface that precedes it.
        /// </summary>
        private const byte DESCRIPTOR_TYPE_CONFIGURATION = 2;
        private const byte DESCRIPTOR_TYPE_INTERFACE = 4;
        private const byte DESCRIPTOR_TYPE_DFU_FUNCTIONAL = 0x21;
        /// <summary>
        /// Kept when the configuration descriptor can't be read or holds no DFU functional
        /// descriptor. The timeout is in milliseconds.
        /// </summary>
        private const int DEFAULT_TRANSFER_SIZE = 1024;
        private const ushort DEFAULT_DETACH_TIMEOUT = 1000;

        /// <summary>
        /// Built once by the static initializer, before Crc32 can run. Entry n is byte n shifted
        /// through eight rounds of the reflected polynomial.
        /// </summary>
        private static readonly uint[] crcTable = BuildCrcTable();

        #endregion

        #region Properties

        /// <summary>
        /// True while an upgrade from a local file runs; the upgrader clears it when the upgrade ends.
        /// </summary>
        public static bool IsLocalUpdate { get; set; }

        #endregion

        #region DFU file

        /// <summary>
        /// dfu-util's CRC-32 of a DFU file: reflected polynomial 0xEDB88320, start 0xFFFFFFFF, no final XOR.
        /// </summary>
        public static uint Crc32(byte[] data, int count)
        {
            // The register is returned without the usual final inversion, because that is the
            // value dwCRC holds. With count 0 the result is 0xFFFFFFFF.
            uint crc = 0xFFFFFFFF;
            // count lets the caller leave out the trailing dwCRC bytes. It must not exceed
            // data.Length.
            for (int i = 0; i < count; i++)
            {
                crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        /// <summary>
        /// Checks the DFU suffix of an image ("UFD" signature and dwCRC) and fills the sizes of the file,
        /// its suffix and its DfuSe prefix. Returns false when the suffix is missing or the CRC differs.
        /// </summary>
        public static bool CheckDfuSuffix(byte[] image, DfuFileSize size)
        {
            // Sixteen bytes is the shortest suffix, so a shorter image can't hold the fields read
            // below.
            if (image == null || image.Length < DFU_SUFFIX_MIN_LENGTH)
            {
                LogHelper.Error("[DfuUtil.CheckDfuSuffix] The image is too short for a DFU suffix");
                return false;
            }
            int length = image.Length;
            // Suffix fields are counted from the end: "UFD" at length-8..length-6, bLength at
            // length-5, and dwCRC in the last four bytes.
            if (image[length - 8] != (byte)'U' || image[length - 7] != (byte)'F' || image[length - 6] != (byte)'D')
            {
                LogHelper.Error("[DfuUtil.CheckDfuSuffix] No DFU suffix signature");
                return false;
            }
            int suffixLength = image[length - 5];
            // bLength may exceed 16, but it can't be shorter than the fixed fields or longer than
            // the file.
            if (suffixLength < DFU_SUFFIX_MIN_LENGTH || suffixLength > length)
            {
                LogHelper.Error("[DfuUtil.CheckDfuSuffix] Invalid DFU suffix length {0}", suffixLength);
                return false;
            }
            // BitConverter reads in host byte order; on little-endian Windows this matches the
            // little-endian dwCRC.
            uint fileCrc = BitConverter.ToUInt32(image, length - 4);
            // The CRC covers everything except dwCRC itself, including any prefix and the rest of
            // the suffix.
            uint crc = Crc32(image, length - 4);
            if (crc != fileCrc)
            {
                LogHelper.Error("[DfuUtil.CheckDfuSuffix] CRC mismatch: file 0x{0:X8}, computed 0x{1:X8}", fileCrc, crc);
                return false;
            }
            // size is filled only on success. When the method returns false, size keeps what it
            // held before.
            size.total = length;
            size.suffix = suffixLength;
            size.prefix = HasDfuSePrefix(image) ? DFUSE_PREFIX_LENGTH : 0;
            return true;
        }

        /// <summary>
        /// The bytes that go to the device: the image without its DfuSe prefix and DFU suffix.
        /// </summary>
        public static byte[] GetPayload(byte[] image, DfuFileSize size)
        {
            // Needs a size filled by CheckDfuSuffix. Example: total 1000, prefix 11 and suffix 16
            // give 973 bytes, copied from offset 11.
            byte[] payload = new byte[size.total - size.prefix - size.suffix];
            Array.Copy(image, size.prefix, payload, 0, payload.Length);
            return payload;
        }

        private static bool HasDfuSePrefix(byte[] image)
        {
            // The length test leaves room for the 11-byte prefix plus a minimal suffix before the
            // signature is read. Shorter files count as having no prefix.
            return image.Length > DFUSE_PREFIX_LENGTH + DFU_SUFFIX_MIN_LENGTH
                && image[0] == (byte)'D' && image[1] == (byte)'f' && image[2] == (byte)'u'
                && image[3] == (byte)'S' && image[4] == (byte)'e';
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        #endregion

        #region DFU requests over WinUSB

        /// <summary>
        /// The interface number of a WinUSB interface handle (wIndex of the DFU requests).
        /// </summary>
        public static byte GetInterfaceNumber(IntPtr winUsbHandle)
        {
            // When the query fails, the descriptor is returned as constructed, so the interface
            // number comes from its initial InterfaceID.
            InterfaceDescriptor descriptor = new InterfaceDescriptor();
            // Index 0 asks for the first alternate setting of the interface the handle refers to.
            if (!Win32Api.WinUsb_QueryInterfaceSettings(winUsbHandle, 0, ref descriptor))
            {
                LogHelper.Warn("[DfuUtil.GetInterfaceNumber] WinUsb_QueryInterfaceSettings failed, error {0}", Marshal.GetLastWin32Error());
            }
            return descriptor.InterfaceID;
        }

        /// <summary>
        /// Reads wDetachTimeOut and wTransferSize from the DFU functional descriptor in the configuration descriptor.
        /// </summary>
        public static void GetFunctionalDescriptor(IntPtr winUsbHandle, out ushort detachTimeout, out int transferSize)
        {
            // The defaults are set first so that every early return leaves usable out values.
            detachTimeout = DEFAULT_DETACH_TIMEOUT;
            transferSize = DEFAULT_TRANSFER_SIZE;
            const int bufferSize = 1024;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                int transferred;
                // A configuration descriptor longer than the 1024-byte buffer is cut short; the
                // walk sees only the transferred bytes.
                if (!Win32Api.WinUsb_GetDescriptor(winUsbHandle, DESCRIPTOR_TYPE_CONFIGURATION, 0, 0, buffer, bufferSize, out transferred))
                {
                    LogHelper.Warn("[DfuUtil.GetFunctionalDescriptor] Reading the configuration descriptor failed, using transfer size {0}", transferSize);
                    return;
                }
                byte[] config = new byte[transferred];
                Marshal.Copy(buffer, config, 0, transferred);
                // A HID descriptor has the same type 0x21: take the one that follows a DFU interface descriptor (class 0xFE, subclass 1).
                bool dfuInterface = false;
                // Walks the descriptors by bLength. A zero bLength stops the walk, because the
                // offset would otherwise never advance.
                for (int offset = 0; offset + 1 < config.Length && config[offset] > 0; offset += config[offset])
                {
                    // bInterfaceClass is at offset 5 and bInterfaceSubClass at offset 6. Every
                    // interface descriptor resets the flag, so a functional descriptor that
                    // follows a non-DFU interface is skipped.
                    if (config[offset + 1] == DESCRIPTOR_TYPE_INTERFACE && offset + 7 <= config.Length)
                    {
                        dfuInterface = config[offset + 5] == 0xFE && config[offset + 6] == 0x01;
                    }
                    else if (dfuInterface && config[offset + 1] == DESCRIPTOR_TYPE_DFU_FUNCTIONAL && config[offset] >= 7 && offset + 7 <= config.Length)
                    {
                        // wDetachTimeOut is at offset 3 and wTransferSize at offset 5, both
                        // little-endian; for example, bytes 0x00 0x04 at offset 5 give 1024. The
                        // first match wins.
                        detachTimeout = BitConverter.ToUInt16(config, offset + 3);
                        transferSize = BitConverter.ToUInt16(config, offset + 5);
                        break;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// wValue carries the detach timeout in milliseconds. The request has no data stage.
        /// </summary>
        public static bool Detach(IntPtr winUsbHandle, byte interfaceNumber, ushort timeout)
        {
            return ControlTransfer(winUsbHandle, REQUEST_TYPE_OUT, DFU_DETACH, timeout, interfaceNumber, new byte[0]);
        }

        /// <summary>
        /// wValue is the block number. In DFU 1.1 a zero-length block marks the end of the
        /// download.
        /// </summary>
        public static bool Download(IntPtr winUsbHandle, byte interfaceNumber, ushort blockNumber, byte[] block)
        {
            return ControlTransfer(winUsbHandle, REQUEST_TYPE_OUT, DFU_DNLOAD, blockNumber, interfaceNumber, block);
        }

        public static bool ClearStatus(IntPtr winUsbHandle, byte interfaceNumber)
        {
            return ControlTransfer(winUsbHandle, REQUEST_TYPE_OUT, DFU_CLRSTATUS, 0, interfaceNumber, new byte[0]);
        }

        public static bool Abort(IntPtr winUsbHandle, byte interfaceNumber)
        {
            return ControlTransfer(winUsbHandle, REQUEST_TYPE_OUT, DFU_ABORT, 0, interfaceNumber, new byte[0]);
        }

        /// <summary>
        /// DFU_GETSTATUS: bStatus, bwPollTimeout (ms, 3 bytes) and bState.
        /// </summary>
        public static bool GetStatus(IntPtr winUsbHandle, byte interfaceNumber, out byte status, out int pollTimeout, out byte state)
        {
            // The GETSTATUS reply is six bytes: bStatus, three bytes of bwPollTimeout, bState and
            // iString. The array starts zeroed, so a failed transfer reads as STATUS_OK with state
            // 0; check the return value before trusting the out values.
            byte[] reply = new byte[6];
            bool ret = ControlTransfer(winUsbHandle, REQUEST_TYPE_IN, DFU_GETSTATUS, 0, interfaceNumber, reply);
            status = reply[0];
            // The three bytes are little-endian, so 0x10 0x27 0x00 gives 10000 ms; the maximum is
            // 16777215.
            pollTimeout = reply[1] | (reply[2] << 8) | (reply[3] << 16);
            state = reply[4];
            return ret;
        }

        /// <summary>
        /// GETSTATUS, waiting bwPollTimeout, until the device leaves dfuDNLOAD-SYNC/dfuDNBUSY/dfuMANIFEST-SYNC/dfuMANIFEST.
        /// </summary>
        public static bool WaitWhileBusy(IntPtr winUsbHandle, byte interfaceNumber, out byte status, out byte state)
        {
            int pollTimeout;
            // Returns false as soon as a request fails, with the out values taken from the zeroed
            // reply.
            while (GetStatus(winUsbHandle, interfaceNumber, out status, out pollTimeout, out state))
            {
                // An error status ends the wait at once, whatever the state, so the caller always
                // sees it.
                if (status != STATUS_OK || (state != STATE_DFU_DNLOAD_SYNC && state != STATE_DFU_DNBUSY
                    && state != STATE_DFU_MANIFEST_SYNC && state != STATE_DFU_MANIFEST))
                {
                    return true;
                }
                // A poll timeout of 0 polls again at once. Polling continues for as long as the
                // device reports a busy state with an OK status.
                Thread.Sleep(pollTimeout);
            }
            return false;
        }

        private static bool ControlTransfer(IntPtr winUsbHandle, byte requestType, byte request, ushort value, byte interfaceNumber, byte[] buffer)
        {
            // wIndex is the interface number and wLength the buffer size, so an IN request asks
            // for exactly buffer.Length bytes.
            Win32Api.WINUSB_SETUP_PACKET setup = new Win32Api.WINUSB_SETUP_PACKET
            {
                RequestType = requestType,
                Request = request,
                Value = value,
                Index = interfaceNumber,
                Length = (ushort)buffer.Length
            };
            int transferred;
            // The transferred count is not checked, so a short IN reply leaves the rest of the
            // buffer as it was.
            bool ret = Win32Api.WinUsb_ControlTransfer(winUsbHandle, setup, buffer, buffer.Length, out transferred, IntPtr.Zero);
            if (!ret)
            {
                LogHelper.Error("[DfuUtil] DFU request {0} failed, error {1}", request, Marshal.GetLastWin32Error());
            }
            return ret;
        }

        #endregion
    }
}

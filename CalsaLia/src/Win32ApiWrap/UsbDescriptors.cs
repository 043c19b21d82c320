using System;
using System.Runtime.InteropServices;

namespace CalsaLia.Win32ApiWrap
{
    #region Descriptor layouts

    /// <summary>
    /// The 2-byte header that every USB descriptor starts with (bLength, bDescriptorType).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UsbDescriptor
    {
        /// <summary>
        /// Marshal.SizeOf of the packed two-byte header, so 2. It is both the smallest buffer
        /// allowed and the offset where the string text starts.
        /// </summary>
        public static readonly int Size = Marshal.SizeOf(typeof(UsbDescriptor));

        public byte Length;
        public byte DescriptorType;
    }

    /// <summary>
    /// USB_DEVICE_DESCRIPTOR, 18 bytes (USB 2.0 spec 9.6.1).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UsbDeviceDescriptor
    {
        public byte Length;
        public byte DescriptorType;
        public ushort BcdUsb;
        public byte Class;
        public byte SubClass;
        public byte Protocol;
        public byte MaxPacketSize0;
        public ushort VendorID;
        public ushort ProductID;
        public ushort BcdDevice;
        public byte ManufacturerStringIndex;
        public byte ProductStringIndex;
        public byte SerialStringIndex;
        public byte ConfigurationCount;
    }

    /// <summary>
    /// USB_INTERFACE_DESCRIPTOR, 9 bytes (USB 2.0 spec 9.6.5), as WinUsb_QueryInterfaceSettings fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InterfaceDescriptor
    {
        public byte Length;
        public byte DescriptorType;
        public byte InterfaceID;
        public byte AlternateID;
        public byte EndpointCount;
        public byte InterfaceClass;
        public byte InterfaceSubClass;
        public byte InterfaceProtocol;
        public byte StringIndex;
    }

    #endregion

    #region String descriptor buffer

    /// <summary>
    /// An unmanaged buffer that receives a USB string descriptor (bLength, bDescriptorType = 3,
    /// then UTF-16LE text) from WinUsb_GetDescriptor.
    /// </summary>
    public class LangStringDescriptor : IDisposable
    {
        #region Fields

        private const byte STRING_DESCRIPTOR_TYPE = 3;

        private IntPtr _ptr;
        private readonly int _maxSize;

        #endregion

        #region Construction & Finalization

        /// <summary>
        /// maxSize must at least hold the two-byte header; a smaller value throws
        /// ArgumentOutOfRangeException before anything is allocated.
        /// </summary>
        public LangStringDescriptor(int maxSize)
        {
            if (maxSize < UsbDescriptor.Size)
            {
                throw new ArgumentOutOfRangeException("maxSize");
            }
            _maxSize = maxSize;
            _ptr = Marshal.AllocHGlobal(maxSize);
            // Zeroing bLength and bDescriptorType makes Get return false until a descriptor has
            // been written in, because type 0 is not 3. The rest of the buffer is left
            // uninitialized.
            Marshal.WriteByte(_ptr, 0, 0);
            Marshal.WriteByte(_ptr, 1, 0);
        }

        /// <summary>
        /// Frees the unmanaged buffer when Dispose was never called.
        /// </summary>
        ~LangStringDescriptor()
        {
            Free();
        }

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Public members

        /// <summary>
        /// The buffer to pass to WinUsb_GetDescriptor.
        /// </summary>
        public IntPtr Ptr
        {
            get { return _ptr; }
        }

        /// <summary>
        /// The buffer's size in bytes.
        /// </summary>
        public int MaxSize
        {
            get { return _maxSize; }
        }

        /// <summary>
        /// bLength, the first byte of the buffer: the descriptor's total length, header included.
        /// </summary>
        public byte Length
        {
            // Returns 0 once the buffer has been freed, so it never reads released memory.
            get { return _ptr == IntPtr.Zero ? (byte)0 : Marshal.ReadByte(_ptr, 0); }
        }

        /// <summary>
        /// bDescriptorType, the second byte of the buffer.
        /// </summary>
        public byte DescriptorType
        {
            get { return _ptr == IntPtr.Zero ? (byte)0 : Marshal.ReadByte(_ptr, 1); }
        }

        /// <summary>
        /// Decodes the UTF-16LE text after the 2-byte header. False if the buffer holds no valid string descriptor.
        /// </summary>
        public bool Get(out string value)
        {
            value = String.Empty;
            if (_ptr == IntPtr.Zero)
            {
                return false;
            }

            int length = Length;
            // bLength is used only within [2, maxSize]. A larger value would make the read run
            // past the allocation.
            if (DescriptorType != STRING_DESCRIPTOR_TYPE || length < UsbDescriptor.Size || length > _maxSize)
            {
                return false;
            }

            // An odd byte count rounds down: bLength 9 gives (9 - 2) / 2 = 3 characters, and the
            // last byte is dropped. bLength 2 gives an empty string and still returns true.
            int charCount = (length - UsbDescriptor.Size) / 2;
            value = Marshal.PtrToStringUni(IntPtr.Add(_ptr, UsbDescriptor.Size), charCount);
            return true;
        }

        #endregion

        #region Privates

        private void Free()
        {
            // Dispose and the finalizer can both reach this. Zeroing the pointer after the first
            // free makes the second call do nothing.
            if (_ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ptr);
                _ptr = IntPtr.Zero;
            }
        }

        #endregion
    }

    #endregion
}

// Stand-in for DirectShowLib's DsDevice (the library is not served by any package registry). It holds only the
// members this project calls (Mon, Name, DevicePath) and GetDevicesOfCat, which the WPFMediaKit stand-in uses to
// list the video input devices. The enumeration goes through the Windows system device enumerator for real.
namespace DirectShowLib
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// One device of a DirectShow filter category: its moniker, friendly name and device path.
    /// </summary>
    public class DsDevice
    {
        private DsDevice(IMoniker mon, string name, string devicePath)
        {
            this.Mon = mon;
            this.Name = name;
            this.DevicePath = devicePath;
        }

        public IMoniker Mon { get; }

        /// <summary>
        /// The "FriendlyName" property; empty when the device has none.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The "DevicePath" property; empty when the device has none (some virtual cameras).
        /// </summary>
        public string DevicePath { get; }

        /// <summary>
        /// Lists the devices of a filter category (for example CLSID_VideoInputDeviceCategory) through
        /// ICreateDevEnum. An empty category gives an empty array.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            var devices = new List<DsDevice>();
            var devEnum = (ICreateDevEnum)new CreateDevEnum();
            try
            {
                IEnumMoniker enumMoniker;
                int hr = devEnum.CreateClassEnumerator(ref filterCategory, out enumMoniker, 0);
                Marshal.ThrowExceptionForHR(hr);
                if (hr != 0 || enumMoniker == null)
                {
                    // S_FALSE: the category is empty.
                    return devices.ToArray();
                }

                try
                {
                    var mon = new IMoniker[1];
                    while (enumMoniker.Next(1, mon, IntPtr.Zero) == 0)
                    {
                        devices.Add(new DsDevice(mon[0], ReadProperty(mon[0], "FriendlyName"), ReadProperty(mon[0], "DevicePath")));
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(enumMoniker);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(devEnum);
            }

            return devices.ToArray();
        }

        private static string ReadProperty(IMoniker mon, string name)
        {
            Guid bagId = typeof(IPropertyBag).GUID;
            object bagObject;
            mon.BindToStorage(null, null, ref bagId, out bagObject);
            var bag = (IPropertyBag)bagObject;
            try
            {
                object value;
                int hr = bag.Read(name, out value, IntPtr.Zero);
                return hr == 0 && value != null ? value.ToString() : string.Empty;
            }
            finally
            {
                Marshal.ReleaseComObject(bag);
            }
        }

        #region Windows declarations used by the enumeration

        /// <summary>
        /// CLSID_SystemDeviceEnum.
        /// </summary>
        [ComImport]
        [Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86")]
        private class CreateDevEnum
        {
        }

        [ComImport]
        [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid pType, [Out] out IEnumMoniker ppEnumMoniker, [In] int dwFlags);
        }

        [ComImport]
        [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig]
            int Read(
                [In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName,
                [Out, MarshalAs(UnmanagedType.Struct)] out object pVar,
                [In] IntPtr pErrorLog);

            [PreserveSig]
            int Write([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In, MarshalAs(UnmanagedType.Struct)] ref object pVar);
        }

        #endregion
    }
}

// Stand-in for WPFMediaKit's VideoCaptureElement (the library is not served by any package registry). This is a
// plain element that renders no video: no video renderer is rebuilt. It holds only what this project calls:
// ShowPropertyPage() (the camera page's settings command) and VideoCaptureDevice, which the camera page binds to
// the view model's CameraSource.
namespace WPFMediaKit.DirectShow.Controls
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interop;
    using DirectShowLib;

    public class VideoCaptureElement : FrameworkElement
    {
        #region Dependency properties

        public static readonly DependencyProperty VideoCaptureDeviceProperty = DependencyProperty.Register(
            "VideoCaptureDevice",
            typeof(DsDevice),
            typeof(VideoCaptureElement),
            new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The capture device whose property page ShowPropertyPage opens.
        /// </summary>
        public DsDevice VideoCaptureDevice
        {
            get { return (DsDevice)this.GetValue(VideoCaptureDeviceProperty); }
            set { this.SetValue(VideoCaptureDeviceProperty, value); }
        }

        #endregion

        #region Property page

        /// <summary>
        /// Opens the Windows property page of the capture device (ISpecifyPropertyPages + OleCreatePropertyFrame),
        /// owned by the window that hosts this element. Does nothing when no device is set or the device has no page.
        /// </summary>
        public void ShowPropertyPage()
        {
            DsDevice device = this.VideoCaptureDevice;
            if (device == null || device.Mon == null)
            {
                return;
            }

            Guid filterId = typeof(IBaseFilter).GUID;
            object filter;
            device.Mon.BindToObject(null, null, ref filterId, out filter);
            try
            {
                var pages = filter as ISpecifyPropertyPages;
                if (pages == null)
                {
                    return;
                }

                CAUUID pageIds;
                Marshal.ThrowExceptionForHR(pages.GetPages(out pageIds));
                try
                {
                    IntPtr owner = IntPtr.Zero;
                    var source = PresentationSource.FromVisual(this) as HwndSource;
                    if (source != null)
                    {
                        owner = source.Handle;
                    }

                    Marshal.ThrowExceptionForHR(OleCreatePropertyFrame(
                        owner, 0, 0, device.Name, 1, new object[] { filter }, pageIds.cElems, pageIds.pElems, 0, 0, IntPtr.Zero));
                }
                finally
                {
                    if (pageIds.pElems != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pageIds.pElems);
                    }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(filter);
            }
        }

        #endregion

        #region Windows declarations used by the property page

        [StructLayout(LayoutKind.Sequential)]
        private struct CAUUID
        {
            public int cElems;

            public IntPtr pElems;
        }

        [ComImport]
        [Guid("B196B28B-BAB4-101A-B69C-00AA00341D07")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpecifyPropertyPages
        {
            [PreserveSig]
            int GetPages(out CAUUID pPages);
        }

        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int OleCreatePropertyFrame(
            IntPtr hwndOwner,
            int x,
            int y,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszCaption,
            int cObjects,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown)] object[] ppUnk,
            int cPages,
            IntPtr pPageClsID,
            int lcid,
            int dwReserved,
            IntPtr pvReserved);

        #endregion
    }
}

// Stand-in for WPFMediaKit's MultimediaUtil (the library is not served by any package registry). It holds only
// the member this project calls: VideoInputDevices, which the camera page resets to null and reads again.
namespace WPFMediaKit.DirectShow.Controls
{
    using System;
    using DirectShowLib;

    public static class MultimediaUtil
    {
        /// <summary>
        /// CLSID_VideoInputDeviceCategory.
        /// </summary>
        private static readonly Guid VideoInputDeviceCategory = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");

        private static readonly object Sync = new object();

        private static DsDevice[] videoInputDevices;

        /// <summary>
        /// The video input devices, listed once and kept. Setting null drops the list, so the next read lists the
        /// devices again.
        /// </summary>
        public static DsDevice[] VideoInputDevices
        {
            get
            {
                lock (Sync)
                {
                    if (videoInputDevices == null)
                    {
                        videoInputDevices = DsDevice.GetDevicesOfCat(VideoInputDeviceCategory);
                    }

                    return videoInputDevices;
                }
            }

            set
            {
                lock (Sync)
                {
                    videoInputDevices = value;
                }
            }
        }
    }
}

using System.Threading.Tasks;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceDetector
{
    /// <summary>
    /// Starts the device detection when the application starts.
    /// </summary>
    public class UnifyDetector
    {
        #region Construction

        private static readonly UnifyDetector instance = new UnifyDetector();

        private UnifyDetector()
        {
        }

        public static UnifyDetector GetInstance()
        {
            return instance;
        }

        #endregion

        #region Detection

        /// <summary>
        /// Watches PnP arrival and removal and runs the first search, so that the devices already
        /// plugged in appear before the first tick of the manager's timer.
        /// </summary>
        public async Task StartDetection()
        {
            LogHelper.Info("[UnifyDetector] Start detection");
            USBDetector detector = USBDetector.GetInstance();
            // StartWatching blocks on WMI, so it runs on the pool instead of the caller's thread.
            await Task.Run(() => detector.StartWatching());
            // Watching starts first, so a device plugged in during this search still raises an
            // arrival event.
            await detector.SearchConnectedDevicesAsync();
        }

        #endregion
    }
}

using System.Reflection;
using System.Windows;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #region Start-up

        /// <summary>
        /// Creates the USB device manager (which starts its 1 s search timer) and starts the device detection.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DeviceManager<USBDeviceManager>.GetInstance().StartDetectionAsync();
        }

        #endregion
    }
}

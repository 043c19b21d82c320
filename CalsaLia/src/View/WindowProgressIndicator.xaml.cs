using System.Windows;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.View
{
    /// <summary>
    /// Busy indicator over the main window, which is disabled meanwhile (e.g. while a device resets).
    /// It hides itself when a device goes away, as a device does when it resets.
    /// </summary>
    public partial class WindowProgressIndicator : Window
    {
        #region Fields

        private static WindowProgressIndicator _indicator;

        #endregion

        #region Constructor

        public WindowProgressIndicator()
        {
            InitializeComponent();
        }

        #endregion

        #region Show and hide

        /// <summary>
        /// Only one indicator exists at a time. Showing an indicator that is already shown, or
        /// hiding one that is already hidden, does nothing.
        /// </summary>
        public static void ShowIndicator(bool show)
        {
            if (show && _indicator == null)
            {
                _indicator = new WindowProgressIndicator();
                _indicator.Owner = Application.Current.MainWindow;
                // Subscribed only while the indicator is shown and removed on hide, so handlers do
                // not pile up across repeated shows.
                DeviceManager<USBDeviceManager>.GetInstance().DeviceRemovalEvent += OnDeviceRemoval;
                Application.Current.MainWindow.IsEnabled = false;
                // Show returns at once. Input is blocked by disabling the main window instead of
                // by a modal dialog.
                _indicator.Show();
            }
            else if (!show && _indicator != null)
            {
                DeviceManager<USBDeviceManager>.GetInstance().DeviceRemovalEvent -= OnDeviceRemoval;
                _indicator.Close();
                _indicator = null;
                Application.Current.MainWindow.IsEnabled = true;
            }
        }

        /// <summary>
        /// Comes on the device-removal thread.
        /// </summary>
        private static void OnDeviceRemoval(object sender, DeviceChangeEventArgs args)
        {
            // Windows may only be touched on the UI thread. BeginInvoke queues the hide there
            // without blocking the removal thread.
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() => ShowIndicator(false)));
        }

        #endregion
    }
}

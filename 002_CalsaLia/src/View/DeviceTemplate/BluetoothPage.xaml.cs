using System.Windows;
using System.Windows.Controls;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The Bluetooth-settings sub-page (MenuType.Menu_Admin_Bluetooth). Its bindings are in the XAML.
    /// </summary>
    public partial class BluetoothPage : UserControl
    {
        #region Constructor

        public BluetoothPage()
        {
            InitializeComponent();
        }

        #endregion

        #region The device's values

        /// <summary>
        /// The page shown asks the device for its Bluetooth settings; the reply fills UtopiaViewModel.DeviceSettings.
        /// </summary>
        private void BluetoothPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CYDEZOHighEndDevice device = (DataContext as UtopiaViewModel)?.TargetDevice as CYDEZOHighEndDevice;
            if (IsVisible && device != null)
            {
                device.TrigGetBluetoothSettings();
            }
        }

        #endregion
    }
}

using System.Windows;
using System.Windows.Controls;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The general-settings sub-page (MenuType.Menu_Admin_General). Its bindings are in the XAML.
    /// </summary>
    public partial class GeneralPage : UserControl
    {
        #region Constructor

        public GeneralPage()
        {
            InitializeComponent();
        }

        #endregion

        #region The device's values

        /// <summary>
        /// The page shown asks the device for its general settings; the reply fills UtopiaViewModel.DeviceSettings.
        /// </summary>
        private void GeneralPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CYDEZOHighEndDevice device = (DataContext as UtopiaViewModel)?.TargetDevice as CYDEZOHighEndDevice;
            if (IsVisible && device != null)
            {
                device.TrigGetGeneralSettings();
            }
        }

        #endregion
    }
}

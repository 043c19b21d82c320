using System.Windows;
using System.Windows.Controls;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The audio-settings sub-page of a Utopia (MenuType.Menu_System_Audio_Settings). Its bindings are in the XAML.
    /// </summary>
    public partial class AudioSettingsPage : UserControl
    {
        #region Constructor

        public AudioSettingsPage()
        {
            InitializeComponent();
        }

        #endregion

        #region The device's values

        /// <summary>
        /// The page shown asks the device for its audio settings; the reply fills UtopiaViewModel.DeviceSettings.
        /// </summary>
        private void AudioSettingsPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CYDEZOHighEndDevice device = (DataContext as UtopiaViewModel)?.TargetDevice as CYDEZOHighEndDevice;
            if (IsVisible && device != null)
            {
                device.TrigGetAudioSetting();
            }
        }

        #endregion
    }
}

using System.Windows;
using System.Windows.Controls;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.Model;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The Wi-Fi sub-page (MenuType.Menu_Admin_Wifi, and the OOB's Wi-Fi stage): the device's networks are
    /// joined through PopupWindow, which UtopiaViewModel exposes no command for.
    /// </summary>
    public partial class WifiPage : UserControl
    {
        #region Constructor

        public WifiPage()
        {
            InitializeComponent();
        }

        #endregion

        #region Networks the device sees

        /// <summary>
        /// The page shown asks a Utopia for its Wi-Fi list and state (a White's network page asks once it is on Wi-Fi).
        /// </summary>
        private void WifiPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UtopiaViewModel utopia = DataContext as UtopiaViewModel;
            // Runs on every showing, so the list is read again each time the page becomes visible;
            // hiding does nothing.
            if (IsVisible && utopia != null && utopia.TargetDevice is CYDEZOUtopia)
            {
                utopia.InitWifiSettings();
            }
        }

        #endregion

        #region Join

        private void JoinWifi_Click(object sender, RoutedEventArgs e)
        {
            WifiSSIDInfo info = ssidList.SelectedItem as WifiSSIDInfo;
            // Nothing selected in the list: no popup opens and nothing is logged.
            if (info == null)
            {
                return;
            }

            LogHelper.Info("WifiPage: join {0}", info.ssid);
            // PopupWindow does the joining; this page only passes the chosen network on.
            PopupWindow.JoinWifiBySSID(info);
        }

        private void JoinOtherNetwork_Click(object sender, RoutedEventArgs e)
        {
            LogHelper.Info("WifiPage: join another network");
            PopupWindow.JoinOtherNetwork();
        }

        #endregion
    }
}

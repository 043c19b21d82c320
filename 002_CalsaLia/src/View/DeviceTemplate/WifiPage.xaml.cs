using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        #region Fields

        private UtopiaViewModel m_utopia;

        #endregion

        #region Constructor

        public WifiPage()
        {
            InitializeComponent();
        }

        #endregion

        #region Networks the device sees

        /// <summary>
        /// Follows UtopiaViewModel.WifiSSIDList, which the device's reply replaces on its report thread.
        /// </summary>
        private void WifiPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_utopia != null)
            {
                m_utopia.PropertyChanged -= Utopia_PropertyChanged;
            }

            m_utopia = DataContext as UtopiaViewModel;
            if (m_utopia != null)
            {
                m_utopia.PropertyChanged += Utopia_PropertyChanged;
            }
            FillSSIDList();
        }

        private void Utopia_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "WifiSSIDList")
            {
                Dispatcher.BeginInvoke(new Action(FillSSIDList));
            }
        }

        private void FillSSIDList()
        {
            ssidList.Items.Clear();
            List<WifiSSIDInfo> networks = m_utopia?.WifiSSIDList;
            if (networks == null)
            {
                return;
            }

            foreach (WifiSSIDInfo info in networks)
            {
                ssidList.Items.Add(new ListBoxItem { Content = info.ssid + "  (" + info.encryptionType + ")", Tag = info });
            }
        }

        /// <summary>
        /// The page shown asks a Utopia for its Wi-Fi list and state (a White's network page asks once it is on Wi-Fi).
        /// </summary>
        private void WifiPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && m_utopia != null && m_utopia.TargetDevice is CYDEZOUtopia)
            {
                m_utopia.InitWifiSettings();
            }
        }

        #endregion

        #region Join

        private void JoinWifi_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = ssidList.SelectedItem as ListBoxItem;
            if (item == null)
            {
                return;
            }

            WifiSSIDInfo info = (WifiSSIDInfo)item.Tag;
            LogHelper.Info("WifiPage: join {0}", info.ssid);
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

/*
 * Shows modal popups owned by the application's main window: plain or image messages with a single
 * OK button, and a Wi-Fi join form that collects SSID, security type, EAP settings, credentials
 * and IP settings for a target device. Every public entry point creates a new window, stores it in
 * the static dialog field, dims the main window, blocks in ShowDialog and then returns the
 * window's Result. The instance helpers and handlers act on that static dialog, so they rely on it
 * pointing at the window being shown. For the join form, combo boxes are filled and wifiSecurity,
 * wifiEAP and wifiIPSetting are set before handlers are attached; later handler calls keep those
 * fields, the visible panels and the Join button's enabled state in step. Pressing Join builds a
 * connect request, serializes it with Json.NET and sends it in a shape that depends on the device
 * type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommonServiceLocator;
using CalsaLia.ViewModel;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Model;
using CalsaLia.Properties;
using Newtonsoft.Json;

namespace CalsaLia.View
{
    public partial class PopupWindow : Window
    {
        #region Field
        /// <summary>
        /// The most recently created popup, shared by all static and instance members.
        /// ClosePopupWindow sets it to null, which makes the blocked entry point return None
        /// instead of reading a result.
        /// </summary>
        static public PopupWindow dialog;

        private MessageBoxButton _Buttons = MessageBoxButton.YesNo;
        /// <summary>
        /// Stays None unless OK or Cancel is clicked, so closing the window any other way returns
        /// None to the caller.
        /// </summary>
        private MessageBoxResult _Result = MessageBoxResult.None;

        /// <summary>
        /// Chosen at creation; OKButton_Click reads it to decide whether to send a Wi-Fi connect
        /// request or just record OK.
        /// </summary>
        private PopupType popupWindowType;
        /// <summary>
        /// Set only in JoinNetwork; the simple message popups leave it null, and the Wi-Fi helpers
        /// dereference it.
        /// </summary>
        private ViewModel.DeviceViewModel.UtopiaViewModel utopiaViewModel;

        // Wifi Param
        private WifiSecurity wifiSecurity = WifiSecurity.NONE;
        /// <summary>
        /// The current EAP method, set by ShowEAPMethodView from the EAP combo text.
        /// RefreshPhase2Combo, ShowPasswordView, EnableDisableOKButton and the certificate getters
        /// branch on it.
        /// </summary>
        private WifiEAP wifiEAP;
        /// <summary>
        /// Null until IPSettingsCombo fires SelectionChanged, then either "DHCP" or "Static",
        /// because the localized static label is mapped to the fixed word. Any value other than
        /// "Static", null included, is sent as DHCP.
        /// </summary>
        private string wifiIPSetting;
        #endregion

        #region Property

        internal MessageBoxButton Buttons
        {
            get { return _Buttons; }
            set { _Buttons = value; }
        }

        /// <summary>
        /// Read by the static entry points after ShowDialog returns, as long as dialog has not been
        /// cleared.
        /// </summary>
        internal MessageBoxResult Result
        {
            get { return _Result; }
            set { _Result = value; }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Private, so windows are only created through the static entry points, which also set
        /// dialog, Owner and popupWindowType.
        /// </summary>
        private PopupWindow()
        {
            InitializeComponent();
            // Keeps the popup off the taskbar; it appears only above its owner.
            this.ShowInTaskbar = false;

        }
        #endregion


        #region Public Methods

        /// <summary>
        /// showPopupImage picks between the error variant, which shows the alert icon, and the
        /// plain variant, which shows no image.
        /// </summary>
        public static MessageBoxResult Show(string popupTitle, string popupContent, MessageBoxButton button, bool showPopupImage)
        {
            if (showPopupImage)
            {
                return ShowSimpleErrorMessage(popupTitle, popupContent);
            }
            else
            {
                return ShowSimpleMessage(popupTitle, popupContent);
            }
        }

        public static MessageBoxResult ShowSimpleMessage(string popupTitle, string popupContent)
        {
            return ShowDialog(PopupType.SHOW_SIMPLE_MESSAGE, popupTitle, popupContent);
        }

        public static MessageBoxResult ShowSimpleErrorMessage(string popupTitle, string popupContent)
        {
            return ShowDialog(PopupType.SHOW_SIMPLE_ERROR_MESSAGE, popupTitle, popupContent, "/Resources/Image/common/alert_triangle@2x.png");
        }

        /// <summary>
        /// A null or empty popupImageUrl hides the image; otherwise the URL is loaded as a relative
        /// URI.
        /// </summary>
        public static MessageBoxResult ShowSimpleImageMessage(string popupTitle, string popupContent, string popupImageUrl)
        {
            return ShowDialog(PopupType.SHOW_SIMPLE_IMAGE_MESSAGE, popupTitle, popupContent, popupImageUrl);
        }

        /// <summary>
        /// ssidInfo must not be null, because JoinNetwork reads its ssid and encryptionType for
        /// this popup type.
        /// </summary>
        public static MessageBoxResult JoinWifiBySSID(WifiSSIDInfo ssidInfo)
        {
            return JoinNetwork(PopupType.JOIN_WIFI_BY_SSID, ssidInfo);
        }

        /// <summary>
        /// Opens the form with an editable SSID and a security combo, for a network that is typed
        /// in by hand.
        /// </summary>
        public static MessageBoxResult JoinOtherNetwork()
        {
            return JoinNetwork(PopupType.JOIN_OTHER_NETWORK);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Dims the main window to 0.8 opacity, builds a new window as dialog, configures its
        /// controls by popup type and blocks in ShowDialog until the window closes. A popupType
        /// outside the three simple types leaves the XAML defaults untouched. Exceptions while
        /// configuring controls are logged and the window is still shown.
        /// </summary>
        private static MessageBoxResult ShowDialog(PopupType popupType, string popupTitle, string popupContent, string popupImageUrl = null)
        {
            LogTool.LogHelper.Debug("[PopupWindow::ShowDialog] PopupType: " + popupType);
            MessageBoxResult result = MessageBoxResult.None;

            Application.Current.MainWindow.Opacity = 0.8;
            dialog = new PopupWindow();
            dialog.popupWindowType = popupType;
            dialog.PopupTitle.Text = popupTitle;
            dialog.PopupContent.Text = popupContent;
            // With the main window as Owner, the popup stays above it while ShowDialog keeps it
            // modal.
            dialog.Owner = Application.Current.MainWindow;

            try
            {
                switch (popupType)
                {
                    // Plain message: the Wi-Fi form, Cancel and the image are hidden, leaving only
                    // the text and OK.
                    case PopupType.SHOW_SIMPLE_MESSAGE:
                        dialog.WifiPanel.Visibility = Visibility.Hidden;
                        dialog.CancelButton.Visibility = Visibility.Hidden;
                        dialog.OKButton.Content = Properties.Resources.BUTTON_ITEM_OK;
                        dialog.PopupImage.Visibility = Visibility.Hidden;
                        break;

                    case PopupType.SHOW_SIMPLE_ERROR_MESSAGE:
                    // Both image variants share one layout; the image comes from popupImageUrl,
                    // and an empty or unloadable URL hides it.
                    case PopupType.SHOW_SIMPLE_IMAGE_MESSAGE:
                        dialog.WifiPanel.Visibility = Visibility.Hidden;
                        dialog.CancelButton.Visibility = Visibility.Hidden;
                        dialog.OKButton.Content = Properties.Resources.BUTTON_ITEM_OK;
                        dialog.SetPopupImageSource(popupImageUrl);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogTool.LogHelper.Error("[PopupWindow::ShowDialog] Exception Happened. " + ex.Message);
            }

            // Blocks here until OKButton_Click, CancelButton_Click or ClosePopupWindow closes the
            // window.
            dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1;

            // dialog is null when ClosePopupWindow closed the window, so result stays None.
            // Example: another thread calls ClosePopupWindow while a message is open; ShowDialog
            // returns, this check fails and the caller gets MessageBoxResult.None.
            if (dialog != null)
            {
                result = dialog.Result;
            }

            return result;
        }

        /// <summary>
        /// Builds the Wi-Fi join form. ssidInfo is only read for JOIN_WIFI_BY_SSID. TargetDevice
        /// must be a CYDEZOHighEndDevice, because it is cast before the window is shown and the
        /// cast throws for any other type.
        /// </summary>
        private static MessageBoxResult JoinNetwork(PopupType popupType, WifiSSIDInfo ssidInfo = null)
        {
            MessageBoxResult result = MessageBoxResult.None;

            Application.Current.MainWindow.Opacity = 0.8;
            dialog = new PopupWindow();
            dialog.popupWindowType = popupType;
            dialog.Owner = Application.Current.MainWindow;
            // The only place utopiaViewModel is set; every Wi-Fi helper below depends on it.
            dialog.utopiaViewModel = ServiceLocator.Current.GetInstance<ViewModel.DeviceViewModel.UtopiaViewModel>();

            LogTool.LogHelper.Debug("[PopupWindow::JoinNetwork] PopupType: " + popupType +
                            ", isWhite: " + (dialog.utopiaViewModel.TargetDevice is CYDEZOWhite));

            // Get all installed certificates
            ((CYDEZOHighEndDevice)dialog.utopiaViewModel.TargetDevice).TrigGetInstalledCertificates();


            switch (popupType)
            {
                case PopupType.JOIN_WIFI_BY_SSID:
                    // Attaches the shared handlers and disables Join; the branches below re-enable
                    // it at once only for open networks.
                    dialog.InitWifiCommonView();

                    // Join by specific ssid
                    dialog.PopupContent.Visibility = Visibility.Hidden;
                    // The SSID comes from ssidInfo, so the SSID entry and the security chooser are
                    // hidden, and SSIDText is still filled in because OKButton_Click and
                    // EnableDisableOKButton read it.
                    dialog.SSIDPanel.Visibility = Visibility.Hidden;
                    dialog.SecurityPanel.Visibility = Visibility.Hidden;

                    dialog.PopupTitle.Text = ssidInfo.ssid;
                    dialog.SSIDText.Text = ssidInfo.ssid;

                    // EAP and NONE get their own views, WEP stays WEP, and every other mapped
                    // value is treated as PSK. Example: an encryptionType that maps to none of
                    // EAP, NONE or WEP sets wifiSecurity to PSK and shows the password field.
                    dialog.wifiSecurity = CommonUtils.GetWifiSecurity(ssidInfo.encryptionType);
                    if (dialog.wifiSecurity == WifiSecurity.EAP)
                    {
                        // The combos are filled with index 0 selected before the SelectionChanged
                        // handler is attached, so filling them does not run the handler;
                        // ShowSecurityView then builds the view for the first EAP item, PEAP.
                        dialog.RefreshEAPCombo();
                        dialog.RefreshAutomaticPACProvisioningCombo();
                        dialog.PopupTitle.Text = string.Format(Properties.Resources.LABEL_WIFI_CREDENTIAL_REQUIRED, ssidInfo.ssid, dialog.wifiSecurity.ToString());
                        dialog.ShowSecurityView(WifiSecurity.EAP);
                        // Attached only after the initial view is built, so from here on each
                        // change of EAP method rebuilds the panels; the security type itself
                        // cannot change in this mode.
                        dialog.EAPCombo.SelectionChanged += dialog.EAPCombo_SelectionChanged;
                    }
                    else if (dialog.wifiSecurity == WifiSecurity.NONE)
                    {
                        // Open network: no credentials are needed and the SSID is already set, so
                        // Join is enabled immediately and SecurityNoneText is shown in place of
                        // the combo.
                        dialog.OKButton.IsEnabled = true;
                        dialog.ShowSecurityView(WifiSecurity.NONE);
                        dialog.SecurityPanel.Visibility = Visibility.Visible;
                        dialog.SecurityCombo.Visibility = Visibility.Hidden;
                        dialog.SecurityNoneText.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dialog.PopupTitle.Text = string.Format(Properties.Resources.LABEL_WIFI_CREDENTIAL_REQUIRED, ssidInfo.ssid, dialog.wifiSecurity.ToString());
                        if (dialog.wifiSecurity == WifiSecurity.WEP)
                        {
                            dialog.ShowSecurityView(WifiSecurity.WEP);
                        }
                        else
                        {
                            dialog.wifiSecurity = WifiSecurity.PSK;
                            dialog.ShowSecurityView(WifiSecurity.PSK);
                        }
                    }

			        break;

                case PopupType.JOIN_OTHER_NETWORK:
                    // For the German culture the content panel gets a fixed height of 105.
                    if ((Properties.Resources.Culture != null) && (Properties.Resources.Culture.Name == "de"))
                        dialog.ContentDockPanel.Height = 105;

                    dialog.InitWifiCommonView();

                    dialog.PopupTitle.Text = Properties.Resources.LABEL_FIND_JOIN_WIFI;
                    dialog.PopupContent.Text = Properties.Resources.LABEL_FIND_JOIN_WIFI_TIPS;

                    // These combos select index 0 before their handlers are attached below, so the
                    // initial selection does not run SecurityCombo_SelectionChanged; wifiSecurity
                    // is therefore set by hand afterwards to match item 0.
                    dialog.RefreshSecurityCombo();
                    dialog.RefreshEAPCombo();
                    dialog.RefreshAutomaticPACProvisioningCombo();
                        
                    // TextChanged event
                    dialog.SSIDText.TextChanged += dialog.SSIDText_TextChanged;
                    dialog.SecurityCombo.SelectionChanged += dialog.SecurityCombo_SelectionChanged;
                    dialog.EAPCombo.SelectionChanged += dialog.EAPCombo_SelectionChanged;

                    // Matches RefreshSecurityCombo: for CYDEZOUtopia item 0 is "None", for any
                    // other target it is "WEP". Example: a non-Utopia target shows "WEP" selected,
                    // so wifiSecurity must be WEP for the password field to appear.
                    if (dialog.utopiaViewModel.TargetDevice is CYDEZOUtopia)
                    {
                        dialog.wifiSecurity = WifiSecurity.NONE;
                        dialog.ShowSecurityView(WifiSecurity.NONE);
                    }
                    else
                    {
                        dialog.wifiSecurity = WifiSecurity.WEP;
                        dialog.ShowSecurityView(WifiSecurity.WEP);
                    }

                    break;
            }

            // Blocks until the form closes; if Join was pressed, OKButton_Click has already tried
            // to send the request by the time this returns.
            dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1;

            if (dialog != null)
            {
                result = dialog.Result;
            }

            return result;
        }

        /// <summary>
        /// Can be called from any thread, because the body runs on the UI dispatcher through
        /// Invoke, which waits for it to finish. Clearing dialog after Close makes the blocked
        /// entry point return None, and a second call finds null and does nothing.
        /// </summary>
        public static void ClosePopupWindow()
        {
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                if (PopupWindow.dialog != null)
                {
                    PopupWindow.dialog.Close();
                    PopupWindow.dialog = null;
                    Application.Current.MainWindow.Opacity = 1;
                }
            }));
        }

        /// <summary>
        /// Works on the static dialog's PopupImage. An empty URL, or any exception while building
        /// the BitmapImage such as a malformed URI, hides the image instead of stopping the popup.
        /// </summary>
        private void SetPopupImageSource(string popupImageUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(popupImageUrl))
                {
                    dialog.PopupImage.Visibility = Visibility.Hidden;
                }
                else
                {
                    dialog.PopupImage.Source = new BitmapImage(new Uri(popupImageUrl, UriKind.Relative));
                }
            }
            catch (Exception ex)
            {
                LogTool.LogHelper.Error("[PopupWindow::ShowDialog] Exception Happened. " + ex.Message);
                dialog.PopupImage.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Puts the join form in its start state: clear-text boxes and IP panels hidden, Cancel and
        /// Join labels set, Join disabled until EnableDisableOKButton allows it, and the Wi-Fi icon
        /// shown. The IP combo is filled before its handler is attached, so its first selection
        /// does not set wifiIPSetting. Each new window runs this once, so each handler is attached
        /// once per window.
        /// </summary>
        private void InitWifiCommonView()
        {
            // Basic Settings
            dialog.SecurityNoneText.Visibility = Visibility.Hidden;
            dialog.PasswordClearText.Visibility = Visibility.Hidden;
            dialog.PrivateKeyPasswordClearText.Visibility = Visibility.Hidden;

            // Advance Settings
            dialog.IPSettingsPanel.Visibility = Visibility.Hidden;
            dialog.IPStaticPanel.Visibility = Visibility.Hidden;


            // General
            dialog.CancelButton.Content = Properties.Resources.BUTTON_ITEM_CANCEL;
            dialog.OKButton.Content = Properties.Resources.BUTTON_ITEM_JOIN;
            dialog.OKButton.IsEnabled = false;
            dialog.SetPopupImageSource("/Resources/Image/common/wifi@2x.png");

            // Combo
            dialog.RefreshIPSettingsCombo();

            // Event
            dialog.PasswordText.PasswordChanged += dialog.PasswordText_PasswordChanged;
            dialog.PasswordText.LostFocus += dialog.PasswordText_LostFocus;

            dialog.PasswordClearText.TextChanged += dialog.PasswordClearText_TextChanged;
            dialog.PasswordClearText.LostFocus += dialog.PasswordClearText_LostFocus;

            dialog.PrivateKeyPasswordText.LostFocus += dialog.PrivateKeyPasswordText_LostFocus;
            dialog.PrivateKeyPasswordClearText.LostFocus += dialog.PrivateKeyPasswordClearText_LostFocus;

            dialog.ShowPasswordCheckBox.Click += dialog.ShowPasswordCheckBox_Click;
            dialog.ShowAdvancedSettingsCheckBox.Click += dialog.ShowAdvancedSettingsCheckBox_Click;

            dialog.IPSettingsCombo.SelectionChanged += dialog.IPSettingsCombo_SelectionChanged;
            dialog.IPAddressText.TextChanged += dialog.IPAddressText_TextChanged;
            dialog.GatewayText.TextChanged += dialog.GatewayText_TextChanged;
            dialog.SubnetMaskText.TextChanged += dialog.SubnetMaskText_TextChanged;
            dialog.DNS1Text.TextChanged += dialog.DNS1Text_TextChanged;
            dialog.DNS2Text.TextChanged += dialog.DNS2Text_TextChanged;
        }


        /// <summary>
        /// The items are plain strings that SecurityCombo_SelectionChanged matches by text, so the
        /// labels here and the cases there must stay identical. "None" is offered only for
        /// CYDEZOUtopia targets, which makes index 0 "None" there and "WEP" otherwise.
        /// </summary>
        private void RefreshSecurityCombo()
        {
            dialog.SecurityCombo.Items.Clear();

            if (dialog.utopiaViewModel.TargetDevice is CYDEZOUtopia)
            {
                dialog.SecurityCombo.Items.Add("None");
            }

            dialog.SecurityCombo.Items.Add("WEP");
            dialog.SecurityCombo.Items.Add("WPA/WPA2/FT PSK");
            dialog.SecurityCombo.Items.Add("802.1 x EAP");

            dialog.SecurityCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// The items are plain strings matched by text in ShowEAPMethodView. CYDEZOWhite targets
        /// get MD5 and FAST, other targets get PWD, and index 0 is PEAP for every target.
        /// </summary>
        private void RefreshEAPCombo()
        {
            dialog.EAPCombo.Items.Clear();

            dialog.EAPCombo.Items.Add("PEAP");
            dialog.EAPCombo.Items.Add("TLS");
            dialog.EAPCombo.Items.Add("TTLS");
            if (dialog.utopiaViewModel.TargetDevice is CYDEZOWhite)
            {
                dialog.EAPCombo.Items.Add("MD5");
                dialog.EAPCombo.Items.Add("FAST");
            }
            else
            {
                dialog.EAPCombo.Items.Add("PWD");
            }

            dialog.EAPCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the inner-method list for the current wifiEAP, so wifiEAP must be set first.
        /// Item 0 is the localized LABEL_NONE, which GetWifiPhase2 maps to NONE through its default
        /// case. For TLS, PWD or MD5 the list holds only that item. Example: PEAP on a CYDEZOWhite
        /// target gives None, MSCHAPV2, GTC, MD5.
        /// </summary>
        private void RefreshPhase2Combo()
        {
            dialog.Phase2Combo.Items.Clear();

            dialog.Phase2Combo.Items.Add(Properties.Resources.LABEL_NONE);
            switch (dialog.wifiEAP)
            {
                case WifiEAP.PEAP:
                    dialog.Phase2Combo.Items.Add("MSCHAPV2");
                    dialog.Phase2Combo.Items.Add("GTC");
                    if (dialog.utopiaViewModel.TargetDevice is CYDEZOWhite)
                    {
                        dialog.Phase2Combo.Items.Add("MD5");
                    }
                    break;

                case WifiEAP.TTLS:
                    dialog.Phase2Combo.Items.Add("PAP");
                    dialog.Phase2Combo.Items.Add("MSCHAP");
                    dialog.Phase2Combo.Items.Add("MSCHAPV2");
                    if (dialog.utopiaViewModel.TargetDevice is CYDEZOWhite)
                    {
                        dialog.Phase2Combo.Items.Add("CHAP");
                    }
                    else
                    {
                        dialog.Phase2Combo.Items.Add("GTC");
                    }
                    break;

                case WifiEAP.FAST:
                    dialog.Phase2Combo.Items.Add("MSCHAPV2");
                    dialog.Phase2Combo.Items.Add("GTC");
                    break;
            }

            dialog.Phase2Combo.SelectedIndex = 0;
        }

        /// <summary>
        /// The labels are localized resources, and GetWifiPACProvisioning compares against the same
        /// resources, so both sides follow the current culture.
        /// </summary>
        private void RefreshAutomaticPACProvisioningCombo()
        {
            dialog.AutomaticPACProvisioningCombo.Items.Clear();

            dialog.AutomaticPACProvisioningCombo.Items.Add(Properties.Resources.LABEL_NONE);
            dialog.AutomaticPACProvisioningCombo.Items.Add(Properties.Resources.LABEL_PAC_ANONYMOUS);
            dialog.AutomaticPACProvisioningCombo.Items.Add(Properties.Resources.LABEL_PAC_AUTHENTICATED);
            dialog.AutomaticPACProvisioningCombo.Items.Add(Properties.Resources.LABEL_PAC_BOTH);

            dialog.AutomaticPACProvisioningCombo.SelectedIndex = 0;
        }
        /// <summary>
        /// Index 0 is "DHCP". The static label is localized, and IPSettingsCombo_SelectionChanged
        /// maps it back to "Static".
        /// </summary>
        private void RefreshIPSettingsCombo()
        {
            dialog.IPSettingsCombo.Items.Clear();

            dialog.IPSettingsCombo.Items.Add("DHCP");
            dialog.IPSettingsCombo.Items.Add(Properties.Resources.LABEL_IP_STATIC);

            dialog.IPSettingsCombo.SelectedIndex = 0;
        }

        ///////////////////////
        /// Wifi Password Section
        private void ShowSecurityView(WifiSecurity security)
        {
            // WEP and PSK show only the password and its show-password toggle; EAP shows the
            // method combo and username and leaves the rest to ShowEAPMethodView; any other value,
            // NONE included, hides every credential panel. Hidden panels keep their layout space,
            // as Visibility.Hidden does in WPF, unlike Collapsed.
            switch (security)
            {
                case WifiSecurity.WEP:
                case WifiSecurity.PSK:
                    // WEP or WPA/WPA2/FT PSK
                    dialog.EAPPanel.Visibility = Visibility.Hidden;

                    // optional
                    dialog.Phase2Panel.Visibility = Visibility.Hidden;
                    dialog.CAPanel.Visibility = Visibility.Hidden;

                    // hide EAP-FAST Panel
                    dialog.PACPanel.Visibility = Visibility.Hidden;

                    // hide UserCA/PrivateKey for EAP-TLS
                    dialog.UserCAPrivateKeyPanel.Visibility = Visibility.Hidden;

                    // username
                    dialog.UsernamePanel.Visibility = Visibility.Hidden;

                    // optional
                    dialog.AnonymousPanel.Visibility = Visibility.Hidden;

                    // password
                    dialog.PasswordPanel.Visibility = Visibility.Visible;

                    // show password
                    dialog.ShowPasswordPanel.Visibility = Visibility.Visible;
                    // ShowPasswordView reads dialog.wifiSecurity rather than the security
                    // argument, so callers set the field before calling, as each caller in this
                    // class does.
                    ShowPasswordView();

                    break;

                case WifiSecurity.EAP:
                    // 802.1 x EAP
                    dialog.EAPPanel.Visibility = Visibility.Visible;

                    // username
                    dialog.UsernamePanel.Visibility = Visibility.Visible;

                    // EAP method
                    ShowEAPMethodView();

                    // password
                    dialog.ShowPasswordPanel.Visibility = Visibility.Visible;
                    // Runs after ShowEAPMethodView, so wifiEAP already holds the chosen method
                    // when the password controls are switched.
                    ShowPasswordView();
                    break;

                default:
                    // None
                    dialog.EAPPanel.Visibility = Visibility.Hidden;

                    // optional
                    dialog.Phase2Panel.Visibility = Visibility.Hidden;
                    dialog.CAPanel.Visibility = Visibility.Hidden;

                    // hide EAP-FAST Panel
                    dialog.PACPanel.Visibility = Visibility.Hidden;

                    // hide UserCA/PrivateKey for EAP-TLS
                    dialog.UserCAPrivateKeyPanel.Visibility = Visibility.Hidden;

                    // username
                    dialog.UsernamePanel.Visibility = Visibility.Hidden;

                    // optional
                    dialog.AnonymousPanel.Visibility = Visibility.Hidden;

                    // password
                    dialog.PasswordPanel.Visibility = Visibility.Hidden;

                    // show password
                    dialog.ShowPasswordPanel.Visibility = Visibility.Hidden;

                    break;
            }

            // After every layout change the scroll viewer is moved to its end.
            dialog.WifiScrollViewer.ScrollToEnd();
        }

        private void ShowEAPMethodView()
        {
            // Keys on the combo's text, so the cases must match the strings added by
            // RefreshEAPCombo. Each case sets wifiEAP and the panels for that method; any other
            // text sets wifiEAP to NONE and leaves the panels as they were.
            switch (dialog.EAPCombo.SelectedItem.ToString())
            {
                case "PEAP":
                case "TTLS":
                    // PEAP and TTLS share one layout: Phase2, CA, anonymous identity and password
                    // are shown, and the Phase2 list is rebuilt at the end because it depends on
                    // the wifiEAP set here.
                    if (dialog.EAPCombo.SelectedItem.ToString() == "PEAP")
                    {
                        dialog.wifiEAP = WifiEAP.PEAP;
                    }
                    else
                    {
                        dialog.wifiEAP = WifiEAP.TTLS;
                    }

                    // hide UserCA/PrivateKey for EAP-TLS
                    dialog.UserCAPrivateKeyPanel.Visibility = Visibility.Hidden;
                    // Phase2
                    dialog.Phase2Panel.Visibility = Visibility.Visible;
                    // CA
                    dialog.CAPanel.Visibility = Visibility.Visible;
                    // The CA combo holds one base item; a second item tagged "utopia_wifi" is
                    // added only when UtopiaAdmin.InstalledCertificates has an entry with CertType
                    // "wifiCaCert", and removed when it has none. The count checks stop repeated
                    // calls from adding or removing it twice. Example: count 1 with the
                    // certificate present adds the item, giving count 2; a later call with it gone
                    // removes index 1, giving count 1.
                    var hasWifiCaCert = utopiaViewModel.UtopiaAdmin.InstalledCertificates.Exists(p => p.CertType == "wifiCaCert");
                    if (hasWifiCaCert)
                    {
                        if (dialog.CACombo.Items.Count == 1)
                            dialog.CACombo.Items.Add(new ComboBoxItem()
                                                           {
                                                               Content = Properties.Resources.FORM_SELECTION_CACERT,
                                                               Tag = "utopia_wifi"
                                                           });
                    }
                    else
                    {
                            if (dialog.CACombo.Items.Count == 2)
                                dialog.CACombo.Items.RemoveAt(1);

                    }

                    // Anonymous Identity
                    dialog.AnonymousPanel.Visibility = Visibility.Visible;

                    // password
                    dialog.PasswordPanel.Visibility = Visibility.Visible;

                    // PAC
                    dialog.PACPanel.Visibility = Visibility.Hidden;

                    // wifiPhase2
                    RefreshPhase2Combo();

                    break;

                case "TLS":
                    dialog.wifiEAP = WifiEAP.TLS;

                    // Phase2
                    dialog.Phase2Panel.Visibility = Visibility.Hidden;

                    // CA
                    dialog.CAPanel.Visibility = Visibility.Visible;
                    // The same add-once, remove-once rule for the CA combo as in the PEAP and TTLS
                    // case.
                    var hasWifiCaCertForTls = utopiaViewModel.UtopiaAdmin.InstalledCertificates.Exists(p => p.CertType == "wifiCaCert");
                    if (hasWifiCaCertForTls)
                    {
                        if (dialog.CACombo.Items.Count == 1)
                            dialog.CACombo.Items.Add(new ComboBoxItem()
                                                           {
                                                               Content = Properties.Resources.FORM_SELECTION_CACERT,
                                                               Tag = "utopia_wifi"
                                                           });
                    }
                    else
                    {
                            if (dialog.CACombo.Items.Count == 2)
                                dialog.CACombo.Items.RemoveAt(1);

                    }
                    // UserCert
                    var hasWifiClientCert = utopiaViewModel.UtopiaAdmin.InstalledCertificates.Exists(p => p.CertType == "wifiClientCert");
                    // The client-certificate combo follows the same rule, keyed on CertType
                    // "wifiClientCert".
                    if (hasWifiClientCert)
                    {
                        if (dialog.ClientCertCombo.Items.Count == 1)
                            dialog.ClientCertCombo.Items.Add(new ComboBoxItem()
                                                                   {
                                                                       Content = Properties.Resources.FORM_SELECTION_USERCERT,
                                                                       Tag = "utopia_wifi"
                                                                   });
                    }
                    else
                    {
                        if (dialog.ClientCertCombo.Items.Count == 2)
                            dialog.ClientCertCombo.Items.RemoveAt(1);

                    }

                    // Anonymous Identity
                    dialog.AnonymousPanel.Visibility = Visibility.Hidden;

                    // password
                    dialog.PasswordPanel.Visibility = Visibility.Hidden;

                    // PAC
                    dialog.PACPanel.Visibility = Visibility.Hidden;

                    // show UserCA/PrivateKey for EAP-TLS
                    dialog.UserCAPrivateKeyPanel.Visibility = Visibility.Visible;
                    // For TLS the password and anonymous identity are hidden and the certificate
                    // panel is shown, while inside it the private key and its password stay
                    // hidden.
                    dialog.PrivateKeyPanel.Visibility = Visibility.Hidden;
                    dialog.PrivateKeyPasswordPanel.Visibility = Visibility.Hidden;

                    break;

                    

                case "PWD":
                case "MD5":
                    // PWD and MD5 need only username and password, so every certificate, Phase2
                    // and PAC panel is hidden.
                    if (dialog.EAPCombo.SelectedItem.ToString() == "PWD")
                    {
                        dialog.wifiEAP = WifiEAP.PWD;
                    }
                    else
                    {
                        dialog.wifiEAP = WifiEAP.MD5;
                    }

                    // Phase2
                    dialog.Phase2Panel.Visibility = Visibility.Hidden;
                    // CA
                    dialog.CAPanel.Visibility = Visibility.Hidden;
                    // Anonymous Identity
                    dialog.AnonymousPanel.Visibility = Visibility.Hidden;
                    // password
                    dialog.PasswordPanel.Visibility = Visibility.Visible;
                    // PAC
                    dialog.PACPanel.Visibility = Visibility.Hidden;
                    // hide UserCA/PrivateKey for EAP-TLS
                    dialog.UserCAPrivateKeyPanel.Visibility = Visibility.Hidden;

                    break;

                case "FAST":
                    // FAST shows Phase2, anonymous identity, password and PAC provisioning and
                    // hides CA. RefreshPhase2Combo runs after wifiEAP is set to FAST, so it loads
                    // the FAST list of MSCHAPV2 and GTC.
                    dialog.wifiEAP = WifiEAP.FAST;

                    // PAC Panel
                    dialog.Phase2Panel.Visibility = Visibility.Visible;
                    dialog.CAPanel.Visibility = Visibility.Hidden;
                    dialog.AnonymousPanel.Visibility = Visibility.Visible;
                    dialog.PasswordPanel.Visibility = Visibility.Visible;
                    dialog.PACPanel.Visibility = Visibility.Visible;

                    // EAP-FAST Phase2
                    RefreshPhase2Combo();

                    // hide UserCA/PrivateKey for EAP-TLS
                    dialog.UserCAPrivateKeyPanel.Visibility = Visibility.Hidden;
                    break;


                default:
                    dialog.wifiEAP = WifiEAP.NONE;
                    break;
            }

            dialog.WifiScrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// Switches between the masked PasswordBox and the clear-text TextBox according to the
        /// show-password checkbox, copying the value across so nothing typed is lost. For TLS the
        /// private-key password pair is switched instead. NONE security and the SIM, AKA, AKA_PRIME
        /// and UNAUTH_TLS methods change nothing. Example: with PSK, typing "abc" and then ticking
        /// the box hides PasswordText, shows PasswordClearText and sets its text to "abc".
        /// </summary>
        private void ShowPasswordView()
        {
            if (dialog.ShowPasswordCheckBox.IsChecked.GetValueOrDefault(false) == true)
            {
                switch (dialog.wifiSecurity)
                {
                    case WifiSecurity.WEP:
                    case WifiSecurity.PSK:
                        // None, WEP, WPA/WPA2/FT PSK
                        dialog.PasswordText.Visibility = Visibility.Hidden;
                        dialog.PasswordClearText.Visibility = Visibility.Visible;
                        dialog.PasswordClearText.Text = dialog.PasswordText.Password;
                        break;

                    case WifiSecurity.EAP:
                        switch (dialog.wifiEAP)
                        {
                            case WifiEAP.SIM:
                            case WifiEAP.AKA:
                            case WifiEAP.AKA_PRIME:
                            case WifiEAP.UNAUTH_TLS:
                                // Not support currently
                                break;

                            case WifiEAP.PEAP:
                            case WifiEAP.TTLS:
                            case WifiEAP.PWD:
                            case WifiEAP.MD5:
                            case WifiEAP.FAST:
                                dialog.PasswordText.Visibility = Visibility.Hidden;
                                dialog.PasswordClearText.Visibility = Visibility.Visible;
                                dialog.PasswordClearText.Text = dialog.PasswordText.Password;
                                break;

                            case WifiEAP.TLS:
                                dialog.PrivateKeyPasswordText.Visibility = Visibility.Hidden;
                                dialog.PrivateKeyPasswordClearText.Visibility = Visibility.Visible;
                                dialog.PrivateKeyPasswordClearText.Text = dialog.PrivateKeyPasswordText.Password;
                                break;
                        }
                        break;
                }
            }
            else
            {
                switch (dialog.wifiSecurity)
                {
                    case WifiSecurity.WEP:
                    case WifiSecurity.PSK:
                        // None, WEP, WPA/WPA2/FT PSK
                        dialog.PasswordText.Visibility = Visibility.Visible;
                        dialog.PasswordClearText.Visibility = Visibility.Hidden;
                        // Copying back on untick keeps both controls holding the same value;
                        // OKButton_Click reads whichever control matches the checkbox state.
                        dialog.PasswordText.Password = dialog.PasswordClearText.Text;
                        break;

                    case WifiSecurity.EAP:
                        switch (dialog.wifiEAP)
                        {
                            case WifiEAP.PEAP:
                            case WifiEAP.TTLS:
                            case WifiEAP.PWD:
                            case WifiEAP.MD5:
                            case WifiEAP.FAST:
                                dialog.PasswordText.Visibility = Visibility.Visible;
                                dialog.PasswordClearText.Visibility = Visibility.Hidden;
                                dialog.PasswordText.Password = dialog.PasswordClearText.Text;
                                break;

                            case WifiEAP.TLS:
                                dialog.PrivateKeyPasswordText.Visibility = Visibility.Visible;
                                dialog.PrivateKeyPasswordClearText.Visibility = Visibility.Hidden;
                                dialog.PrivateKeyPasswordText.Password = dialog.PrivateKeyPasswordClearText.Text;
                                break;

                            case WifiEAP.SIM:
                            case WifiEAP.AKA:
                            case WifiEAP.AKA_PRIME:
                            case WifiEAP.UNAUTH_TLS:
                                // Not support currently
                                break;
                        }
                        break;
                }
            }
        }

        ///////////////////////
        /// Wifi IP Section
        private void ShowIPStaticView()
        {
            // Only the exact strings "DHCP" and "Static" change the panel, so a null wifiIPSetting
            // leaves it as it is. The Join state is re-evaluated because switching to Static adds
            // the IP-address requirement.
            switch (dialog.wifiIPSetting)
            {
                case "DHCP":
                    dialog.IPStaticPanel.Visibility = Visibility.Hidden;
                    break;

                case "Static":
                    dialog.IPStaticPanel.Visibility = Visibility.Visible;
                    break;
            }

            EnableDisableOKButton();
            dialog.WifiScrollViewer.ScrollToEnd();
        }

        /////////////////////////////////////////
        /// Private Method
        private WifiPhase2 GetWifiPhase2()
        {
            WifiPhase2 phase2 = WifiPhase2.NONE;

            // The first item is the localized none label, which falls to the default case and
            // gives NONE; the other cases match the fixed strings added by RefreshPhase2Combo.
            switch (dialog.Phase2Combo.SelectedItem.ToString())
            {
                case "PAP":
                    phase2 = WifiPhase2.PAP;
                    break;

                case "MSCHAP":
                    phase2 = WifiPhase2.MSCHAP;
                    break;

                case "MSCHAPV2":
                    phase2 = WifiPhase2.MSCHAPV2;
                    break;

                case "GTC":
                    phase2 = WifiPhase2.GTC;
                    break;

                case "MD5":
                    phase2 = WifiPhase2.MD5;
                    break;

                case "CHAP":
                    phase2 = WifiPhase2.CHAP;
                    break;

                default:
                    phase2 = WifiPhase2.NONE;
                    break;
            }

            return phase2;
        }

        private WifiPACProvisioning GetWifiPACProvisioning()
        {
            WifiPACProvisioning pac = WifiPACProvisioning.NONE;
            // Compares against the same localized resources that filled the combo; an unmatched
            // selection, LABEL_NONE included, gives NONE.
            string selectedPACProvisioning = dialog.AutomaticPACProvisioningCombo.SelectedItem.ToString();

            if (selectedPACProvisioning == Properties.Resources.LABEL_PAC_ANONYMOUS)
            {
                pac = WifiPACProvisioning.ANONYMOUS;
            }
            else if (selectedPACProvisioning == Properties.Resources.LABEL_PAC_AUTHENTICATED)
            {
                pac = WifiPACProvisioning.AUTHENTICATED;
            }
            else if (selectedPACProvisioning == Properties.Resources.LABEL_PAC_BOTH)
            {
                pac = WifiPACProvisioning.BOTH;
            }

            return pac;
        }

        /// <summary>
        /// Returns the selected CA item's Tag for PEAP, TLS and TTLS, or empty for other methods or
        /// an untagged item. A Tag equal to one of three localized labels is replaced by a fixed
        /// English string, so the value sent does not depend on the culture. Any exception, such as
        /// a selected item that is not a ComboBoxItem, is logged, and the value reached so far is
        /// returned.
        /// </summary>
        private string GetWifiCA()
        {
            string ca = string.Empty;

            try
            {
                switch (dialog.wifiEAP)
                {
                    case WifiEAP.PEAP:
                    case WifiEAP.TLS:
                    case WifiEAP.TTLS:
                        ComboBoxItem selectedCAItem = (ComboBoxItem)dialog.CACombo.SelectedItem;
                        if (selectedCAItem.Tag != null)
                        {
                            ca = selectedCAItem.Tag.ToString();
                        }
                        else
                        {
                            ca = string.Empty;
                        }
                        break;
                }

                if (ca == Properties.Resources.LABEL_CA_DON_NOT_VALIDATE)
                {
                    ca = "Do not validate";
                }
                else if (ca == Properties.Resources.LABEL_CA_DEVICE_CERTIFICATE)
                {
                    ca = "Device certificate";
                }
                else if (ca == Properties.Resources.LABEL_CA_SYSTEM_CERTIFICATE)
                {
                    ca = "Use system certificates";
                }
            }
            catch (Exception ex)
            {
                LogTool.LogHelper.Error("[PopupWindow::GetWifiCA] Exception Happened. " + ex.Message);
            }

            return ca;
        }

        /// <summary>
        /// Same scheme as GetWifiCA, applied to the client-certificate combo, but only PEAP and TLS
        /// read it; TTLS and every other method return empty.
        /// </summary>
        private string GetWifiClientCert()
        {
            string usercert = string.Empty;

            try
            {
                switch (dialog.wifiEAP)
                {
                    case WifiEAP.PEAP:
                    case WifiEAP.TLS:
                        ComboBoxItem selectedUserCertItem = (ComboBoxItem)dialog.ClientCertCombo.SelectedItem;
                        if (selectedUserCertItem.Tag != null)
                        {
                            usercert = selectedUserCertItem.Tag.ToString();
                        }
                        else
                        {
                            usercert = string.Empty;
                        }
                        break;
                }

                if (usercert == Properties.Resources.LABEL_CA_DON_NOT_VALIDATE)
                {
                    usercert = "Do not validate";
                }
                else if (usercert == Properties.Resources.LABEL_CA_DEVICE_CERTIFICATE)
                {
                    usercert = "Device certificate";
                }
                else if (usercert == Properties.Resources.LABEL_CA_SYSTEM_CERTIFICATE)
                {
                    usercert = "Use system certificates";
                }
            }
            catch (Exception ex)
            {
                LogTool.LogHelper.Error("[PopupWindow::GetWifiCA] Exception Happened. " + ex.Message);
            }

            return usercert;
        }


        ///////////////////////////////
        /// Enable Disable OK/Connect button
        private void EnableDisableOKButtonForPassword()
        {
            // Can only disable Join: an empty password in whichever control the checkbox makes
            // active turns it off, and a non-empty one leaves the state EnableDisableOKButton has
            // already set.
            if (dialog.ShowPasswordCheckBox.IsChecked.GetValueOrDefault(false) == true)
            {
                if (string.IsNullOrEmpty(dialog.PasswordClearText.Text))
                {
                    dialog.OKButton.IsEnabled = false;
                    return;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(dialog.PasswordText.Password))
                {
                    dialog.OKButton.IsEnabled = false;
                    return;
                }
            }
        }

        private void EnableDisableOKButton()
        {
            // Recomputes the Join state from scratch: SSID present, then the password rule for
            // methods that use a password, then the static-IP fields. NONE security and TLS need
            // only the SSID at this step. Example: PSK with SSID "Home" and an empty password
            // gives disabled; typing a password fires PasswordChanged and enables it.
            if (string.IsNullOrWhiteSpace(dialog.SSIDText.Text))
            {
                dialog.OKButton.IsEnabled = false;
                return;
            }
            else
            {
                dialog.OKButton.IsEnabled = true;
            }

            switch (dialog.wifiSecurity)
            {
                case WifiSecurity.WEP:
                case WifiSecurity.PSK:
                    // None, WEP, WPA/WPA2/FT PSK
                    EnableDisableOKButtonForPassword();
                    break;

                case WifiSecurity.EAP:
                    switch (dialog.wifiEAP)
                    {
                        case WifiEAP.PEAP:
                        case WifiEAP.TTLS:
                        case WifiEAP.PWD:
                        case WifiEAP.MD5:
                        case WifiEAP.FAST:
                            EnableDisableOKButtonForPassword();
                            break;
                    }
                    break;
            }

            if (dialog.OKButton.IsEnabled)
            {
                if (dialog.wifiIPSetting == "Static")
                {
                    if (CommonUtils.IsValidIP(dialog.IPAddressText.Text))
                    {
                        if (string.IsNullOrEmpty(dialog.GatewayText.Text) || CommonUtils.IsValidIP(dialog.GatewayText.Text))
                        {
                            if (string.IsNullOrEmpty(dialog.SubnetMaskText.Text) || CommonUtils.IsValidSubnetMask(dialog.SubnetMaskText.Text))
                            {
                                if (string.IsNullOrEmpty(dialog.DNS1Text.Text) || CommonUtils.IsValidIP(dialog.DNS1Text.Text))
                                {
                                    if (string.IsNullOrEmpty(dialog.DNS2Text.Text) || CommonUtils.IsValidIP(dialog.DNS2Text.Text))
                                    {
                                        dialog.OKButton.IsEnabled = true;
                                    }
                                    else
                                    {
                                        dialog.OKButton.IsEnabled = false;
                                    }
                                }
                                else
                                {
                                    dialog.OKButton.IsEnabled = false;
                                }
                            }
                            else
                            {
                                dialog.OKButton.IsEnabled = false;
                            }
                        }
                        else
                        {
                            dialog.OKButton.IsEnabled = false;
                        }
                    }
                    else
                    {
                        dialog.OKButton.IsEnabled = false;
                    }
                }
            }
        }

        #endregion

        #region Event Handler
        ///////////////////////////////
        /// Event Handler
        private void SSIDText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every text and password handler leads into EnableDisableOKButton, so the Join button
            // follows each keystroke.
            EnableDisableOKButton();
        }

        private void PasswordText_PasswordChanged(object sender, RoutedEventArgs e)
        {
            EnableDisableOKButton();
        }

        /// <summary>
        /// Keeps the clear-text box in step with the masked one when focus leaves, on top of the
        /// copy made when the checkbox is toggled.
        /// </summary>
        private void PasswordText_LostFocus(object sender, RoutedEventArgs e)
        {
            dialog.PasswordClearText.Text = dialog.PasswordText.Password;
        }

        private void PasswordClearText_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableDisableOKButton();
        }

        private void PasswordClearText_LostFocus(object sender, RoutedEventArgs e)
        {
            // The reverse copy, so an edit made in clear text reaches the PasswordBox before the
            // checkbox is unticked.
            dialog.PasswordText.Password = dialog.PasswordClearText.Text;
        }

        private void PrivateKeyPasswordText_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // For TLS, EnableDisableOKButton applies no password rule, so this re-checks only the
            // SSID and IP fields.
            EnableDisableOKButton();
        }

        private void PrivateKeyPasswordText_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same focus-loss sync as for the network password, applied to the private-key
            // password pair.
            dialog.PrivateKeyPasswordClearText.Text = dialog.PrivateKeyPasswordText.Password;
        }

        private void PrivateKeyPasswordClearText_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableDisableOKButton();
        }

        private void PrivateKeyPasswordClearText_LostFocus(object sender, RoutedEventArgs e)
        {
            dialog.PrivateKeyPasswordText.Password = dialog.PrivateKeyPasswordClearText.Text;
        }


        private void IPAddressText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each static-IP field re-runs the full check, so an invalid entry in any of them
            // disables Join at once.
            EnableDisableOKButton();
        }

        private void GatewayText_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableDisableOKButton();
        }

        private void SubnetMaskText_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableDisableOKButton();
        }

        private void DNS1Text_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableDisableOKButton();
        }

        private void DNS2Text_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableDisableOKButton();
        }

        /// ComboBox
        private void SecurityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps the combo text back to WifiSecurity, and "None" falls to the default case. The
            // field is set before ShowSecurityView and ShowPasswordView read it.
            switch (dialog.SecurityCombo.SelectedItem.ToString())
            {
                case "WEP":
                    dialog.wifiSecurity = WifiSecurity.WEP;
                    break;

                case "WPA/WPA2/FT PSK":
                    dialog.wifiSecurity = WifiSecurity.PSK;
                    break;

                case "802.1 x EAP":
                    dialog.wifiSecurity = WifiSecurity.EAP;
                    break;

                default:
                    dialog.wifiSecurity = WifiSecurity.NONE;
                    break;
            }

            ShowSecurityView(dialog.wifiSecurity);

            EnableDisableOKButton();
        }

        private void EAPCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Order matters: ShowEAPMethodView sets wifiEAP, which ShowPasswordView and
            // EnableDisableOKButton then read.
            ShowEAPMethodView();
            ShowPasswordView();

            EnableDisableOKButton();
        }

        private void IPSettingsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores "DHCP" as it is and maps the localized static label to "Static", the value
            // compared in ShowIPStaticView, EnableDisableOKButton and OKButton_Click.
            dialog.wifiIPSetting = dialog.IPSettingsCombo.SelectedItem.ToString();
            if (dialog.wifiIPSetting == Properties.Resources.LABEL_IP_STATIC)
            {
                dialog.wifiIPSetting = "Static";
            }

            ShowIPStaticView();
        }

        // CheckBox
        private void ShowPasswordCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordView();
        }

        private void ShowAdvancedSettingsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Ticking only shows the panel for the current setting. Unticking hides both IP panels
            // and selects DHCP again; if Static was selected, this fires
            // IPSettingsCombo_SelectionChanged, which resets wifiIPSetting to "DHCP" and
            // re-evaluates Join.
            if (dialog.ShowAdvancedSettingsCheckBox.IsChecked.GetValueOrDefault(false) == true)
            {
                dialog.IPSettingsPanel.Visibility = Visibility.Visible;
                ShowIPStaticView();
            }
            else
            {
                dialog.IPSettingsPanel.Visibility = Visibility.Hidden;
                dialog.IPStaticPanel.Visibility = Visibility.Hidden;
                dialog.IPSettingsCombo.SelectedIndex = 0;
            }
        }

        //ChooseFile Button
        private void CACertificateChooseFileButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void UserCertificateChooseFileButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void PrivateKeyChooseFileButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void PACFileChooseFileButton_Click(object sender, RoutedEventArgs e)
        {
        }


        /////////////////////////////////////////
        /// OK/Cancel Button Handler

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // For the two join types this gathers the form, builds the connect request and sends
            // it; every other type just records OK. The window closes with Result OK even when
            // building or sending the request threw, because that exception is only logged.
            switch (dialog.popupWindowType)
            {
                case PopupType.JOIN_WIFI_BY_SSID:
                case PopupType.JOIN_OTHER_NETWORK:
                    // Join by specific network
                    string ssid = dialog.SSIDText.Text;
                    WifiSecurity security = dialog.wifiSecurity;
                    WifiEAP eap = WifiEAP.NONE;
                    WifiPhase2 phase2 = WifiPhase2.NONE;
                    WifiPACProvisioning pac_provisioning = WifiPACProvisioning.NONE;
                    string ca = string.Empty;
                    string usercert = string.Empty;

                    string identity = string.Empty;
                    string identity_anonymous = string.Empty;

                    // Reads the password from whichever control is active, matching
                    // ShowPasswordView.
                    string password = dialog.ShowPasswordCheckBox.IsChecked.GetValueOrDefault(false) == true
                                        ? dialog.PasswordClearText.Text
                                        : dialog.PasswordText.Password;


                    // Advanced Access Point Settings
                    bool auto_connect = dialog.utopiaViewModel.WifiAutoConnect;
                    // dhcp is 1 unless wifiIPSetting is exactly "Static"; a null setting, when the
                    // IP combo was never changed, also gives DHCP with empty address fields.
                    int dhcp = 1;
                    string ipSetting = dialog.wifiIPSetting;
                    string ip_address = string.Empty;
                    string gateway = string.Empty;
                    string subnet_mask = string.Empty;
                    string dns1 = string.Empty;
                    string dns2 = string.Empty;

                    if (ipSetting == "Static")
                    {
                        dhcp = 0;

                        // Static IP Address
                        ip_address = dialog.IPAddressText.Text;
                        gateway = dialog.GatewayText.Text;
                        subnet_mask = dialog.SubnetMaskText.Text;
                        dns1 = dialog.DNS1Text.Text;
                        dns2 = dialog.DNS2Text.Text;
                    }
                    else
                    {
                        dhcp = 1;
                        ipSetting = "DHCP";
                    }

                    // Only EAP collects method, Phase2, PAC, certificate and identity values; WEP,
                    // PSK and NONE send them as NONE or empty.
                    switch (security)
                    {
                        case WifiSecurity.EAP:
                            eap = dialog.wifiEAP;
                            phase2 = GetWifiPhase2();
                            pac_provisioning = GetWifiPACProvisioning();
                            ca = GetWifiCA();
                            usercert = GetWifiClientCert();

                            identity = dialog.UsernameText.Text;
                            identity_anonymous = dialog.AnonymousText.Text;

                            break;
                        case WifiSecurity.WEP:
                            break;
                        case WifiSecurity.PSK:
                            break;
                    }


                    LogTool.LogHelper.Debug("[PopupWindow::OKButton_Click] ssid: " + ssid);
                    LogTool.LogHelper.Debug("[PopupWindow::OKButton_Click] security: " + security + ", eap: " + eap + ", phase2: " + phase2 + 
                                            ", ca: " + ca + ", pac: " + pac_provisioning);
                    LogTool.LogHelper.Debug("[PopupWindow::OKButton_Click] identify: " + identity + ", identify_anonymous: " + identity_anonymous);
                    LogTool.LogHelper.Debug("[PopupWindow::OKButton_Click] ipSetting: " + ipSetting + ", ipAddress: " + ip_address + 
                                        ", gateway: " + gateway + ", subnetMask: " + subnet_mask + ", DNS1: " + dns1 + ", DNS2: " + dns2);


                    try
                    {
                        // The cast and serialization are inside the try, so a target of another
                        // type is logged rather than thrown.
                        var highDevice = (CYDEZOHighEndDevice)dialog.utopiaViewModel.TargetDevice;
                        var connectParam = new WifiConnectParam()
                        {
                            ssid = ssid,
                            securityType = security.ToString(),
                            eapMethod = eap.ToString(),
                            phase2 = phase2.ToString(),
                            caCert = ca,
                            clientCert = usercert,
                            identity = identity,
                            anonymousIdentity = identity_anonymous,
                            password = password,
                            auto_connect = auto_connect,
                            dhcp = dhcp,
                            ip_address = ip_address  ,
                            gateway = gateway,
                            subnet_mask = subnet_mask,
                            dns1 = dns1,
                            dns2 = dns2
                        };
                       
                        var wifiAction = new WifiActionInfo()
                                             {
                                                 wifi_action = "connect",
                                                 wifi_connect_param = connectParam
                                             };
					    
                        // CYDEZOUtopia targets receive the WifiActionInfo JSON through
                        // TrigPutWifi. A target that is neither CYDEZOUtopia nor CYDEZOWhite
                        // matches no branch, and nothing is sent.
                        if (highDevice is CYDEZOUtopia)
                        {
                            var actionStr = JsonConvert.SerializeObject(wifiAction);
                            highDevice.TrigPutWifi(actionStr);
                        }
                        else if (highDevice is CYDEZOWhite)
                        {
                            // For CYDEZOWhite, auto_connect is forced to true whatever the view
                            // model's WifiAutoConnect is, and the action is wrapped in
                            // NetworkWifiActionInfo with network_mode "Wi-Fi" before it goes
                            // through TrigPutNetworkConnect.
                            wifiAction.wifi_connect_param.auto_connect = true;
                            var whiteAction = new NetworkWifiActionInfo()
                                                  {
                                                      network_mode = "Wi-Fi",
                                                      WIFI_SETTINGS = wifiAction
                                                  };
					
                            var actionStr = JsonConvert.SerializeObject(whiteAction);
                            ((CYDEZOWhite)highDevice).TrigPutNetworkConnect(actionStr);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogTool.LogHelper.Error("[PopupWindow::OKButton_Click] Exception Happened. " + ex.Message);
                    }

                    break;
                default:
                    break;
            }

            // Set before Close, so the entry point that is blocked in ShowDialog reads OK.
            this.Result = MessageBoxResult.OK;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel sends nothing, and the caller's Show or Join call returns Cancel.
            this.Result = MessageBoxResult.Cancel;
            this.Close();
        }

        #endregion
    }
}

/*
 * Backs the network settings page for a USB device: it keeps Ethernet, Wi-Fi and 802.1X values as
 * bindable properties, asks the device for its network status, and fills those properties from the
 * JSON reports the device sends back asynchronously. When the page is shown, the view model
 * requests the status at once and then again every 3 seconds through a System.Timers.Timer. Each
 * status report arrives through the device's async-report event and is parsed into the properties.
 * Opening the IPv4 or 802.1X dialog pauses that polling. A cancel message or a successful set
 * report resumes it. Choosing Wi-Fi pauses polling for a 4-second DispatcherTimer delay before it
 * restarts. The TriggerWifiList flag and the shared UtopiaViewModel resolved from SimpleIoc tie
 * the status reports to the Wi-Fi list, which is loaded once per arming.
 */
using System.Collections.Generic;
using System.Linq;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.CommandWpf;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.ViewCommand;
using CalsaLia.Properties;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.Device;
using System.Timers;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    public class NetworkSettingsViewModel : BaseViewModel
    {
        public NetworkSettingsViewModel()
        {
            LogHelper.DebugMethodEnter();

            // Each handler is removed before it is added, so this instance holds a single
            // subscription per message type and never handles one message twice.
            MessengerInstance.Unregister<CurrentUIViewChangedMessage>(this, OnCurrentUIViewChanged);
            MessengerInstance.Register<CurrentUIViewChangedMessage>(this, OnCurrentUIViewChanged);
            MessengerInstance.Unregister<NotificationMessage>(this, OnMvvmNotificationMsgReceived);
            MessengerInstance.Register<NotificationMessage>(this, OnMvvmNotificationMsgReceived);

            // The device manager is a shared singleton. Removing the handler first keeps exactly
            // one subscription from this instance.
            DeviceManager<USBDeviceManager>.GetInstance().DeviceRemovalEvent -= NetworkSettingsViewModel_DeviceRemovalEvent;
            DeviceManager<USBDeviceManager>.GetInstance().DeviceRemovalEvent += NetworkSettingsViewModel_DeviceRemovalEvent;


            PopIPV4Command = new RelayCommand(() =>
            {
                // Periodic polling stops while the dialog is open, and one fresh status read is
                // requested before the dialog appears. Polling resumes on an "IPv4Cancel"
                // notification or on a successful WHITE_NETWORK_IPV4 report.
                StopNetworkStatusTimer();
                ((CYDEZOWhite)TargetDevice).TrigGetNetworkStatus();
                CommonUtils.ShowIPV4Dialog((CYDEZOWhite)TargetDevice);
            });

            PopupEthernet8021xCommand = new RelayCommand(() =>
            {
                // Polling resumes on an "8021xCancel" notification or on a successful
                // WHITE_NETWORK_ETHERNET_8021X report.
                StopNetworkStatusTimer();
                CommonUtils.ShowEthernet8021xDialog();
            });
            // Lets the view restore the default phase-2 choice after the EAP method changes.
            UpdatePhase2 = new RelayCommand(() => UpdatePhase2Selection());

            // Index 1 is the DHCP entry (DataItem "1"). Index 0 of the EAP list is PEAP, so the
            // following call selects MSCHAPV2 as the phase-2 default.
            MethodItem = MethodList[1];
            EthernetEAPMethod = EthernetEAPMethodList[0];
            UpdatePhase2Selection();
            LogHelper.DebugMethodExit();
        }

        /// <summary>
        /// Resets the per-device display state, so values from a previously selected device are not
        /// shown for a new one. It is called from SetDevice(PLCMUSBDevice).
        /// </summary>
        public void CleanValue()
        {
            TriggerWifiList = false;
            WIFI_SSID = string.Empty;


            NetworkStatus = false;
            // Null passes the setter's guard without sending a network-mode request to the device.
            // Only the stored value and the change notification are affected.
            NetworkModeItem = null;

            EthernetIPAddress = string.Empty;
            EthernetSecurityType = null;
            // With a null EAP method, UpdatePhase2Selection leaves Phase2Authentication untouched.
            // This is why phase 2 is cleared explicitly on the next line.
            EthernetEAPMethod = null;
            Phase2Authentication = null;


            Identity = string.Empty;
            AnonymousIdentify = string.Empty;

        }

        /// <summary>
        /// Picks the first phase-2 entry for the current EAP method: MSCHAPV2 for both PEAP and
        /// TTLS. For MD5 or a null method, the current Phase2Authentication is kept as it is.
        /// </summary>
        private void UpdatePhase2Selection()
        {
            if (EthernetEAPMethod != null && EthernetEAPMethod.DataItem == "PEAP")
                Phase2Authentication = Phase2AuthenticationListPEAP[0];
            else if (EthernetEAPMethod != null && EthernetEAPMethod.DataItem == "TTLS")
                Phase2Authentication = Phase2AuthenticationListTTLS[0];
        }

        /// <summary>
        /// The removal event comes from a shared manager and fires for any device. Only a removal
        /// whose serial number matches the target device stops this view model's timers.
        /// </summary>
        private void NetworkSettingsViewModel_DeviceRemovalEvent(object sender, DeviceChangeEventArgs args)
        {
            if (args.CYDEZODevice != null && (this.TargetDevice != null) && args.CYDEZODevice.SerialNumber == this.TargetDevice.SerialNumber)
            {
                StopNetworkStatusTimer();
                StopNetworkStatusLoadingTimer();
            }
        }

        public override void SetDevice(USBDevice device)
        {
            base.SetDevice(device);
        }

        public override void SetDevice(PLCMUSBDevice device)
        {
            // Detaches from the previous device, so its reports no longer update these properties.
            if (TargetDevice != null)
                TargetDevice.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
            base.SetDevice(device);
            // Removing before adding prevents a double subscription when the same device is set
            // again.
            device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
            device.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;
            CleanValue();
        }
        /// <summary>
        /// Runs a one-shot delay: any pending delay is stopped, the single DispatcherTimer is
        /// reused, and the tick handler stops it before starting status polling. For example, a
        /// call with 4000 gives a 4-second pause, then polling every 3 seconds.
        /// </summary>
        public void StartNetworkStatusLoadingTimer(long interval_milliseconds)
        {
            LogHelper.Debug("StartNetworkStatusLoadingTimer, interval_milliseconds: " + interval_milliseconds);
            StopNetworkStatusLoadingTimer();
            if (networkStatusLoadingTimer == null)
            {
                networkStatusLoadingTimer = new DispatcherTimer();
            }
            networkStatusLoadingTimer.Interval = TimeSpan.FromMilliseconds(interval_milliseconds);
            // The timer is reused across calls. Removing the handler first keeps exactly one Tick
            // subscription.
            networkStatusLoadingTimer.Tick -= NetworkStatusLoadingTimer_Tick;
            networkStatusLoadingTimer.Tick += NetworkStatusLoadingTimer_Tick;
            networkStatusLoadingTimer.Start();
        }
        void StopNetworkStatusLoadingTimer()
        {
            networkStatusLoadingTimer?.Stop();
        }
        private void NetworkStatusLoadingTimer_Tick(object sender, EventArgs e)
        {
            LogHelper.Debug("NetworkStatusLoadingTimer_Tick");
            // Stopping on the first tick makes the DispatcherTimer fire only once per start.
            StopNetworkStatusLoadingTimer();
            // Polling starts only for the device type whose status-request method is used by the
            // polling.
            if (TargetDevice is CYDEZOWhite)
                StartNetworkStatusTimer();
        }

        /// <summary>
        /// Creates the 3-second auto-reset timer on first use and attaches its handler only then.
        /// Later calls only restart it if it is stopped, so neither the timer nor its handler is
        /// ever duplicated. No immediate read is made here; callers request one themselves when
        /// needed.
        /// </summary>
        private void StartNetworkStatusTimer()
        {
            LogHelper.DebugMethodEnter();
            if (m_updateNetworkStatusTimer == null)
            {
                m_updateNetworkStatusTimer = new Timer(3000);
                m_updateNetworkStatusTimer.AutoReset = true;
                m_updateNetworkStatusTimer.Elapsed += UpdateNetworkStatusTimer_Elapsed;
                m_updateNetworkStatusTimer.Start();
            }
            else
            {
                if (m_updateNetworkStatusTimer != null && !m_updateNetworkStatusTimer.Enabled)
                {
                    m_updateNetworkStatusTimer.Start();
                }   
            }
            
        }

        private void StopNetworkStatusTimer()
        {
            LogHelper.DebugMethodEnter();

            // Any exception raised while stopping the timer is caught and ignored, so callers can
            // continue their own steps.
            try
            {
                if (m_updateNetworkStatusTimer != null && m_updateNetworkStatusTimer.Enabled)
                {
                    m_updateNetworkStatusTimer.Stop();
                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// The two dialog-cancel notifications and "StartNetworkStatusTimer" all resume polling
        /// with an immediate read. "StopNetworkStatusTimer" pauses it. Any other notification text
        /// is ignored.
        /// </summary>
        private void OnMvvmNotificationMsgReceived(NotificationMessage message)
        {
            switch (message.Notification)
            {
                case "IPv4Cancel":
                case "StartNetworkStatusTimer":
                case "8021xCancel":
                    LogHelper.Debug("Recerived msg is {0}", message.Notification);
                    ((CYDEZOWhite)TargetDevice).TrigGetNetworkStatus();
                    StartNetworkStatusTimer();
                    break;
                case "StopNetworkStatusTimer":
                    LogHelper.Debug($"Recerived stop network status timer msg");
                    StopNetworkStatusTimer();
                    break;
            }
        }

        /// <summary>
        /// Handles three report types. For all of them the header is JSON, and success means
        /// status_code equals the string "200". A non-success status report changes nothing. A
        /// non-success set report only logs, which leaves the dialog open and polling stopped.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if (args.OpCode == OP_CODE.WHITE_NETWORK_STATUS)
            {
                JObject reportHeader = JObject.Parse(args.ReportHeader);
                bool opIsSuccess = (reportHeader.Value<string>("status_code") == "200");

                LogHelper.Debug("ReportBody length: {0}", args.ReportBody?.Length ?? 0);
                if (opIsSuccess)
                {
                    // A successful status report with an empty body leaves every property
                    // unchanged.
                    if (!string.IsNullOrEmpty(args.ReportBody))
                    {
                        var body = JObject.Parse(args.ReportBody);
                        NetworkStatus = body.Value<bool>("network_status");
                        // An unknown or missing network_mode falls back to the "None" entry.
                        // Because "None" is in the list, NetworkModeItem is non-null for the Wi-Fi
                        // check further down.
                        var deviceMode = NetworkModeList.Find(p => p.DataItem == body.Value<string>("network_mode"));
                        // The device's own mode: shown, not sent back to it as the setter does for a choice in the view.
                        Set("NetworkModeItem", ref _networkModeItem, deviceMode == null ? NetworkModeList.Find(p => p.DataItem == "None") : deviceMode);
                        var EthernetIpJ = body.GetValue("IPV4setting");
                        if (EthernetIpJ != null)
                        {
                            // The device reports DHCP as an integer: 1 means DHCP and any other
                            // value means static. The IsEthernetDHCPEnabled setter also moves
                            // MethodItem to the matching entry.
                            IsEthernetDHCPEnabled = EthernetIpJ.Value<int>("dhcp") == 1;
                            MethodItem = IsEthernetDHCPEnabled ? MethodList[1] : MethodList[0];
                            EthernetIPAddress = EthernetIpJ.Value<string>("main_ip_address");
                            // EthernetIPAddress always shows the reported address. The static
                            // field holds it only in static mode. For example, with dhcp 0 and
                            // main_ip_address A, both fields show A; with dhcp 1, only the first
                            // does.
                            EthernetStaticIPAddress = IsEthernetDHCPEnabled ? string.Empty : EthernetIPAddress;
                            EthernetMask = EthernetIpJ.Value<string>("mask");
                            EthernetGateway = EthernetIpJ.Value<string>("gateway");
                            // The DNS values go into the DHCP set or the static set according to
                            // the mode, and the other set is emptied. This way only one set ever
                            // holds reported values.
                            if (IsEthernetDHCPEnabled)
                            {
                                EthernetDHCPDNS1 = EthernetIpJ.Value<string>("dns1");
                                EthernetDHCPDNS2 = EthernetIpJ.Value<string>("dns2");
                                EthernetDHCPDNSDomain = EthernetIpJ.Value<string>("dns_domain");

                                EthernetDNS1 = string.Empty;
                                EthernetDNS2 = string.Empty;
                                EthernetDNSDomain = string.Empty;

                            }
                            else
                            {
                                EthernetDNS1 = EthernetIpJ.Value<string>("dns1");
                                EthernetDNS2 = EthernetIpJ.Value<string>("dns2");
                                EthernetDNSDomain = EthernetIpJ.Value<string>("dns_domain");

                                EthernetDHCPDNS1 = string.Empty;
                                EthernetDHCPDNS2 = string.Empty;
                                EthernetDHCPDNSDomain = string.Empty;
                            }
                        }

                        var J_802_1_x = body.GetValue("Security_802_1_x");
                        if (J_802_1_x != null)
                        {

                            var securityType = J_802_1_x.Value<string>("securityType");
                            // The security type must match a list DataItem exactly, for example
                            // "802.1 x EAP". If nothing matches, the selection becomes null.
                            EthernetSecurityType = EthernetSecurityTypeList.Find(p => p.DataItem.Equals(securityType));
                            var eapMethod = J_802_1_x.Value<string>("eapMethod");
                            EthernetEAPMethod = EthernetEAPMethodList.Find(p => p.DataItem.Equals(eapMethod));
                            // An unknown EAP method falls back to PEAP, and phase 2 is defaulted
                            // to match it.
                            if (EthernetEAPMethod == null)
                            {
                                EthernetEAPMethod = EthernetEAPMethodList[0];
                                UpdatePhase2Selection();
                            }

                            var phase2 = J_802_1_x.Value<string>("phase2");
                            // A phase-2 value is looked up only in the list for the current EAP
                            // method. For MD5, or for an empty or "None" value, the current
                            // selection is kept.
                            if (!string.IsNullOrEmpty(phase2) && phase2 != "None")
                            {
                                if (EthernetEAPMethod.DataItem == "PEAP")
                                    Phase2Authentication = Phase2AuthenticationListPEAP.Find(p => p.DataItem == phase2);
                                else if (EthernetEAPMethod.DataItem == "TTLS")
                                    Phase2Authentication = Phase2AuthenticationListTTLS.Find(p => p.DataItem == phase2);
                            }

                            // A failed lookup is replaced by the method's default. For example,
                            // eapMethod "TTLS" with phase2 "GTC" finds nothing in the TTLS list,
                            // so MSCHAPV2 is selected.
                            if (Phase2Authentication == null)
                            {
                                UpdatePhase2Selection();
                            }


                            AnonymousIdentify = J_802_1_x.Value<string>("anonymousIdentity");
                            CaCert = J_802_1_x.Value<string>("caCert");
                            ClientCert = J_802_1_x.Value<string>("clientCert");
                            Identity = J_802_1_x.Value<string>("identity");
                            PrivateKey = J_802_1_x.Value<string>("privateKey");
                            Dhcp = J_802_1_x.Value<int>("dhcp");
                        }


                        // Every successful status report with a body ends the Wi-Fi connecting
                        // state on the shared view model, whatever mode the device is in.
                        var ViewModel = SimpleIoc.Default.GetInstance<UtopiaViewModel>();
                        ViewModel.WifiConnecting = false;
                        if (NetworkModeItem.DataItem == "Wi-Fi")
                        {
                            var SSIDJ = body.GetValue("getWIFIsetting");
                            if (SSIDJ != null)
                            {
                                WIFI_SSID = SSIDJ.Value<string>("ssid");
                                // WIFI_SSID is an auto-property with no change notification of its
                                // own, so the notification is raised by hand.
                                RaisePropertyChanged(() => WIFI_SSID);
                                var WIFI_IP = SSIDJ.Value<string>("main_ip_address");

                                LogHelper.Debug("NetworkStatus: {0}, ssid: {1}, WIFI_IP: {2}", NetworkStatus, WIFI_SSID, WIFI_IP);
                                ViewModel.WifiEnabled = true;

                                // TriggerWifiList makes the Wi-Fi list load once: the first Wi-Fi
                                // report after arming calls InitWifiSettings and clears the flag.
                                // Later reports only refresh the SSID.
                                if (TriggerWifiList)
                                {
                                    LogHelper.Debug($"TriggerWifiList");
                                    TriggerWifiList = false;
                                    ViewModel.InitWifiSettings();
                                }
                            }
                        }
                    
                        else
                        {
                            // A report in a non-Wi-Fi mode re-arms the flag, so a later switch to
                            // Wi-Fi reloads the Wi-Fi list.
                            TriggerWifiList = true;
                            ViewModel.WifiEnabled = false;

                        }
                    }
                 }
            }
            else if (args.OpCode == OP_CODE.WHITE_NETWORK_IPV4)
            {
                JObject reportHeader = JObject.Parse(args.ReportHeader);
                if (reportHeader.Value<string>("status_code") == "200")
                {
                    // On success the dialog closes, and status is read again at once so the page
                    // shows the applied settings. Polling, which stopped when the dialog opened,
                    // then resumes.
                    CommonUtils.CloseIPV4Dialog((CYDEZOWhite)TargetDevice);

                    ((CYDEZOWhite)TargetDevice).TrigGetNetworkStatus();
                    StartNetworkStatusTimer();
                }
                else
                    LogHelper.Debug($"WHITE_NETWORK_IPV4 set error");
                
            }

            else if (args.OpCode == OP_CODE.WHITE_NETWORK_ETHERNET_8021X)
            {
                JObject reportHeader = JObject.Parse(args.ReportHeader);
                if (reportHeader.Value<string>("status_code") == "200")
                {
                    CommonUtils.CloseEthernet8021xDialog();

                    ((CYDEZOWhite)TargetDevice).TrigGetNetworkStatus();
                    StartNetworkStatusTimer();
                }
                else
                    LogHelper.Debug($"WHITE_NETWORK_ETHERNET_8021X set error");

            }

        }
        /// <summary>
        /// Entering the network page requests status at once, starts polling and arms the Wi-Fi
        /// list load. Leaving any other way stops both timers and disarms it, so no requests are
        /// sent while the page is hidden.
        /// </summary>
        private void OnCurrentUIViewChanged(CurrentUIViewChangedMessage msg)
        {

            if (msg.CurrentPage == PageType.NetworkSettings)
            {
                ((CYDEZOWhite)TargetDevice).TrigGetNetworkStatus();
                StartNetworkStatusTimer();
                TriggerWifiList = true;
            }
            else
            {
                StopNetworkStatusTimer();
                StopNetworkStatusLoadingTimer();
                TriggerWifiList = false;
            }
        }

        /// <summary>
        /// When StartNetworkStatusTimer causes it's notified every 3000 milliseconds
        /// </summary>
        private void UpdateNetworkStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread and can still fire after Stop. The Enabled
            // check drops such late ticks, so no request follows a stop.
            if (m_updateNetworkStatusTimer != null && m_updateNetworkStatusTimer.Enabled)
            {
                ((CYDEZOWhite)TargetDevice).TrigGetNetworkStatus();
            }
        }

        private bool _networkStatus;
        public bool NetworkStatus
        {
            get { return _networkStatus; }
            set
            {
                Set(ref _networkStatus, value);
                RaisePropertyChanged(() => NetworkStatus);
            }
        }

        /// <summary>
        /// The DataItem strings are both the values the device reports in network_mode and the
        /// values sent back in a mode-change request. The "None" entry is the fallback for
        /// unrecognised modes.
        /// </summary>
        private List<ComboBoxDataItem> _networkModeList = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem(Resources.FROM_SELECTION_ETHERNET, "Ethernet"),
            new ComboBoxDataItem(Resources.FROM_SELECTION_WIFI, "Wi-Fi"),
            new ComboBoxDataItem(Resources.LABEL_NONE, "None"),
        };

        public List<ComboBoxDataItem> NetworkModeList
        {
            get { return _networkModeList; }
        }


        /// <summary>
        /// This flag is shared between the page-change handler, the mode setter and the
        /// status-report handler to control the one-time Wi-Fi list load.
        /// </summary>
        public bool TriggerWifiList { get; set; }
        public string WIFI_SSID { get; set; }
        private ComboBoxDataItem _networkModeItem;


        /// <summary>
        /// Only a non-null value that differs from the current one counts as a new choice and is
        /// sent to the device as {"network_mode": DataItem}. For example, choosing Wi-Fi pauses
        /// polling, starts the 4-second delay, marks Wi-Fi as connecting and sends
        /// {"network_mode":"Wi-Fi"}. Device-reported modes bypass this setter and write the field
        /// directly.
        /// </summary>
        public ComboBoxDataItem NetworkModeItem
        {
            get { return _networkModeItem; }
            set
            {
                if (value != null && _networkModeItem != value)
                {
                    var ViewModel = SimpleIoc.Default.GetInstance<UtopiaViewModel>();

                    if (value.DataItem == "Wi-Fi")
                    {
                        StopNetworkStatusTimer();
                        // Polling restarts only after this delay, so status is not read in the
                        // middle of the mode switch.
                        StartNetworkStatusLoadingTimer(4000);
                        ViewModel.WifiConnecting = true;
                        TriggerWifiList = true;
                    }
                    else
                    {
                        ViewModel.WifiConnecting = false;
                        TriggerWifiList = false;
                    }

                    JObject request = new JObject();
                    request.Add("network_mode", value.DataItem);
                    ((CYDEZOWhite)TargetDevice).TrigPutNetworkConnect(request.ToString());

                }


                Set(ref _networkModeItem, value);
                RaisePropertyChanged(() => NetworkModeItem);
            }
        }

        /// <summary>
        /// The DataItem values "0" and "1" correspond to the device's dhcp integer. The constructor
        /// and the status report select entries by index, so index 0 must stay static and index 1
        /// must stay DHCP.
        /// </summary>
        private List<ComboBoxDataItem> _methodList = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem(Resources.LABEL_IP_STATIC, "0"),
            new ComboBoxDataItem(Resources.FORM_ITEM_AUTOMATIC_DHCP, "1"),
        };
        public List<ComboBoxDataItem> MethodList { get { return _methodList; } }

        private ComboBoxDataItem _methodItem;
        public ComboBoxDataItem MethodItem
        {
            get { return _methodItem; }
            set
            {
                Set(ref _methodItem, value);
                RaisePropertyChanged(() => MethodItem);
            }
        }
        /// <summary>
        /// Starts as true to match the DHCP entry the constructor selects.
        /// </summary>
        private bool _isEthernetDHCPEnabled = true;
        public bool IsEthernetDHCPEnabled
        {
            get { return _isEthernetDHCPEnabled; }
            set
            {
                Set(ref _isEthernetDHCPEnabled, value);
                RaisePropertyChanged(() => IsEthernetDHCPEnabled);

                // Keeps the method selection in step with the flag: true selects the "1" entry and
                // false selects the "0" entry.
                MethodItem = value ? MethodList.FirstOrDefault(m => m.DataItem == "1") : MethodList.FirstOrDefault(m => m.DataItem == "0");
            }
        }

        private string _ethernetIPAddress = string.Empty;
        public string EthernetIPAddress
        {
            get { return _ethernetIPAddress; }
            set
            {
                Set(ref _ethernetIPAddress, value);
                RaisePropertyChanged(() => EthernetIPAddress);
            }
        }

        /// <summary>
        /// Holds the reported address only when the device is in static mode. Otherwise it is
        /// empty.
        /// </summary>
        private string _ethernetStaticIPAddress = string.Empty;
        public string EthernetStaticIPAddress
        {
            get { return _ethernetStaticIPAddress; }
            set
            {
                Set(ref _ethernetStaticIPAddress, value);
                RaisePropertyChanged(() => EthernetStaticIPAddress);
            }
        }

        private string _ethernetMask = string.Empty;
        public string EthernetMask
        {
            get { return _ethernetMask; }
            set
            {
                Set(ref _ethernetMask, value);
                RaisePropertyChanged(() => EthernetMask);
            }
        }

        private string _ethernetGateway = string.Empty;
        public string EthernetGateway
        {
            get { return _ethernetGateway; }
            set
            {
                Set(ref _ethernetGateway, value);
                RaisePropertyChanged(() => EthernetGateway);
            }
        }

        /// <summary>
        /// The three EthernetDNS properties hold static-mode DNS values. The status report clears
        /// them whenever the device reports DHCP.
        /// </summary>
        private string _ethernetDNS1 = string.Empty;
        public string EthernetDNS1
        {
            get { return _ethernetDNS1; }
            set
            {
                Set(ref _ethernetDNS1, value);
                RaisePropertyChanged(() => EthernetDNS1);
            }
        }

        private string _ethernetDNS2 = string.Empty;
        public string EthernetDNS2
        {
            get { return _ethernetDNS2; }
            set
            {
                Set(ref _ethernetDNS2, value);
                RaisePropertyChanged(() => EthernetDNS2);
            }
        }

        private string _ethernetDNSDomain = string.Empty;
        public string EthernetDNSDomain
        {
            get { return _ethernetDNSDomain; }
            set
            {
                Set(ref _ethernetDNSDomain, value);
                RaisePropertyChanged(() => EthernetDNSDomain);
            }
        }

        /// <summary>
        /// The three EthernetDHCPDNS properties hold DNS values the device reports while in DHCP
        /// mode. They are cleared in static mode.
        /// </summary>
        private string _ethernetDHCPDNS1 = string.Empty;
        public string EthernetDHCPDNS1
        {
            get { return _ethernetDHCPDNS1; }
            set
            {
                Set(ref _ethernetDHCPDNS1, value);
                RaisePropertyChanged(() => EthernetDHCPDNS1);
            }
        }

        private string _ethernetDHCPDNS2 = string.Empty;
        public string EthernetDHCPDNS2
        {
            get { return _ethernetDHCPDNS2; }
            set
            {
                Set(ref _ethernetDHCPDNS2, value);
                RaisePropertyChanged(() => EthernetDHCPDNS2);
            }
        }

        private string _ethernetDHCPDNSDomain = string.Empty;
        public string EthernetDHCPDNSDomain
        {
            get { return _ethernetDHCPDNSDomain; }
            set
            {
                Set(ref _ethernetDHCPDNSDomain, value);
                RaisePropertyChanged(() => EthernetDHCPDNSDomain);
            }
        }

        public ICommand PopIPV4Command { get; set; }

        /// <summary>
        /// The command object comes from the shared CompanionCommandManager instead of being
        /// created in this class.
        /// </summary>
        public ICommand SetNetworkIPv4Command { get { return CompanionCommandManager.GetInstance().SetNetworkIPv4Command; } }



        /// <summary>
        /// Entries are matched against the device's securityType string with Equals, so the
        /// DataItem text must match the reported string exactly, spaces included.
        /// </summary>
        private List<ComboBoxDataItem> _ethernetSecurityTypeList = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem(Resources.LABEL_NONE, "None"),
            new ComboBoxDataItem("802.1 x EAP", "802.1 x EAP"),
        };
        public List<ComboBoxDataItem> EthernetSecurityTypeList { get { return _ethernetSecurityTypeList; } }

        private ComboBoxDataItem _ethernetSecurityType;
        public ComboBoxDataItem EthernetSecurityType
        {
            get { return _ethernetSecurityType; }
            set
            {
                Set(ref _ethernetSecurityType, value);
                RaisePropertyChanged(() => EthernetSecurityType);
            }
        }

        /// <summary>
        /// Index 0 (PEAP) is the default on construction and the fallback for an unrecognised
        /// eapMethod. MD5 has no phase-2 list, so phase 2 is never defaulted for it.
        /// </summary>
        private List<ComboBoxDataItem> _ethernetEAPMethodList = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem("PEAP", "PEAP"),
            new ComboBoxDataItem("TTLS", "TTLS"),
            new ComboBoxDataItem("MD5", "MD5"),
        };

        public List<ComboBoxDataItem> EthernetEAPMethodList { get { return _ethernetEAPMethodList; } }

        private ComboBoxDataItem _ethernetEAPMethod;
        public ComboBoxDataItem EthernetEAPMethod
        {
            get { return _ethernetEAPMethod; }
            set
            {
                Set(ref _ethernetEAPMethod, value);
                RaisePropertyChanged(() => EthernetEAPMethod);
            }
        }

        /// <summary>
        /// The first entry of each phase-2 list is the default that UpdatePhase2Selection picks.
        /// PEAP offers two choices, while TTLS offers only MSCHAPV2.
        /// </summary>
        private List<ComboBoxDataItem> _phase2AuthenticationListPEAP = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem("MSCHAPV2", "MSCHAPV2"),
            new ComboBoxDataItem("GTC", "GTC"),
        };
        private List<ComboBoxDataItem> _phase2AuthenticationListTTLS = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem("MSCHAPV2", "MSCHAPV2"),
        };

        public List<ComboBoxDataItem> Phase2AuthenticationListPEAP { get { return _phase2AuthenticationListPEAP; } }
        public List<ComboBoxDataItem> Phase2AuthenticationListTTLS { get { return _phase2AuthenticationListTTLS; } }

        private ComboBoxDataItem _phase2Authentication;
        public ComboBoxDataItem Phase2Authentication
        {
            get { return _phase2Authentication; }
            set
            {
                Set(ref _phase2Authentication, value);
                RaisePropertyChanged(() => Phase2Authentication);
            }
        }

        private List<ComboBoxDataItem> _automationPACProvisioningList = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem(Resources.LABEL_NONE, "None"),
            new ComboBoxDataItem(Resources.LABEL_PAC_ANONYMOUS, "Anonymous"),
            new ComboBoxDataItem(Resources.LABEL_PAC_AUTHENTICATED, "Authenticated"),
            new ComboBoxDataItem(Resources.LABEL_PAC_BOTH, "Both"),
        };
        public List<ComboBoxDataItem> AutomationPACProvisioningList { get { return _automationPACProvisioningList; } }

        private ComboBoxDataItem _automationPACProvisioning;
        public ComboBoxDataItem AutomationPACProvisioning
        {
            get { return _automationPACProvisioning; }
            set
            {
                Set(ref _automationPACProvisioning, value);
                RaisePropertyChanged(() => AutomationPACProvisioning);
            }
        }

        private string _anonymousIdentity = string.Empty;
        public string AnonymousIdentity
        {
            get { return _anonymousIdentity; }
            set
            {
                Set(ref _anonymousIdentity, value);
                RaisePropertyChanged(() => AnonymousIdentity);
            }
        }


        /// <summary>
        /// Filled from the caCert field of the Security_802_1_x section of a status report.
        /// </summary>
        private string _caCert = string.Empty;
        public string CaCert
        {
            get { return _caCert; }
            set
            {
                Set(ref _caCert, value);
                RaisePropertyChanged(() => CaCert);
            }
        }

        private string _clientCert = string.Empty;
        public string ClientCert
        {
            get { return _clientCert; }
            set
            {
                Set(ref _clientCert, value);
                RaisePropertyChanged(() => ClientCert);
            }
        }

        private string _eapMethod = string.Empty;
        public string EapMethod
        {
            get { return _eapMethod; }
            set
            {
                Set(ref _eapMethod, value);
                RaisePropertyChanged(() => EapMethod);
            }
        }

        /// <summary>
        /// Filled from the report's identity field and emptied by CleanValue.
        /// </summary>
        private string _identity = string.Empty;
        public string Identity
        {
            get { return _identity; }
            set
            {
                Set(ref _identity, value);
                RaisePropertyChanged(() => Identity);
            }
        }

        /// <summary>
        /// Filled from the privateKey field of the Security_802_1_x section.
        /// </summary>
        private string _privateKey = string.Empty;
        public string PrivateKey
        {
            get { return _privateKey; }
            set
            {
                Set(ref _privateKey, value);
                RaisePropertyChanged(() => PrivateKey);
            }
        }

        private string _securityType = string.Empty;
        public string SecurityType
        {
            get { return _securityType; }
            set
            {
                Set(ref _securityType, value);
                RaisePropertyChanged(() => SecurityType);
            }
        }

        /// <summary>
        /// Taken from the dhcp value inside the Security_802_1_x section. This is separate from the
        /// IPV4setting dhcp flag that drives IsEthernetDHCPEnabled.
        /// </summary>
        private int _dhcp;
        public int Dhcp
        {
            get { return _dhcp; }
            set
            {
                Set(ref _dhcp, value);
                RaisePropertyChanged(() => Dhcp);
            }
        }

        public ICommand PopupEthernet8021xCommand { get; set; }

        /// <summary>
        /// Like the IPv4 set command, this command is supplied by the shared
        /// CompanionCommandManager.
        /// </summary>
        public ICommand PutEthernet8021xCommand { get { return CompanionCommandManager.GetInstance().SetEthernet8021xCommand; } }

        public ICommand UpdatePhase2 { get; set; }

        private List<ComboBoxDataItem> _securityList = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem(Resources.LABEL_NONE, "None"),
            new ComboBoxDataItem("802.1 x EAP", "802.1 x EAP"),
        };
        public List<ComboBoxDataItem> SecurityList { get { return _securityList; } }

        private ComboBoxDataItem _securityItem;
        public ComboBoxDataItem SecurityItem
        {
            get { return _securityItem; }
            set
            {
                Set(ref _securityItem, value);
                RaisePropertyChanged(() => SecurityItem);
            }
        }

        private bool _advancedSettingChecked;
        public bool AdvancedSettingChecked
        {
            get { return _advancedSettingChecked; }
            set
            {
                Set(ref _advancedSettingChecked, value);
                RaisePropertyChanged(() => AdvancedSettingChecked);
            }
        }

        private List<ComboBoxDataItem> _epapMethodList = new List<ComboBoxDataItem>
        {
            new ComboBoxDataItem("PEAP", "PEAP"),
            new ComboBoxDataItem("TLS", "TLS"),
            new ComboBoxDataItem("TTLS", "TTLS"),
            new ComboBoxDataItem("PWD", "PWD"),
        };
        public List<ComboBoxDataItem> EPAPMethodList { get { return _epapMethodList; } }

        private ComboBoxDataItem _epapMethodItem;
        public ComboBoxDataItem EPAPMethodItem
        {
            get { return _epapMethodItem; }
            set
            {
                Set(ref _epapMethodItem, value);
                RaisePropertyChanged(() => EPAPMethodItem);
            }
        }

        private string _ethernetIdentify = string.Empty;
        public string EthernetIdentify
        {
            get { return _ethernetIdentify; }
            set
            {
                Set(ref _ethernetIdentify, value);
                RaisePropertyChanged(() => EthernetIdentify);
            }
        }

        /// <summary>
        /// Filled from the report's anonymousIdentity field and emptied by CleanValue when the
        /// device changes.
        /// </summary>
        private string _anonymousIdentify = string.Empty;
        public string AnonymousIdentify
        {
            get { return _anonymousIdentify; }
            set
            {
                Set(ref _anonymousIdentify, value);
                RaisePropertyChanged(() => AnonymousIdentify);
            }
        }

        //variable
        private Timer m_updateNetworkStatusTimer;
        /// <summary>
        /// A DispatcherTimer raises Tick on the thread that owns its dispatcher. It is created on
        /// first use and then reused for every one-shot delay. The polling timer declared above it
        /// is likewise created once and is only stopped and started after that.
        /// </summary>
        private DispatcherTimer networkStatusLoadingTimer;
    }

}

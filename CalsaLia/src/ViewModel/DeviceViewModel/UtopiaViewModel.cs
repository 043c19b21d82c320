/*
 * Backs the page of a Utopia or White device. It creates the six part view models, passes each of
 * them the device it is given, and listens to that device's replies and notifications. Entering a
 * sub-page (CurrentUIViewChangedMessage) sends GET requests. Their replies come back through
 * Device_OnCYDEZODeviceAsyncInputReport, which sends PUT results to OnPutReply and successful GET
 * bodies to OnGetReply. Those handlers parse the JSON and write it into the parts or into this
 * class's own Wi-Fi and OSD properties. A successful PUT that matches the OOB wizard's current
 * stage also moves the wizard on. The static JSON helpers at the end do the lookups the handlers
 * share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using GalaSoft.MvvmLight.CommandWpf;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.Model;
using CalsaLia.Properties;
using CalsaLia.View.DeviceTemplate;
using CalsaLia.ViewCommand;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    /// <summary>
    /// The page of a high-end device (Utopia or White). It owns the view models of the page's parts,
    /// hands them the device, and turns the device's replies into the state those parts show
    /// where no part reads the reply itself.
    /// </summary>
    public class UtopiaViewModel : BaseViewModel
    {
        #region Fields

        private string _utopiaRegion = string.Empty;
        private string _utopiaName = string.Empty;
        private bool _wifiConnecting;
        private bool _wifiEnabled;
        /// <summary>
        /// Starts true, so the join dialog begins with automatic reconnection on. SetDevice does
        /// not reset it.
        /// </summary>
        private bool _wifiAutoConnect = true;
        /// <summary>
        /// The lists start empty rather than null. Replies and SetDevice replace each list as a
        /// whole instead of changing it, so the setter's change notification is what updates the
        /// view.
        /// </summary>
        private List<WifiSSIDInfo> _wifiSSIDList = new List<WifiSSIDInfo>();
        private List<string> _knownSSIDList = new List<string>();
        private JObject _wifiStatus;
        private bool _osdEnable;

        #endregion

        #region Constructor

        public UtopiaViewModel()
        {
            UtopiaAdmin = new UtopiaAdminViewModel();
            NetworkSettingVM = new NetworkSettingsViewModel();
            OOB = new OOBViewModel();
            AudioMeter = new AudioMeterViewModel();
            CameraControl = new UtopiaCameraControlViewModel();
            DeviceSettings = new DeviceSettingsViewModel();

            // Requests are sent on entering a sub-page rather than in SetDevice, so only the
            // values a page shows are asked for.
            MessengerInstance.Register<CurrentUIViewChangedMessage>(this, OnCurrentUIViewChanged);
        }

        #endregion

        #region Parts of the page

        public UtopiaAdminViewModel UtopiaAdmin { get; private set; }

        public NetworkSettingsViewModel NetworkSettingVM { get; private set; }

        /// <summary>
        /// The out-of-box wizard, shown while the device needs it (NeedOOB is not false).
        /// </summary>
        public OOBViewModel OOB { get; private set; }

        public AudioMeterViewModel AudioMeter { get; private set; }

        public UtopiaCameraControlViewModel CameraControl { get; private set; }

        /// <summary>
        /// The values of the General, Bluetooth, Audio settings and Sign-in pages, as the device replies them.
        /// </summary>
        public DeviceSettingsViewModel DeviceSettings { get; private set; }

        private IEnumerable<BaseViewModel> Parts
        {
            get
            {
                // Builds a new array on each read. Its fixed order is the order in which the parts
                // receive SetDevice.
                return new BaseViewModel[] { UtopiaAdmin, NetworkSettingVM, OOB, AudioMeter, CameraControl, DeviceSettings };
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The country or region chosen on the OOB's Country page.
        /// </summary>
        public string UtopiaRegion
        {
            get
            {
                return _utopiaRegion;
            }
            set
            {
                Set(ref _utopiaRegion, value);
            }
        }

        /// <summary>
        /// The device name typed on the OOB's DeviceName page.
        /// </summary>
        public string UtopiaName
        {
            get
            {
                return _utopiaName;
            }
            set
            {
                Set(ref _utopiaName, value);
            }
        }

        public bool WifiConnecting
        {
            get
            {
                return _wifiConnecting;
            }
            set
            {
                Set(ref _wifiConnecting, value);
            }
        }

        public bool WifiEnabled
        {
            get
            {
                return _wifiEnabled;
            }
            set
            {
                Set(ref _wifiEnabled, value);
            }
        }

        /// <summary>
        /// Whether a joined network is joined again by itself (the join dialog's auto_connect).
        /// </summary>
        public bool WifiAutoConnect
        {
            get
            {
                return _wifiAutoConnect;
            }
            set
            {
                Set(ref _wifiAutoConnect, value);
            }
        }

        /// <summary>
        /// The networks the device sees (its "wifi_available_ssid" reply).
        /// </summary>
        public List<WifiSSIDInfo> WifiSSIDList
        {
            get
            {
                return _wifiSSIDList;
            }
            private set
            {
                Set(ref _wifiSSIDList, value);
            }
        }

        /// <summary>
        /// The networks the device knows (its "wifi_saved_ssid" reply), which ForgetKnownWifiCommand forgets by name.
        /// </summary>
        public List<string> KnownSSIDList
        {
            get
            {
                return _knownSSIDList;
            }
            private set
            {
                Set(ref _knownSSIDList, value);
            }
        }

        /// <summary>
        /// The device's "wifi_status" reply as it came.
        /// </summary>
        public JObject WifiStatus
        {
            get
            {
                return _wifiStatus;
            }
            private set
            {
                Set(ref _wifiStatus, value);
            }
        }

        /// <summary>
        /// Whether the device shows its on-screen display (its "osd" reply).
        /// </summary>
        public bool OSDEnable
        {
            get
            {
                return _osdEnable;
            }
            set
            {
                Set(ref _osdEnable, value);
            }
        }

        /// <summary>
        /// Sends OSDEnable to the device (the OSD check box, once it has set OSDEnable).
        /// </summary>
        public ICommand SetOSDCommand
        {
            get
            {
                // Creates a new command on every read. When TargetDevice is not a
                // CYDEZOHighEndDevice, the command runs and sends nothing.
                return new RelayCommand(() => (TargetDevice as CYDEZOHighEndDevice)?.TrigPutOSD(OSDEnable));
            }
        }

        public ICommand StartAudioTestCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().StartAudioTestCommand;
            }
        }

        #endregion

        #region SetDevice

        public override void SetDevice(PLCMUSBDevice device)
        {
            if (TargetDevice != null)
            {
                // Both handlers are taken off the previous device, so its replies and
                // notifications stop updating this page. Calling SetDevice again with the same
                // device keeps a single subscription of each.
                TargetDevice.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
                TargetDevice.OnCYDEZODeviceNotification -= Device_OnCYDEZODeviceNotification;
            }

            base.SetDevice(device);
            device.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;
            device.OnCYDEZODeviceNotification += Device_OnCYDEZODeviceNotification;

            // The previous device's networks and status are dropped before the new device's
            // replies arrive. WifiEnabled, WifiConnecting and OSDEnable keep their values until a
            // reply overwrites them.
            WifiSSIDList = new List<WifiSSIDInfo>();
            KnownSSIDList = new List<string>();
            WifiStatus = null;

            foreach (BaseViewModel part in Parts)
            {
                // DeviceSettings subscribes its own reply handler here. A settings reply therefore
                // reaches both it and this class, and each reads only the op codes it handles.
                part.SetDevice(device);
            }

            // Whether the OOB is to be shown: asked once per device (the upgrade page and the OOB's end ask again).
            CYDEZOHighEndDevice highEndDevice = device as CYDEZOHighEndDevice;
            // NeedOOB null means the status is not known yet. Once the device has a value, showing
            // it again sends no new request.
            if (highEndDevice != null && !highEndDevice.NeedOOB.HasValue)
            {
                highEndDevice.UpdateOOBStatus();
            }
        }

        public override void SetDevice(USBDevice device)
        {
            // Only activeDevice is set. TargetDevice, the subscriptions and the Wi-Fi lists stay
            // as the last PLCMUSBDevice left them.
            base.SetDevice(device);
            foreach (BaseViewModel part in Parts)
            {
                part.SetDevice(device);
            }
        }

        #endregion

        #region Requests

        /// <summary>
        /// (Re)loads the Wi-Fi list and state of the device.
        /// </summary>
        public void InitWifiSettings()
        {
            // Without a high-end device (none shown yet, or one of another type) nothing is
            // requested.
            CYDEZOHighEndDevice device = TargetDevice as CYDEZOHighEndDevice;
            if (device == null)
            {
                return;
            }

            // Sends three separate requests. OnGetReply handles each reply on its own
            // (UTOPIA_WIFI_AVAILABLE_SSID, UTOPIA_WIFI_STATUS, UTOPIA_WIFI_SAVED_SSID), so the two
            // lists and the status update independently.
            device.TrigGetAvailableSSID();
            device.TrigGetWifiStatus();
            device.TrigGetSavedSSID();
        }

        /// <summary>
        /// Asks for what the page entered shows and no part of it asks for.
        /// </summary>
        private void OnCurrentUIViewChanged(CurrentUIViewChangedMessage msg)
        {
            CYDEZOHighEndDevice device = TargetDevice as CYDEZOHighEndDevice;
            if (device == null)
            {
                return;
            }

            // Pages not listed here send no request from this handler.
            switch (msg.CurrentPage)
            {
                case PageType.Provision:
                    device.TrigGetProvisionServer();
                    break;
                case PageType.CameraTracking:
                    device.TrigGetCameraTracking();
                    // The tracking page shows both the tracking settings and the camera settings,
                    // while the Lab page shows only the camera settings.
                    TrigGetCameraSettings(device);
                    break;
                case PageType.Lab:
                    TrigGetCameraSettings(device);
                    break;
                case PageType.OSD:
                    device.TrigGetOSD();
                    break;
                case PageType.General:
                    device.TrigGetGeneralSettings();
                    break;
                case PageType.Bluetooth:
                    device.TrigGetBluetoothSettings();
                    break;
                case PageType.AudioSettings:
                    device.TrigGetAudioSetting();
                    break;
            }
        }

        /// <summary>
        /// The camera settings beside the tracking (the White has no conversation view and no presenter mode).
        /// </summary>
        private static void TrigGetCameraSettings(CYDEZOHighEndDevice device)
        {
            device.TrigGetMaximumZoom();
            device.TrigGetSmoothTransition();
            // A non-200 reply to either of the last two requests is dropped by
            // Device_OnCYDEZODeviceAsyncInputReport, which leaves the page's current values.
            device.TrigGetConversationView();
            device.TrigGetPresenterMode();
        }

        #endregion

        #region Device replies

        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            try
            {
                // The same status test as the settings part: status_code must read "200", and a
                // header that cannot be parsed throws into the catch below.
                bool succeeded = JObject.Parse(args.ReportHeader).Value<string>("status_code") == "200";
                if (args.OpType == OP_TYPE.UTOPIA_PUT)
                {
                    // PUT replies are passed on even when refused, because the password and
                    // provisioning results record false as well. GET replies are used only when
                    // they succeeded. If args.Device is not a CYDEZOHighEndDevice, device is null
                    // and every device-dependent step is skipped.
                    OnPutReply(args.Device as CYDEZOHighEndDevice, args.OpCode, succeeded);
                }
                else if (args.OpType == OP_TYPE.UTOPIA_GET && succeeded)
                {
                    OnGetReply(args.Device as CYDEZOHighEndDevice, args.OpCode, args.ReportBody);
                }
            }
            catch (Exception e)
            {
                LogHelper.Error("UtopiaViewModel: the reply to {0} {1} could not be read", args.OpType, args.OpCode);
                // Failures in either handler end here. One bad reply is logged, and the code that
                // raised the event sees no exception.
                LogHelper.Exception(e);
            }
        }

        private void OnPutReply(CYDEZOHighEndDevice device, OP_CODE code, bool succeeded)
        {
            switch (code)
            {
                case OP_CODE.UTOPIA_PASSWORD:
                    UtopiaAdmin.PutPasswordSettingResult = succeeded;
                    break;
                case OP_CODE.UTOPIA_PROVISION_SERVER:
                    UtopiaAdmin.PutProvisionSettingResult = succeeded;
                    break;
                case OP_CODE.UTOPIA_CERT_DELETE:
                    if (succeeded && device != null)
                    {
                        // Reloads the certificate list. Its reply arrives as UTOPIA_CERT_INFO and
                        // replaces InstalledCertificates.
                        device.TrigGetInstalledCertificates();
                    }
                    break;
                case OP_CODE.UTOPIA_WIFI:
                case OP_CODE.WHITE_NETWORK_CONNECT:
                    // A network joined or forgotten (a Utopia's "wifi", a White's "network_connect"): the state and lists are shown again.
                    if (succeeded)
                    {
                        InitWifiSettings();
                    }
                    break;
                case OP_CODE.UTOPIA_LOGIN:
                    // The password page shows the simple-password setting (the OOB asks for it itself).
                    if (succeeded && device != null && device.NeedOOB == false)
                    {
                        device.TrigGetSimplePasswordSetting();
                    }
                    break;
            }

            // NeedOOB != false holds for both true and null, so an accepted PUT can advance the
            // wizard even while the OOB status is unknown. For example, at stage Country an
            // accepted UTOPIA_GENERAL_SETTING PUT calls GotoNextStage. A refused PUT, or one for
            // another op code, leaves the stage where it is.
            if (succeeded && device != null && device.NeedOOB != false && IsOOBStepDone(OOB.CurrentStage, code))
            {
                LogHelper.Info("UtopiaViewModel: OOB stage {0} done", OOB.CurrentStage);
                OOB.GotoNextStage();
            }
        }

        /// <summary>
        /// Whether the device's acceptance of this PUT completes this OOB stage.
        /// </summary>
        public static bool IsOOBStepDone(OOBStage stage, OP_CODE code)
        {
            // Country and DeviceName are both completed by a general-settings PUT. Stages not
            // named here return false, so no PUT reply ever completes them.
            switch (stage)
            {
                case OOBStage.SignIn:
                    return code == OP_CODE.UTOPIA_LOGIN;
                case OOBStage.ChangePWD:
                    return code == OP_CODE.UTOPIA_PASSWORD;
                case OOBStage.Country:
                case OOBStage.DeviceName:
                    return code == OP_CODE.UTOPIA_GENERAL_SETTING;
                case OOBStage.Provisioning:
                    return code == OP_CODE.UTOPIA_PROVISION_SERVER;
                default:
                    return false;
            }
        }

        private void OnGetReply(CYDEZOHighEndDevice device, OP_CODE code, string body)
        {
            switch (code)
            {
                case OP_CODE.UTOPIA_PROVISION_SERVER:
                    // While the device needs its OOB, the OOB fills the page itself.
                    if (device != null && device.NeedOOB == false)
                    {
                        UtopiaAdmin.ParseProvisioningSettingResult(body);
                    }
                    break;
                case OP_CODE.UTOPIA_SIMPLE_PASSWORD:
                    SetIfPresent(JObject.Parse(body), "simple_password", v => UtopiaAdmin.EnableSimplePWD = v);
                    break;
                case OP_CODE.UTOPIA_CERT_INFO:
                    // The certificate reply may be a bare array or an object that holds one. If it
                    // has neither, the list becomes empty rather than keeping stale entries.
                    UtopiaAdmin.InstalledCertificates = FindArray(JToken.Parse(body))?.ToObject<List<CertificateInfo>>() ?? new List<CertificateInfo>();
                    break;
                case OP_CODE.WHITE_CA_GET:
                    SetIfPresent(JObject.Parse(body), "enable", v => UtopiaAdmin.ProvisonServerCAValidation = v);
                    break;
                case OP_CODE.UTOPIA_CSR_FILE:
                    SaveCSRFile(body);
                    break;
                case OP_CODE.UTOPIA_WIFI_CA_CERT_DETAIL:
                    // Each certificate-detail op code passes its own type name, which
                    // ShowCertDetail hands on to the dialog.
                    ShowCertDetail("wifiCaCert", body);
                    break;
                case OP_CODE.UTOPIA_WIFI_CLIENT_CERT_DETAIL:
                    ShowCertDetail("wifiClientCert", body);
                    break;
                case OP_CODE.UTOPIA_PROVISION_CLIENT_CERT_DETAIL:
                    ShowCertDetail("provisionClient", body);
                    break;
                case OP_CODE.UTOPIA_PROVISION_SERVER_CERT_DETAIL:
                    ShowCertDetail("provisionServerCa", body);
                    break;
                case OP_CODE.WHITE_MISCELLANEOUS:
                    OnMiscellaneous(JObject.Parse(body));
                    break;
                case OP_CODE.UTOPIA_AUTO_TRACKING:
                    OnCameraTracking(JObject.Parse(body));
                    break;
                case OP_CODE.UTOPIA_MAXIMUM_ZOOM:
                    // The reply's string is matched against the options' DataItem. An unknown
                    // value or a missing key leaves the current selection unchanged.
                    SelectItem(CameraControl.TrackingFrameOptions, JObject.Parse(body).Value<string>("zoom_level"), item => CameraControl.TrackingFrame = item);
                    break;
                case OP_CODE.UTOPIA_SMOOTH_TRANSITION:
                    SelectItem(CameraControl.CameraMovementOptions, JObject.Parse(body).Value<string>("smooth_transition_mode"), item => CameraControl.CameraMovement = item);
                    break;
                case OP_CODE.UTOPIA_CONVERSATION_VIEW:
                    int? conversationView = JObject.Parse(body).Value<int?>("conversation_view_mode");
                    // A missing or null value leaves ConversationView unchanged.
                    if (conversationView.HasValue)
                    {
                        CameraControl.ConversationView = conversationView.Value;
                    }
                    break;
                case OP_CODE.UTOPIA_PRESENTER_MODE:
                    SetIfPresent(JObject.Parse(body), "enable", v => CameraControl.PresenterMode = v);
                    break;
                case OP_CODE.UTOPIA_OSD:
                    SetIfPresent(JObject.Parse(body), "enable", v => OSDEnable = v);
                    break;
                case OP_CODE.WHITE_EXTENSION_FEATURES:
                    JObject features = JObject.Parse(body);
                    SetIfPresent(features, CYDEZOWhite.KEY_SKIN_ENHANCEMENT, v => CameraControl.SkinEnhancementEnable = v);
                    SetIfPresent(features, CYDEZOWhite.KEY_WIDE_DYNAMIC_RANGE, v => CameraControl.WideDynamicRangeEnable = v);
                    SetIfPresent(features, CYDEZOWhite.KEY_PARTICIPANT_COUNT, v => CameraControl.ParticipantCountEnable = v);
                    break;
                case OP_CODE.UTOPIA_WIFI_AVAILABLE_SSID:
                    // As with the certificate list, a reply that holds no array clears the list.
                    WifiSSIDList = FindArray(JToken.Parse(body))?.ToObject<List<WifiSSIDInfo>>() ?? new List<WifiSSIDInfo>();
                    break;
                case OP_CODE.UTOPIA_WIFI_SAVED_SSID:
                    // ReadSSIDNames turns a null array into an empty list, so the known networks
                    // are also cleared when the reply holds none.
                    KnownSSIDList = ReadSSIDNames(FindArray(JToken.Parse(body)));
                    break;
                case OP_CODE.UTOPIA_WIFI_STATUS:
                    // Stored for every device type, although only a Utopia's enable and status
                    // fields are copied into WifiEnabled and WifiConnecting below.
                    WifiStatus = JObject.Parse(body);
                    // A White's Wi-Fi state comes with its network status (NetworkSettingsViewModel).
                    if (device is CYDEZOUtopia)
                    {
                        SetIfPresent(WifiStatus, "enable", v => WifiEnabled = v);
                        // Any status other than exactly "connecting", including a missing one,
                        // sets WifiConnecting to false.
                        WifiConnecting = WifiStatus.Value<string>("status") == "connecting";
                    }
                    break;
            }
        }

        /// <summary>
        /// The device's Wi-Fi changed by itself (a join that completed or failed later): the Wi-Fi page shows it.
        /// </summary>
        private void Device_OnCYDEZODeviceNotification(object sender, PLCMUSBDeviceNotificationEventArgs args)
        {
            // Other notification types are ignored here.
            if (args.NotifyType == NOTIFY_TYPE.UTOPIA_WIFI)
            {
                LogHelper.Info("UtopiaViewModel: Wi-Fi notification");
                InitWifiSettings();
            }
        }

        private void OnMiscellaneous(JObject settings)
        {
            // Each setting is applied only when its key is present with a value, so a reply that
            // carries a subset changes only those settings.
            SetIfPresent(settings, CYDEZOWhite.KEY_USB_INJECTOR, v => UtopiaAdmin.USBInjector = v);
            SetIfPresent(settings, CYDEZOWhite.KEY_COMPATIBLE_MODE, v => UtopiaAdmin.CompatibleMode = v);
            SetIfPresent(settings, CYDEZOWhite.KEY_MICROPHONE_ENABLE, v => UtopiaAdmin.MicrophoneEnable = v);
            SetIfPresent(settings, CYDEZOWhite.KEY_STEREO_AUDIO, v => UtopiaAdmin.StereoAudio = v);
        }

        /// <summary>
        /// The reply of "auto_tracking", in the keys SetCameraTrackingCommand sends:
        /// group_framing false is "off", else talker_tracking tells "speaker" from "group".
        /// </summary>
        private void OnCameraTracking(JObject tracking)
        {
            bool? groupFraming = tracking.Value<bool?>("group_framing");
            if (groupFraming.HasValue)
            {
                // With group_framing true and talker_tracking true the mode is "speaker"; with
                // talker_tracking false or absent it is "group". With group_framing false the mode
                // is "off". Without group_framing the tracking mode stays as it is, but the speed
                // and size below are still applied.
                string mode = groupFraming.Value ? (tracking.Value<bool?>("talker_tracking") == true ? "speaker" : "group") : "off";
                SelectItem(CameraControl.TrackingModeOptions, mode, item => CameraControl.TrackingMode = item);
            }
            SelectItem(CameraControl.TrackingSpeedOptions, tracking.Value<string>("tracking_speed"), item => CameraControl.TrackingSpeed = item);
            SelectItem(CameraControl.FramingSizeOptions, tracking.Value<string>("framing_size"), item => CameraControl.FramingSize = item);
        }

        /// <summary>
        /// Writes the CSR the device made to the file chosen by UtopiaAdminViewModel.GetCSRCommand.
        /// </summary>
        private void SaveCSRFile(string csr)
        {
            string path = UtopiaAdmin.SaveCSRFilePath;
            // No path means no file was chosen for this CSR, so the reply is dropped without a
            // toast.
            if (string.IsNullOrEmpty(path))
            {
                LogHelper.Warn("UtopiaViewModel: a CSR file came with no file to save it to");
                return;
            }

            bool saved = true;
            try
            {
                File.WriteAllText(path, csr);
                LogHelper.Info("UtopiaViewModel: CSR saved to {0}", path);
            }
            catch (Exception e)
            {
                saved = false;
                LogHelper.Error("UtopiaViewModel: the CSR could not be saved to {0}", path);
                LogHelper.Exception(e);
            }
            // The path is cleared after success and failure alike. Each chosen file therefore
            // receives at most one CSR, and a later unrequested reply is dropped by the check
            // above.
            UtopiaAdmin.SaveCSRFilePath = string.Empty;
            // A toast reports the result in both cases.
            MessengerInstance.Send(new ToastWindowPopupMessage(saved, saved ? Resources.LABEL_SETTINGS_SAVESUCCEED : Resources.LABEL_SETTINGS_SAVEFAILED));
        }

        /// <summary>
        /// Shows a certificate's detail under the type name that the delete handler of UtopiaAdminViewModel knows.
        /// </summary>
        private void ShowCertDetail(string certType, string detail)
        {
            // CertDetailInfo is set even when no WPF application exists; in that case no dialog is
            // shown.
            UtopiaAdmin.CertDetailInfo = detail;
            Application application = Application.Current;
            if (application == null)
            {
                return;
            }

            // The dialog is modal: it must not hold the device's report thread.
            application.Dispatcher.BeginInvoke(new Action(() => CertDetailDialog.ShowCertDetailDialog(certType, detail)));
        }

        #endregion

        #region JSON helpers (static: no WPF, no device)

        /// <summary>
        /// A list reply: the array itself, or the first array among the object's values.
        /// </summary>
        public static JArray FindArray(JToken token)
        {
            JArray array = token as JArray;
            if (array != null)
            {
                return array;
            }

            JObject obj = token as JObject;
            // For example, {"items":[...]} returns that array, while {"a":1} or a plain value
            // returns null. Every caller in this class turns that null into an empty list.
            return obj?.Properties().Select(p => p.Value).OfType<JArray>().FirstOrDefault();
        }

        /// <summary>
        /// The names of a saved-networks list, whose items are names or objects with an "ssid".
        /// </summary>
        public static List<string> ReadSSIDNames(JArray array)
        {
            List<string> names = new List<string>();
            if (array == null)
            {
                return names;
            }

            foreach (JToken item in array)
            {
                // For example, ["Office", {"ssid":"Lab"}, {"x":1}] gives Office and Lab. The
                // object without an ssid yields null and is skipped, as an empty name would be.
                string name = item.Type == JTokenType.Object ? item.Value<string>("ssid") : item.ToString();
                if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                }
            }
            return names;
        }

        private static void SetIfPresent(JObject obj, string key, Action<bool> set)
        {
            // A missing key or a JSON null gives null, and nothing is set. A value that cannot be
            // converted to bool throws, and the reply handler's catch logs it.
            bool? value = obj.Value<bool?>(key);
            if (value.HasValue)
            {
                set(value.Value);
            }
        }

        private static void SelectItem(List<ComboBoxDataItem> options, string dataItem, Action<ComboBoxDataItem> select)
        {
            // Find returns the first option whose DataItem equals the string. A null option list,
            // or no matching item, leaves the selection as it is.
            ComboBoxDataItem item = options?.Find(i => i.DataItem == dataItem);
            if (item != null)
            {
                select(item);
            }
        }

        #endregion
    }
}

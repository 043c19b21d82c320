/*
 * View model behind a device's admin pages: provisioning settings, password, restart and reset,
 * rescue from a local .cab firmware file, a few on/off device options, and certificate and CSR
 * management. Commands that change device settings are taken from the CompanionCommandManager
 * singleton. Commands built in the constructor open file dialogs, keep the chosen file or its
 * extracted image, and call Trig* methods on the device. Three outside inputs drive the rest:
 * page-change messages trigger device queries, notification messages request certificate deletion
 * or cancel a rescue, and USB removal of the target device closes its dialogs. Device replies come
 * back through ParseProvisioningSettingResult and the public setters; the page and command
 * handlers dereference TargetDevice unchecked, so SetDevice must run first.
 */
namespace CalsaLia.ViewModel.DeviceViewModel
{
    using GalaSoft.MvvmLight;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Security;
    using System.Windows;
    using System.Windows.Input;
    using Newtonsoft.Json.Linq;
    using GalaSoft.MvvmLight.CommandWpf;
    using Microsoft.Win32;
    using GalaSoft.MvvmLight.Messaging;
    using System.Windows.Controls;
    using CalsaLia.ViewCommand;
    using CalsaLia.Device;
    using CalsaLia.Device.DeviceManagement;
    using CalsaLia.ViewModel.CompanionModel;
    using CalsaLia.Device.DeviceUpgrade;

    using CalsaLia.LogTool;
    using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
    using System.IO;
    using CalsaLia.Device.DeviceUpgrade.WhiteUpgrade;
    using CalsaLia.GlobalConfig;
    using CalsaLia.View.ComponentModel;

  /// <summary>
  /// Implements IDataErrorInfo only to validate the password, through the indexer and the
  /// PasswordExtra property name.
  /// </summary>
  public  class UtopiaAdminViewModel : BaseViewModel, IDataErrorInfo
    {
        private ComboBoxDataItem _provisionMode;
        private ComboBoxDataItem _serverType;
        private List<ComboBoxDataItem> _serverTypeList;
        private bool _putProvisionSettingResult;
        private ushort _DHCPOption;
        private bool _isDHCPOptionValid;
        private bool _putPasswordSettingResult;
        private bool _enableSimplePWD;
        /// <summary>
        /// Read-only copy of the password given to SetPassword; the indexer checks only whether it
        /// is null or empty.
        /// </summary>
        private SecureString password;
        private bool isSaveEnabled;
        /// <summary>
        /// In-memory DFU image taken from the chosen rescue .cab by ConfirmRescueCommand and sent
        /// by RescueCommand. It is cleared on a "CancelRescue" notification, on leaving the Reset
        /// page, and on removal of this device while no upgrade is in progress or failed.
        /// </summary>
        private byte[] m_rescueFileDFUContent;
        private bool _isInvalidFirmwareFile;
        private bool _usbInjector;
        private bool _compatibleMode;
        private bool _microphoneEnable;
        private bool _stereoAudio;

        private byte[] m_certFileContent;
        private bool _provisonServerCAValidation;
        private string _currentSelectedCertTpye = string.Empty;
        private string _certFileFullPath = string.Empty;
        private string _certDetailInfo = string.Empty;

        private string _serverAddress = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private ObservableCollection<ComboBoxDataItem> _provisionModeList = new ObservableCollection<ComboBoxDataItem>();
        private string _rescueFileFullPath = string.Empty;
        private string _rescueFileVersion = string.Empty;
        private List<CertificateInfo> _installedCertificates = new List<CertificateInfo>();
        /// <summary>
        /// Plain public field with no change notification, set by GetCSRCommand only after the user
        /// confirms a save path.
        /// </summary>
        public string SaveCSRFilePath = string.Empty;


        /// <summary>
        /// Fills the lists with just enough for every selection to have a value before any device
        /// is set; SetDevice later rebuilds the provisioning list for the real device.
        /// </summary>
        public UtopiaAdminViewModel() {

            // The list is still empty here, so Insert at 0 just adds "Disable" as the only item,
            // which the next line selects.
            ProvisionModeList.Insert(0, new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_DISABLE, "Disable"));
            ProvisionMode = ProvisionModeList[0];

            // The ServerTypeList getter creates its list lazily on first read, so the default
            // selection is an item of the very list the ComboBox shows.
            ServerType = ServerTypeList[0];
            // Clears the last chosen certificate path first, so the install dialog always opens
            // with no file chosen.
            ShowInstallCertDialog = new RelayCommand(() =>
            {
                CertFileFullPath = string.Empty;
                CommonUtils.ShowInstallCertDialog();
            });

            // Opens a file picker whose filter depends on CurrentSelectedCertType and the device's
            // product type, and stores the chosen path in CertFileFullPath.
            ChooseCertFileCommand = new RelayCommand(() =>
            {
                OpenFileDialog openCertFileDlg = new OpenFileDialog();
                openCertFileDlg.CheckFileExists = true;
                openCertFileDlg.CheckPathExists = true;
                openCertFileDlg.Multiselect = false;
                string filter = ".*";
                string description = "All Files (.*)|*.*";
                // CA and provisioning certificates accept .pem or .crt except on White devices,
                // which accept .pem only. "wifi_client_cert" accepts .p12, and any other type
                // keeps the all-files filter. For example, "provision_server_ca" on a White device
                // gives "*.pem".
                if ((CurrentSelectedCertType == "wifi_ca_cert"
                    || CurrentSelectedCertType == "provision_server_ca"
                    || CurrentSelectedCertType == "provision_pem")
                    && TargetDevice.ProductType != ProductType.White)
                {
                    filter = ".pem, .crt";
                    description = "Cert Files (.pem, .crt)|*.pem; *.crt";
                }
                else if (CurrentSelectedCertType == "wifi_ca_cert"
                    || CurrentSelectedCertType == "provision_server_ca"
                    || CurrentSelectedCertType == "provision_pem")
                {
                    filter = ".pem";
                    description = "Cert Files (.pem)|*.pem";
                }
                else if (CurrentSelectedCertType == "wifi_client_cert")
                {
                    filter = ".p12";
                    description = "P12 Files (.p12)|*.p12";
                }
                openCertFileDlg.DefaultExt = filter;
                openCertFileDlg.Filter = description;
                // A cancelled dialog clears the path, so a file picked earlier is not left
                // selected.
                if (openCertFileDlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    CertFileFullPath = openCertFileDlg.FileName;
                }
                else
                {
                    CertFileFullPath = string.Empty;
                }
            });

            // Extracts every file of the chosen .cab into memory, keeps a valid DFU image and
            // derives its version, then opens the rescue dialog. The dialog opens whether or not a
            // valid image was found; IsInvalidFirmwareFile and RescueFileVersion carry the
            // outcome.
            ConfirmRescueCommand = new RelayCommand(() => {
                // Reset first, so an image from an earlier cab is never reused when this cab holds
                // no valid one.
                m_rescueFileDFUContent = null;
                using (CabExtractor cab = new CabExtractor(RescueFileFullPath))
                {
                    // Called once per extracted file. Each valid file replaces the kept image and
                    // its version. An invalid file marks the choice invalid only while no valid
                    // file has been seen, so an invalid entry after a valid one changes nothing.
                    cab.ExtractCabFilesToMemory((data, fileName) => {
                        string errorInfo = string.Empty;
                        if (data != null && DfuFile.IsValidExternDFUFile(data, out errorInfo))
                        {
                            m_rescueFileDFUContent = data;
                            IsInvalidFirmwareFile = false;
                            string os = string.Empty, osver = string.Empty;
                            DfuFile.GetWhiteFirmwareFileInfo(data, out os, out osver);

                            // The OS version must have exactly four dot-separated parts; otherwise
                            // RescueFileVersion keeps its previous value.
                            string[] vers = osver.Split(new char[] { '.' });
                            if (vers != null && vers.Count() == 4)
                            {
                                int sw1 = int.Parse(vers[0]);
                                int sw2 = int.Parse(vers[1]);
                                int sw3 = int.Parse(vers[2]);
                                int sw4 = int.Parse(vers[3]);

                                RescueFileVersion = string.Format("V{0}.{1}.{2}-{3:D6}", sw1, sw2, sw3, sw4);

                            }
                        }
                        else if (m_rescueFileDFUContent == null)
                        {
                            // Clearing the path also raises RescueFileName, which shows "Invalid
                            // File" because the flag is checked first.
                            IsInvalidFirmwareFile = true;
                            RescueFileFullPath = string.Empty;
                            RescueFileVersion = string.Empty;
                        }

                    });
                }

                CommonUtils.ShowRescueDialog();
            });
            // Sends the image kept by ConfirmRescueCommand to the device; it assumes the target is
            // a CYDEZOWhite.
            RescueCommand = new RelayCommand(() => {

                (TargetDevice as CYDEZOWhite).TrigRescueFromLocal(m_rescueFileDFUContent);

            });
            // Picks a rescue .cab and checks its signature before the path is kept. If the last
            // upgrade finished, the device is first asked to check for new firmware.
            ChooseRescueFileCommand = new RelayCommand(() => {

                if (TargetDevice.upgrader.CurrentUpgradeStage == FirmwareUpgradeState.UpgradeDone)
                {
                    TargetDevice.CheckIfHasNewFirmware();
                }
                OpenFileDialog openCabFileDlg = new OpenFileDialog();
                openCabFileDlg.CheckFileExists = true;
                openCabFileDlg.CheckPathExists = true;
                openCabFileDlg.DefaultExt = ".cab";
                openCabFileDlg.Filter = "Cab File (.cab)|*.cab";
                openCabFileDlg.Multiselect = false;
                if (openCabFileDlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    RescueFileFullPath = openCabFileDlg.FileName;
                   

                    // The path is assigned before the check so the check reads the chosen file,
                    // then the next line clears it if the signature fails. RescueFileName then
                    // shows "Invalid File" rather than the file name.
                    IsInvalidFirmwareFile = !FileUtil.CheckDrataviaFileSignature(RescueFileFullPath);
                    
                    RescueFileFullPath =  IsInvalidFirmwareFile ? string.Empty : openCabFileDlg.FileName;
                }
                else
                {
                    // On cancel, both the flag and the path are reset, so the label returns to the
                    // no-file-chosen text.
                    IsInvalidFirmwareFile = false;
                    RescueFileFullPath = string.Empty;
                }
               
                
            });

            ShowCreateCSRDialog = new RelayCommand(() => {
                CommonUtils.ShowCreateCSRDialog();
            });

            // Asks the user where to save the device's CSR, proposing the device name as the file
            // name. Only after a path is confirmed is it stored in SaveCSRFilePath and the device
            // asked for the CSR.
            GetCSRCommand = new RelayCommand(() => {
                SaveFileDialog saveCSRFileDlg = new SaveFileDialog();
                saveCSRFileDlg.DefaultExt = ".csr";
                saveCSRFileDlg.Filter = "CSR File (.csr)|*.csr";
                saveCSRFileDlg.FileName = TargetDevice.Name;
                if (saveCSRFileDlg.ShowDialog(Application.Current.MainWindow) == true) {
                    SaveCSRFilePath = saveCSRFileDlg.FileName;
                    (TargetDevice as CYDEZOHighEndDevice).TrigGetCSRFile();
                }
            });

            // Maps a UI certificate key to the name the device uses for that detail request. For
            // example, "wifiCaCert" becomes "wifi_server_detail".
            ShowCertDetail = new RelayCommand<string>(type =>
            {
                LogHelper.Debug(type);
                string detailType = string.Empty;
                switch (type)
                {
                    case "wifiClientCert":
                        detailType = "wifi_client_detail";
                        break;
                    case "wifiCaCert":
                        detailType = "wifi_server_detail";
                        break;
                    case "provisionClient":
                        detailType = "provision_client_detail";
                        break;
                    case "provisionServerCa":
                        detailType = "provision_server_detail";
                        break;
                }
                // An unrecognised key leaves detailType empty, so no request is sent.
                if (!string.IsNullOrEmpty(detailType))
                {

                    (TargetDevice as CYDEZOHighEndDevice).TrigGetCertDetail(detailType);
                }
            });

            // Listens for USB removals from the shared device manager; the handler filters them
            // down to this view model's own device.
            DeviceManager<USBDeviceManager>.GetInstance().DeviceRemovalEvent += new OnDeviceChangedEvent(UtopiaAdminViewModel_DeviceRemovalEvent);
            // Receives commands from views as plain strings: certificate deletion keys and
            // "CancelRescue".
            MessengerInstance.Register<NotificationMessage>(this, OnMvvmNotificationMsgReceived);
            // Page navigation drives the device queries; see OnCurrentUIViewChanged.
            MessengerInstance.Register<CurrentUIViewChangedMessage>(this, OnCurrentUIViewChanged);

        }


        /// <summary>
        /// Drops rescue state when leaving the Reset page, then fetches from the device whatever
        /// the newly shown page needs.
        /// </summary>
        private void OnCurrentUIViewChanged(CurrentUIViewChangedMessage msg)
        {
            if(msg.PreviousPage == PageType.Reset)
            {
                m_rescueFileDFUContent = null;
                RescueFileFullPath = string.Empty;
                IsInvalidFirmwareFile = false;
            }

            switch (msg.CurrentPage)
            {
                case PageType.Provision:
                    if (TargetDevice.ProductType == ProductType.White ||
                           TargetDevice.ProductType == ProductType.Utopia)
                    {
                        // "Auto" is added only if it is missing, so returning to the Provision
                        // page does not add a duplicate.
                        var item = ProvisionModeList.FirstOrDefault((i) =>
                        {
                            return i.DataItem == "Auto";
                        });

                        if (item == null)
                        {
                            // Auto mode needs a CYDEZOUtopia, or a CYDEZOWhite that passes the
                            // "1.3" ability check. Added here, it goes to the end of the list,
                            // after Manual, whereas InitializeProvisioningModeList places it
                            // between Disable and Manual.
                            if (TargetDevice is CYDEZOUtopia || ( TargetDevice is CYDEZOWhite && VersionUtil.CheckDeviceAbilityLevel(TargetDevice as PLCMUSBDFUCompatibleDevice, "1.3")))
                                ProvisionModeList.Add(new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_AUTO, "Auto"));
                        }
                    }

                    break;
                case PageType.Certificates:
                    // Utopia devices, and White devices passing the "1.3" ability check, report
                    // their installed certificates; any other device is asked only for its
                    // server-certificate validation setting.
                    if (TargetDevice.ProductType == ProductType.Utopia || (TargetDevice.ProductType == ProductType.White && VersionUtil.CheckDeviceAbilityLevel((TargetDevice as PLCMUSBDFUCompatibleDevice), "1.3")))
                    {
                        (TargetDevice as CYDEZOHighEndDevice).TrigGetInstalledCertificates();
                    }
                    else
                    {
                        (TargetDevice as CYDEZOHighEndDevice).TrigGetServerCertValidation();
                    }
                    break;
                case PageType.Miscellaneous:
                    // Only White devices are asked for the miscellaneous settings.
                    if (TargetDevice.ProductType == ProductType.White)
                    {
                        (TargetDevice as CYDEZOWhite).TrigGetMiscellaneous();
                    }
                    break;
            }


        }
        /// <summary>
        /// The four certificate keys go to the device unchanged as the delete target;
        /// "CancelRescue" only discards the extracted image, and any other notification is ignored.
        /// </summary>
        private void OnMvvmNotificationMsgReceived(NotificationMessage message)
        {
            switch (message.Notification)
            {
                case "wifiCaCert":
                case "wifiClientCert":
                case "provisionClient":
                case "provisionServerCa":
                    (TargetDevice as CYDEZOHighEndDevice).TrigPutCertDelete(message.Notification);
                    break;
                case "CancelRescue":
                    m_rescueFileDFUContent = null;
                    break;
            }
        }
        /// <summary>
        /// Reacts only when the removed device has the same serial number as TargetDevice. If any
        /// of the removed device, the target or its upgrader is null, nothing happens.
        /// </summary>
        void UtopiaAdminViewModel_DeviceRemovalEvent(object sender, CalsaLia.Device.DeviceEventArgs.DeviceChangeEventArgs args)
        {

            if(args.CYDEZODevice == null || TargetDevice == null || TargetDevice.upgrader == null)
            {
                return;
            }
            else if (args.CYDEZODevice.SerialNumber == TargetDevice.SerialNumber
                && TargetDevice.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeInProgress
                && TargetDevice.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeError)
            {
                CommonUtils.CloseRescueDialog();
                m_rescueFileDFUContent = null;
            }

            // Certificate, CSR and password dialogs close on any removal of this device, whatever
            // the upgrade stage.
            if(args.CYDEZODevice.SerialNumber == TargetDevice.SerialNumber)
            {
                CommonUtils.CloseCreateCSRDialog();
                CommonUtils.CloseFetchCSRFileDialog();

                CommonUtils.CloseInstallCertDialog();
                CommonUtils.CloseInputPWDDialog();
                CommonUtils.CloseInstallCertResultDialog();
                CommonUtils.CloseCertDetailDialog();
            }

        }

        public override void SetDevice(USBDevice device)
        {
            base.SetDevice(device);

        }
        /// <summary>
        /// Rebuilds device-dependent lists on the UI dispatcher, because ProvisionModeList is an
        /// ObservableCollection bound to the view. Invoke is synchronous, so the lists are ready
        /// when SetDevice returns.
        /// </summary>
        public override void SetDevice(PLCMUSBDevice device)
        {
            base.SetDevice(device);
            Application.Current.Dispatcher.Invoke(() =>
            {
               
                InitializeProvisioningModeList();
                InstallCertificateTypeList?.Clear();
               
                // Every device gets the two provisioning certificate types; the WiFi types below
                // are added only for Utopia.
                InstallCertificateTypeList = new List<ComboBoxDataItem>() {

                            new ComboBoxDataItem(Properties.Resources.FORM_ITEM_PROVISION_CLIENT_CERT,"provision_pem"),
                            new ComboBoxDataItem(Properties.Resources.FORM_ITEM_PROVISION_SERVER_CERT,"provision_server_ca"),

                        };
                // Returns from the dispatcher lambda only, skipping the two WiFi entries for
                // non-Utopia devices.
                if (TargetDevice.ProductType != ProductType.Utopia)
                {
                    return;

                }
                InstallCertificateTypeList.Add(new ComboBoxDataItem(Properties.Resources.FORM_ITEM_WIFI_CA_CERT, "wifi_ca_cert"));
                InstallCertificateTypeList.Add(new ComboBoxDataItem(Properties.Resources.FORM_ITEM_WIFI_USER_CERT, "wifi_client_cert"));
                
            });
        }

        /// <summary>
        /// Rebuilds the list in the order Disable, Auto, Manual, then selects Disable. Example: a
        /// Utopia gets all three, while a White device failing the "1.3" check gets only Disable
        /// and Manual.
        /// </summary>
        public void InitializeProvisioningModeList()
        {
            ProvisionModeList.Clear();
            ProvisionModeList.Add(new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_DISABLE, "Disable"));
            if (TargetDevice is CYDEZOUtopia || (TargetDevice is CYDEZOWhite && VersionUtil.CheckDeviceAbilityLevel(TargetDevice as PLCMUSBDFUCompatibleDevice, "1.3")))
                ProvisionModeList.Add(new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_AUTO, "Auto"));
            ProvisionModeList.Add(new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_MANUAL, "Manual"));

            ProvisionMode = ProvisionModeList[0];

        }


        /// <summary>
        /// Reads the "provision_server_info" object from the device's JSON reply and copies its
        /// mode, server type, URL, user name and DHCP option into the bound properties.
        /// </summary>
        public void ParseProvisioningSettingResult(string result)
        {
            try
            {

                JToken token = JObject.Parse(result).GetValue("provision_server_info");

                string modeString = token.Value<string>("provision_mode");

                // A mode not found in ProvisionModeList leaves ProvisionMode at its previous
                // value; a missing or empty mode selects the first item, Disable.
                if (!string.IsNullOrEmpty(modeString))
                {
                    foreach (ComboBoxDataItem item in ProvisionModeList)
                    {
                        if (item.DataItem == modeString)
                        {
                            ProvisionMode = item;
                            break;
                        }
                    }
                    
                }
                else
                {
                    ProvisionMode = ProvisionModeList[0];
                }

                string type = token.Value<string>("provision_server_type");

                if (!string.IsNullOrEmpty(type))
                {
                    // Matches by DataItem, so the device must report "cloud", "https" or "ftps" to
                    // select one of the three entries.
                    ServerType = ServerTypeList.Find(p => p.DataItem == type);
                }
                else
                {
                    ServerType = ServerTypeList[0];
                }

                // Cleared first, so the URL and user name are filled only for Manual mode and
                // otherwise show empty.
                Username = string.Empty;
                ServerAddress = string.Empty;

                if (ProvisionMode.DataItem == "Manual")
                {
                    ServerAddress = token.Value<string>("provision_server_url");
                    Username = token.Value<string>("provision_username");
                   
                }

                // A missing or empty option falls back to 160. Either way the DHCPOption setter
                // recomputes IsDHCPOptionValid.
                if (string.IsNullOrEmpty(token.Value<string>("provision_dhcp_opt")))
                {

                    DHCPOption = 160;
                }
                else
                {
                    DHCPOption = token.Value<ushort>("provision_dhcp_opt");
                }

            }
            catch (Exception ex)
            {
                // Any parse failure is only logged. Properties already assigned in the try block
                // keep their new values, and the rest keep their old ones.
                LogHelper.Warn("Provisioning URL in device_info parse failed");
                LogHelper.Warn("result");
                LogHelper.Exception(ex);
            }

        }
         

        public ICommand SetProvisionSettingsCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetProvisioningCommand;
            }
        }

        /// <summary>
        /// Same pattern for each setter below: Set stores the value and raises PropertyChanged only
        /// if it changed, then RaisePropertyChanged raises it again. Bindings are therefore
        /// notified even when the new value equals the old.
        /// </summary>
        public string ServerAddress
        {
            get
            {
                return _serverAddress;
            }
            set
            {
                base.Set(() => ServerAddress, ref _serverAddress, value, false);
                RaisePropertyChanged(() => ServerAddress);
            }
        }

        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                base.Set(() => Username, ref _username, value, false);
                RaisePropertyChanged(() => Username);
            }
        }
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                base.Set(() => Password, ref _password, value, false);
                RaisePropertyChanged(() => Password);
            }
        }

        public ComboBoxDataItem ProvisionMode
        {
            get
            {
                return _provisionMode;
            }
            set
            {
                base.Set(() => ProvisionMode, ref _provisionMode, value, false);
                RaisePropertyChanged(() => ProvisionMode);
            }
        }

        public ObservableCollection<ComboBoxDataItem> ProvisionModeList
        {
            get
            {
                return _provisionModeList;
            }
            set
            {
                base.Set(() => ProvisionModeList, ref _provisionModeList, value, false);
                RaisePropertyChanged(() => ProvisionModeList);
            }
        }

        public ComboBoxDataItem ServerType
        {
            get
            {
                return _serverType;
            }
            set
            {
                base.Set(() => ServerType, ref _serverType, value, false);
                RaisePropertyChanged(() => ServerType);
            }
        }

        /// <summary>
        /// The list is created on first read and cached, so each read returns the same items; the
        /// cloud item is first and serves as the default.
        /// </summary>
        public List<ComboBoxDataItem> ServerTypeList
        {
            get
            {
                // One list: a ComboBox shows ServerType only if it is one of the items it lists.
                return _serverTypeList ?? (_serverTypeList = new List<ComboBoxDataItem>() {
                                new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_CLOUD,"cloud"),
                                new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_HTTPS,"https"),
                                new ComboBoxDataItem(Properties.Resources.FORM_SELECTION_FTPS,"ftps"),

                        });
            }
        }

        public bool PutProvisionSettingResult
        {
            get
            {
                return _putProvisionSettingResult;
            }
            set
            {
                base.Set(() => PutProvisionSettingResult, ref _putProvisionSettingResult, value, false);
                RaisePropertyChanged(() => PutProvisionSettingResult);
            }
        }

        /// <summary>
        /// Every assignment also recomputes IsDHCPOptionValid for the range 140 to 255 inclusive.
        /// For example, 160 is valid, while 100 or 256 are not.
        /// </summary>
        public ushort DHCPOption
        {
            get
            {
                return _DHCPOption;
            }
            set
            {
                base.Set(() => DHCPOption, ref _DHCPOption, value, false);
                RaisePropertyChanged(() => DHCPOption);
                IsDHCPOptionValid = (140 <= _DHCPOption && _DHCPOption <= 255);
            }
        }

        public bool IsDHCPOptionValid
        {
            get
            {
                return _isDHCPOptionValid;
            }
            set
            {
                base.Set(() => IsDHCPOptionValid, ref _isDHCPOptionValid, value, false);
                RaisePropertyChanged(() => IsDHCPOptionValid);
            }
        }

        public bool PutPasswordSettingResult
        {
            get
            {
                return _putPasswordSettingResult;
            }
            set
            {
                base.Set(() => PutPasswordSettingResult, ref _putPasswordSettingResult, value, false);
                RaisePropertyChanged(() => PutPasswordSettingResult);
            }
        }

        public bool EnableSimplePWD
        {
            get
            {
                return _enableSimplePWD;
            }
            set
            {
                base.Set(() => EnableSimplePWD, ref _enableSimplePWD, value, false);
                RaisePropertyChanged(() => EnableSimplePWD);
            }
        }

        public ICommand SetEnableSimplePasswordCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().EnableSimplePasswordCommand;
            }
        }

        public ICommand SetUtopiaPasswordCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetPasswordCommand;
            }
        }

        /// <summary>
        /// Keeps a read-only copy rather than the caller's SecureString. Raising PasswordExtra
        /// makes WPF re-read the indexer, so the validation message updates.
        /// </summary>
        public void SetPassword (SecureString pwd)
        {
            password = pwd.Copy();
            password.MakeReadOnly();

            RaisePropertyChanged("PasswordExtra");
        }
        /// <summary>
        /// Its value is constant; it matters only as the property name the indexer validates.
        /// </summary>
        public bool PasswordExtra 
        {
            get {
                return false;
            }
        }
        public string Error
        {
            get { return "Password is too short"; }
        }

        /// <summary>
        /// Gives an error only for "PasswordExtra", and only when no password is stored or it is
        /// empty; every other name returns null, meaning valid.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if ("PasswordExtra" == propertyName)
                {
                    if (password == null || password.Length == 0)
                    {
                        return "Password is too short";
                    }
                }
                return null;
            }
        }

        public bool IsSaveEnabled
        {
            get { return isSaveEnabled; }
            set
            {
                base.Set(() => IsSaveEnabled, ref isSaveEnabled, value, false);
                RaisePropertyChanged(() => IsSaveEnabled);
            }
        }

        /// <summary>
        /// Order of precedence: the invalid-file text, then the chosen file's name, then the
        /// no-file-chosen text.
        /// </summary>
        public string RescueFileName
        {
            get
            {
                if (IsInvalidFirmwareFile)
                {
                    return "Invalid File";
                }
                if (!string.IsNullOrEmpty(RescueFileFullPath))
                {
                    return System.IO.Path.GetFileName(RescueFileFullPath);
                }
                else
                {
                    return Properties.Resources.LABEL_TIP_NO_FILE_CHOSEN;
                }
            }


        }

        /// <summary>
        /// Also raises RescueFileName, since that label is computed from this path.
        /// </summary>
        public string RescueFileFullPath
        {
            get
            {
                return _rescueFileFullPath;
            }
            set
            {
                base.Set(() => RescueFileFullPath, ref _rescueFileFullPath, value, false);
                RaisePropertyChanged(() => RescueFileFullPath);
                RaisePropertyChanged(() => RescueFileName);
            }
        }

        public string RescueFileVersion
        {
            get
            {
                return _rescueFileVersion;
            }
            set
            {
                base.Set(() => RescueFileVersion, ref _rescueFileVersion, value, false);
                RaisePropertyChanged(() => RescueFileVersion);
            }
        }


        public bool IsInvalidFirmwareFile
        {
            get
            {
                return _isInvalidFirmwareFile;
            }
            set
            {
                base.Set(() => IsInvalidFirmwareFile, ref _isInvalidFirmwareFile, value, false);
                RaisePropertyChanged(() => IsInvalidFirmwareFile);
            }
        }

        /// <summary>
        /// Each read builds a new command bound to the current TargetDevice, so a view binding made
        /// after SetDevice targets the current device.
        /// </summary>
        public ICommand SetUtopiaRestartCommand
        {
            get
            {
                return new SetUtopiaRestartCommand(TargetDevice, false);
            }
        }
        /// <summary>
        /// Same as SetUtopiaRestartCommand: a new command for the current TargetDevice on each
        /// read.
        /// </summary>
        public ICommand SetUtopiaResetCommand {
            get
            {
                return new SetUtopiaResetCommand(TargetDevice);
            }
        }

        public ICommand ConfirmRescueCommand { get; set; }
        public ICommand RescueCommand { get; set; }

        public ICommand ChooseRescueFileCommand { get; set; }

        public bool USBInjector
        {
            get
            {
                return _usbInjector;
            }
            set
            {
                base.Set(() => USBInjector, ref _usbInjector, value, false);
                RaisePropertyChanged(() => USBInjector);
            }
        }

        public bool CompatibleMode
        {
            get
            {
                return _compatibleMode;
            }
            set
            {
                base.Set(() => CompatibleMode, ref _compatibleMode, value, false);
                RaisePropertyChanged(() => CompatibleMode);
            }
        }

        public ICommand SetMiscellaneous
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetMiscellaneousCommand;
            }
        }

        public bool MicrophoneEnable
        {
            get
            {
                return _microphoneEnable;
            }
            set
            {
                base.Set(() => MicrophoneEnable, ref _microphoneEnable, value, false);
                RaisePropertyChanged(() => MicrophoneEnable);
            }
        }

        public ICommand SetMicrophoneEnable
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetMicrophoneEnableCommand;
            }
        }

        public bool StereoAudio
        {
            get
            {
                return _stereoAudio;
            }
            set
            {
                base.Set(() => StereoAudio, ref _stereoAudio, value, false);
                RaisePropertyChanged(() => StereoAudio);
            }
        }

        public ICommand SetStereoAudio
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetStereoAudioCommand;
            }
        }

        #region ADVANCED SECURITY SETTINGS

        /// <summary>
        /// Filled by SetDevice; it is an auto-property, so replacing the list raises no change
        /// notification.
        /// </summary>
        public List<ComboBoxDataItem> InstallCertificateTypeList { get; set; }

        /// <summary>
        /// List of installed certificates for the Certificates page, whose content is requested
        /// from Utopia and capable White devices on navigation.
        /// </summary>
        public List<CertificateInfo> InstalledCertificates
        {
            get
            {
                return _installedCertificates;
            }
            set
            {
                base.Set(() => InstalledCertificates, ref _installedCertificates, value, false);
                RaisePropertyChanged(() => InstalledCertificates);
            }
        }

        public RelayCommand ShowCreateCSRDialog { get; set; }
        public RelayCommand ShowInstallCertDialog { get; set; }
        public ICommand CreateCSRCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetCreateCSRCommand;
            }
        }

        public RelayCommand GetCSRCommand { get; set; }
 
        public ICommand ChooseCertFileCommand { get; set; }
        public ICommand InstallCertFileCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().InstallCertFileCommand;
            }
        }

        public ICommand PutWifiClientCertPWD
        {
            get
            {
                return CompanionCommandManager.GetInstance().PutWiFiClientCertPWDCommand;
            }
        }

        public ICommand DeleteCertCommand { get; }

        public RelayCommand<string> ShowCertDetail { get; set; }
        #endregion

        public ICommand SetProvisionServerCAValidation
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetProvisionServerCAValidationCommand;
            }
        }

        /// <summary>
        /// ChooseCertFileCommand reads this value to pick its file filter. The setter only calls
        /// Set, so it notifies just when the value changes.
        /// </summary>
        public string CurrentSelectedCertType
        {
            get
            {
                return _currentSelectedCertTpye;
            }
            set
            {
                base.Set(() => CurrentSelectedCertType, ref _currentSelectedCertTpye, value, false);
                
            }
        }
        public bool ProvisonServerCAValidation
        {
            get
            {
                return _provisonServerCAValidation;
            }
            set
            {
                base.Set(() => ProvisonServerCAValidation, ref _provisonServerCAValidation, value, false);
                RaisePropertyChanged(() => ProvisonServerCAValidation);
            }
        }
        /// <summary>
        /// Shows the chosen certificate's file name, or the no-file-chosen text when the path is
        /// empty.
        /// </summary>
        public string CertFileName
        {
            get
            {
                if (!string.IsNullOrEmpty(CertFileFullPath))
                {
                    return System.IO.Path.GetFileName(CertFileFullPath);
                }
                else
                {
                    return Properties.Resources.LABEL_TIP_NO_FILE_CHOSEN;
                }

            }
        }

        /// <summary>
        /// Also raises CertFileName, since that label is computed from this path.
        /// </summary>
        public string CertFileFullPath
        {
            get
            {
                return _certFileFullPath;
            }
            set
            {
                base.Set(() => CertFileFullPath, ref _certFileFullPath, value, false);
                RaisePropertyChanged(() => CertFileFullPath);
                RaisePropertyChanged(() => CertFileName);
            }
        }

        /// <summary>
        /// Holds the certificate detail text shown to the user, filled from outside this class.
        /// </summary>
        public string CertDetailInfo
        {
            get
            {
                return _certDetailInfo;
            }
            set
            {
                base.Set(() => CertDetailInfo, ref _certDetailInfo, value, false);
                RaisePropertyChanged(() => CertDetailInfo);
            }
        }
    }
}

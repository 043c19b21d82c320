/*
 * Drives a step-by-step out-of-box setup wizard for a USB device. The stages come from the
 * OOBStage enum and are held in two stacks: the current stage is always the top of the visited
 * stack. Forward and back moves shift one stage between the stacks and then update the Wi-Fi
 * status polling. NextStageCommand sends the current stage's settings through the shared command
 * manager; only the WiFi stage, and the device's NeedOOB flag turning false after Complete,
 * advance the wizard from here. When the last stage is passed, the view navigates to the Utopia
 * page for that view model's device.
 */
using GalaSoft.MvvmLight;
using System;
using CalsaLia.ViewCommand;
using CalsaLia.LogTool;
using Newtonsoft.Json.Linq;
using CalsaLia.Device.DeviceManagement;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Ioc;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using System.ComponentModel;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement.HighEndDevice;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.ViewModel
{
    public class OOBViewModel : BaseViewModel
    {
        /// <summary>
        /// Stages not yet reached, with the next one on top.
        /// </summary>
        Stack<OOBStage> stageBehind;
        /// <summary>
        /// Stages already visited, with the current stage on top.
        /// </summary>
        Stack<OOBStage> stageCurrentAndBefore;
        private OOBStage _currentStage;

        /// <summary>
        /// InitOOBStage runs before the commands are created, so CurrentStage already holds the
        /// first enum stage.
        /// </summary>
        public OOBViewModel()
        {
            this.InitOOBStage();
            this.NextStageCommand = new RelayCommand<object>(
                p =>
                {
                    this.DoSetting(p);
                }
                );
            this.PrevStageCommand = new RelayCommand(() =>
            {
                // Requiring more than one entry keeps the first stage current, so going back never
                // empties the visited stack. For example, at the third stage, Back moves the third
                // stage to stageBehind and makes the second stage current.
                if (stageCurrentAndBefore.Count > 1)
                {
                    stageBehind.Push(stageCurrentAndBefore.Pop());
                    CurrentStage = stageCurrentAndBefore.Peek();
                    HandleWifiSettings();
                }
            });
            this.SkipCommand = new RelayCommand(() =>
            {
                this.GotoNextStage();
            });
            PopNamingRuleDialog = new RelayCommand(() =>
            {
                CommonUtils.ShowConfimDialog(ConfirmDialogType.DEVICE_NAMING_RULE);
            });
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so it can be called from device event handlers. It
        /// either advances one stage or, when no stages remain, leaves the wizard.
        /// </summary>
        public void GotoNextStage()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (stageBehind.Count > 0)
                {
                    stageCurrentAndBefore.Push(stageBehind.Pop());
                    CurrentStage = stageCurrentAndBefore.Peek();
                    HandleWifiSettings();
                }
                else
                {
                    MessengerInstance.Send(new ViewNavigationMessage(Device.PageType.Utopia, SimpleIoc.Default.GetInstance<UtopiaViewModel>().TargetDevice));
                }
            });
        }

        /// <summary>
        /// Unhooks the report handler from the previous device, restarts the wizard at the first
        /// stage, and asks high-end devices for their device info. Removing the handler before
        /// adding it keeps a single subscription if the same device is set twice.
        /// </summary>
        public override void SetDevice(PLCMUSBDevice device)
        {
            if (TargetDevice != null)
                TargetDevice.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
            base.SetDevice(device);
            InitOOBStage();
            var hedevice = device as CYDEZOHighEndDevice;
            if (hedevice != null) hedevice.TrigGetDeviceInfo();
            device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
            device.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;
        }

        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            // Provision-server reports are passed on before the NeedOOB check, so they are still
            // parsed after setup is done.
            if (args.OpCode == OP_CODE.UTOPIA_PROVISION_SERVER)
            {
                SimpleIoc.Default.GetInstance<UtopiaViewModel>().UtopiaAdmin.ParseProvisioningSettingResult(args.ReportBody);
            }
            // Once the device no longer needs setup, the handler unhooks itself and ignores all
            // later reports.
            if (((CYDEZOHighEndDevice)args.Device).NeedOOB == false)
            {
                args.Device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
                return;
            }
            var jResult = JObject.Parse(args.ReportHeader);
            // A successful login (status_code "200") triggers a read of the simple-password
            // setting, which the password-change stage uses next.
            if (jResult.Value<string>("status_code") == "200" && args.OpCode == OP_CODE.UTOPIA_LOGIN)
            {
                ((CYDEZOHighEndDevice)TargetDevice).TrigGetSimplePasswordSetting();
            }
        }

        /// <summary>
        /// Called after every stage change. Entering WiFi starts loading Wi-Fi data for the Utopia
        /// page's device; any other stage stops the network-status timer.
        /// </summary>
        private void HandleWifiSettings()
        {
            if (CurrentStage == OOBStage.WiFi)
            {
                var adminVM = SimpleIoc.Default.GetInstance<UtopiaViewModel>();
                if (adminVM.TargetDevice is CYDEZOUtopia)
                {
                    // Utopia devices load their Wi-Fi settings directly. White devices instead
                    // request network status, request the Wi-Fi list and start a polling timer.
                    adminVM.InitWifiSettings();
                }
                else if (adminVM.TargetDevice is CYDEZOWhite)
                {
                    ((CYDEZOWhite)adminVM.TargetDevice).TrigGetNetworkStatus();
                    adminVM.NetworkSettingVM.TriggerWifiList = true;
                    Messenger.Default.Send(new NotificationMessage("StartNetworkStatusTimer"));
                }
            }
            else
            {
                Messenger.Default.Send(new NotificationMessage("StopNetworkStatusTimer"));
            }
        }

        /// <summary>
        /// The parameter must be an object[] with the high-end device at index 0. A wrong type or
        /// cast throws, and the catch below only logs it.
        /// </summary>
        private void DoSetting(object parameter)
        {
            try
            {
                if (parameter == null)
                {
                    LogHelper.Error("OOBViewModel::DoSetting parameter is null");
                    return;
                }
                object[] settingParams = (object[])parameter;
                if (settingParams.Length == 0)
                {
                    LogHelper.Error("OOBViewModel::DoSetting settingParams is zero length");
                    return;
                }
                CYDEZOHighEndDevice hedevice = (CYDEZOHighEndDevice)settingParams[0];
                UtopiaAdminViewModel utopiaAdminVM = SimpleIoc.Default.GetInstance<UtopiaViewModel>().UtopiaAdmin;
                switch (CurrentStage)
                {
                    case OOBStage.SignIn:
                        CompanionCommandManager.GetInstance().DeviceAdminLoginCommand.Execute(settingParams);
                        break;
                    case OOBStage.ChangePWD:
                        CompanionCommandManager.GetInstance().SetPasswordCommand.Execute(settingParams);
                        break;
                    case OOBStage.Country:
                        string region = SimpleIoc.Default.GetInstance<UtopiaViewModel>().UtopiaRegion;
                        // Country and name use the same general-setting command with six
                        // arguments. Only the field being set is filled, and the others stay
                        // empty.
                        object[] countryP = new object[] { hedevice, string.Empty, region, string.Empty, string.Empty, true };
                        CompanionCommandManager.GetInstance().PutGeneralSettingCommand.Execute(countryP);
                        break;
                    case OOBStage.DeviceName:
                        string name = SimpleIoc.Default.GetInstance<UtopiaViewModel>().UtopiaName;
                        object[] namingP = new object[] { hedevice, name, string.Empty, string.Empty, string.Empty, true };
                        CompanionCommandManager.GetInstance().PutGeneralSettingCommand.Execute(namingP);
                        // Device info is fetched again when the ability level is unknown, because
                        // the Provisioning stage reads it.
                        if (string.IsNullOrEmpty(hedevice.AbilityLevel))
                        {
                            hedevice.TrigGetDeviceInfo();
                        }
                        utopiaAdminVM.InitializeProvisioningModeList();
                        break;
                    case OOBStage.WiFi:
                        // The provision-server request is sent and the wizard moves on at once,
                        // without waiting for a reply. The reply is parsed in the report handler.
                        hedevice.TrigGetProvisionServer();
                        this.GotoNextStage();
                        break;
                    case OOBStage.Provisioning:
                        string type = "https";
                        // The server type defaults to "https". It comes from the user's choice
                        // unless the device is a White product that fails the "1.3" ability-level
                        // check.
                        if (hedevice.ProductType != ProductType.White || VersionUtil.CheckVersionAbilityLevel(hedevice.AbilityLevel, "1.3"))
                        {
                            type = utopiaAdminVM.ServerType.DataItem;
                        }
                        // The second element of the command parameter is passed as the sixth
                        // provisioning argument.
                        object[] provisionP = new object[] { hedevice, utopiaAdminVM.ProvisionMode.DataItem, type, utopiaAdminVM.ServerAddress, utopiaAdminVM.Username, settingParams[1], utopiaAdminVM.DHCPOption };
                        CompanionCommandManager.GetInstance().SetProvisioningCommand.Execute(provisionP);
                        break;
                    case OOBStage.Complete:
                        // Removing the handler before adding it means that repeated clicks on
                        // Complete leave only one subscription.
                        hedevice.PropertyChanged -= HEDevice_PropertyChanged;
                        hedevice.PropertyChanged += HEDevice_PropertyChanged;
                        hedevice.UpdateOOBStatus();
                        break;
                }
            }
            catch (Exception e)
            {
                LogHelper.Exception(e);
            }
        }

        /// <summary>
        /// Handles a single change of NeedOOB: it unsubscribes on the first such change, even if
        /// NeedOOB is still true. It advances only when setup is no longer needed.
        /// </summary>
        void HEDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NeedOOB")
            {
                ((PLCMUSBDevice)sender).PropertyChanged -= HEDevice_PropertyChanged;
                if (((CYDEZOHighEndDevice)sender).NeedOOB == false)
                {
                    GotoNextStage();
                }
            }
        }

        private void InitOOBStage()
        {
            stageCurrentAndBefore = new Stack<OOBStage>();
            // Reversing the enum values puts the first stage on top, so the GotoNextStage call
            // below makes that stage current.
            stageBehind = new Stack<OOBStage>(Enum.GetValues(typeof(OOBStage)).OfType<OOBStage>().Reverse());
            this.GotoNextStage();
        }

        public OOBStage CurrentStage
        {
            get
            {
                return _currentStage;
            }
            set
            {
                // Set updates the field and notifies the view; the next line raises the same
                // notification again.
                this.Set(ref _currentStage, value);
                this.RaisePropertyChanged(() => this.CurrentStage);
            }
        }

        public string  LicenseUrl  {  get { return "http://documents.vendor.example/indexes/licenses"; } }

        public RelayCommand PopNamingRuleDialog { get; set; }
        public RelayCommand<object> NextStageCommand { get; set; }
        public RelayCommand PrevStageCommand { get; set; }
        public RelayCommand SkipCommand { get; set; }
    }
}

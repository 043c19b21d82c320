/*
 * Hands out the ICommand objects that views bind to, through one shared instance reached with
 * GetInstance. Every command property follows the same pattern: it returns its private backing
 * field when that field is non-null, and otherwise constructs a new command object. The command
 * classes do the actual work. They receive the device, or a list of devices, as the command
 * parameter when they execute, so the manager keeps no device state. CommandSample wraps a plain
 * Action as a RelayCommand and is the do-nothing fallback for Sample.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using CalsaLia.NavigationService;
using GalaSoft.MvvmLight;
using CalsaLia.ViewModel;
using System.Windows;
using CalsaLia.LogTool;

namespace CalsaLia.ViewCommand
{
    /// <summary>
    /// Holds no state apart from its backing fields, so what a property read returns depends only
    /// on whether that field holds a command.
    /// </summary>
    public class CompanionCommandManager
    {
        /// <summary>
        /// Returns the single instance set up by the static field initializer; the runtime runs
        /// that initializer once before first use, so concurrent first calls see the same object.
        /// </summary>
        public static CompanionCommandManager GetInstance()
        {
            return instance;
        }
        /// <summary>
        /// Built eagerly at type initialization, so GetInstance never returns null and needs no
        /// lock.
        /// </summary>
        static CompanionCommandManager instance = new CompanionCommandManager();

        CommandSample sample;
        /// <summary>
        /// When sample is null, each read yields a fresh CommandSample whose action returns
        /// immediately, so a binding gets a command that does nothing rather than null.
        /// </summary>
        public CommandSample Sample
        {
            get
            {
                if (sample != null)
                    return sample;

                return new CommandSample(()=> { return; });
            }
        }




        /// <summary>
        /// No backing field in this class is assigned anywhere in it, so each getter below falls
        /// through to its constructor call and hands out a new command object on every read; two
        /// reads of the same property give two distinct instances.
        /// </summary>
        ICommand _checkUSBHIDDeviceNewFirmware = null;
        public ICommand CheckUSBHIDDeviceNewFirmware
        {
            get
            {
                if (_checkUSBHIDDeviceNewFirmware != null)
                    return _checkUSBHIDDeviceNewFirmware;

                return new CheckUSBHIDNewFirmwareCommand();
            }
        }

        ICommand _checkAllUSBHIDDeviceInGroupNewFirmware = null;
        public ICommand CheckAllUSBHIDDeviceInGroupNewFirmware
        {
            get
            {
                if (_checkAllUSBHIDDeviceInGroupNewFirmware != null)
                    return _checkAllUSBHIDDeviceInGroupNewFirmware;

                return new CheckAllDevicesInGourpNewFirmwareCommand();
            }
        }

        ICommand _upgrageUSBHIDDevice = null;
        /// <summary>
        /// Backed by UpgradeUSBHIDDeviceCommand, which ignores parameters that are not a
        /// PLCMUSBDevice and refuses to start while a download or upgrade is already running.
        /// </summary>
        public ICommand UpgrageUSBHIDDevice
        {
            get
            {
                if (_upgrageUSBHIDDevice != null)
                    return _upgrageUSBHIDDevice;

                return new UpgradeUSBHIDDeviceCommand();
            }
        }

        ICommand _switchView = null;

        ICommand _updateAllCommand;
        /// <summary>
        /// UpgradeAllDevicesInGroupCommand expects an enumerable of devices as its parameter and
        /// triggers only the devices that are idle and have a newer firmware reported by the
        /// server.
        /// </summary>
        public ICommand UpdateAllCommand
        {
            get
            {
                if (_updateAllCommand != null)
                    return _updateAllCommand;

                return new UpgradeAllDevicesInGroupCommand();
            }
        }

        ICommand _refreshUpdateStatusCommand;
        /// <summary>
        /// Builds the same command type as CheckUSBHIDDeviceNewFirmware, so refreshing the update
        /// status runs exactly the new-firmware check.
        /// </summary>
        public ICommand RefreshUpdateStatusCommand
        {
            get
            {
                if (_refreshUpdateStatusCommand != null)
                    return _refreshUpdateStatusCommand;

                return new CheckUSBHIDNewFirmwareCommand();
            }
        }

        ICommand _switchViewCommand;

        ICommand _putGeneralSettingCommand;
        public ICommand PutGeneralSettingCommand
        {
            get
            {
                if (_putGeneralSettingCommand != null)
                    return _putGeneralSettingCommand;

                return new PutGeneralSettingCommand();
            }
        }


        ICommand _setBluetoothSettingCommand;
        public ICommand SetBluetoothSettingCommand
        {
            get
            {
                if(_setBluetoothSettingCommand != null)
                    return _setBluetoothSettingCommand;

                return new SetBluetoothSettingCommand();
            }
        }
        
        ICommand _cancelDownloadFirmwareCommand;
        /// <summary>
        /// The returned command calls CancelDownloadFirmware only while the device reports
        /// DownloadInProgress; in any other stage executing it does nothing.
        /// </summary>
        public ICommand CancelDownloadFirmwareCommand
        {
            get
            {
                if (_cancelDownloadFirmwareCommand != null)
                    return _cancelDownloadFirmwareCommand;

                return new CancelDownloadFirmwareCommand();
            }
        }

        ICommand _getDeviceLogCommand;
        /// <summary>
        /// The property and class names differ here, so search for GetLogCommand when tracing where
        /// device logs are fetched.
        /// </summary>
        public ICommand GetDeviceLogCommand
        {
            get
            {
                if (_getDeviceLogCommand != null)
                    return _getDeviceLogCommand;

                return new GetLogCommand();
            }
        }

        ICommand _importConfigFileCommand;
        public ICommand ImportConfigFileCommand
        {
            get
            {
                if (_importConfigFileCommand != null)
                    return _importConfigFileCommand;

                return new ImportFromLocalFileCommand();
            }
        }

        ICommand _exportConfigFileCommand;
        public ICommand ExportConfigFileCommand
        {
            get
            {
                if (_exportConfigFileCommand != null)
                    return _exportConfigFileCommand;

                return new ExportToLocalFileCommand();
            }
        }

        ICommand _forgetKnownWifiCommand;
        public ICommand ForgetKnownWifiCommand
        {
            get
            {
                if (_forgetKnownWifiCommand != null)
                    return _forgetKnownWifiCommand;

                return new ForgetKnownWifiCommand();
            }
        }

        ICommand _deviceAdminLoginCommand;
        /// <summary>
        /// Sign-in is handled by DeviceAdminSignInCommand; the property name says Login, so trace
        /// bindings by the class name.
        /// </summary>
        public ICommand DeviceAdminLoginCommand
        {
            get
            {
                if (_deviceAdminLoginCommand != null)
                    return _deviceAdminLoginCommand;

                return new DeviceAdminSignInCommand();
            }
        }

        ICommand _startAudioTestCommand;
        /// <summary>
        /// StartAudioTestCommand casts its parameter straight to CYDEZOHighEndDevice, so the
        /// binding must pass that device type; anything else throws InvalidCastException.
        /// </summary>
        public ICommand StartAudioTestCommand
        {
            get
            {
                if (_startAudioTestCommand != null)
                    return _startAudioTestCommand;

                return new StartAudioTestCommand();
            }
        }

        //Utopia commands
        ICommand setBluetoothPairModeCommand;
        public ICommand SetBluetoothPairModeCommand
        {
            get
            {
                if(setBluetoothPairModeCommand != null)
                    return setBluetoothPairModeCommand;

                return new SetBluetoothPairModeCommand();
            }
        }

        ICommand setAudioSettingsCommand;
        public ICommand SetAudioSettingsCommand
        {
            get
            {
                if (setAudioSettingsCommand != null)
                    return setAudioSettingsCommand;

                return new SetAudioSettingsCommand();
            }
        }

        ICommand _setPasswordCommand;
        /// <summary>
        /// Returns SetUtopiaPasswordCommand, the Utopia-specific class, even though the property
        /// name carries no product prefix.
        /// </summary>
        public ICommand SetPasswordCommand
        {
            get
            {
                if (_setPasswordCommand != null)
                    return _setPasswordCommand;

                return new SetUtopiaPasswordCommand();
            }
        }

        ICommand _setProvisioningCommand;
        /// <summary>
        /// Like SetPasswordCommand, this maps to a Utopia-named class, SetUtopiaProvisionCommand.
        /// </summary>
        public ICommand SetProvisioningCommand
        {
            get
            {
                if (_setProvisioningCommand != null)
                    return _setProvisioningCommand;

                return new SetUtopiaProvisionCommand();
            }
        }

        ICommand _enableSFBStereoCommand;
        public ICommand EnableSFBStereoCommand
        {
            get
            {
                if (_enableSFBStereoCommand != null)
                    return _enableSFBStereoCommand;

                return new EnableSFBStereoCommand();
            }
        }

        ICommand _enableSimplePasswordCommand;
        /// <summary>
        /// Builds SetEnableSimplePasswordCommand; note the extra Set in the class name when
        /// searching for it.
        /// </summary>
        public ICommand EnableSimplePasswordCommand
        {
            get
            {
                if (_enableSimplePasswordCommand != null)
                    return _enableSimplePasswordCommand;

                return new SetEnableSimplePasswordCommand();
            }
        }

        ICommand _upgradeRemoteControllerCommand;
        /// <summary>
        /// UpgradeRemoteControllerCommand takes a CYDEZOUtopia and first asks the device whether a
        /// password is enabled. It triggers the remote update only after that reply arrives and any
        /// sign-in it requires has succeeded.
        /// </summary>
        public ICommand UpgradeRemoteControllerCommand
        {
            get
            {
                if (_upgradeRemoteControllerCommand != null)
                    return _upgradeRemoteControllerCommand;

                return new UpgradeRemoteControllerCommand();
            }
        }

        ICommand _setCameraAutoTrackingCommnad;
        /// <summary>
        /// The property keeps its spelling as is; the class it builds is SetCameraTrackingCommand.
        /// </summary>
        public ICommand SetCameraAutoTrackingCommnad
        {
            get
            {
                if (_setCameraAutoTrackingCommnad != null)
                    return _setCameraAutoTrackingCommnad;

                return new SetCameraTrackingCommand();
            }
        }

        ICommand _setNetworkIPv4Command;
        public ICommand SetNetworkIPv4Command
        {
            get
            {
                if (_setNetworkIPv4Command != null)
                    return _setNetworkIPv4Command;

                return new SetNetworkIPv4Command();
            }
        }

        ICommand _setEthernet8021xCommand;
        public ICommand SetEthernet8021xCommand
        {
            get
            {
                if (_setEthernet8021xCommand != null)
                    return _setEthernet8021xCommand;

                return new SetEthernet8021xCommand();
            }
        }

        ICommand _setMiscellaneousCommand;
        public ICommand SetMiscellaneousCommand
        {
            get
            {
                if (_setMiscellaneousCommand != null)
                    return _setMiscellaneousCommand;

                return new SetMiscellaneousCommand();
            }
        }

        ICommand _setCreateCSRCommand;
        public ICommand SetCreateCSRCommand
        {
            get
            {
                if (_setCreateCSRCommand != null)
                    return _setCreateCSRCommand;

                return new SetCreateCSRCommand();
            }
        }

        ICommand _getCSRFileCommand;

        public ICommand GetCSRFileCommand
        {
            get
            {
                if (_getCSRFileCommand != null)
                    return _getCSRFileCommand;

                return new GetCSRFileCommand();
            }
        }

        ICommand _setInstallCertCommand;
        /// <summary>
        /// The property is named InstallCertFileCommand while its field and class use
        /// SetInstallCert, so bindings use the property name and code searches need the class name.
        /// </summary>
        public ICommand InstallCertFileCommand
        {
            get
            {
                if (_setInstallCertCommand != null)
                    return _setInstallCertCommand;

                return new SetInstallCertCommand();
            }
        }

        ICommand _putWifiClientCertPWDCommand;
        public ICommand PutWiFiClientCertPWDCommand
        {
            get
            {
                if (_putWifiClientCertPWDCommand != null)
                    return _putWifiClientCertPWDCommand;

                return new PutWifiClientCertPWDCommand();
            }
        }
        
        ICommand _setProvisionServerCAValidationCommand;
        public ICommand SetProvisionServerCAValidationCommand
        {
            get
            {
                if (_setProvisionServerCAValidationCommand != null)
                    return _setProvisionServerCAValidationCommand;

                return new SetProvisionServerCAValidationCommand();
            }
        }
        
        ICommand _setMicrophoneEnableCommand;
        public ICommand SetMicrophoneEnableCommand
        {
            get
            {
                if (_setMicrophoneEnableCommand != null)
                    return _setMicrophoneEnableCommand;

                return new SetMicrophoneEnableCommand();
            }
        }

        ICommand _setStereoAudioCommand;
        public ICommand SetStereoAudioCommand
        {
            get
            {
                if (_setStereoAudioCommand != null)
                    return _setStereoAudioCommand;

                return new SetStereoAudioCommand();
            }
        }

        ICommand _setSmoothTransitionCommand;

        ICommand _setConversationviewCommand;
        public ICommand SetConversationViewCommand
        {
            get
            {
                if (_setConversationviewCommand != null)
                    return _setConversationviewCommand;

                return new SetConversationViewCommand();
            }
        }

        ICommand _setPresenterModeCommand;
        public ICommand SetPresenterModeCommand
        {
            get
            {
                if (_setPresenterModeCommand != null)
                    return _setPresenterModeCommand;

                return new SetPresenterModeCommand();
            }
        }

        ICommand _selectDfuFileCommand;
        public ICommand SelectDfuFileCommand
        {
            get
            {
                if (_selectDfuFileCommand != null)
                    return _selectDfuFileCommand;

                return new SelectDfuFileCommand();
            }
        }
    }

    /// <summary>
    /// Adds nothing to RelayCommand beyond exposing its Action constructor; with no canExecute
    /// delegate, CanExecute always reports true.
    /// </summary>
    public class CommandSample : RelayCommand
    {
        public CommandSample(Action execute) : base(execute)
        {
            
        }
    }
}

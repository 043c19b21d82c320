using System.Collections.ObjectModel;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Input;
using CalsaLia.ViewCommand;
using System.ComponentModel;
using System.Threading;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    /// <summary>
    /// The multi-device update list. UpgradeDeviceList follows USB arrival and removal. A Utopia or
    /// White device whose NeedOOB is unknown or true waits in m_pendingtoShowUtopia until NeedOOB
    /// turns false, unless it must upgrade first.
    /// </summary>
    public class UpgradeViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Taken where the listed and pending devices are walked or changed together, since USB
        /// events and dispatcher work both reach them.
        /// </summary>
        object updateListLock = new object();
        private ObservableCollection<PLCMUSBDevice> _upgradeDeviceList;
        private List<CYDEZOHighEndDevice> m_pendingtoShowUtopia = new List<CYDEZOHighEndDevice>(8);
        private bool _isAnyInProgress;
        #endregion

        #region Constructor

        public UpgradeViewModel()
        {
            this.InitUpgradeList();

            // Each handler is removed before it is added, so it is never attached twice to the
            // DeviceManager instance.
            DeviceManager<USBDeviceManager>.GetInstance().DeviceArrivalEvent -= new OnDeviceChangedEvent(UpgradeViewModel_DeviceArrivalEvent);
            DeviceManager<USBDeviceManager>.GetInstance().DeviceArrivalEvent += new OnDeviceChangedEvent(UpgradeViewModel_DeviceArrivalEvent);

            DeviceManager<USBDeviceManager>.GetInstance().DeviceRemovalEvent -= new OnDeviceChangedEvent(UpgradeViewModel_DeviceRemovalEvent);
            DeviceManager<USBDeviceManager>.GetInstance().DeviceRemovalEvent += new OnDeviceChangedEvent(UpgradeViewModel_DeviceRemovalEvent);
            this.MessengerInstance.Register<NotificationMessage<string>>(this, this.StringNotificationMessageReceived);
            this.MessengerInstance.Register<CurrentUIViewChangedMessage>(this, this.OnCurrentUIViewChanged);
        }

        void OnCurrentUIViewChanged(CurrentUIViewChangedMessage msg)
        {
            // Remote-controller status is listened to only while the upgrade page is shown.
            // Leaving the page turns listening off for every listed Utopia.
            if (msg.CurrentPage == PageType.DeviceUpgrade)
            {
                lock (updateListLock)
                {
                    foreach (var item in UpgradeDeviceList)
                    {
                        if (item.ProductType == ProductType.Utopia)
                        {
                            var utopiaDevice = (CYDEZOUtopia)item;
                            utopiaDevice.RemoteUpgrader.UpdateRemoteControllerStatus();
                            utopiaDevice.RemoteUpgrader.EnableListenRemoteControllerStatusChange(true);
                        }
                    }

                    foreach (var device in m_pendingtoShowUtopia)
                    {
                        if (device is CYDEZOHighEndDevice)
                        {
                            // Devices that must upgrade first are skipped; their OOB status is not
                            // refreshed.
                            if (!device.IsDeviceMustUpgradeFirst)
                            {
                                device.UpdateOOBStatus();
                            }
                        }
                    }
                }
            }
            else
            {
                lock (updateListLock)
                {
                    foreach (var item in UpgradeDeviceList)
                    {
                        if (item.ProductType == ProductType.Utopia)
                        {
                            ((CYDEZOUtopia)item).RemoteUpgrader.EnableListenRemoteControllerStatusChange(false);
                        }
                    }
                }
            }
        }

        void UpgradeViewModel_DeviceRemovalEvent(object sender, DeviceChangeEventArgs args)
        {
            if (args.CYDEZODevice == null) return; // a plain USB device (VoxBox)
            if (UpgradeDeviceList.Count > 0 && UpgradeDeviceList.Contains(args.CYDEZODevice))
            {
                // The listed device is removed on the UI thread, since UpgradeDeviceList is bound.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (args.CYDEZODevice is CYDEZOUtopia)
                    {
                        ((CYDEZOUtopia)args.CYDEZODevice).RemoteUpgrader.EnableListenRemoteControllerStatusChange(false);
                    }
                    // Unhooked before the cancel below, so state changes the cancel causes no
                    // longer reach Upgrader_PropertyChanged.
                    args.CYDEZODevice.upgrader.PropertyChanged -= Upgrader_PropertyChanged;
                    UpgradeDeviceList.Remove(args.CYDEZODevice);
                    if (args.CYDEZODevice.upgrader.CurrentUpgradeStage == CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.DownloadInProgress)
                    {
                        LogHelper.Debug("UpgradeViewModel_DeviceRemovalEvent CancelDownloadFirmware.");
                        args.CYDEZODevice.CancelDownloadFirmware();
                    }
                });
            }
            else if (args.CYDEZODevice is CYDEZOHighEndDevice)
            {
                // Still waiting for its OOB status: it leaves the pending list.
                lock (updateListLock)
                {
                    args.CYDEZODevice.PropertyChanged -= HighEndDevice_PropertyChanged;
                    m_pendingtoShowUtopia.Remove((CYDEZOHighEndDevice)args.CYDEZODevice);
                }
            }
            // Runs for every removed device of these four types, listed or pending. These types
            // are expected to be CYDEZOHighEndDevice, or the cast throws.
            if (args.CYDEZODevice.ProductType == ProductType.Utopia ||
                args.CYDEZODevice.ProductType == ProductType.UtopiaDFU ||
                args.CYDEZODevice.ProductType == ProductType.White ||
                args.CYDEZODevice.ProductType == ProductType.WhiteDFU)
            {
                CommonUtils.CloseSignInDialogIfExists((CYDEZOHighEndDevice)args.CYDEZODevice);
            }
        }

        void UpgradeViewModel_DeviceArrivalEvent(object sender, DeviceChangeEventArgs args)
        {
            if (args.CYDEZODevice == null) return; // a plain USB device (VoxBox)
            LogHelper.Debug("UpgradeViewModel_DeviceArrivalEvent::Device SN is {0}", args.CYDEZODevice.SerialNumber);
            // Invoke waits for the UI thread, so the device is listed or pending before this
            // handler returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (args.CYDEZODevice.ProductType == ProductType.Utopia || args.CYDEZODevice.ProductType == ProductType.White)
                {
                    var device = (CYDEZOHighEndDevice)args.CYDEZODevice;

                    // A device that must upgrade first is listed at once, whatever its NeedOOB.
                    if (!args.CYDEZODevice.IsDeviceMustUpgradeFirst)
                    {
                        // NeedOOB null or true: the device is held back until
                        // HighEndDevice_PropertyChanged sees it turn false.
                        if (!device.NeedOOB.HasValue || device.NeedOOB.Value)
                        {
                            // Remove then add keeps a single subscription if the device arrives
                            // again.
                            device.PropertyChanged -= HighEndDevice_PropertyChanged;
                            device.PropertyChanged += HighEndDevice_PropertyChanged;
                            m_pendingtoShowUtopia.Add((CYDEZOHighEndDevice)args.CYDEZODevice);
                            return;
                        }
                    }

                    UpgradeDeviceList.Add(args.CYDEZODevice);
                    args.CYDEZODevice.upgrader.PropertyChanged -= Upgrader_PropertyChanged;
                    args.CYDEZODevice.upgrader.PropertyChanged += Upgrader_PropertyChanged;
                }
                else
                {
                    UpgradeDeviceList.Add(args.CYDEZODevice);
                    args.CYDEZODevice.upgrader.PropertyChanged -= Upgrader_PropertyChanged;
                    args.CYDEZODevice.upgrader.PropertyChanged += Upgrader_PropertyChanged;
                }
            });
        }

        void InitUpgradeList()
        {
            // Every device from the manager is cast to PLCMUSBDevice; a device of any other type
            // makes the cast throw.
            var devices = new ObservableCollection<PLCMUSBDevice>(DeviceManager<USBDeviceManager>.GetInstance().GetAllDevices().Cast<PLCMUSBDevice>());
            if (UpgradeDeviceList == null)
            {
                UpgradeDeviceList = new ObservableCollection<PLCMUSBDevice>();
            }
            foreach (var item in devices)
            {
                // Same rule as on arrival: pending while NeedOOB is unknown or true, unless the
                // device must upgrade first.
                if (item.ProductType == ProductType.Utopia || item.ProductType == ProductType.White)
                {
                    CYDEZOHighEndDevice highEndDevice = (CYDEZOHighEndDevice)item;
                    if (!item.IsDeviceMustUpgradeFirst)
                    {
                        if (!highEndDevice.NeedOOB.HasValue || highEndDevice.NeedOOB.Value)
                        {
                            highEndDevice.PropertyChanged -= HighEndDevice_PropertyChanged;
                            highEndDevice.PropertyChanged += HighEndDevice_PropertyChanged;
                            m_pendingtoShowUtopia.Add((CYDEZOHighEndDevice)item);
                            continue;
                        }
                    }
                    UpgradeDeviceList.Add(item);
                    item.upgrader.PropertyChanged -= Upgrader_PropertyChanged;
                    item.upgrader.PropertyChanged += Upgrader_PropertyChanged;

                    // Listening starts here only if the upgrade page is already shown; otherwise
                    // OnCurrentUIViewChanged starts it.
                    if (SimpleIoc.Default.GetInstance<MainViewModel>().ShowingPageType == PageType.DeviceUpgrade && highEndDevice is CYDEZOUtopia)
                    {
                        ((CYDEZOUtopia)highEndDevice).RemoteUpgrader.EnableListenRemoteControllerStatusChange(true);
                    }
                }
                else
                {
                    item.upgrader.PropertyChanged -= Upgrader_PropertyChanged;
                    item.upgrader.PropertyChanged += Upgrader_PropertyChanged;
                    UpgradeDeviceList.Add(item);
                }
            }
        }

        void Upgrader_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DeviceUpgraderPropertyChanged = true;
            // True while any listed device's upgrader is in progress; pending devices never count.
            IsAnyInProgress = UpgradeDeviceList.Any(d => d.upgrader.isInProgress == true);
        }

        void HighEndDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var HEDevice = (CYDEZOHighEndDevice)sender;
            // Only a move to false releases the device; true or null keeps it pending and
            // subscribed.
            if (e.PropertyName == "NeedOOB")
            {
                if (HEDevice.NeedOOB == false)
                {
                    // Unsubscribed first, so a repeated NeedOOB change cannot list the device
                    // twice.
                    HEDevice.PropertyChanged -= HighEndDevice_PropertyChanged;
                    Application.Current.Dispatcher.Invoke(() =>
                        {
                            lock (updateListLock)
                            {
                                m_pendingtoShowUtopia.Remove(HEDevice);
                                UpgradeDeviceList.Add(HEDevice);
                                HEDevice.upgrader.PropertyChanged -= Upgrader_PropertyChanged;
                                HEDevice.upgrader.PropertyChanged += Upgrader_PropertyChanged;
                            }
                            if (SimpleIoc.Default.GetInstance<MainViewModel>().ShowingPageType == PageType.DeviceUpgrade && HEDevice is CYDEZOUtopia)
                            {
                                ((CYDEZOUtopia)HEDevice).RemoteUpgrader.EnableListenRemoteControllerStatusChange(true);
                            }
                        });
                    // Runs on the raising thread after the device is listed, since Invoke waits
                    // for the UI work.
                    HEDevice.CheckIfHasNewFirmware();
                }
            }
        }

        private void StringNotificationMessageReceived(NotificationMessage<string> message)
        {
            switch (message.Notification)
            {
                case ("CancelSignIn"):
                    {
                        // The message content carries the serial number; no match does nothing.
                        var device = UpgradeDeviceList.FirstOrDefault(p => p.SerialNumber == message.Content);
                        if (device != null)
                        {
                            var isCancelDownloadFirmware = false;
                            // A cancelled download stays DownloadCancel; any other stage becomes
                            // DownloadFailed.
                            if (device.upgrader.CurrentUpgradeStage == CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.DownloadCancel)
                            {
                                isCancelDownloadFirmware = true;
                            }
                            // Going through Idle makes the final assignment a change even when it
                            // equals the current stage. Thread.Sleep blocks the sending thread for
                            // 200 ms.
                            device.upgrader.CurrentUpgradeStage = CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.Idle;
                            Thread.Sleep(200);
                            device.upgrader.CurrentUpgradeStage = isCancelDownloadFirmware ?
                                CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.DownloadCancel :
                                CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.DownloadFailed;
                        }
                        break;
                    }
                case ("CancelSignInRemote"):
                    {
                        // Only a CYDEZOUtopia has a remote upgrader; another device with this
                        // serial number is ignored.
                        var remote = UpgradeDeviceList.FirstOrDefault(p => p.SerialNumber == message.Content) as CYDEZOUtopia;
                        if (remote != null)
                        {
                            var isCancelDownloadFirmware = false;
                            if (remote.RemoteUpgrader.RemoteControllerUpgradeState == CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.DownloadCancel)
                            {
                                isCancelDownloadFirmware = true;
                            }
                            remote.RemoteUpgrader.RemoteControllerUpgradeState = CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.Idle;
                            Thread.Sleep(200);
                            remote.RemoteUpgrader.RemoteControllerUpgradeState = isCancelDownloadFirmware ?
                                CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.DownloadCancel :
                                CalsaLia.Device.DeviceUpgrade.FirmwareUpgradeState.DownloadFailed;
                        }

                        break;
                    }
                default: break;
            }
        }
        #endregion

        public void ClearUpgradeList()
        {
            // Drops only the list: upgrader handlers stay attached and pending devices stay
            // pending.
            UpgradeDeviceList.Clear();
        }

        public ObservableCollection<PLCMUSBDevice> UpgradeDeviceList
        {
            get
            {
                return this._upgradeDeviceList;
            }
            set
            {
                this.Set(ref _upgradeDeviceList, value);
                this.RaisePropertyChanged(() => this.UpgradeDeviceList);
            }
        }

        /// <summary>
        /// Always reads true; setting it only raises the change, so bindings re-read the upgrader
        /// state.
        /// </summary>
        public bool DeviceUpgraderPropertyChanged
        {
            get
            {
                return true;
            }
            set
            {
                this.RaisePropertyChanged(() => this.DeviceUpgraderPropertyChanged);
            }
        }

        public bool IsAnyInProgress
        {
            get
            {
                return _isAnyInProgress;
            }
            set
            {
                // Raises a change on every set, even when the value is unchanged.
                _isAnyInProgress = value;
                RaisePropertyChanged(() => this.IsAnyInProgress);
            }
        }

        public ICommand UpgradeDevice { get { return CompanionCommandManager.GetInstance().UpgrageUSBHIDDevice; } }

        public ICommand CancelDownload { get { return CompanionCommandManager.GetInstance().CancelDownloadFirmwareCommand; } }

        public ICommand UpgradeAllDevicesInGroup
        {
            get
            {
                return CompanionCommandManager.GetInstance().UpdateAllCommand;
            }
        }

        public ICommand CheckAllDevicesInGourpNewFirmware
        {
            get
            {
                return CompanionCommandManager.GetInstance().CheckAllUSBHIDDeviceInGroupNewFirmware;
            }
        }

        public ICommand UpdateRemoteController
        {
            get
            {
                return CompanionCommandManager.GetInstance().UpgradeRemoteControllerCommand;
            }
        }

        public ICommand SelectDfuFile
        {
            get
            {
                return CompanionCommandManager.GetInstance().SelectDfuFileCommand;
            }
        }
    }
}

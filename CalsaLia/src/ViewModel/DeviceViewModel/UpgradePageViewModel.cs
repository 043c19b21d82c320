using GalaSoft.MvvmLight.Ioc;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    /// <summary>
    /// A device page made of the single-device update page (the Slash and VoxBox pages).
    /// </summary>
    public abstract class UpgradePageViewModel : BaseViewModel
    {
        #region Fields

        private readonly PageType m_pageType;
        private bool _menuEnabled = true;

        #endregion

        #region Constructor

        protected UpgradePageViewModel(PageType pageType)
        {
            m_pageType = pageType;
            DeviceUpgrade = new DeviceUpgradeViewModel();
            // Both handlers are attached once, for the page's lifetime; SetDevice only retargets
            // DeviceUpgrade and never rewires them.
            DeviceUpgrade.DeviceNotFoundEvent += DeviceUpgrade_DeviceNotFoundEvent;
            DeviceUpgrade.MenuEnabledChangeEvent += DeviceUpgrade_MenuEnabledChangeEvent;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The update page of the device.
        /// </summary>
        public DeviceUpgradeViewModel DeviceUpgrade { get; private set; }

        /// <summary>
        /// The device the page shows, for its name and serial number: a PLCMUSBDevice (TargetDevice) or a plain USB device.
        /// </summary>
        public object ShownDevice
        {
            get
            {
                // TargetDevice is shown when set; otherwise activeDevice.
                return (object)TargetDevice ?? activeDevice;
            }
        }

        /// <summary>
        /// False while a check, download or installation runs: the page's menu is locked.
        /// </summary>
        public bool MenuEnabled
        {
            get
            {
                return _menuEnabled;
            }
            set
            {
                Set(ref _menuEnabled, value);
            }
        }

        #endregion

        #region SetDevice

        /// <summary>
        /// The update page can upgrade the device when the device allows it (the same test the update page makes).
        /// The page starts unchecked for each device shown: no earlier result, of this device or another, is shown as its own.
        /// </summary>
        public override void SetDevice(PLCMUSBDevice device)
        {
            base.SetDevice(device);
            // Raised after base.SetDevice, so bindings read the new device.
            RaisePropertyChanged(() => ShownDevice);
            DeviceUpgrade.SetDevice(device);
            DeviceUpgrade.FirmwareDetectionStatus = FWDetectionStatus.None;
            DeviceUpgrade.ShowUpdatePage(device.CanUpgrade);
        }

        public override void SetDevice(USBDevice device)
        {
            base.SetDevice(device);
            RaisePropertyChanged(() => ShownDevice);
            // A plain USB device's Revision is shown as its firmware version.
            FirmwareVersion = device.Revision;
            DeviceUpgrade.SetDevice(device);
            DeviceUpgrade.FirmwareDetectionStatus = FWDetectionStatus.None;
            // A plain USB device is offered the update page only in Mode550p60.
            DeviceUpgrade.ShowUpdatePage(device.DeviceMode == DeviceMode.Mode550p60);
        }

        #endregion

        #region Update page events

        /// <summary>
        /// The device did not come back after its upgrade: back to the device list, if this page is still shown.
        /// </summary>
        private void DeviceUpgrade_DeviceNotFoundEvent()
        {
            LogHelper.Warn("{0} page: the device was not found after its upgrade", m_pageType);
            // Navigation happens only if this page is still the one shown, so a late event does
            // not pull the user off another page.
            if (SimpleIoc.Default.GetInstance<MainViewModel>().ShowingPageType == m_pageType)
            {
                MessengerInstance.Send(new ViewNavigationMessage(PageType.DeviceList, null));
            }
        }

        private void DeviceUpgrade_MenuEnabledChangeEvent(bool isEnabled)
        {
            MenuEnabled = isEnabled;
        }

        #endregion
    }
}

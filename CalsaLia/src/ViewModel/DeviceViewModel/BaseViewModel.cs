using GalaSoft.MvvmLight;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    /// <summary>
    /// Base of the page view models: the device the page shows.
    /// No member may be named Device, PageType or ProductType: the children name those types.
    /// </summary>
    public abstract class BaseViewModel : ViewModelBase
    {
        #region Fields

        private PLCMUSBDevice _targetDevice;
        private string _firmwareVersion;

        /// <summary>
        /// The plain USB device of the page (a device that is not a PLCMUSBDevice).
        /// </summary>
        protected USBDevice activeDevice;

        #endregion

        #region Properties

        /// <summary>
        /// The setter is protected: only SetDevice in this class or a child changes the device.
        /// </summary>
        public PLCMUSBDevice TargetDevice
        {
            get
            {
                return _targetDevice;
            }
            protected set
            {
                Set(ref _targetDevice, value);
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return _firmwareVersion;
            }
            set
            {
                Set(ref _firmwareVersion, value);
            }
        }

        #endregion

        #region SetDevice

        /// <summary>
        /// Sets TargetDevice at once: the children use it right after calling this.
        /// </summary>
        public virtual void SetDevice(PLCMUSBDevice device)
        {
            // FirmwareVersion follows the device, and is null when the device is null.
            TargetDevice = device;
            FirmwareVersion = device?.Revision;
        }

        /// <summary>
        /// Only activeDevice changes. TargetDevice and FirmwareVersion keep their values.
        /// </summary>
        public virtual void SetDevice(USBDevice device)
        {
            activeDevice = device;
        }

        #endregion
    }
}

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.ViewModel
{
    /// <summary>
    /// The device list page: the connected devices, kept in step with the device manager's
    /// arrival and removal events; choosing one shows that product's page.
    /// A device is a PLCMUSBDevice or a plain USBDevice (a VoxBox).
    /// </summary>
    public class DeviceListViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// The thread that created this view model (the UI thread): the list is changed there only,
        /// while the device events come from the detection threads.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        #endregion

        #region Constructor

        /// <summary>
        /// Fills the list with the manager's current devices, PLCMUSBDevices first and then plain
        /// USB devices. Every later change arrives through the two events subscribed below.
        /// </summary>
        public DeviceListViewModel()
        {
            USBDeviceManager manager = DeviceManager<USBDeviceManager>.GetInstance();
            // Cast<object> is needed so that the two unrelated device types concatenate into one
            // sequence of objects.
            DeviceList = new ObservableCollection<object>(manager.GetAllDevices().Cast<object>().Concat(manager.GetUSBDevices()).ToArray());
            manager.DeviceArrivalEvent += DeviceListViewModel_DeviceArrivalEvent;
            manager.DeviceRemovalEvent += DeviceListViewModel_DeviceRemovalEvent;
            SelectDeviceCommand = new RelayCommand<object>(SelectDevice);
        }

        #endregion

        #region Properties

        public ObservableCollection<object> DeviceList { get; private set; }

        /// <summary>
        /// Shows the page of the device given as parameter.
        /// </summary>
        public ICommand SelectDeviceCommand { get; private set; }

        #endregion

        #region Device events

        private void DeviceListViewModel_DeviceArrivalEvent(object sender, DeviceChangeEventArgs args)
        {
            // An event carries either kind of device. The cast to object lets ?? join the two
            // types, and the CYDEZO device is used when both are set.
            object device = (object)args.CYDEZODevice ?? args.USBDevice;
            if (device == null)
            {
                return;
            }

            LogHelper.Debug("DeviceListViewModel::DeviceArrival SN {0}", args.CYDEZODevice?.SerialNumber ?? args.USBDevice.SerialNumber);
            RunOnUIThread(() =>
            {
                // By reference: DeviceObject's Equals takes an interface with the same serial number for the same device
                if (!DeviceList.Any(listed => ReferenceEquals(listed, device)))
                {
                    DeviceList.Add(device);
                }
            });
        }

        private void DeviceListViewModel_DeviceRemovalEvent(object sender, DeviceChangeEventArgs args)
        {
            object device = (object)args.CYDEZODevice ?? args.USBDevice;
            if (device == null)
            {
                return;
            }

            LogHelper.Debug("DeviceListViewModel::DeviceRemoval SN {0}", args.CYDEZODevice?.SerialNumber ?? args.USBDevice.SerialNumber);
            // When nothing matches, FirstOrDefault gives null, and Remove(null) finds nothing, so
            // the list stays unchanged.
            RunOnUIThread(() => DeviceList.Remove(DeviceList.FirstOrDefault(listed => ReferenceEquals(listed, device))));
        }

        /// <summary>
        /// Runs at once on the UI thread. From a detection thread, Invoke blocks until the list
        /// change is done, so changes are applied in the order the events came.
        /// </summary>
        private void RunOnUIThread(Action action)
        {
            if (m_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                m_dispatcher.Invoke((Delegate)action);
            }
        }

        #endregion

        #region Selection

        /// <summary>
        /// Any other parameter, null included, is ignored. The page depends only on the product
        /// type of the device that matched.
        /// </summary>
        private void SelectDevice(object device)
        {
            PLCMUSBDevice product = device as PLCMUSBDevice;
            USBDevice usbDevice = device as USBDevice;
            if (product == null && usbDevice == null)
            {
                return;
            }

            MessengerInstance.Send(new ViewNavigationMessage(GetProductPage(product != null ? product.ProductType : usbDevice.ProductType), device));
        }

        /// <summary>
        /// The page of a product; a Utopia or White in DFU mode can only be upgraded.
        /// </summary>
        private static PageType GetProductPage(ProductType productType)
        {
            // Utopia and White share one page, and so do Slash and SlashDFU. Every other type goes
            // to the upgrade page.
            switch (productType)
            {
                case ProductType.Utopia:
                case ProductType.White:
                    return PageType.Utopia;
                case ProductType.Slash:
                case ProductType.SlashDFU:
                    return PageType.Slash;
                case ProductType.VoxBox:
                    return PageType.VoxBox;
                default:
                    return PageType.DeviceUpgrade;
            }
        }

        #endregion
    }
}

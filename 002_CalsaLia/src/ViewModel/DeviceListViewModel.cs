using System;
using System.Collections.ObjectModel;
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

        public DeviceListViewModel()
        {
            USBDeviceManager manager = DeviceManager<USBDeviceManager>.GetInstance();
            DeviceList = new ObservableCollection<PLCMUSBDevice>(manager.GetAllDevices().ToArray());
            manager.DeviceArrivalEvent += DeviceListViewModel_DeviceArrivalEvent;
            manager.DeviceRemovalEvent += DeviceListViewModel_DeviceRemovalEvent;
            SelectDeviceCommand = new RelayCommand<PLCMUSBDevice>(SelectDevice);
        }

        #endregion

        #region Properties

        public ObservableCollection<PLCMUSBDevice> DeviceList { get; private set; }

        /// <summary>
        /// Shows the page of the device given as parameter.
        /// </summary>
        public ICommand SelectDeviceCommand { get; private set; }

        #endregion

        #region Device events

        private void DeviceListViewModel_DeviceArrivalEvent(object sender, DeviceChangeEventArgs args)
        {
            PLCMUSBDevice device = args.CYDEZODevice;
            if (device == null)
            {
                return;
            }

            LogHelper.Debug("DeviceListViewModel::DeviceArrival SN {0}", device.SerialNumber);
            RunOnUIThread(() =>
            {
                if (!DeviceList.Contains(device))
                {
                    DeviceList.Add(device);
                }
            });
        }

        private void DeviceListViewModel_DeviceRemovalEvent(object sender, DeviceChangeEventArgs args)
        {
            PLCMUSBDevice device = args.CYDEZODevice;
            if (device == null)
            {
                return;
            }

            LogHelper.Debug("DeviceListViewModel::DeviceRemoval SN {0}", device.SerialNumber);
            RunOnUIThread(() => DeviceList.Remove(device));
        }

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

        private void SelectDevice(PLCMUSBDevice device)
        {
            if (device == null)
            {
                return;
            }

            MessengerInstance.Send(new ViewNavigationMessage(GetProductPage(device.ProductType), device));
        }

        /// <summary>
        /// The page of a product; a Utopia or White in DFU mode can only be upgraded.
        /// </summary>
        private static PageType GetProductPage(ProductType productType)
        {
            switch (productType)
            {
                case ProductType.Utopia:
                case ProductType.White:
                    return PageType.Utopia;
                case ProductType.Slash:
                case ProductType.SlashDFU:
                    return PageType.Slash;
                case ProductType.VoxBox:
                case ProductType.VoxBoxDFU:
                    return PageType.VoxBox;
                default:
                    return PageType.DeviceUpgrade;
            }
        }

        #endregion
    }
}

using System;
using System.Windows.Input;
using CalsaLia.Device;
using CalsaLia.LogTool;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;

namespace CalsaLia.ViewCommand
{
    class CheckUSBHIDNewFirmwareCommand : ICommand
    {
        public void Execute(object parameter)
        {
            var args = parameter as USBHIDDevice;
            if (args != null)
            {
                DeviceManager<USBDeviceManager>.GetInstance().CheckIfHasNewFirmware(args);
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}

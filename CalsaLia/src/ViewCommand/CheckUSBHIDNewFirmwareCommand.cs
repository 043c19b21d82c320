/*
 * Passes a USB HID device from the command parameter to the firmware check of the USB device
 * manager singleton. Any other parameter, including null, is ignored, and CanExecute always
 * returns true.
 */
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
            var device = parameter as USBHIDDevice;
            if (device != null)
            {
                DeviceManager<USBDeviceManager>.GetInstance().CheckIfHasNewFirmware(device);
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}

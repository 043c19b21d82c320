/*
 * Puts a CYDEZOHighEndDevice into Bluetooth pairing by sending it the "pair" request. The command
 * parameter is the device itself, a null parameter does nothing, and the command is always
 * executable.
 */
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.HIDLibrary;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetBluetoothPairModeCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            CYDEZOHighEndDevice cydeZoDevice = (CYDEZOHighEndDevice)parameter;
            cydeZoDevice?.TrigBluetoothPair("pair");
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}

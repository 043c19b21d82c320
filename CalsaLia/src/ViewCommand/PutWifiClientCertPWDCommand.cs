/*
 * Sends a Wi-Fi client certificate password, read from a PasswordBox, to a high-end device. The
 * parameter must be an object array with the device at index 0 and the PasswordBox at index 1.
 * There is no null check on the device, so a null device throws at the call.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    public class PutWifiClientCertPWDCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }
        public void Execute(object parameter)
        {
            object[] param = (object[])parameter;
            CYDEZOHighEndDevice highendDevice = (CYDEZOHighEndDevice)param[0];
            string pwd = ((PasswordBox)param[1]).Password;
            highendDevice.TrigPutWifiClientCertPWD(pwd);
        }
    }
}

/*
 * Signs in to a high-end device with the password typed into a PasswordBox. The parameter must be
 * an object array holding the device at index 0 and the PasswordBox at index 1. A null device
 * returns before the box is read, while a non-array parameter or wrong element types throw on the
 * casts.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    public class DeviceAdminSignInCommand : ICommand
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

            if (highendDevice == null)
            {
                return;
            }

            PasswordBox passwordBox = (PasswordBox)param[1];
            highendDevice.TrigLogin(passwordBox.Password);

        }
    }
}

/*
 * Turns the simple-password setting of a CYDEZOHighEndDevice on or off. The parameter is an array
 * holding the device and a bool flag, a null parameter does nothing, and the command is always
 * executable.
 */
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.HIDLibrary;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetEnableSimplePasswordCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            object[] param = (object[])parameter;
            CYDEZOHighEndDevice highendDevice = (CYDEZOHighEndDevice)param[0];
            bool enableSimplePwd = (bool)(param[1]);
            highendDevice.TrigPutSimplePasswordSetting(enableSimplePwd);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}

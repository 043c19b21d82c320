/*
 * Forwards an on/off value for the provisioning server's CA validation to the high-end device.
 */
using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    // Turns the provisioning server's CA validation on or off.
    // Parameter: object[] { CYDEZOHighEndDevice device, bool enable }.
    public class SetProvisionServerCAValidationCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            object[] param = (object[])parameter;
            CYDEZOHighEndDevice highendDevice = (CYDEZOHighEndDevice)param[0];
            // param[0] must be a CYDEZOHighEndDevice and param[1] a boxed bool; a null item, or
            // one of another type, makes this line throw.
            highendDevice.TrigPutProvisionCAValidation((bool)param[1]);
        }
    }
}

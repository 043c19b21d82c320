/*
 * Asks the user to confirm a factory reset. Only after confirmation does it look at the parameter
 * as the device to reset, then triggers the reset and shows the window's progress indicator.
 */
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetUtopiaResetCommand : ICommand
    {
        private PLCMUSBDevice m_Device;

        public SetUtopiaResetCommand(PLCMUSBDevice Device)
        {
            m_Device = Device;
        }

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
            // Only a result equal to true goes on. Any other result leaves the device untouched.
            var resetConfirmed = CommonUtils.ShowConfimDialog(ConfirmDialogType.FACTORY_RESET, null);
            if (true == resetConfirmed)
            {
                // A parameter of another type ends here silently, even after the user confirmed.
                var device = parameter as CYDEZOHighEndDevice;
                if (device == null)
                {
                    return;
                }
                device.TrigFactoryReset(10);
                // The indicator is shown only once the reset has been triggered.
                CommonUtils.ShowWindowProgressIndicator(true);
            }
        }
    }
}

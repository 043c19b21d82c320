/*
 * Restarts the high-end device passed as the command parameter. When built with closeDialog set,
 * it also closes the restart dialog afterwards.
 */
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetUtopiaRestartCommand : ICommand
    {
        private PLCMUSBDevice m_Device;
        /// <summary>
        /// Fixed at construction and false by default, so the dialog stays open unless asked
        /// otherwise.
        /// </summary>
        private bool _closeDialog;

        public SetUtopiaRestartCommand(PLCMUSBDevice Device, bool closeDialog = false)
        {
            m_Device = Device;
            _closeDialog = closeDialog;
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
            // A null parameter or one of another type does nothing: no restart, and the dialog is
            // not closed either.
            var device = parameter as CYDEZOHighEndDevice;
            if (device == null)
            {
                return;
            }
            device.TrigSystemRestart(0);
            // The dialog closes only after the restart has been triggered.
            if (_closeDialog)
            {
                CommonUtils.CloseRestartDialog();
            }
        }
      

    }
}

/*
 * Forwards an on/off value to the White's microphone setting.
 */
using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    // Turns the White's microphone on or off.
    // Parameter: object[] { CYDEZOWhite device, bool enable }.
    public class SetMicrophoneEnableCommand : ICommand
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
            CYDEZOWhite white = (CYDEZOWhite)param[0];
            // A first item that is not a CYDEZOWhite, or a second item that is null or not a boxed
            // bool, makes this line throw.
            white.TrigPutMicrophoneEnable((bool)param[1]);
        }
    }
}

using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    // Sets the White's USB injector and compatible mode.
    // Parameter: object[] { CYDEZOWhite device, bool usbInjector, bool compatibleMode }.
    public class SetMiscellaneousCommand : ICommand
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
            // Order matters: param[1] is the USB injector flag and param[2] compatible mode. Both
            // must be boxed bools.
            object[] param = (object[])parameter;
            CYDEZOWhite white = (CYDEZOWhite)param[0];
            white.TrigPutMiscellaneous((bool)param[1], (bool)param[2]);
        }
    }
}

using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    // Asks the device for its certificate signing request file.
    // Parameter: the CYDEZOHighEndDevice. The reply is written to UtopiaAdminViewModel.SaveCSRFilePath by the page's report handler.
    public class GetCSRFileCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Sends the request only; no toast is attached here. A null parameter, or one that is not
        /// high-end, does nothing.
        /// </summary>
        public void Execute(object parameter)
        {
            CYDEZOHighEndDevice highendDevice = parameter as CYDEZOHighEndDevice;
            if (highendDevice == null)
            {
                return;
            }
            highendDevice.TrigGetCSRFile();
        }
    }
}

/*
 * Lets the user pick a save path, then asks the device for its configuration; a ReplyToast
 * registered first writes the reply body to that path and shows the outcome.
 */
using System;
using System.Windows.Input;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Properties;

namespace CalsaLia.ViewCommand
{
    // Asks where to save the device's configuration, fetches it from the device and writes the reply there.
    // Parameter: the CYDEZOHighEndDevice.
    public class ExportToLocalFileCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            CYDEZOHighEndDevice highendDevice = parameter as CYDEZOHighEndDevice;
            if (highendDevice == null)
            {
                return;
            }

            // The device's name is offered as the file name; cancelling returns null and nothing
            // is requested.
            string saveFilePath = ReplyToast.AskSaveFilePath(highendDevice.Name);
            if (saveFilePath != null)
            {
                Export(highendDevice, saveFilePath);
            }
        }

        public void Export(CYDEZOHighEndDevice highendDevice, string saveFilePath)
        {
            new ReplyToast(highendDevice, OP_TYPE.UTOPIA_GET, OP_CODE.UTOPIA_CONFIG, saveFilePath,
                Resources.LABEL_TIP_EXPORTCONFIG_SUCCEED, Resources.LABEL_TIP_EXPORTCONFIG_FAILED);
            // Sent only after the ReplyToast has subscribed, so the reply cannot be missed.
            highendDevice.TrigGetConfig();
        }
    }
}

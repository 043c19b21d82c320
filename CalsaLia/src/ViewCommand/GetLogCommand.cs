/*
 * Saves a Utopia device's system log to a file the user picks. Execute asks for a save path named
 * after the device. If a path comes back, SaveLog sets up a ReplyToast for the system-log get
 * operation with that path and the success and failure messages, and then triggers the log
 * request. A null parameter or a non-Utopia device does nothing.
 */
using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device;
using CalsaLia.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CalsaLia.ViewCommand
{
    public class GetLogCommand : ICommand
    {
        public void Execute(object parameter)
        {
            // This is a direct cast, so a non-device parameter throws instead of being ignored;
            // only null passes through.
            var currentDevice = (PLCMUSBDevice)parameter;

            if (currentDevice != null)
            {
                if (currentDevice.ProductType == ProductType.Utopia)
                {
                    string saveFilePath = ReplyToast.AskSaveFilePath(currentDevice.Name);
                    // A null path skips the save entirely.
                    if (saveFilePath != null)
                    {
                        SaveLog((CYDEZOHighEndDevice)currentDevice, saveFilePath);
                    }
                }
            }
        }

        public void SaveLog(CYDEZOHighEndDevice device, string saveFilePath)
        {
            // The ReplyToast is created and not stored before TrigGetSystemLog sends the request.
            new ReplyToast(device, OP_TYPE.UTOPIA_GET, OP_CODE.UTOPIA_SYSTEM_LOG, saveFilePath,
                Resources.LABEL_TIP_SAVELOG_SUCCEED, Resources.LABEL_TIP_SAVELOG_FAILED);
            device.TrigGetSystemLog();
        }

        public bool CanExecute(object parameter)
        {
                return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}

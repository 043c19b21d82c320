using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CalsaLia.ViewCommand
{
    public class GetLogCommand : ICommand
    {
        public void Execute(object parameter)
        {
            var currentDevice = (PLCMUSBDevice)parameter;

            if (currentDevice != null)
            {
                ProductType productType = currentDevice.ProductType;
                if (productType == ProductType.Utopia)
                {
                    ((CYDEZOHighEndDevice)currentDevice).TrigGetGeneralSettings();
                }
            }
        }

        public bool CanExecute(object parameter)
        {
                return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}

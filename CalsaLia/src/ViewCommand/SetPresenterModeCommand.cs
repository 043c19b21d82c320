/*
 * Turns presenter mode on or off on a high-end device. The parameter is an object array of the
 * device at index 0 and a bool at index 1. The bool goes into a dynamic object with a single
 * enable property, so the JSON sent is {"enable":true} or {"enable":false}.
 */
using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CalsaLia.ViewCommand
{
    internal class SetPresenterModeCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            object[] param = (object[])parameter;
            bool status = (bool)param[1];

            dynamic settings = new System.Dynamic.ExpandoObject();
            settings.enable = status;

            CYDEZOHighEndDevice highendDevice = (CYDEZOHighEndDevice)param[0];
            highendDevice.TrigPutPresenterMode(JsonConvert.SerializeObject(settings));
        }

        public event EventHandler CanExecuteChanged;

    }
}

using Newtonsoft.Json.Linq;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.HIDLibrary;
using CalsaLia.View;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetBluetoothSettingCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            object[] param = (object[])parameter;
            CYDEZOHighEndDevice cydeZoDevice = (CYDEZOHighEndDevice)param[0];
            string isEnable = param[1].ToString();
            string isAuto_pair_enable = param[2].ToString();
            string ble = param[3].ToString();
            JObject obj = new JObject();
            JValue bleValue = null;
            bleValue = new JValue(ble.ToString());
            obj.Add("ble_enable", bleValue);
            JValue isEnableValue = null;
            isEnableValue = new JValue(isEnable.ToString());
            obj.Add("enable", isEnableValue);
            JValue autoPairValue = null;
            autoPairValue = new JValue(isAuto_pair_enable.ToString());
            obj.Add("autopair_enable", autoPairValue);
            cydeZoDevice.TrigPutBluetoothSettings(obj.ToString());
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}

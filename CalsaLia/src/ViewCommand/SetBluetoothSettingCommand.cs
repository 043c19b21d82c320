/*
 * Builds a JSON object from the command's parameters and sends it to a CYDEZOHighEndDevice as its
 * Bluetooth settings. Parameter [0] is the device, and [1] to [3] go through ToString, so the
 * enable, auto-pair and BLE values are sent as JSON strings; a bool becomes "True" or "False", not
 * a JSON boolean.
 */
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
            string isAutoPairEnable = param[2].ToString();
            string ble = param[3].ToString();
            JObject settings = new JObject();
            settings.Add("ble_enable", new JValue(ble));
            settings.Add("enable", new JValue(isEnable));
            settings.Add("autopair_enable", new JValue(isAutoPairEnable));
            cydeZoDevice.TrigPutBluetoothSettings(settings.ToString());
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}

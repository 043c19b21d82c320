/*
 * Asks the device shown in the Utopia view model to forget the Wi-Fi network whose SSID is the
 * command parameter. It builds a "delete" action carrying that SSID. For Utopia devices the action
 * is sent as JSON through the Wi-Fi put call. For White devices it is wrapped in a network action
 * with mode "Wi-Fi" and sent through the network-connect call. Any other device type is sent
 * nothing, and a null parameter returns at once.
 */
using System;
using System.Windows.Input;
using Newtonsoft.Json;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Model;
using CalsaLia.LogTool;
using CommonServiceLocator;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.ViewCommand
{
    public class ForgetKnownWifiCommand : ICommand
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

            // Forget the same Wifi may have history records, so using the current device.
            var currentDevice = (CYDEZOHighEndDevice)ServiceLocator.Current.GetInstance<UtopiaViewModel>().TargetDevice;
            WifiActionInfo wifiActionInfo = new WifiActionInfo();
            wifiActionInfo.wifi_action = "delete";
            wifiActionInfo.wifi_connect_param = new WifiConnectParam();
            // The parameter must be a string, since any other non-null type throws on this cast.
            wifiActionInfo.wifi_connect_param.ssid = (string)parameter;

            // For Utopia, the old API is used.
            if (currentDevice is CYDEZOUtopia)
            {
                currentDevice.TrigPutWifi(JsonConvert.SerializeObject(wifiActionInfo));
            }

            //  For White, the new API is used.
            else if (currentDevice is CYDEZOWhite)
            {
                NetworkWifiActionInfo actionInfo = new NetworkWifiActionInfo();
                actionInfo.network_mode = "Wi-Fi";
                // The White payload nests the same delete action under WIFI_SETTINGS, beside the
                // network mode, rather than sending it at the top level.
                actionInfo.WIFI_SETTINGS = wifiActionInfo;                

                string connCfg = JsonConvert.SerializeObject(actionInfo);
                LogHelper.Debug("ForgetKnownWifiCommand: " + connCfg);

                ((CYDEZOWhite)currentDevice).TrigPutNetworkConnect(connCfg);
            }
        }
    }
}

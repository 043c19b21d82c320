/*
 * Validates static IPv4 fields from the command's parameter array, builds a JSON document with
 * ExpandoObject and sends it to a CYDEZOWhite device. The first invalid field stops the command
 * and broadcasts a field-specific error notification through the MVVM Light messenger, and the
 * device is then sent nothing. Address, mask and gateway are checked and included only when DHCP
 * is given as 0. The DNS servers and domain are included in every request that passes validation.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetNetworkIPv4Command : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            // Layout: [0] device, [1] DHCP flag as text, [2] address, [3] mask, [4] gateway, [5]
            // and [6] DNS servers, [7] DNS domain, [8] network mode.
            object[] param = (object[])parameter;
            CYDEZOWhite white = (CYDEZOWhite)param[0];
            dynamic setIpObj = new ExpandoObject();
            if (param[1] != null && !string.IsNullOrEmpty((param[1] as string)))
            {
                // A missing or empty flag leaves dhcp unset, which skips the static-address checks
                // below.
                setIpObj.dhcp = int.Parse(param[1] as string);
            }
            if (((IDictionary<string, object>)setIpObj).ContainsKey("dhcp") && setIpObj.dhcp == 0)
            {
                if (param[2] == null || string.IsNullOrEmpty((param[2] as string)) || !CommonUtils.IsValidIP((param[2] as string)) || int.Parse((param[2] as string).Split('.')[3]) == 0)
                {
                    Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("StaticIPError"));
                    return;
                }
                setIpObj.main_ip_address = param[2] as string;
                if (param[3] == null || string.IsNullOrEmpty((param[3] as string)) || !CommonUtils.IsValidSubnetMask((param[3] as string)))
                {
                    Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("StaticMaskError"));
                    return;
                }
                setIpObj.mask = param[3] as string;
                if (param[4] == null || string.IsNullOrEmpty((param[4] as string)) || !CommonUtils.IsValidIP((param[4] as string)))
                {
                    Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("StaticGatewayError"));
                    return;
                }
                setIpObj.gateway = param[4] as string;
            }
            // An empty DNS entry passes and is stored as given, null or empty.
            if (!string.IsNullOrEmpty((param[5] as string)) && !CommonUtils.IsValidIP(param[5] as string))
            {
                Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("DNS1Error"));
                return;
            }
            setIpObj.dns1 = param[5] as string;
            if (!string.IsNullOrEmpty((param[6] as string)) && !CommonUtils.IsValidIP((param[6] as string)))
            {
                Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("DNS2Error"));
                return;
            }
            setIpObj.dns2 = param[6] as string;
            if (param[7] != null)
            {
                setIpObj.dns_domain = param[7] as string;
            }
            else
            {
                // A null domain is sent as an empty string rather than left out.
                setIpObj.dns_domain = "";
            }

            dynamic valObj = new ExpandoObject();
            if(param[8] != null && !string.IsNullOrEmpty(param[8] as string))
            {
                valObj.network_mode = param[8] as string;
            }

            // The settings are nested under IPV4setting, after network_mode when one was given.
            // For example, DHCP "1" with empty DNS boxes and domain yields
            // {"IPV4setting":{"dhcp":1,"dns1":"","dns2":"","dns_domain":""}}.
            valObj.IPV4setting = setIpObj;
            string json = JsonConvert.SerializeObject(valObj);
            white.TrigPutNetworIPv4(json);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}

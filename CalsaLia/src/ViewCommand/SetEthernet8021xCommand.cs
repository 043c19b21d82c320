using System;
using System.Dynamic;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    // Sets the White's Ethernet 802.1X security from the 802.1X dialog.
    // Parameter: object[] { CYDEZOWhite device, string securityType, string eapMethod, string phase2,
    //                       string identity, string anonymousIdentity, PasswordBox password },
    // the strings being NetworkSettingsViewModel's items (DataItem) and its Identity and AnonymousIdentify.
    // The reply (WHITE_NETWORK_ETHERNET_8021X) closes the dialog.
    public class SetEthernet8021xCommand : ICommand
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
            object[] param = (object[])parameter;
            CYDEZOWhite white = (CYDEZOWhite)param[0];
            // An empty or missing security type is sent as "None", and then only securityType goes
            // out: the EAP fields are left out of the JSON.
            string securityType = string.IsNullOrEmpty(param[1] as string) ? "None" : (string)param[1];

            dynamic security = new ExpandoObject();
            security.securityType = securityType;
            if (securityType != "None")
            {
                string phase2 = param[3] as string;
                PasswordBox passwordBox = param[6] as PasswordBox;
                security.eapMethod = param[2] as string;
                // An empty phase 2 is sent as "None", as the security type is.
                security.phase2 = string.IsNullOrEmpty(phase2) ? "None" : phase2;
                // Missing identities go out as empty strings rather than JSON null.
                security.identity = param[4] as string ?? string.Empty;
                security.anonymousIdentity = param[5] as string ?? string.Empty;
                security.password = passwordBox == null ? string.Empty : passwordBox.Password;
            }

            dynamic valObj = new ExpandoObject();
            // With no security this sends {"Security_802_1_x":{"securityType":"None"}}.
            valObj.Security_802_1_x = security;
            white.TrigPutNetworkEthernet8021x(JsonConvert.SerializeObject(valObj));
        }
    }
}

/*
 * Builds a JSON provisioning request from a seven-element command parameter and sends it to a
 * high-end device. Execute reads the device, mode, server type, URL, user name, password box and
 * DHCP option. It fills an ExpandoObject with just the fields the chosen mode needs and serializes
 * it with Json.NET. compositeJsonString builds a similar JSON from five strings, but folds the
 * credentials into one server URL.
 */
using Newtonsoft.Json;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetUtopiaProvisionCommand : ICommand
    {
       #region ICommand Members  
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A null parameter, a wrong-length array or a null device ends the command silently
            // without sending anything.
            if (parameter == null)
            {
                return;
            }

            object[] values = (object[])parameter;

            if (values.Length != 7)
            {
                return;
            }

            PLCMUSBDevice Device = (PLCMUSBDevice)values[0];

            if (Device == null)
            {
                return;
            }

            String modeName = values[1] as String;
            String serverType = values[2] as String;

            String serverUrl = values[3] as String;
            String userName = values[4] as String;
            // A missing or empty DHCP option becomes null. Otherwise Convert.ToUInt16 is used, so
            // "43" gives 43, while non-numeric text or a value above 65535 throws.
            int? dhcpOption = string.IsNullOrEmpty(values[6]?.ToString()) ? null : (int?)Convert.ToUInt16(values[6]);

            dynamic provision = new ExpandoObject();

            provision.provision_mode = modeName;
            // A null modeName throws here. The comparison ignores case, so "Auto" and "AUTO" both
            // take the DHCP branch.
            if (modeName.ToLower() == "disable")
            {
                provision.provision_server_url = "";
            }
            else if (modeName.ToLower() == "auto")
            {
                provision.provision_dhcp_opt = dhcpOption;
            }
            else
            {
                // Any mode other than disable or auto is treated as a server mode. White devices
                // always get https, whatever type was selected.
                if (Device.ProductType == ProductType.White)
                {
                    provision.provision_server_type = "https";
                }
                else
                {
                    provision.provision_server_type = serverType;
                }
                provision.provision_username = userName;

                try
                {
                    Uri uri;
                    if (Uri.TryCreate(serverUrl, UriKind.RelativeOrAbsolute, out uri))
                    {
                        if (serverUrl.ToLower().StartsWith("https://"))
                        {
                            serverUrl = serverUrl.Remove(0, "https://".Length);
                        }
                        else if (serverUrl.ToLower().StartsWith("ftps://"))
                        {
                            serverUrl = serverUrl.Remove(0, "ftps://".Length);
                        }
                    }
                }
                catch (Exception )
                {

                }

                // Trimming happens after stripping, so leading spaces before the scheme stop it
                // from being removed.
                provision.provision_server_url = serverUrl?.Trim();
                // Anything other than a PasswordBox in slot 5 yields a null password.
                provision.provision_password = (values[5] as System.Windows.Controls.PasswordBox)?.Password;
            }
            // If the device is not a CYDEZOHighEndDevice, an InvalidCastException escapes Execute.
            CYDEZOHighEndDevice highendDevice = (CYDEZOHighEndDevice)Device;
            highendDevice.TrigPutProvisionServer(JsonConvert.SerializeObject(provision));
           

        }


        /// <summary>
        /// Expects mode, server type, server address, user and password. Returns null for a wrong
        /// length, an empty mode, an unknown server type, an empty user or an empty server.
        /// </summary>
        string compositeJsonString(string[] settings)
        {
            if (settings == null || settings.Length != 5)
                return null;
            dynamic provision = new ExpandoObject();
            if (String.IsNullOrEmpty(settings[0]))
                return null;
            provision.provision_mode = settings[0];
            // This is an exact, case-sensitive match, unlike Execute, so "auto" falls through to
            // the server branch.
            if (settings[0] == "Auto" || settings[0] == "Disable")
            {
                provision.provision_server_url = "";
                return (String)JsonConvert.SerializeObject(provision);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                provision.provision_server_type = settings[1];

                if (settings[1] == "cloud" || settings[1] == "https")
                {
                    sb.Append("https://");
                }
                else if (settings[1] == "ftps")
                {
                    sb.Append("ftps://");
                }
                else
                {
                    return null;
                }
                if (String.IsNullOrEmpty(settings[3]))
                    return null;
                string domain = string.Empty;
                string user = settings[3];
                // Only the first two backslash-separated parts are used, so "a\b\c" gives domain a
                // and user b.
                if (user.Contains('\\'))
                {
                    string[] users = settings[3].Split('\\');
                    domain = users[0];
                    user = users[1];
                }
                // Only /, ? and @ are percent-encoded in the user, domain and password.
                user = user.Replace("/", "%2F");
                user = user.Replace("?", "%3F");
                user = user.Replace("@", "%40");
                if (!String.IsNullOrEmpty(domain))
                {
                    domain = domain.Replace("/", "%2F");
                    domain = domain.Replace("?", "%3F");
                    domain = domain.Replace("@", "%40");
                    sb.Append(domain);
                    // The domain and user are joined by an encoded slash, so "corp\bob" becomes
                    // "corp%2Fbob".
                    sb.Append("%2F");
                }
                sb.Append(user);
                sb.Append(":");

                // An empty password still keeps the colon, giving "user:@server".
                if (!String.IsNullOrEmpty(settings[4]))
                {
                    string password = settings[4].Replace("/", "%2F");
                    password = password.Replace("?", "%3F");
                    password = password.Replace("@", "%40");
                    sb.Append(password);
                }
                if (String.IsNullOrEmpty(settings[2]))
                    return null;
                sb.Append("@");
                sb.Append(settings[2]);
                String serverURL = sb.ToString();
                provision.provision_server_url = serverURL;

                return (String)JsonConvert.SerializeObject(provision);
            }
        }

        #endregion
    }
}

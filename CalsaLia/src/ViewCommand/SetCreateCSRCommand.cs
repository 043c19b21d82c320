/*
 * Turns a seven-element command parameter into CSR subject fields, sends them as JSON to a
 * high-end device and then broadcasts that CSR creation has begun. Nothing is checked before
 * sending, and CanExecute always returns true.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetCreateCSRCommand : ICommand
    {

        public SetCreateCSRCommand()
        {
        }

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
            // Position matters: index 0 is the device, then 1 to 6 are country, state, locality,
            // organization, unit and common name, in that order.
            object[] param = parameter as object[];
            var device = param[0] as CYDEZOHighEndDevice;

            // An ExpandoObject serializes to a JSON object whose keys are exactly these member
            // names, so renaming a member changes what the device receives.
            dynamic orgInfo = new System.Dynamic.ExpandoObject();
            orgInfo.csr_info_provision_country = param[1] as string;
            orgInfo.csr_info_provision_state = param[2] as String;
            orgInfo.csr_info_provision_locality = param[3] as String;
            orgInfo.csr_info_provision_organization = param[4] as String;
            orgInfo.csr_info_provision_unit = param[5] as String;
            orgInfo.csr_info_provision_common_name = param[6] as String;

            var orgInfoJson = JsonConvert.SerializeObject(orgInfo);
            LogHelper.Debug(orgInfoJson);
            device.TrigPutCSRInfo(orgInfoJson);

            // Listeners on Messenger.Default learn of the request only after it has been handed to
            // the device.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("CSRCreating"));
        }

    }
}

/*
 * Handles a password change from the view, whose command parameter bundles a device with three
 * password boxes holding the old, new and confirmation passwords. If the new and confirmation
 * entries differ, a toast reports it and nothing is sent; otherwise both passwords go to the
 * device's TrigSetPassword as JSON.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Properties;
using CalsaLia.ViewModel;
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetUtopiaPasswordCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            if (parameter == null) 

                return;
            object[] objs = (object[])parameter;
            // Expects exactly four items, the device followed by three password boxes; any other
            // length does nothing.
            if (objs.Length !=4)
                return;
            PLCMUSBDevice device = (PLCMUSBDevice)objs[0];
            if (device==null)
                return;
            // Box i fills slot i-1, so slot 0 is the old password and slots 1 and 2 are the new
            // one and its confirmation.
            string[] passwordStrs = new string[objs.Length - 1];
            for (int i=1;i<objs.Length;i++)
            {
                PasswordBox pwdBox = objs[i] as PasswordBox;
                passwordStrs[i-1] = pwdBox.Password;
            }
            if (passwordStrs[1] != passwordStrs[2])
            {
                Messenger.Default.Send(new ToastWindowPopupMessage(false, Resources.LABEL_TIP_CONFIRMPWD_NOTMATCH));
                return;
            }
            // The expando's property names become the JSON keys, e.g.
            // {"old_password":"a","new_password":"b"}.
            dynamic jsonObj = new System.Dynamic.ExpandoObject();
            jsonObj.old_password = passwordStrs[0];
            jsonObj.new_password = passwordStrs[1];
            string jsonStr = JsonConvert.SerializeObject(jsonObj);
            CYDEZOHighEndDevice highEndDevice = (CYDEZOHighEndDevice)device;
            highEndDevice.TrigSetPassword(jsonStr);
        }
    }
}

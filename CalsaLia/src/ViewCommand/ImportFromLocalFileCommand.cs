/*
 * Lets the user pick any file, reads it whole as text and sends it to the device as its
 * configuration. A ReplyToast registered before the send shows whether the device accepted it. A
 * read failure is logged and toasted as failed, and nothing is sent.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.Properties;
using CalsaLia.ViewModel;

namespace CalsaLia.ViewCommand
{
    // Picks a configuration file on this computer and puts it on the device.
    // Parameter: the CYDEZOHighEndDevice.
    public class ImportFromLocalFileCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            CYDEZOHighEndDevice highendDevice = parameter as CYDEZOHighEndDevice;
            if (highendDevice == null)
            {
                return;
            }

            OpenFileDialog openConfigFileDlg = new OpenFileDialog();
            openConfigFileDlg.CheckFileExists = true;
            openConfigFileDlg.CheckPathExists = true;
            openConfigFileDlg.Multiselect = false;
            openConfigFileDlg.Filter = "All Files (.*)|*.*";
            if (openConfigFileDlg.ShowDialog(Application.Current.MainWindow) != true)
            {
                return;
            }

            string file;
            try
            {
                // Read as text rather than bytes, because Import and TrigPutConfig take a string.
                file = File.ReadAllText(openConfigFileDlg.FileName);
            }
            catch (Exception e)
            {
                LogHelper.Error("ImportFromLocalFileCommand: cannot read {0}", openConfigFileDlg.FileName);
                LogHelper.Exception(e);
                Messenger.Default.Send(new ToastWindowPopupMessage(false, Resources.LABEL_TIP_IMPORTCONFIG_FAILED));
                return;
            }
            Import(highendDevice, file);
        }

        public void Import(CYDEZOHighEndDevice highendDevice, string file)
        {
            // With no file path, the ReplyToast only reports the device's status and writes
            // nothing.
            new ReplyToast(highendDevice, OP_TYPE.UTOPIA_PUT, OP_CODE.UTOPIA_CONFIG, null,
                Resources.LABEL_TIP_IMPORTCONFIG_SUCCEED, Resources.LABEL_TIP_IMPORTCONFIG_FAILED);
            // Sent only after the ReplyToast subscribes, so its reply is caught; Import can also
            // be called directly with text that did not come from a file.
            highendDevice.TrigPutConfig(file);
        }
    }
}

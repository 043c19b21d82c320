/*
 * Lets the user pick a firmware file and starts the device's upgrade from it, logging the device
 * serial and the path first.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.ViewCommand
{
    // Picks a firmware file on this computer and upgrades the device from it.
    // Parameter: the PLCMUSBDevice of the firmware-update list.
    public class SelectDfuFileCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A null parameter, or one of any other type, makes the command do nothing.
            PLCMUSBDevice device = parameter as PLCMUSBDevice;
            if (device == null)
            {
                return;
            }

            OpenFileDialog openDfuFileDlg = new OpenFileDialog();
            openDfuFileDlg.CheckFileExists = true;
            openDfuFileDlg.CheckPathExists = true;
            openDfuFileDlg.Multiselect = false;
            openDfuFileDlg.Filter = "All Files (.*)|*.*";
            if (openDfuFileDlg.ShowDialog(Application.Current.MainWindow) != true)
            {
                return;
            }

            LogHelper.Info("SelectDfuFileCommand: upgrade {0} from {1}", device.SerialNumber, openDfuFileDlg.FileName);
            // Only the path is passed. Beyond the dialog's existence checks, the file is not read
            // or checked here, and no reply is awaited.
            device.TrigUpgradeFromLocal(openDfuFileDlg.FileName);
        }
    }
}

using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.ViewCommand
{
    // Asks where to save the device's configuration, fetches it from the device and writes the reply there.
    // Parameter: the CYDEZOHighEndDevice.
    public class ExportToLocalFileCommand : ICommand
    {
        private string m_saveFilePath;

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

            SaveFileDialog saveConfigFileDlg = new SaveFileDialog();
            saveConfigFileDlg.Filter = "All Files (.*)|*.*";
            saveConfigFileDlg.FileName = highendDevice.Name;
            if (saveConfigFileDlg.ShowDialog(Application.Current.MainWindow) != true)
            {
                return;
            }

            m_saveFilePath = saveConfigFileDlg.FileName;
            highendDevice.OnCYDEZODeviceAsyncInputReport += new OnPLCMUSBDeviceAsyncDataEvent(Device_OnCYDEZODeviceAsyncInputReport);
            highendDevice.TrigGetConfig();
        }

        // Runs on the device's report thread; only the reply to the configuration GET is ours.
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if (args.OpCode != OP_CODE.UTOPIA_CONFIG || args.OpType != OP_TYPE.UTOPIA_GET)
            {
                return;
            }
            args.Device.OnCYDEZODeviceAsyncInputReport -= new OnPLCMUSBDeviceAsyncDataEvent(Device_OnCYDEZODeviceAsyncInputReport);

            if (JObject.Parse(args.ReportHeader).Value<string>("status_code") != "200")
            {
                LogHelper.Warn("ExportToLocalFileCommand: the device refused the configuration, header {0}", args.ReportHeader);
                return;
            }
            try
            {
                File.WriteAllText(m_saveFilePath, args.ReportBody);
            }
            catch (Exception e)
            {
                LogHelper.Error("ExportToLocalFileCommand: cannot write {0}", m_saveFilePath);
                LogHelper.Exception(e);
            }
        }
    }
}

using System;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.ViewModel;

namespace CalsaLia.ViewCommand
{
    // Waits for a high-end device's whole reply to one request, writes its body to a file when given one,
    // and says in a toast how it went.
    public class ReplyToast
    {
        private readonly OP_TYPE m_opType;
        private readonly OP_CODE m_opCode;
        private readonly string m_filePath;
        private readonly string m_succeedText;
        private readonly string m_failedText;

        /// <summary>
        /// The device's event holds this instance until the matching reply arrives, so create it
        /// before sending the request.
        /// </summary>
        public ReplyToast(CYDEZOHighEndDevice device, OP_TYPE opType, OP_CODE opCode, string filePath, string succeedText, string failedText)
        {
            m_opType = opType;
            m_opCode = opCode;
            m_filePath = filePath;
            m_succeedText = succeedText;
            m_failedText = failedText;
            device.OnCYDEZODeviceAsyncInputReport += new OnPLCMUSBDeviceAsyncDataEvent(Device_OnCYDEZODeviceAsyncInputReport);
        }

        // Asks where to save a file; null when the user cancels.
        public static string AskSaveFilePath(string fileName)
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.Filter = "All Files (.*)|*.*";
            saveFileDlg.FileName = fileName;
            // ShowDialog returns bool?; only true counts as a chosen path.
            return saveFileDlg.ShowDialog(Application.Current.MainWindow) == true ? saveFileDlg.FileName : null;
        }

        // Runs on the device's report thread; a body that is not JSON is written with the bytes the device sent.
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            // Only the data-ready notification for the same op type and code ends the wait. Other
            // reports, including replies to other requests, are ignored.
            if (args.OpCode != m_opCode || args.OpType != m_opType
                || args.DataType != OP_NOTIFY_DATA_TYPE.UTOPIA_NOTIFY_DATA_RESPONSE_DATA_READY)
            {
                return;
            }
            // Removed before handling, so one instance handles exactly one reply. A new delegate
            // with the same target and method compares equal, so the removal works.
            args.Device.OnCYDEZODeviceAsyncInputReport -= new OnPLCMUSBDeviceAsyncDataEvent(Device_OnCYDEZODeviceAsyncInputReport);

            // Only a status_code of "200" is a success.
            bool succeeded = JObject.Parse(args.ReportHeader).Value<string>("status_code") == "200";
            if (!succeeded)
            {
                LogHelper.Warn("ReplyToast: the device refused {0} {1}, header {2}", m_opType, m_opCode, args.ReportHeader);
            }
            else if (m_filePath != null)
            {
                try
                {
                    // BinaryBody is preferred. Otherwise ReportBody is written as UTF-8, and with
                    // no body at all an empty file is written. An existing file is overwritten.
                    File.WriteAllBytes(m_filePath, args.BinaryBody ?? Encoding.UTF8.GetBytes(args.ReportBody ?? string.Empty));
                }
                catch (Exception e)
                {
                    // A write failure turns the toast into a failure even though the device
                    // accepted the request.
                    succeeded = false;
                    LogHelper.Error("ReplyToast: cannot write {0}", m_filePath);
                    LogHelper.Exception(e);
                }
            }
            // Without a file path, the toast reflects only the device's status code.
            Messenger.Default.Send(new ToastWindowPopupMessage(succeeded, succeeded ? m_succeedText : m_failedText));
        }
    }
}

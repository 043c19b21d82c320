/*
 * A modal window whose life runs from ShowCertPasswordDialog to that method's return. The static
 * opener hooks the instance to the device's report event, dims the main window while ShowDialog
 * blocks, then undoes both. OK sends the password. The matching report arrives off the UI thread
 * and is judged by its status_code. The dispatcher then closes this window and opens
 * InstallCertResultDialog. The static _dialog lets CloseDialog shut whichever instance is open.
 */
using System;
using System.Windows;
using Newtonsoft.Json.Linq;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.ViewCommand;

namespace CalsaLia.View
{
    /// <summary>
    /// Asks for the password of an installed Wi-Fi client certificate, sends it with PutWifiClientCertPWDCommand
    /// and shows the install result when the device answers.
    /// </summary>
    public partial class CertPasswordDialog : Window
    {
        #region Fields

        /// <summary>
        /// The instance now open, or null; it is cleared whenever that instance stops being the
        /// open one, so CloseDialog never acts on a stale window.
        /// </summary>
        private static CertPasswordDialog _dialog;
        private CYDEZOHighEndDevice _device;

        #endregion

        #region Constructor

        public CertPasswordDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show and close

        public static bool? ShowCertPasswordDialog(CYDEZOHighEndDevice device)
        {
            CertPasswordDialog dialog = new CertPasswordDialog();
            dialog._device = device;
            dialog.Owner = Application.Current.MainWindow;
            _dialog = dialog;

            device.OnCYDEZODeviceAsyncInputReport += dialog.Device_OnCYDEZODeviceAsyncInputReport;
            Application.Current.MainWindow.Opacity = 0.8;
            bool? result = dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1.0;
            // Unhooking here keeps a closed dialog from reacting to later password answers.
            device.OnCYDEZODeviceAsyncInputReport -= dialog.Device_OnCYDEZODeviceAsyncInputReport;
            // The report handler may already have cleared _dialog, or another call replaced it;
            // only a field still pointing at this instance is reset.
            if (_dialog == dialog)
            {
                _dialog = null;
            }
            return result;
        }

        public static void CloseDialog()
        {
            _dialog?.Close();
            _dialog = null;
        }

        #endregion

        #region Handlers

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so a second click cannot send a second password; it is not enabled again
            // here, because every answer closes the window.
            btnOK.IsEnabled = false;
            CompanionCommandManager.GetInstance().PutWiFiClientCertPWDCommand.Execute(new object[] { _device, pwdBox });
        }

        /// <summary>
        /// The answer to the password PUT comes on the device's report thread.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if (args.OpCode != OP_CODE.UTOPIA_WIFI_CLIENT_PWD)
            {
                return;
            }

            // Any code other than "200" counts as a failure; a missing status_code reads as null
            // and fails too.
            bool succeeded = JObject.Parse(args.ReportHeader).Value<string>("status_code") == "200";
            LogHelper.Debug("CertPasswordDialog: password answered, succeeded {0}", succeeded);
            CYDEZOHighEndDevice device = _device;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A second matching answer, queued after the first one closed the window, finds it
                // hidden and does nothing.
                if (!IsVisible)
                {
                    return;
                }
                Close();
                // The result opens before ShowCertPasswordDialog returns: CloseDialog must not close this one again.
                _dialog = null;
                InstallCertResultDialog.ShowInstallCertResultDialog(device, succeeded);
            }));
        }

        #endregion
    }
}

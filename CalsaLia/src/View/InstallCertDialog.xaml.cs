/*
 * Opens a certificate install window bound to UtopiaAdminViewModel and chains it to the next
 * dialog. ShowInstallCertDialog preselects the first certificate type, hooks the device's reports
 * and dims the main window until ShowDialog returns. Install sends the chosen type and file. A
 * report for any of four certificate op codes closes the window on the UI thread. It then opens
 * CertPasswordDialog for a successful Wi-Fi client certificate, or InstallCertResultDialog
 * otherwise.
 */
using System;
using System.Windows;
using CommonServiceLocator;
using Newtonsoft.Json.Linq;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.ViewCommand;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.View
{
    /// <summary>
    /// Installs a certificate file of the chosen type on the current device (UtopiaAdminViewModel is its DataContext).
    /// On the device's answer it closes and asks for the Wi-Fi client certificate's password, or shows the result.
    /// </summary>
    public partial class InstallCertDialog : Window
    {
        #region Fields

        private static InstallCertDialog _dialog;
        private UtopiaAdminViewModel _admin;
        private CYDEZOHighEndDevice _device;

        #endregion

        #region Constructor

        public InstallCertDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show and close

        public static bool? ShowInstallCertDialog()
        {
            // _dialog is set first, so CloseDialog can reach the window as soon as it exists.
            _dialog = new InstallCertDialog();
            _dialog._admin = ServiceLocator.Current.GetInstance<UtopiaViewModel>().UtopiaAdmin;
            _dialog._device = _dialog._admin.TargetDevice as CYDEZOHighEndDevice;
            _dialog.DataContext = _dialog._admin;
            _dialog.Owner = Application.Current.MainWindow;
            // With a null or empty list, CurrentSelectedCertType keeps whatever value it had
            // before.
            if (_dialog._admin.InstallCertificateTypeList != null && _dialog._admin.InstallCertificateTypeList.Count > 0)
            {
                _dialog._admin.CurrentSelectedCertType = _dialog._admin.InstallCertificateTypeList[0].DataItem;
            }

            // The rest of the method works on this local copy, because the handler and CloseDialog
            // can clear or replace _dialog while ShowDialog blocks.
            InstallCertDialog dialog = _dialog;
            if (dialog._device != null)
            {
                dialog._device.OnCYDEZODeviceAsyncInputReport += dialog.Device_OnCYDEZODeviceAsyncInputReport;
            }
            Application.Current.MainWindow.Opacity = 0.8;
            bool? result = dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1.0;
            if (dialog._device != null)
            {
                dialog._device.OnCYDEZODeviceAsyncInputReport -= dialog.Device_OnCYDEZODeviceAsyncInputReport;
            }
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

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // With no file chosen the click does nothing, and the button stays enabled.
            if (string.IsNullOrEmpty(_admin.CertFileFullPath))
            {
                return;
            }
            btnInstall.IsEnabled = false;
            tbInstalling.Visibility = Visibility.Visible;
            // The command receives the array in this order: the device, the selected certificate
            // type, then the file path.
            CompanionCommandManager.GetInstance().InstallCertFileCommand.Execute(
                new object[] { _device, _admin.CurrentSelectedCertType, _admin.CertFileFullPath });
        }

        /// <summary>
        /// The answer to the certificate PUT comes on the device's report thread.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            // Only these four certificate op codes close this window; every other report passes
            // through untouched.
            if (args.OpCode != OP_CODE.UTOPIA_WIFI_CA && args.OpCode != OP_CODE.UTOPIA_WIFI_CLIENT
                && args.OpCode != OP_CODE.UTOPIA_PROVISION_PEM && args.OpCode != OP_CODE.UTOPIA_PROVISION_SERVER_CA)
            {
                return;
            }

            bool succeeded = JObject.Parse(args.ReportHeader).Value<string>("status_code") == "200";
            LogHelper.Debug("InstallCertDialog: {0} answered, succeeded {1}", args.OpCode, succeeded);
            // Worked cases: UTOPIA_WIFI_CLIENT with "200" asks for the password.
            // UTOPIA_WIFI_CLIENT with any other code shows a failed result. UTOPIA_WIFI_CA with
            // "200" shows a successful result.
            bool needPassword = succeeded && args.OpCode == OP_CODE.UTOPIA_WIFI_CLIENT;
            CYDEZOHighEndDevice device = _device;

            // Shown after this handler returns: a modal dialog must not hold the report thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A second matching report, queued after the first one closed the window, finds it
                // hidden and does nothing.
                if (!IsVisible)
                {
                    return;
                }
                Close();
                // The next dialog opens before ShowInstallCertDialog returns: CloseDialog must not close this one again.
                _dialog = null;
                if (needPassword)
                {
                    // This modal call runs inside the queued action, so ShowInstallCertDialog, and
                    // its unhook of the report handler, wait until the password dialog closes too.
                    CertPasswordDialog.ShowCertPasswordDialog(device);
                }
                else
                {
                    InstallCertResultDialog.ShowInstallCertResultDialog(device, succeeded);
                }
            }));
        }

        #endregion
    }
}

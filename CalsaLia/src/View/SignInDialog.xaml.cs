/*
 * Shows a modal password prompt for one high-end device and reports whether the device accepted
 * the admin login. ShowSignInDialog creates the dialog, hooks it to the device's report event and
 * blocks in ShowDialog. SignIn_Click sends the PasswordBox through the shared login command. The
 * report handler runs on the device's thread and marshals the verdict to the UI thread, where it
 * either closes with true or shows the error and re-enables the button. The static instance lets
 * CloseDialog reach the open dialog, matched by serial number.
 */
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
    /// Asks for the device's admin password, signs in with DeviceAdminSignInCommand and closes with true
    /// when the device accepts the login.
    /// </summary>
    public partial class SignInDialog : Window
    {
        #region Fields

        /// <summary>
        /// At most one sign-in dialog is tracked; it is set while ShowSignInDialog blocks and
        /// cleared after, so CloseDialog does nothing at other times.
        /// </summary>
        private static SignInDialog _dialog;
        private CYDEZOHighEndDevice _device;

        #endregion

        #region Constructor

        public SignInDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show and close

        public static bool? ShowSignInDialog(CYDEZOHighEndDevice device)
        {
            if (device == null)
            {
                return false;
            }

            _dialog = new SignInDialog();
            _dialog._device = device;
            _dialog.Owner = Application.Current.MainWindow;
            // Subscribed before ShowDialog so the login reply cannot arrive unheard, and
            // unsubscribed after the dialog closes so a finished dialog gets no more reports.
            device.OnCYDEZODeviceAsyncInputReport += _dialog.Device_OnCYDEZODeviceAsyncInputReport;

            Application.Current.MainWindow.Opacity = 0.8;
            bool? result = _dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1.0;

            device.OnCYDEZODeviceAsyncInputReport -= _dialog.Device_OnCYDEZODeviceAsyncInputReport;
            _dialog = null;
            return result;
        }

        /// <summary>
        /// Closes the dialog when it is open for this device (e.g. the device was unplugged).
        /// </summary>
        public static void CloseDialog(CYDEZOHighEndDevice device)
        {
            if (_dialog != null && device != null && _dialog._device.SerialNumber == device.SerialNumber)
            {
                _dialog.Close();
            }
        }

        #endregion

        #region Handlers

        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            tbError.Visibility = Visibility.Collapsed;
            btnSignIn.IsEnabled = false;
            CompanionCommandManager.GetInstance().DeviceAdminLoginCommand.Execute(new object[] { _device, pwdBox });
        }

        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The login reply comes on the device's report thread.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if (args.OpCode != OP_CODE.UTOPIA_LOGIN)
            {
                return;
            }

            // Any status other than the string "200", including a missing one, counts as a
            // refusal.
            bool accepted = JObject.Parse(args.ReportHeader).Value<string>("status_code") == "200";
            LogHelper.Debug("SignInDialog: login accepted {0}", accepted);
            Dispatcher.Invoke(() =>
            {
                // The dialog may already have been closed, for example by CloseDialog, before the
                // reply came; setting DialogResult on a window no longer shown as a dialog would
                // throw.
                if (!IsVisible)
                {
                    return;
                }
                if (accepted)
                {
                    DialogResult = true;
                }
                else
                {
                    pwdBox.Clear();
                    tbError.Visibility = Visibility.Visible;
                    btnSignIn.IsEnabled = true;
                }
            });
        }

        #endregion
    }
}

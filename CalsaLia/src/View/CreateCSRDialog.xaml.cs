/*
 * Runs a CSR in two steps inside one modal window. ShowCreateCSRDialog takes the admin view model
 * from the service locator and registers for messenger notifications. When the target is a
 * CYDEZOHighEndDevice it also hooks the device's report event, and it removes both hooks once
 * ShowDialog returns. Create sends the subject fields, and the "CSRCreating" notification marks
 * the request as sent. The UTOPIA_CSR_INFO report then either swaps the form for a Download button
 * or enables Create again. Download closes the window and runs the admin's GetCSRCommand.
 */
using System;
using System.Windows;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Messaging;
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
    /// Creates a certificate signing request on the current device (SetCreateCSRCommand), then, once the device
    /// has made it, fetches the CSR file (UtopiaAdminViewModel.GetCSRCommand).
    /// </summary>
    public partial class CreateCSRDialog : Window
    {
        #region Fields

        /// <summary>
        /// The instance now open, or null; CloseDialog uses it to close the window from outside.
        /// </summary>
        private static CreateCSRDialog _dialog;
        private UtopiaAdminViewModel _admin;
        private CYDEZOHighEndDevice _device;

        #endregion

        #region Constructor

        public CreateCSRDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show and close

        public static bool? ShowCreateCSRDialog()
        {
            CreateCSRDialog dialog = new CreateCSRDialog();
            dialog._admin = ServiceLocator.Current.GetInstance<UtopiaViewModel>().UtopiaAdmin;
            // Null when the target is not a CYDEZOHighEndDevice; then no report handler is
            // attached, and no answer from the device reaches this window.
            dialog._device = dialog._admin.TargetDevice as CYDEZOHighEndDevice;
            dialog.Owner = Application.Current.MainWindow;
            _dialog = dialog;

            // The dialog itself is the recipient, so the Unregister after ShowDialog removes
            // exactly this registration.
            Messenger.Default.Register<NotificationMessage>(dialog, dialog.OnNotificationMessage);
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
            Messenger.Default.Unregister<NotificationMessage>(dialog);
            // Download_Click or CloseDialog may already have cleared the field; only a field still
            // pointing here is reset.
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

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // The command receives the array in this order: the device, then country, state,
            // locality, organization, unit and common name.
            CompanionCommandManager.GetInstance().SetCreateCSRCommand.Execute(new object[]
            {
                _device, tbCountry.Text, tbState.Text, tbLocality.Text, tbOrganization.Text, tbUnit.Text, tbCommonName.Text
            });
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // The save dialog opens before ShowCreateCSRDialog returns: CloseDialog must not close this one again.
            _dialog = null;
            // Runs on the admin view model taken when the dialog opened, even though the window is
            // already closing.
            _admin.GetCSRCommand.Execute(null);
        }

        /// <summary>
        /// SetCreateCSRCommand tells when it has sent the request.
        /// </summary>
        private void OnNotificationMessage(NotificationMessage message)
        {
            // Other notifications are ignored. This one only changes the status line and blocks
            // Create until the device answers.
            if (message.Notification == "CSRCreating")
            {
                btnCreate.IsEnabled = false;
                tbStatus.Text = Properties.Resources.LABEL_ITEM_PROCESSING;
                tbStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The answer to the CSR PUT comes on the device's report thread.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if (args.OpCode != OP_CODE.UTOPIA_CSR_INFO)
            {
                return;
            }

            // Only status_code "200" counts as success; a missing code reads as null and fails.
            bool succeeded = JObject.Parse(args.ReportHeader).Value<string>("status_code") == "200";
            LogHelper.Debug("CreateCSRDialog: CSR created {0}", succeeded);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tbStatus.Visibility = Visibility.Visible;
                // Success hides the subject fields and Create, and makes Download the default
                // button so Enter fetches the file. Failure keeps the fields and enables Create
                // again, so the user can edit them and retry.
                if (succeeded)
                {
                    tbStatus.Text = Properties.Resources.LABEL_ITEM_CSR_SUCCEED;
                    csrFields.Visibility = Visibility.Collapsed;
                    btnCreate.Visibility = Visibility.Collapsed;
                    btnDownload.Visibility = Visibility.Visible;
                    btnDownload.IsDefault = true;
                }
                else
                {
                    tbStatus.Text = Properties.Resources.LABEL_ITEM_CSR_FAILED;
                    btnCreate.IsEnabled = true;
                }
            }));
        }

        #endregion
    }
}

/*
 * Shows a modal window for 802.1X Ethernet settings over the dimmed main window, keeping the
 * instance in a static field so CloseDialog can close it from elsewhere. Cancel sets a false
 * result, closes the window and broadcasts a cancel notification. An EAP selection change runs the
 * view model's phase-2 update command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.LogTool;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.View
{
    // Interaction logic for JoinEthernet8021Settings.xaml
    public partial class JoinEthernet8021Settings : Window
    {
        /// <summary>
        /// Set by ShowEthernet8021xDialog and read by CloseDialog.
        /// </summary>
        private static JoinEthernet8021Settings _dialog;

        public static bool? ShowEthernet8021xDialog()
        {
            Application.Current.MainWindow.Opacity = 0.8;
            _dialog = new JoinEthernet8021Settings();
            _dialog.Owner = Application.Current.MainWindow;
            // Blocks until the window closes; opacity is restored only afterwards.
            bool? result = _dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1;
            return result;
        }

        public static void CloseDialog()
        {
            if (_dialog != null)
            {
                try
                {
                    // Restores the main window's opacity before closing.
                    Application.Current.MainWindow.Opacity = 1;
                    _dialog.Close();
                }
                catch (Exception e)
                {
                    // A failed close is logged and not rethrown.
                    LogHelper.Exception(e);
                }

            }
        }


        public JoinEthernet8021Settings()
        {
            this.InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return false to its caller.
            DialogResult = false;
            CloseDialog();

            // Sent after closing so listeners see the dialog as cancelled.
            Messenger.Default.Send(new NotificationMessage("8021xCancel"));
        }

        /// <summary>
        /// The user chose another EAP method: the view model selects the first phase-2 method of its list.
        /// The first selection, made by the binding when the dialog opens, keeps the device's phase 2.
        /// </summary>
        private void EAPCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NetworkSettingsViewModel networkSettings = DataContext as NetworkSettingsViewModel;
            if (e.RemovedItems.Count > 0 && networkSettings != null && networkSettings.UpdatePhase2 != null)
            {
                networkSettings.UpdatePhase2.Execute(null);
            }
        }

    }
}

/*
 * Asks the user to confirm a restart in a new modal window on each call and, on confirmation, runs
 * the caller's trigger and then restarts the device. The device is read from the restart button's
 * Tag when that button is clicked, stored in a static field, and used after the dialog has closed.
 */
using CalsaLia.Device.DeviceManagement;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace CalsaLia.View
{
    /// <summary>
    /// Interaction logic for RestartDialog.xaml
    /// </summary>
    public partial class RestartDialog : Window
    {
        static CYDEZOHighEndDevice device;//run time device
        static RestartDialog _window;
        public RestartDialog()
        {
            
            InitializeComponent();
        }

        public static bool? ShowRestartDialog(Func<bool> triggerMethod)
        {
            Application.Current.MainWindow.Opacity = 0.8;
            _window = new RestartDialog();
            _window.ResizeMode = ResizeMode.NoResize;
            _window.Owner = Application.Current.MainWindow;
            var result = _window.ShowDialog();
            if (result == true)
            {
                triggerMethod.Invoke();
                // Runs on a thread-pool continuation about 10 ms after triggerMethod returns, and
                // ignores the trigger's bool result.
                Task.Delay(10).ContinueWith(_ => device.TrigSystemRestart(0));
            }
            Application.Current.MainWindow.Opacity = 1.0;
            return result;
        }

        /// <summary>
        /// Close the dialog
        /// </summary>
        public static void CloseDialog()
        {
            _window?.Close();
        }

        private void RestartNowBtn_Click(object sender, RoutedEventArgs e)
        {
            device = (CYDEZOHighEndDevice)((sender as Button).Tag);
            DialogResult = true;
        }
    }
}

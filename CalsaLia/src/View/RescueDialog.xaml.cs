/*
 * Shows a modal rescue window owned by the dimmed main window and returns its dialog result. The
 * show and close helpers share one static instance. Each button first posts a message on the MVVM
 * Light default messenger (a navigation to the device list, or a "CancelRescue" notification) and
 * then closes through CloseDialog, which clears the instance and restores full opacity.
 */
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.Device;
using CalsaLia.ViewModel;
using System.Windows;
using System.Windows.Controls;


namespace CalsaLia.View
{
    /// <summary>
    /// Interaction logic for RescueDialog.xaml
    /// </summary>
    public partial class RescueDialog : Window
    {
        /// <summary>
        /// The open dialog, or null when none is showing.
        /// </summary>
        static RescueDialog _window;
        public RescueDialog()
        {            
            InitializeComponent();
        }

        public static bool? ShowRescueDialog()
        {
            // Dims the owner to 80% while the dialog is modal; each way out sets it back to 1.0.
            Application.Current.MainWindow.Opacity = 0.8;
            if (_window == null)
            {
                _window = new RescueDialog();
                _window.Owner = Application.Current.MainWindow;
            }            

            var result = _window.ShowDialog();
            // Closed by any means (its title bar too): a closed window cannot be shown or closed again.
            _window = null;
            Application.Current.MainWindow.Opacity = 1.0;
            return result;
        }

        public static void CloseDialog()
        {
            if (_window != null)
            {
                _window.Close();
                _window = null;
                Application.Current.MainWindow.Opacity = 1.0;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Send<ViewNavigationMessage>(new ViewNavigationMessage(PageType.DeviceList, null));
            CloseDialog();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Send<NotificationMessage>(new NotificationMessage(this, "CancelRescue"));
            CloseDialog();
        }
    }
}

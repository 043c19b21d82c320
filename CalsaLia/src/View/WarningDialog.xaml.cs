/*
 * Shows one modal warning window at a time over the main window, which is dimmed to 80% while the
 * window is open, and returns its dialog result. The button closes it through CloseWarningDialog,
 * which clears the shared instance and restores full opacity.
 */
using System.Windows;
using System.Windows.Controls;


namespace CalsaLia.View
{
    /// <summary>
    /// Interaction logic for WarningDialog.xaml
    /// </summary>
    public partial class WarningDialog : Window
    {
        static WarningDialog _dialog;
        public WarningDialog()
        {
            
            InitializeComponent();
        }

        public static bool? ShowWarningDialog()
        {
            Application.Current.MainWindow.Opacity = 0.8;
            if (_dialog == null)
            {
                _dialog = new WarningDialog();
                _dialog.Owner = Application.Current.MainWindow;
            }            

            var result = _dialog.ShowDialog();
            // Cleared after any kind of close, so the next call builds a new window instead of
            // reshowing a closed one.
            _dialog = null;
            Application.Current.MainWindow.Opacity = 1.0;
            return result;
        }

        public static void CloseWarningDialog()
        {
            if (_dialog != null)
            {
                _dialog.Close();
                _dialog = null;
                Application.Current.MainWindow.Opacity = 1.0;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CloseWarningDialog();
        }

    }
}

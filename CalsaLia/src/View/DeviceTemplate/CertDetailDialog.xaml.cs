/*
 * Keeps at most one certificate detail dialog open, held in one static field and owned by the main
 * window. ShowCertDetailDialog closes any earlier instance, then fills in the detail text and
 * stores the certificate type. It then blocks in ShowDialog until the window closes. Delete sends
 * the stored type as a NotificationMessage through the MVVM Light default messenger, then closes
 * the dialog.
 */
using CalsaLia.View;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.Properties;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// Interaction logic for CertDetailDialog.xaml
    /// </summary>
    public partial class CertDetailDialog : Window
    {
        /// <summary>
        /// Reset to null whenever the dialog closes, so later calls find no open window.
        /// </summary>
        private static CertDetailDialog _window = null;
        private string certType = string.Empty;

        public CertDetailDialog()
        {
            InitializeComponent();
        }

        public static void ShowCertDetailDialog(string type, string detail)
        {
            if (_window != null)
            {
                _window.Close();
            }

            _window = new CertDetailDialog();
            _window.Owner = Application.Current.MainWindow;
            _window.tbDetail.Text = detail;
            _window.certType = type;
            _window.ShowDialog();
            // Closed by any means (its title bar too): a closed window cannot be closed again.
            _window = null;
        }

        public static void CloseCertDetailDialog()
        {
            if (_window != null)
            {
                _window.Close();
            }
            _window = null;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CertDetailDialog.CloseCertDetailDialog();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new NotificationMessage(_window.certType));
            CertDetailDialog.CloseCertDetailDialog();
        }
    }
}

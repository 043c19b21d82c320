using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.LogTool;

namespace CalsaLia.View
{
    // Interaction logic for JoinEthernet8021Settings.xaml
    public partial class JoinEthernet8021Settings : Window
    {
        private static JoinEthernet8021Settings _dialog;

        public static bool? ShowEthernet8021xDialog()
        {
            Application.Current.MainWindow.Opacity = 0.8;
            _dialog = new JoinEthernet8021Settings();
            _dialog.Owner = Application.Current.MainWindow;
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
                    Application.Current.MainWindow.Opacity = 1;
                    _dialog.Close();
                }
                catch (Exception e)
                {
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
            DialogResult = false;
            CloseDialog();

            Messenger.Default.Send(new NotificationMessage("8021xCancel"));
        }

    }
}

/*
 * Shows a modal IPv4 settings window for one device and turns validation notifications into
 * visible error markers. ShowEthernetIPDialog keeps one instance in a static field and blocks in
 * ShowDialog. It then unregisters that instance from the MVVM Light messenger, clears the field
 * and restores the main window's opacity. Each instance registers for NotificationMessage in its
 * constructor, so both ShowEthernetIPDialog and CloseDialog unregister it. CloseDialog lets other
 * code close the window only for a device with the same serial number. Editing a field hides that
 * field's error marker until a new error notification arrives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.LogTool;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.View
{
    /// <summary>
    /// dialog used to edit the IPv4 settings of a device.
    /// </summary>
    public partial class Ipv4Settings : Window
    {
        /// <summary>
        /// Device passed to ShowEthernetIPDialog. CloseDialog compares its SerialNumber to decide
        /// whether to close.
        /// </summary>
        private CYDEZOWhite _device;

        /// <summary>
        /// dialog single instance for this class
        /// </summary>
        static Ipv4Settings _dialog = null;

        /// <summary>
        /// shows the IPv4 settings dialog for the given device
        /// </summary>
        public static Nullable<bool> ShowEthernetIPDialog(CYDEZOWhite device)
        {
            Application.Current.MainWindow.Opacity = 0.8;
            _dialog = new Ipv4Settings();
            _dialog.Owner = Application.Current.MainWindow;
            _dialog._device = device;
            // Returns the DialogResult: false after Cancel, or null if the window closes without
            // one being set.
            Nullable<bool> result =  _dialog.ShowDialog();
            // Drops the constructor's registration so the closed instance no longer receives
            // notifications.
            Messenger.Default.Unregister<NotificationMessage>(_dialog);
            _dialog = null;
            Application.Current.MainWindow.Opacity = 1.0;
            return result;
        }

        public static void CloseDialog(CYDEZOWhite device)
        {
            if (null != _dialog)
            {
                if(null != device)
                {
                    // A request for a different device leaves the open dialog alone, and a null
                    // device does nothing.
                    if (_dialog._device.SerialNumber == device.SerialNumber)
                    {
                        try
                        {
                            Messenger.Default.Unregister<NotificationMessage>(_dialog);
                            Application.Current.MainWindow.Opacity = 1.0;
                            _dialog.Close();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// constructor of the standard static IpAddress settings.
        /// </summary>
        public Ipv4Settings()
        {
            InitializeComponent();
            Messenger.Default.Register<NotificationMessage>(this, OnMvvmNotificationMessageReceived);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal WPF window closes it, so ShowDialog returns false.
            this.DialogResult = false;
            CloseDialog(_device);
            // Sent after CloseDialog has unregistered this instance, so only other recipients
            // receive it.
            Messenger.Default.Send(new NotificationMessage("IPv4Cancel"));
        }

        private void OnMvvmNotificationMessageReceived(NotificationMessage msg)
        {
            try
            {
                // Only these five names are handled, and any other notification is ignored. Each
                // case shows one marker, and only the matching TextChanged handler hides it again.
                switch (msg.Notification)
                {
                    case "StaticIPError":
                        iperror.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case "StaticMaskError":
                        maskerror.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case "StaticGatewayError":
                        gatewayerror.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case "DNS1Error":
                        dns1error.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case "DNS2Error":
                        dns2error.Visibility = System.Windows.Visibility.Visible;
                        break;
                }
            }
            catch { }
        }

        private void ipaddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Hidden rather than Collapsed keeps the marker's layout space, so the form does
                // not shift as errors appear and disappear.
                iperror.Visibility = System.Windows.Visibility.Hidden;
            }
            catch { }
        }

        private void netmask_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                maskerror.Visibility = System.Windows.Visibility.Hidden;
            }
            catch { }
        }

        private void gateway_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                gatewayerror.Visibility = System.Windows.Visibility.Hidden;
            }
            catch { }
        }

        private void dns1_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                dns1error.Visibility = System.Windows.Visibility.Hidden;
            }
            catch { }
        }

        private void dns2_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                dns2error.Visibility = System.Windows.Visibility.Hidden;
            }
            catch { }
        }
    }
}

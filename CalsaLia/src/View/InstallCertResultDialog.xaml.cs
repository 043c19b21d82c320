/*
 * Shows a modal success or failure text for a certificate install. When the install succeeded, it
 * first asks the device for its installed certificates. The static _dialog lets CloseDialog shut
 * the window from outside.
 */
using System.Windows;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.View
{
    /// <summary>
    /// Tells whether a certificate was installed; after a success the certificate list is read again.
    /// </summary>
    public partial class InstallCertResultDialog : Window
    {
        #region Fields

        private static InstallCertResultDialog _dialog;

        #endregion

        #region Constructor

        public InstallCertResultDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show and close

        public static bool? ShowInstallCertResultDialog(CYDEZOHighEndDevice device, bool succeeded)
        {
            // A Utopia always refreshes on success, and a White only when
            // VersionUtil.CheckDeviceAbilityLevel(device, "1.3") holds. A null device or a failure
            // sends nothing.
            if (succeeded && device != null
                && (device is CYDEZOUtopia || (device is CYDEZOWhite && VersionUtil.CheckDeviceAbilityLevel(device, "1.3"))))
            {
                // The request goes out before ShowDialog blocks, so the list can update while the
                // result is being read.
                device.TrigGetInstalledCertificates();
            }

            InstallCertResultDialog dialog = new InstallCertResultDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.tbResult.Text = succeeded ? Properties.Resources.LABEL_ITEM_INSTALL_CERT_SUCCEED : Properties.Resources.LABEL_TIP_CERT_INSTALL_FAIL;
            _dialog = dialog;

            Application.Current.MainWindow.Opacity = 0.8;
            bool? result = dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1.0;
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
    }
}

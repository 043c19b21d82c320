/*
 * Gives view models, commands and views one place to open and close the app's dialogs from any
 * thread, plus pure input checks for Wi-Fi security and IPv4 fields. Every dialog wrapper goes
 * through OnUIThread, which blocks the calling thread until the UI thread has run the call and,
 * where there is one, hands back its result. The IP and subnet-mask checks share
 * TryParseDottedQuad, which packs an address into a 32-bit number for the subnet-mask test.
 */
using System;
using System.Windows;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.Model;
using CalsaLia.View;
using CalsaLia.View.DeviceTemplate;

namespace CalsaLia.ViewModel
{
    /// <summary>
    /// The dialogs and checks that view models, commands and views share.
    /// Most callers run on device, timer or worker threads, so every Show/Close runs on the UI thread.
    /// </summary>
    public static class CommonUtils
    {
        #region UI thread

        /// <summary>
        /// Dispatcher.Invoke runs the call synchronously: a caller on a worker thread waits for it,
        /// and a caller already on the UI thread runs it directly.
        /// </summary>
        private static T OnUIThread<T>(Func<T> func)
        {
            return Application.Current.Dispatcher.Invoke(func);
        }

        private static void OnUIThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        #endregion

        #region Message, confirm and progress dialogs

        public static MessageBoxResult ShowPopupWindow(string title, string content, bool showPopupImage)
        {
            LogHelper.Debug("CommonUtils::ShowPopupWindow {0}", content);
            return OnUIThread(() => PopupWindow.Show(title, content, MessageBoxButton.OK, showPopupImage));
        }

        public static bool? ShowConfimDialog(ConfirmDialogType type, string content = null)
        {
            return OnUIThread(() => ConfirmDialog.ShowConfirmDialog(type, content));
        }

        public static bool? ShowRestartDialog(Func<bool> triggerMethod)
        {
            return OnUIThread(() => RestartDialog.ShowRestartDialog(triggerMethod));
        }

        public static void CloseRestartDialog()
        {
            OnUIThread(() => RestartDialog.CloseDialog());
        }

        public static void ShowProcessingDialog(ProcessingDialogType type, Action start = null)
        {
            OnUIThread(() => ProcessingDialog.ShowProcessingDialog(type, start));
        }

        /// <summary>
        /// Running on the UI thread matters because the indicator disables and re-enables the main
        /// window; repeating the same value is ignored by ShowIndicator.
        /// </summary>
        public static void ShowWindowProgressIndicator(bool show)
        {
            OnUIThread(() => WindowProgressIndicator.ShowIndicator(show));
        }

        #endregion

        #region Device sign-in

        /// <summary>
        /// The calling thread stays blocked while the modal sign-in dialog is open, then gets the
        /// dialog's result: true only when the device accepted the login.
        /// </summary>
        public static bool? ShowSignInDialog(CYDEZOHighEndDevice device)
        {
            return OnUIThread(() => SignInDialog.ShowSignInDialog(device));
        }

        /// <summary>
        /// Does nothing when no sign-in dialog is open or when the open one belongs to another
        /// device, because SignInDialog.CloseDialog compares serial numbers.
        /// </summary>
        public static void CloseSignInDialogIfExists(CYDEZOHighEndDevice device)
        {
            OnUIThread(() => SignInDialog.CloseDialog(device));
        }

        #endregion

        #region Network dialogs

        public static void ShowIPV4Dialog(CYDEZOWhite device)
        {
            OnUIThread(() => Ipv4Settings.ShowEthernetIPDialog(device));
        }

        public static void CloseIPV4Dialog(CYDEZOWhite device)
        {
            OnUIThread(() => Ipv4Settings.CloseDialog(device));
        }

        public static void ShowEthernet8021xDialog()
        {
            OnUIThread(() => JoinEthernet8021Settings.ShowEthernet8021xDialog());
        }

        public static void CloseEthernet8021xDialog()
        {
            OnUIThread(() => JoinEthernet8021Settings.CloseDialog());
        }

        #endregion

        #region Rescue dialog

        public static void ShowRescueDialog()
        {
            OnUIThread(() => RescueDialog.ShowRescueDialog());
        }

        public static void CloseRescueDialog()
        {
            OnUIThread(() => RescueDialog.CloseDialog());
        }

        #endregion

        #region Certificate dialogs

        public static void ShowInstallCertDialog()
        {
            OnUIThread(() => InstallCertDialog.ShowInstallCertDialog());
        }

        public static void CloseInstallCertDialog()
        {
            OnUIThread(() => InstallCertDialog.CloseDialog());
        }

        public static void CloseInputPWDDialog()
        {
            OnUIThread(() => CertPasswordDialog.CloseDialog());
        }

        public static void CloseInstallCertResultDialog()
        {
            OnUIThread(() => InstallCertResultDialog.CloseDialog());
        }

        public static void ShowCreateCSRDialog()
        {
            OnUIThread(() => CreateCSRDialog.ShowCreateCSRDialog());
        }

        public static void CloseCreateCSRDialog()
        {
            OnUIThread(() => CreateCSRDialog.CloseDialog());
        }

        /// <summary>
        /// The CSR file is fetched from the create-CSR dialog's second step, so this closes that dialog too.
        /// </summary>
        public static void CloseFetchCSRFileDialog()
        {
            OnUIThread(() => CreateCSRDialog.CloseDialog());
        }

        public static void CloseCertDetailDialog()
        {
            OnUIThread(() => CertDetailDialog.CloseCertDetailDialog());
        }

        #endregion

        #region Checks (no WPF: these run in the tests)

        /// <summary>
        /// Maps the encryption text of an available SSID to its security: EAP, NONE, WEP, or else PSK.
        /// </summary>
        public static WifiSecurity GetWifiSecurity(string encryptionType)
        {
            // Null becomes empty, surrounding spaces are removed and case is folded, so "
            // wpa2-Enterprise " becomes "WPA2-ENTERPRISE".
            string type = (encryptionType ?? string.Empty).Trim().ToUpperInvariant();
            // EAP is tested first, so a text naming both, such as "WPA2-EAP", is EAP rather than
            // PSK.
            if (type.Contains("EAP") || type.Contains("802.1X") || type.Contains("ENTERPRISE"))
            {
                return WifiSecurity.EAP;
            }
            // Null or blank input ends up here as NONE.
            if (type.Length == 0 || type == "NONE" || type == "OPEN")
            {
                return WifiSecurity.NONE;
            }
            if (type.Contains("WEP"))
            {
                return WifiSecurity.WEP;
            }
            // Anything unmatched, such as "WPA2" or an unknown label, is treated as PSK.
            return WifiSecurity.PSK;
        }

        /// <summary>
        /// True for exactly four dotted decimal octets, each 0 to 255.
        /// </summary>
        public static bool IsValidIP(string ip)
        {
            uint value;
            return TryParseDottedQuad(ip, out value);
        }

        /// <summary>
        /// True for a dotted quad whose ones are contiguous from the left (at least one).
        /// </summary>
        public static bool IsValidSubnetMask(string mask)
        {
            uint value;
            // Zero is ruled out because its host bits, 0xFFFFFFFF, overflow to 0 when one is added
            // and would pass the test below.
            if (!TryParseDottedQuad(mask, out value) || value == 0)
            {
                return false;
            }
            uint hostBits = ~value;
            return (hostBits & (hostBits + 1)) == 0;
        }

        private static bool TryParseDottedQuad(string text, out uint value)
        {
            value = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string[] octets = text.Split('.');
            if (octets.Length != 4)
            {
                return false;
            }
            foreach (string octet in octets)
            {
                // Each octet has at most three characters, so a leading zero is allowed ("010" is
                // 10) but "0010" is not.
                if (octet.Length == 0 || octet.Length > 3)
                {
                    return false;
                }
                uint number = 0;
                foreach (char c in octet)
                {
                    // Only ASCII digits pass; a sign, a space or a non-ASCII digit fails.
                    if (c < '0' || c > '9')
                    {
                        return false;
                    }
                    number = number * 10 + (uint)(c - '0');
                }
                if (number > 255)
                {
                    return false;
                }
                // Four shifts of eight bits fill the uint exactly, so no octet is lost.
                value = (value << 8) | number;
            }
            return true;
        }

        #endregion
    }
}

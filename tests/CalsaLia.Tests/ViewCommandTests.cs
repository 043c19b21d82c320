/*
 * Drives view commands with the argument arrays a view would hand them and checks what they leave
 * behind: notices on MvvmLight's default messenger, and the device's pending requests keyed by
 * message id. The IPv4 tests collect only the five field notices, through a recipient that is
 * registered for one Execute and unregistered in finally. The camera and settings tests compare
 * whole sequences of requests, read in id order through PendingInOrder. One device takes several
 * commands in a row, so each run must add exactly one request, in run order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CalsaLia.ViewCommand;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// The commands, from the values a view hands them to the request they leave with the device.
    /// The HID interface is not opened (see HighEndDeviceTests), so a request is read where it is last seen here:
    /// the pending request ("OP_TYPE OP_CODE") registered just before HidD_SetFeature; the JSON body is not seen.
    /// </summary>
    public class ViewCommandTests
    {
        /// <summary>
        /// The notices the IPv4 command raises, one per field; the listener drops any other
        /// notification so that only field errors are counted.
        /// </summary>
        private static readonly string[] IPv4Notices = { "StaticIPError", "StaticMaskError", "StaticGatewayError", "DNS1Error", "DNS2Error" };

        #region SetNetworkIPv4Command

        /// <summary>
        /// Accepted settings: a full static setting; DHCP "1", where the static fields are text and
        /// only the DNS has to parse; and an empty DHCP flag with empty static fields and one valid
        /// DNS.
        /// </summary>
        [Theory]
        [InlineData("0", "192.168.1.20", "255.255.255.0", "192.168.1.1", "8.8.8.8", "")]
        [InlineData("1", "not used", "not used", "not used", "", "8.8.4.4")]
        [InlineData("", "", "", "", "8.8.8.8", "")]
        public void ValidIPv4SettingReachesTheWhitesRequest(string dhcp, string ip, string mask, string gateway, string dns1, string dns2)
        {
            WhiteUnderTest white = new WhiteUnderTest();

            List<string> notices = ExecuteIPv4(white, dhcp, ip, mask, gateway, dns1, dns2);

            Assert.Empty(notices);
            // Exactly one request is pending, the put of the IPv4 setting, so a valid setting is
            // sent once and once only.
            Assert.Equal("UTOPIA_PUT WHITE_NETWORK_IPV4", Assert.Single(white.Pending).Value);
        }

        [Theory]
        [InlineData("0", "192.168.1", "255.255.255.0", "192.168.1.1", "", "", "StaticIPError")]
        [InlineData("0", "192.168.1.0", "255.255.255.0", "192.168.1.1", "", "", "StaticIPError")]
        [InlineData("0", "", "255.255.255.0", "192.168.1.1", "", "", "StaticIPError")]
        [InlineData("0", "192.168.1.20", "255.0.255.0", "192.168.1.1", "", "", "StaticMaskError")]
        [InlineData("0", "192.168.1.20", "255.255.255.0", "192.168.1.256", "", "", "StaticGatewayError")]
        [InlineData("0", "192.168.1.20", "255.255.255.0", "192.168.1.1", "8.8.8", "", "DNS1Error")]
        [InlineData("0", "192.168.1.20", "255.255.255.0", "192.168.1.1", "8.8.8.8", "dns", "DNS2Error")]
        [InlineData("1", "", "", "", "1.2.3.4.5", "", "DNS1Error")]
        public void EachBadFieldSendsItsOwnNoticeAndNothingReachesTheWhite(string dhcp, string ip, string mask, string gateway, string dns1, string dns2, string notice)
        {
            WhiteUnderTest white = new WhiteUnderTest();

            List<string> notices = ExecuteIPv4(white, dhcp, ip, mask, gateway, dns1, dns2);

            // A single notice, naming the bad field, and no request: a bad field both reports
            // itself and keeps the setting from the device.
            Assert.Equal(notice, Assert.Single(notices));
            Assert.Empty(white.Pending);
        }

        /// <summary>
        /// Builds the array in the command's order: device, DHCP flag, address, mask, gateway,
        /// DNS1, DNS2, then a fixed domain and the interface name "Ethernet".
        /// </summary>
        private static List<string> ExecuteIPv4(WhiteUnderTest white, string dhcp, string ip, string mask, string gateway, string dns1, string dns2)
        {
            List<string> notices = new List<string>();
            // A fresh object as the recipient, so that Unregister removes this lambda and no one
            // else's.
            object recipient = new object();
            Messenger.Default.Register<NotificationMessage>(recipient, m =>
            {
                if (IPv4Notices.Contains(m.Notification))
                {
                    notices.Add(m.Notification);
                }
            });
            try
            {
                new SetNetworkIPv4Command().Execute(new object[] { white, dhcp, ip, mask, gateway, dns1, dns2, "example.org", "Ethernet" });
            }
            finally
            {
                // In finally because the default messenger is process-wide: a registration left
                // behind would keep filling the list of a finished test.
                Messenger.Default.Unregister(recipient);
            }
            return notices;
        }

        #endregion

        #region CancelDownloadFirmwareCommand

        // The update page binds its Cancel button while the device is idle, and the command never raises CanExecuteChanged.
        [Fact]
        public void CancelIsEnabledBeforeTheDownloadStarts()
        {
            // Taken from the shared command manager instance, the same object the update page
            // binds to.
            ICommand cancel = CompanionCommandManager.GetInstance().CancelDownloadFirmwareCommand;

            // Enabled for a device before any download has begun; a null parameter is the one case
            // that disables it.
            Assert.True(cancel.CanExecute(new WhiteUnderTest()));
            Assert.False(cancel.CanExecute(null));
        }

        #endregion

        #region SetCameraTrackingCommand

        /// <summary>
        /// Argument order: device, mode, three fixed settings with a null between them, zoom, then
        /// "fast". Speaker tracking at zoom "4" gives three puts; changing the mode or the zoom
        /// (for example speaker at "2") adds a fourth put that sets conversation view.
        /// </summary>
        [Theory]
        [InlineData("speaker", "4", new[] { "UTOPIA_AUTO_TRACKING", "UTOPIA_MAXIMUM_ZOOM", "UTOPIA_SMOOTH_TRANSITION" })]
        [InlineData("speaker", "2", new[] { "UTOPIA_AUTO_TRACKING", "UTOPIA_MAXIMUM_ZOOM", "UTOPIA_SMOOTH_TRANSITION", "UTOPIA_CONVERSATION_VIEW" })]
        [InlineData("group", "4", new[] { "UTOPIA_AUTO_TRACKING", "UTOPIA_MAXIMUM_ZOOM", "UTOPIA_SMOOTH_TRANSITION", "UTOPIA_CONVERSATION_VIEW" })]
        [InlineData("off", "4", new[] { "UTOPIA_AUTO_TRACKING", "UTOPIA_MAXIMUM_ZOOM", "UTOPIA_SMOOTH_TRANSITION", "UTOPIA_CONVERSATION_VIEW" })]
        public void TrackingIsPutAndConversationViewIsTurnedOffUnlessSpeakerTrackingAtZoom4(string mode, string zoom, string[] codes)
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();

            new SetCameraTrackingCommand().Execute(new object[] { utopia, mode, "normal", "medium", null, zoom, "fast" });

            // Compared in message id order, so the test also fixes the order in which the puts are
            // sent.
            Assert.Equal(codes.Select(c => "UTOPIA_PUT " + c), PendingInOrder(utopia.Pending));
        }

        [Fact]
        public void ConversationViewIsPutOnTheUtopia()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();

            // The value is passed as an int, not as a string.
            new SetConversationViewCommand().Execute(new object[] { utopia, 1 });

            Assert.Equal("UTOPIA_PUT UTOPIA_CONVERSATION_VIEW", Assert.Single(utopia.Pending).Value);
        }

        #endregion

        #region The commands written for the view models

        // SetEthernet8021xCommand reads a PasswordBox (PresentationFramework), which Mono lacks: it is not run here.
        [Fact]
        public void EachSettingCommandLeavesItsRequestWithTheDevice()
        {
            // A unique temp name keeps runs apart; the file only has to exist and be readable for
            // the install command to send it.
            string certFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pem");
            File.WriteAllText(certFile, "-----BEGIN CERTIFICATE-----");
            try
            {
                WhiteUnderTest white = new WhiteUnderTest();
                // Each tuple holds a command, its parameter and the request it should leave.
                // GetCSRFileCommand takes the device itself rather than an array.
                List<Tuple<ICommand, object, string>> runs = new List<Tuple<ICommand, object, string>>
                {
                    Tuple.Create<ICommand, object, string>(new SetMiscellaneousCommand(), new object[] { white, true, false }, "UTOPIA_PUT WHITE_MISCELLANEOUS"),
                    Tuple.Create<ICommand, object, string>(new SetMicrophoneEnableCommand(), new object[] { white, false }, "UTOPIA_PUT WHITE_MISCELLANEOUS"),
                    Tuple.Create<ICommand, object, string>(new SetProvisionServerCAValidationCommand(), new object[] { white, true }, "UTOPIA_PUT UTOPIA_PROVISION_CA_VALIDATION"),
                    Tuple.Create<ICommand, object, string>(new SetInstallCertCommand(), new object[] { white, "provision_pem", certFile }, "UTOPIA_PUT UTOPIA_PROVISION_PEM"),
                    Tuple.Create<ICommand, object, string>(new SetInstallCertCommand(), new object[] { white, "wifi_ca_cert", certFile }, "UTOPIA_PUT UTOPIA_WIFI_CA"),
                    Tuple.Create<ICommand, object, string>(new GetCSRFileCommand(), white, "UTOPIA_GET UTOPIA_CSR_FILE"),
                };

                foreach (Tuple<ICommand, object, string> run in runs)
                {
                    run.Item1.Execute(run.Item2);
                }
                // An unknown certificate type or a missing file sends nothing.
                new SetInstallCertCommand().Execute(new object[] { white, "unknown", certFile });
                // A path that does not exist, for a certificate type that is valid.
                new SetInstallCertCommand().Execute(new object[] { white, "wifi_ca_cert", certFile + ".missing" });

                // Six runs must give exactly six requests in run order; a request from either of
                // the two extra calls would break the match.
                Assert.Equal(runs.Select(r => r.Item3), PendingInOrder(white.Pending));
            }
            finally
            {
                // Deleted in finally so the temp file goes even when an assertion fails.
                File.Delete(certFile);
            }
        }

        #endregion

        /// <summary>
        /// The pending requests by message id, which the device counts up from 0.
        /// </summary>
        private static IEnumerable<string> PendingInOrder(Dictionary<string, string> pending)
        {
            // int.Parse sorts "10" after "9", where a string sort would put it before "2"; a key
            // that is not a number throws FormatException.
            return pending.OrderBy(p => int.Parse(p.Key)).Select(p => p.Value);
        }
    }
}

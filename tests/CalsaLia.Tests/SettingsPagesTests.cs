using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.Device;
using CalsaLia.ViewModel.DeviceViewModel;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// The General, Bluetooth, Audio settings and Sign-in pages: the device's reply, fed to the real device and
    /// handled by UtopiaViewModel.DeviceSettings, sets what the pages bind and hand back to their Save commands.
    /// The network page's answer to a saved 802.1x setting.
    /// The pages ask when shown (code-behind), and UtopiaViewModel, which keeps the Wi-Fi state, builds WPF objects
    /// (its camera part): neither runs here.
    /// </summary>
    public class SettingsPagesTests
    {
        [Fact]
        public void GeneralReplyFillsTheValuesTheGeneralPageSaves()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();
            DeviceSettingsViewModel settings = new DeviceSettingsViewModel();
            settings.SetDevice(utopia);

            Answer(utopia, () => utopia.TrigGetGeneralSettings(), "200",
                "{\"device_name\":\"Room 7\",\"country_region\":\"FR\",\"ntp_mode\":\"manual\",\"ntp_server\":\"ntp.example\",\"camera_vivid_mode\":false}");

            Assert.Equal("Room 7", settings.DeviceName);
            Assert.Equal("FR", settings.Region);
            Assert.Equal("manual", settings.NtpMode);
            Assert.Equal("ntp.example", settings.NtpServer);
            Assert.False(settings.VividMode);
        }

        [Fact]
        public void BluetoothReplyChecksTheBoxesTheBluetoothPageSaves()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();
            DeviceSettingsViewModel settings = new DeviceSettingsViewModel();
            settings.SetDevice(utopia);

            // SetBluetoothSettingCommand writes the values as "True"/"False": both forms are read.
            Answer(utopia, () => utopia.TrigGetBluetoothSettings(), "200", "{\"enable\":true,\"autopair_enable\":\"False\",\"ble_enable\":\"True\"}");

            Assert.True(settings.BluetoothEnable);
            Assert.False(settings.AutoPairEnable);
            Assert.True(settings.BleEnable);
        }

        [Fact]
        public void AudioReplyChecksEachBoxByItsKeyAndResetBassPutsTheDevicesBassBack()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();
            DeviceSettingsViewModel settings = new DeviceSettingsViewModel();
            settings.SetDevice(utopia);

            Answer(utopia, () => utopia.TrigGetAudioSetting(), "200", "{\"noise_blocker\":true,\"acoustic_beam\":false,\"stereo\":true,\"bass\":false}");

            Assert.True(settings.NoiseBlocker);
            Assert.False(settings.AcousticBeam);
            Assert.True(settings.Stereo);
            Assert.False(settings.Bass);

            // The bass box ticked, then the restart it needs declined.
            settings.Bass = true;
            Messenger.Default.Send(new NotificationMessage("ResetBass"));
            Assert.False(settings.Bass);
        }

        [Fact]
        public void ASecondDeviceStartsFromEmptyValuesNotTheFirstOnes()
        {
            UtopiaUnderTest first = new UtopiaUnderTest();
            UtopiaUnderTest second = new UtopiaUnderTest();
            DeviceSettingsViewModel settings = new DeviceSettingsViewModel();
            settings.SetDevice(first);
            Answer(first, () => first.TrigGetGeneralSettings(), "200", "{\"device_name\":\"Room 7\"}");
            Answer(first, () => first.TrigGetAudioSetting(), "200", "{\"bass\":true}");

            // The second device refuses its "general" GET: nothing of the first may be shown, or saved to it.
            settings.SetDevice(second);
            Answer(second, () => second.TrigGetGeneralSettings(), "401", "{}");

            Assert.Equal(string.Empty, settings.DeviceName);
            Assert.False(settings.Bass);
            // Its declined bass restart puts back its own value, not the first device's.
            Messenger.Default.Send(new NotificationMessage("ResetBass"));
            Assert.False(settings.Bass);
        }

        [Fact]
        public void SignInShowsTheRefusalThenTheAcceptance()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();
            DeviceSettingsViewModel settings = new DeviceSettingsViewModel();
            settings.SetDevice(utopia);
            Assert.Null(settings.SignInAccepted);

            Answer(utopia, () => utopia.TrigLogin("wrong"), "401", "{}");
            Assert.False(settings.SignInAccepted);

            Answer(utopia, () => utopia.TrigLogin("right"), "200", "{}");
            Assert.True(settings.SignInAccepted);
        }

        [Fact]
        public void ARefused8021xReplyLeavesTheDialogOpen()
        {
            WhiteUnderTest white = new WhiteUnderTest();
            NetworkSettingsViewModel network = new NetworkSettingsViewModel();
            try
            {
                network.SetDevice(white);
                // Closing the dialog needs WPF, which is not here: a page that went on to close it would stop the
                // reply before the handlers after its own.
                List<OP_CODE> after = new List<OP_CODE>();
                white.OnCYDEZODeviceAsyncInputReport += (sender, args) => after.Add(args.OpCode);

                white.TrigPutNetworkEthernet8021x("{\"Security_802_1_x\":{\"securityType\":\"802.1 x EAP\"}}");
                string msgId = white.Pending.Keys.Single();
                white.Answer(HighEndDeviceTests.Reply("400", msgId, "{}"));

                Assert.Equal(OP_CODE.WHITE_NETWORK_ETHERNET_8021X, Assert.Single(after));
                // Nor is the network status asked for again, as after a saved setting.
                Assert.Empty(white.Pending);
            }
            finally
            {
                network.Cleanup();
            }
        }

        /// <summary>
        /// Sends the request and answers it with the reply to its message id.
        /// </summary>
        private static void Answer(UtopiaUnderTest utopia, Action request, string statusCode, string body)
        {
            request();
            string msgId = utopia.Pending.Keys.Single();
            utopia.Answer(HighEndDeviceTests.Reply(statusCode, msgId, body));
        }
    }
}

/*
 * Drives Utopia and White devices through their request bookkeeping and reply handling without
 * hardware. Each Trig call records a pending entry keyed by message id. A hand-built feature
 * report is then fed back through the device's async-data event, where it is matched, removed and
 * raised as OnCYDEZODeviceAsyncInputReport. UtopiaUnderTest and WhiteUnderTest expose the pending
 * table and replace GetAsyncData with HighEndReply.Read, which runs the device's own CheckHeader
 * on the supplied bytes. The remote-controller and firmware-check tests point the static AppConfig
 * URLs at a local FirmwareServer and poll recorded states with timeouts, since those flows
 * complete asynchronously.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.Device.DeviceUSBCommonAPI;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// Utopia and White: the requests they leave pending, the replies and notifications they turn into events
    /// and properties, and the remote controller's upgrade.
    /// The HID interface is attached but not opened, so nothing reaches hid.dll: HidD_SetFeature cannot be watched,
    /// and a reply's feature report is handed to the device where HidD_GetFeature would have returned it.
    /// </summary>
    public class HighEndDeviceTests
    {
        #region Requests and replies

        [Fact]
        public void UtopiaGetIsPendingAndItsReplyRaisesTheAsyncReport()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();
            List<PLCMUSBDeviceAsyncEventArgs> reports = Capture(utopia);

            // The pending value is the op type and op code joined by a space; the key is the
            // message id that the reply must echo.
            utopia.TrigGetDeviceInfo();

            KeyValuePair<string, string> pending = Assert.Single(utopia.Pending);
            Assert.Equal("UTOPIA_GET UTOPIA_DEVICE_INFO", pending.Value);

            string body = "{\"emmc_lifetime\":\"0X01\",\"ability_level\":\"1.3\"}";
            // The reply echoes the pending key as msg_id, and that match is what lets CheckHeader
            // remove the entry and the device raise the report.
            utopia.Answer(Reply("200", pending.Key, body));

            // The body comes back unchanged, while the op type and code come from the removed
            // request, because the reply's header carries only status_code and msg_id.
            PLCMUSBDeviceAsyncEventArgs report = Assert.Single(reports);
            Assert.Equal(OP_TYPE.UTOPIA_GET, report.OpType);
            Assert.Equal(OP_CODE.UTOPIA_DEVICE_INFO, report.OpCode);
            Assert.Equal(body, report.ReportBody);
            Assert.Same(utopia, report.Device);
            Assert.Empty(utopia.Pending);
        }

        [Fact]
        public void WhitePutWithJsonBodyIsPendingAndItsReplyRaisesTheAsyncReport()
        {
            WhiteUnderTest white = new WhiteUnderTest();
            List<PLCMUSBDeviceAsyncEventArgs> reports = Capture(white);

            white.TrigPutNetworIPv4("{\"IPV4setting\":{\"dhcp\":1}}");

            KeyValuePair<string, string> pending = Assert.Single(white.Pending);
            Assert.Equal("UTOPIA_PUT WHITE_NETWORK_IPV4", pending.Value);

            white.Answer(Reply("200", pending.Key, "{}"));

            PLCMUSBDeviceAsyncEventArgs report = Assert.Single(reports);
            Assert.Equal(OP_TYPE.UTOPIA_PUT, report.OpType);
            Assert.Equal(OP_CODE.WHITE_NETWORK_IPV4, report.OpCode);
            // ReportHeader holds the reply's JSON header text, so its status_code reads back the
            // "200" that Reply wrote.
            Assert.Equal("200", Newtonsoft.Json.Linq.JObject.Parse(report.ReportHeader).Value<string>("status_code"));
        }

        [Fact]
        public void EveryWhiteRequestIsPendingWithItsVerbAndCode()
        {
            WhiteUnderTest white = new WhiteUnderTest();
            // Each entry pairs a request with the pending value it must leave; the miscellaneous,
            // microphone and stereo PUTs all expect UTOPIA_PUT WHITE_MISCELLANEOUS.
            List<Tuple<Action, string>> requests = new List<Tuple<Action, string>>
            {
                Tuple.Create<Action, string>(() => white.TrigGetNetworkStatus(), "UTOPIA_GET WHITE_NETWORK_STATUS"),
                Tuple.Create<Action, string>(() => white.TrigPutNetworkConnect("{\"network_mode\":\"Ethernet\"}"), "UTOPIA_PUT WHITE_NETWORK_CONNECT"),
                Tuple.Create<Action, string>(() => white.TrigPutNetworkEthernet8021x("{\"Security_802_1_x\":{}}"), "UTOPIA_PUT WHITE_NETWORK_ETHERNET_8021X"),
                Tuple.Create<Action, string>(() => white.TrigGetMiscellaneous(), "UTOPIA_GET WHITE_MISCELLANEOUS"),
                Tuple.Create<Action, string>(() => white.TrigPutMiscellaneous(true, false), "UTOPIA_PUT WHITE_MISCELLANEOUS"),
                Tuple.Create<Action, string>(() => white.TrigPutMicrophoneEnable(true), "UTOPIA_PUT WHITE_MISCELLANEOUS"),
                Tuple.Create<Action, string>(() => white.TrigPutStereoAudio(true), "UTOPIA_PUT WHITE_MISCELLANEOUS"),
                Tuple.Create<Action, string>(() => white.TrigSavePresetHome(), "UTOPIA_PUT WHITE_PRESET_SAVE_HOME"),
                Tuple.Create<Action, string>(() => white.TrigRestorePresetHome(), "UTOPIA_PUT WHITE_PRESET_RESTORE_HOME"),
                Tuple.Create<Action, string>(() => white.TrigSavePreset3(), "UTOPIA_PUT WHITE_PRESET_SAVE_3"),
                Tuple.Create<Action, string>(() => white.TrigRestorePreset3(), "UTOPIA_PUT WHITE_PRESET_RESTORE_3"),
                Tuple.Create<Action, string>(() => white.TrigSavePreset4(), "UTOPIA_PUT WHITE_PRESET_SAVE_4"),
                Tuple.Create<Action, string>(() => white.TrigRestorePreset4(), "UTOPIA_PUT WHITE_PRESET_RESTORE_4"),
                Tuple.Create<Action, string>(() => white.TrigSetExtensionFeatures(true, false, true), "UTOPIA_PUT WHITE_EXTENSION_FEATURES"),
                Tuple.Create<Action, string>(() => white.TrigGetExtensionFeatures(), "UTOPIA_GET WHITE_EXTENSION_FEATURES"),
            };

            foreach (Tuple<Action, string> request in requests)
            {
                // No reply is given, so every request stays pending and the table grows by one per
                // call.
                request.Item1();
            }

            // One pending request for each, under consecutive message ids.
            Dictionary<string, string> pending = white.Pending;
            // Keys are looked up as "0", "1", … in call order, so this also checks that ids start
            // at zero on a new device; Assert.Equal compares the sequences element by element, and
            // a missing key throws KeyNotFoundException.
            Assert.Equal(requests.Select(r => r.Item2), Enumerable.Range(0, requests.Count).Select(i => pending[i.ToString()]));
        }

        [Fact]
        public void WithoutHidNothingIsSentAndAnUnmatchedReplyIsDropped()
        {
            // hidReady false leaves HIDCap off and no HID object, so the Trig calls below record
            // nothing.
            WhiteUnderTest white = new WhiteUnderTest(hidReady: false);
            List<PLCMUSBDeviceAsyncEventArgs> reports = Capture(white);

            white.TrigGetNetworkStatus();
            white.TrigSavePresetHome();
            Assert.Empty(white.Pending);

            // With no pending entry under "0", CheckHeader removes nothing, HighEndReply.Read
            // returns null and no report is raised.
            white.Answer(Reply("200", "0", "{\"network_status\":true}"));
            Assert.Empty(reports);
        }

        [Fact]
        public void RequestUnansweredPastItsTimeoutRaisesTheTimeoutNotice()
        {
            WhiteUnderTest white = new WhiteUnderTest();
            ManualResetEventSlim timedOut = new ManualResetEventSlim();
            // The command-notify event serves as the timeout signal, and ManualResetEventSlim lets
            // the test thread block until it fires.
            white.OnPLCMUSBHIDCommandNotify += (sender, args) => timedOut.Set();

            // The two calls differ only in their timeout argument: the assertion below expects the
            // request given 1 to expire and be removed, and the one given 0 to stay pending.
            white.TrigGetNetworkStatus(0);
            white.TrigGetMiscellaneous(1);

            // Waits up to 5 seconds; Wait returns false if the event never fires, which fails the
            // test.
            Assert.True(timedOut.Wait(5000));
            // Only the request with a timeout expired.
            Assert.Equal("UTOPIA_GET WHITE_NETWORK_STATUS", white.Pending.Single().Value);
        }

        [Fact]
        public void DeviceInfoReplySetsTheAbilityLevel()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();

            // BindGetReply feeds the body straight to UpdateBindingProperty, with no pending
            // request involved.
            utopia.BindGetReply(OP_CODE.UTOPIA_DEVICE_INFO, "{\"emmc_lifetime\":\"0X01\",\"ability_level\":\"1.3\"}");
            Assert.Equal("1.3", utopia.AbilityLevel);
            // CheckDeviceAbilityLevel reads the level just stored, so a device at exactly the
            // minimum passes.
            Assert.True(VersionUtil.CheckDeviceAbilityLevel(utopia, "1.3"));

            // A body without ability_level resets the property to an empty string rather than
            // keeping "1.3".
            utopia.BindGetReply(OP_CODE.UTOPIA_DEVICE_INFO, "{\"emmc_lifetime\":\"0X01\"}");
            Assert.Equal(string.Empty, utopia.AbilityLevel);
        }

        #endregion

        #region Remote controller

        [Fact]
        public void RemoteControllerStatusNotificationReachesRemoteUpgrader()
        {
            UtopiaUnderTest utopia = new UtopiaUnderTest();

            // Listening starts disabled, so this notification leaves the status at its initial
            // Inactive.
            utopia.Notify(new byte[] { 0x01, 0x03, 0x01, 0x00 });
            Assert.Equal(RemoteControllerActiveStatus.Inactive, utopia.RemoteUpgrader.RemoteControllerActiveStatus);

            utopia.RemoteUpgrader.EnableListenRemoteControllerStatusChange(true);
            utopia.Notify(new byte[] { 0x01, 0x03, 0x01, 0x00 });
            // With listening on, the same bytes now switch the status to Active.
            Assert.Equal(RemoteControllerActiveStatus.Active, utopia.RemoteUpgrader.RemoteControllerActiveStatus);

            // A Wi-Fi notification is not the remote's.
            utopia.Notify(new byte[] { 0x01, 0x02, 0x00, 0x00 });
            Assert.Equal(RemoteControllerActiveStatus.Active, utopia.RemoteUpgrader.RemoteControllerActiveStatus);

            // This notification differs from the Active one only in its third byte, and it
            // switches the status back to Inactive.
            utopia.Notify(new byte[] { 0x01, 0x03, 0x00, 0x00 });
            Assert.Equal(RemoteControllerActiveStatus.Inactive, utopia.RemoteUpgrader.RemoteControllerActiveStatus);

            // Once listening is off again, notifications are ignored and the last status stays.
            utopia.RemoteUpgrader.EnableListenRemoteControllerStatusChange(false);
            utopia.Notify(new byte[] { 0x01, 0x03, 0x01, 0x00 });
            Assert.Equal(RemoteControllerActiveStatus.Inactive, utopia.RemoteUpgrader.RemoteControllerActiveStatus);
        }

        [Fact]
        public void RemoteControllerUpdateDownloadsTheImageAndHandsItToTheDevice()
        {
            // Disposed at the end of the block; Files maps a path to the bytes that
            // server.Url(path) returns.
            using (FirmwareServer server = new FirmwareServer())
            {
                // 5000 bytes of i*13 truncated to a byte; for example, i = 20 gives 260, stored as
                // 4. The digest is computed over these same bytes, so MD5 validation passes.
                byte[] image = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13)).ToArray();
                ServeRemoteImage(server, image, DfuUpgraderTests.Md5(image));
                UtopiaUnderTest utopia = new UtopiaUnderTest();
                List<FirmwareUpgradeState> states = CaptureRemoteStates(utopia);

                utopia.TriggerRemoteControllerUpdate();

                // The HID interface is not open here, so the device takes no PDU and the upgrade ends in an error.
                Assert.True(WaitFor(states, FirmwareUpgradeState.UpgradeError));
                // The full sequence in order: check, download, checksum, then the send that fails.
                // Any extra, missing or reordered state breaks the equality.
                List<FirmwareUpgradeState> expected = new List<FirmwareUpgradeState>
                {
                    FirmwareUpgradeState.CheckingInProgress, FirmwareUpgradeState.CheckedDone,
                    FirmwareUpgradeState.DownloadInProgress, FirmwareUpgradeState.DownloadDone,
                    FirmwareUpgradeState.MD5ValidateSucceed, FirmwareUpgradeState.UpgradeInProgress,
                    FirmwareUpgradeState.UpgradeError
                };
                Assert.Equal(expected, Snapshot(states));
                // The failed send leaves no request pending.
                Assert.Empty(utopia.Pending);
            }
        }

        [Fact]
        public void RemoteControllerImageWithWrongMd5IsNotSent()
        {
            using (FirmwareServer server = new FirmwareServer())
            {
                byte[] image = Encoding.ASCII.GetBytes("remote controller image");
                // A digest that does not match the served bytes.
                ServeRemoteImage(server, image, "00000000000000000000000000000000");
                UtopiaUnderTest utopia = new UtopiaUnderTest();
                List<FirmwareUpgradeState> states = CaptureRemoteStates(utopia);

                utopia.TriggerRemoteControllerUpdate();

                Assert.True(WaitFor(states, FirmwareUpgradeState.MD5ValidateFailed));
                // The pause lets any state raised after the failure be recorded before the check
                // that the send never began.
                Thread.Sleep(200);
                Assert.DoesNotContain(FirmwareUpgradeState.UpgradeInProgress, Snapshot(states));
            }
        }

        [Fact]
        public void WhiteIsCheckedAgainstTheWhiteFirmware()
        {
            using (FirmwareServer server = new FirmwareServer())
            {
                // Only the config is served: the check reads its version and reports CheckedDone
                // without fetching white.bin.
                server.Files["/white.json"] = Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\",\"URL\":\"" + server.Url("/white.bin") + "\",\"md5\":\"0\"}");
                // The AppConfig URLs are process-wide, so each test sets the one its flow reads
                // before starting that flow.
                AppConfig.WHITE_IMAGE_CONFIG_URL = server.Url("/white.json");
                WhiteUnderTest white = new WhiteUnderTest();
                FirmwareCheckingEventArgs result = null;
                ManualResetEventSlim done = new ManualResetEventSlim();
                white.OnCheckingFirmwareStateChange += (sender, args) =>
                {
                    // CheckingInProgress is skipped, so result holds the outcome, whichever state
                    // that is.
                    if (args.upgradeState != FirmwareUpgradeState.CheckingInProgress)
                    {
                        result = args;
                        done.Set();
                    }
                };

                white.CheckIfHasNewFirmware();

                Assert.True(done.Wait(10000));
                Assert.Equal(FirmwareUpgradeState.CheckedDone, result.upgradeState);
                Assert.Equal("9.9.9", result.ServerRomInfo.version);
            }
        }

        #endregion

        #region Helpers

        private static List<PLCMUSBDeviceAsyncEventArgs> Capture(PLCMUSBDevice device)
        {
            List<PLCMUSBDeviceAsyncEventArgs> reports = new List<PLCMUSBDeviceAsyncEventArgs>();
            // No lock is needed here, because the request-reply tests raise this event inside
            // Answer on the test thread and read the list only afterwards.
            device.OnCYDEZODeviceAsyncInputReport += (sender, args) => reports.Add(args);
            return reports;
        }

        private static List<FirmwareUpgradeState> CaptureRemoteStates(CYDEZOUtopia utopia)
        {
            List<FirmwareUpgradeState> states = new List<FirmwareUpgradeState>();
            // On each RemoteControllerUpgradeState change, the current state is read and appended
            // under the list's lock, because the test reads the list while the upgrade is still
            // running.
            utopia.RemoteUpgrader.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName == "RemoteControllerUpgradeState")
                {
                    lock (states)
                    {
                        states.Add(utopia.RemoteUpgrader.RemoteControllerUpgradeState);
                    }
                }
            };
            return states;
        }

        private static bool WaitFor(List<FirmwareUpgradeState> states, FirmwareUpgradeState last)
        {
            // Polls fresh copies for up to 10 seconds and returns false if the state never
            // appears.
            return SpinWait.SpinUntil(() => Snapshot(states).Contains(last), 10000);
        }

        private static List<FirmwareUpgradeState> Snapshot(List<FirmwareUpgradeState> states)
        {
            lock (states)
            {
                // Copying under the lock gives the caller a list that later additions cannot
                // change during enumeration.
                return new List<FirmwareUpgradeState>(states);
            }
        }

        private static void ServeRemoteImage(FirmwareServer server, byte[] image, string md5)
        {
            server.Files["/remote.bin"] = image;
            server.Files["/remote.json"] = Encoding.UTF8.GetBytes(
                "{\"version\":\"2.0.1\",\"URL\":\"" + server.Url("/remote.bin") + "\",\"md5\":\"" + md5 + "\"}");
            // The config names the image URL, its version and the given MD5; pointing the remote
            // upgrade's config URL here makes it fetch both from this server.
            AppConfig.REMOTE_CONTROLLER_IMAGE_CONFIG_URL = server.Url("/remote.json");
        }

        /// <summary>
        /// The feature report (ID 5) of a one-PDU reply with a JSON body.
        /// </summary>
        internal static byte[] Reply(string statusCode, string msgId, string body)
        {
            return Reply(statusCode, msgId, 0, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// The feature report (ID 5) of a one-PDU reply: payload length, flags, header and body lengths,
        /// body type (0 JSON, 1 other), header, body.
        /// </summary>
        internal static byte[] Reply(string statusCode, string msgId, byte bodyType, byte[] body)
        {
            // The header carries only status_code and msg_id; for example, status "200" and id "0"
            // give {"status_code":"200","msg_id":"0"}, which is 34 bytes.
            byte[] header = Encoding.UTF8.GetBytes("{\"status_code\":\"" + statusCode + "\",\"msg_id\":\"" + msgId + "\"}");
            // Fixed size: the header and body must fit after offset 11, that is in at most 2037
            // bytes, or CopyTo throws.
            byte[] report = new byte[2048];
            // 8 counts the bytes between the length field and the header: flags (1), header length
            // (2), body length (4) and body type (1). A 34-byte header with body "{}" gives 8 + 34
            // + 2 = 44.
            int payload = 8 + header.Length + body.Length;
            report[0] = 0x05;
            // Low byte then high byte, so 44 is stored as 44 and 0; two bytes hold at most 65535,
            // far above what the 2048-byte report allows.
            report[1] = (byte)(payload % 256);
            report[2] = (byte)(payload / 256);
            report[3] = 0x1F; // MsgStart, HeadData, HeadFin, BodyData, BodyFin
            // The header length uses the same low-then-high byte order.
            report[4] = (byte)(header.Length % 256);
            report[5] = (byte)(header.Length / 256);
            // The body length goes in as four bytes at offsets 6 to 9, in the machine's byte
            // order, which is little-endian on x86 and x64.
            BitConverter.GetBytes(body.Length).CopyTo(report, 6);
            report[10] = bodyType;
            // The header starts right after the body-type byte, and the body follows it directly.
            header.CopyTo(report, 11);
            body.CopyTo(report, 11 + header.Length);
            return report;
        }

        #endregion
    }

    #region Devices under test

    /// <summary>
    /// A Utopia whose HID interface has arrived (HIDCap) but is not opened. A reply's feature report is handed in
    /// where CYDEZOHighEndDevice.GetAsyncData reads it with HidD_GetFeature, and goes through CheckHeader as there.
    /// </summary>
    internal sealed class UtopiaUnderTest : CYDEZOUtopia
    {
        /// <summary>
        /// Set by Answer and read by GetAsyncData during the event that Answer raises.
        /// </summary>
        private byte[] featureReport;

        public UtopiaUnderTest() : base(null)
        {
            SerialNumber = "UTOPIA-TEST";
            // HIDCap and an unopened USBHIDDeviceN are set by hand, so the request paths see a HID
            // interface.
            HIDCap = true;
            _usbHIDDevice = new USBHIDDeviceN(DeviceMode.Noraml);
        }

        public Dictionary<string, string> Pending
        {
            // Copies the table under the device's own lock, so tests get a snapshot even while a
            // timeout is removing entries.
            get { lock (PendingRequestLock) { return new Dictionary<string, string>(PendingRequest); } }
        }

        public void Answer(byte[] report)
        {
            // The report must be stored before the event is raised, because GetAsyncData reads it
            // during that call.
            featureReport = report;
            OnAsyncDataEvent(_usbHIDDevice, new HIDDataReceivedEventArgs { DataBytes = new byte[64] });
        }

        public void Notify(byte[] inputReport)
        {
            // Unlike Answer, the given bytes are themselves the input report that the device
            // inspects.
            OnAsyncDataEvent(_usbHIDDevice, new HIDDataReceivedEventArgs { DataBytes = inputReport });
        }

        public void BindGetReply(OP_CODE code, string body)
        {
            UpdateBindingProperty(code, body);
        }

        protected override MessageReport GetAsyncData()
        {
            // Runs the device's own CheckHeader on the stored report, so matching and removal use
            // the device's code.
            return HighEndReply.Read(featureReport, CheckHeader);
        }
    }

    /// <summary>
    /// A White like UtopiaUnderTest; hidReady false: no HID interface has arrived.
    /// </summary>
    internal sealed class WhiteUnderTest : CYDEZOWhite
    {
        private byte[] featureReport;

        public WhiteUnderTest(bool hidReady = true) : base(null)
        {
            SerialNumber = "WHITE-TEST";
            HIDCap = hidReady;
            // With hidReady false, _usbHIDDevice is null, so Answer raises the event with a null
            // sender.
            _usbHIDDevice = hidReady ? new USBHIDDeviceN(DeviceMode.Noraml) : null;
        }

        public Dictionary<string, string> Pending
        {
            get { lock (PendingRequestLock) { return new Dictionary<string, string>(PendingRequest); } }
        }

        public void Answer(byte[] report)
        {
            featureReport = report;
            OnAsyncDataEvent(_usbHIDDevice, new HIDDataReceivedEventArgs { DataBytes = new byte[64] });
        }

        protected override MessageReport GetAsyncData()
        {
            return HighEndReply.Read(featureReport, CheckHeader);
        }
    }

    internal static class HighEndReply
    {
        /// <summary>
        /// Matches CheckHeader's signature, so both device classes can pass their protected method
        /// as a method group.
        /// </summary>
        public delegate bool CheckHeaderMethod(MessageReport mr, string msgId, out string request, out string resCode, out bool remvRet);

        /// <summary>
        /// The reply in a feature report, matched to its pending request; null when none is pending (as GetAsyncData).
        /// </summary>
        public static MessageReport Read(byte[] featureReport, CheckHeaderMethod checkHeader)
        {
            MessageReport report = new MessageReport(ToolSet.TrimStart1Byte(featureReport));
            string request;
            string resCode;
            bool removed;
            // Called with an empty msgId; the request and status code outputs are discarded and
            // only the removal flag is used.
            checkHeader(report, "", out request, out resCode, out removed);
            // Returns the parsed report only when a pending entry was removed; null makes the
            // device treat the reply as unmatched, which is why the no-HID test sees no report.
            return removed ? report : null;
        }
    }

    #endregion
}

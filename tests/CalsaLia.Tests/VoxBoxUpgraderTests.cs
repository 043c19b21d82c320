/*
 * Drives VoxBoxUpgrader with no device attached. A test writes a file of hex records, starts the
 * upgrade, feeds 64-byte input reports through HandleInputReport and reads what would go out from
 * the SendPacket events. The events are raised from the upgrader's own threads, so the handler
 * adds them under a lock. Sent and Of take snapshots under that lock, and WaitFor polls them until
 * a condition holds. The tests cover the full path from trigger to FlashingDone, the trigger
 * responses that are refused, and files whose header or records cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceUpgrade.VoxBoxUpgrade;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own folder and event list.
    /// Every test creates the folder, which Dispose then deletes; Directory.Delete throws if the
    /// folder was never created.
    /// </summary>
    public class VoxBoxUpgraderTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "voxbox-" + Guid.NewGuid().ToString("N"));
        private readonly List<VoxBoxFirmwareUpgradeEventArgs> events = new List<VoxBoxFirmwareUpgradeEventArgs>();
        private VoxBoxUpgrader upgrader;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UpgradeRunsFromTheTriggerToFlashingDone()
        {
            string romPath = StartUpgrade();
            Assert.Equal("1.2.3.45_VoxBox", upgrader.GetFirmwareVersion(romPath).Item2);
            Assert.Equal(HIDConstants.OUTPUT_REPORT_UPDATE_TRIGGER, Sent().Single());

            // The device echoes the trigger command byte with a zero status, which moves the
            // upgrader on to waiting for DFU.
            upgrader.HandleInputReport(Report(HIDConstants.COMMAND_UPDATE_TRIGGER[0], 0, 0, 0));
            WaitFor(() => Of(VoxBoxUpgradeEvent.WaitingForDfu).Any());
            upgrader.HandleInputReport(Report(0xF1));
            // After HOST_READY the upgrader waits 5 s, then sends the header frame in two 64-byte packets.
            WaitFor(() => Sent().Count == 5, 10000);
            Assert.Equal(HIDConstants.OUTPUT_REPORT_UPDATE_RESET, Sent()[1]);
            Assert.Equal(HIDConstants.OUTPUT_REPORT_HOST_READY, Sent()[2]);
            Assert.All(Sent().Skip(3), p => Assert.Equal(64, p.Length));

            // One acknowledgement for each of the three frames: the header and the two data
            // records, with the empty line in the file skipped.
            byte[] frameOkay = Report(0x01, 0x03, 0x00, 0x04);
            upgrader.HandleInputReport(frameOkay);
            upgrader.HandleInputReport(frameOkay);
            upgrader.HandleInputReport(frameOkay);
            // The first data packet: report ID 0, STX, 0x03, 0x10 escaped as 0x10 0x10, 0xAA, then
            // ETX.
            Assert.Equal(new byte[] { 0x00, 0x01, 0x03, 0x10, 0x10, 0xAA, 0x04, 0xFF }, Sent()[5].Take(8));
            // After the third acknowledgement nothing more is sent: seven packets.
            Assert.Equal(7, Sent().Count);
            // One progress event per acknowledged frame out of three: 1/3, 2/3 and 3/3 round to
            // 33, 67 and 100.
            Assert.Equal(new[] { 33, 67, 100 }, Of(VoxBoxUpgradeEvent.ProgressUpdate).Select(e => ((FirmwareUpgradeProgressEventArgs)e).Percent));

            upgrader.HandleInputReport(Report(0xF3, 0x00));
            WaitFor(() => Of(VoxBoxUpgradeEvent.FlashingDone).Any());
            Assert.Empty(Of(VoxBoxUpgradeEvent.Error));
            Assert.False(upgrader.IsUpdateInProgress());
        }

        [Theory]
        [InlineData(VoxBoxUpgradeErrorType.InvalidResponse)]
        [InlineData(VoxBoxUpgradeErrorType.TriggerFailure)]
        [InlineData(VoxBoxUpgradeErrorType.DeviceBusy)]
        public void BadResponseToTheTriggerEndsInError(VoxBoxUpgradeErrorType reason)
        {
            StartUpgrade();
            byte trigger = (byte)HIDConstants.COMMAND_UPDATE_TRIGGER[0];
            // Trigger echoed with status 1 gives TriggerFailure; 0xFF with 0x0E gives DeviceBusy;
            // bytes that match nothing give InvalidResponse.
            byte[] response = reason == VoxBoxUpgradeErrorType.TriggerFailure ? Report(trigger, 0, 0, 1)
                : reason == VoxBoxUpgradeErrorType.DeviceBusy ? Report(0xFF, 0, 0, 0x0E)
                : Report(0x55, 0x55, 0x55, 0x55);

            upgrader.HandleInputReport(response);

            WaitFor(() => Of(VoxBoxUpgradeEvent.Error).Any());
            // AbortReason keeps the cause, and the upgrader never reaches WaitingForDfu.
            Assert.Equal(reason, upgrader.AbortReason);
            Assert.Empty(Of(VoxBoxUpgradeEvent.WaitingForDfu));
            Assert.False(upgrader.IsUpdateInProgress());
        }

        [Fact]
        public void HeaderWithoutVersionOrWithRepeatedSeparatorsOrNoHeaderIsReadWithoutACrash()
        {
            Directory.CreateDirectory(folder);
            byte[] header = new byte[34];
            Encoding.ASCII.GetBytes("VBX1").CopyTo(header, 1);
            string noVersion = Path.Combine(folder, "noversion.hex");
            File.WriteAllLines(noVersion, new[] { Frame(header.Concat(Encoding.ASCII.GetBytes("VoxBox;BuildID=45")).ToArray()), Frame(0x03, 0xAA) });
            string trailing = Path.Combine(folder, "trailing.hex");
            File.WriteAllLines(trailing, new[] { Frame(header.Concat(Encoding.ASCII.GetBytes("VoxBox;Version=1.2.3;BuildID=45;;")).ToArray()), Frame(0x03, 0xAA) });
            string noHeader = Path.Combine(folder, "noheader.hex");
            File.WriteAllLines(noHeader, new[] { Frame(0x03, 0xAA), Frame(0x03, 0xBB) });
            upgrader = new VoxBoxUpgrader("SN-VOX");

            // A header without Version gives no version; a header with trailing ";;" still parses;
            // a file with only data records gives no version.
            Assert.False(upgrader.GetFirmwareVersion(noVersion).Item1);
            Assert.Equal("1.2.3.45_VoxBox", upgrader.GetFirmwareVersion(trailing).Item2);
            Assert.False(upgrader.GetFirmwareVersion(noHeader).Item1);
        }

        [Fact]
        public void FileThatIsNotHexRecordsGivesNoVersionAndNoUpgrade()
        {
            Directory.CreateDirectory(folder);
            string romPath = Path.Combine(folder, "bad.hex");
            // The second line "0x3G" is not hexadecimal.
            File.WriteAllText(romPath, Frame(0x03, 0xAA) + "\n0x3G\n");
            upgrader = new VoxBoxUpgrader("SN-VOX");
            upgrader.OnUpgradeStateChange += (s, e) => { lock (events) events.Add(e); };

            Assert.False(upgrader.GetFirmwareVersion(romPath).Item1);
            Assert.False(upgrader.GetFirmwareVersion(Path.Combine(folder, "missing.hex")).Item1);
            // Starting from an unreadable file raises no event at all, not even Error, and leaves
            // no upgrade in progress.
            upgrader.StartFirmwareUpgrade(romPath);
            Assert.Empty(events);
            Assert.False(upgrader.IsUpdateInProgress());
        }

        #region Helpers

        /// <summary>
        /// Writes a header record and two data records, and starts the upgrade as the manager does.
        /// </summary>
        private string StartUpgrade()
        {
            Directory.CreateDirectory(folder);
            byte[] header = new byte[34];
            Encoding.ASCII.GetBytes("VBX1").CopyTo(header, 1);
            header = header.Concat(Encoding.ASCII.GetBytes("VoxBox;Version=1.2.3;BuildID=45")).ToArray();
            string romPath = Path.Combine(folder, "voxbox.hex");
            // The empty line between the data records is there to check that it is skipped.
            File.WriteAllLines(romPath, new[] { Frame(header), Frame(0x03, 0x10, 0xAA), "", Frame(0x03, 0xBB) });

            upgrader = new VoxBoxUpgrader("SN-VOX");
            upgrader.OnUpgradeStateChange += (s, e) => { lock (events) events.Add(e); };
            // A 64-byte output buffer: the header frame (34 bytes, 31 characters of text, STX and
            // ETX) does not fit in one packet, so it is split in two.
            upgrader.SetOutputBufferSize(64);
            upgrader.StartFirmwareUpgrade(romPath);
            // Returns once the trigger has gone out, which is the first packet of every upgrade.
            WaitFor(() => Sent().Count == 1);
            return romPath;
        }

        /// <summary>
        /// A record line: STX, the payload with DLE before 0x01/0x04/0x10, ETX, in hexadecimal.
        /// </summary>
        internal static string Frame(params byte[] payload)
        {
            // For example, Frame(0x03, 0x10, 0xAA) gives 01 03 10 10 AA 04, written as
            // "01031010AA04".
            List<byte> frame = new List<byte> { 0x01 };
            foreach (byte b in payload)
            {
                if (b == 0x01 || b == 0x04 || b == 0x10)
                {
                    frame.Add(0x10);
                }
                frame.Add(b);
            }
            frame.Add(0x04);
            return BitConverter.ToString(frame.ToArray()).Replace("-", "");
        }

        /// <summary>
        /// A 64-byte input report: report ID 0, then the given bytes.
        /// </summary>
        private static byte[] Report(params byte[] bytes)
        {
            byte[] report = new byte[64];
            // The copy starts at offset 1, so byte 0, the report ID, stays 0.
            bytes.CopyTo(report, 1);
            return report;
        }

        private List<byte[]> Sent()
        {
            // The data of the SendPacket events, in the order they were raised.
            return Of(VoxBoxUpgradeEvent.SendPacket).Select(e => e.Data).ToList();
        }

        private List<VoxBoxFirmwareUpgradeEventArgs> Of(VoxBoxUpgradeEvent type)
        {
            lock (events)
            {
                // ToList under the lock gives a snapshot that the upgrader's threads cannot change
                // while a test reads it.
                return events.Where(e => e.Type == type).ToList();
            }
        }

        private static void WaitFor(Func<bool> condition, int timeoutMs = 3000)
        {
            // SpinUntil polls the condition until it is true or the time runs out (3 s unless
            // given); on a timeout the assertion fails with "timed out".
            Assert.True(SpinWait.SpinUntil(condition, timeoutMs), "timed out");
        }

        #endregion
    }
}

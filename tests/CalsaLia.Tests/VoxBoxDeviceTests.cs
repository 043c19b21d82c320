using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using GalaSoft.MvvmLight.Ioc;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.ViewModel;
using CalsaLia.ViewModel.DeviceViewModel;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// A VoxBox followed from its arrival at the device manager: kept, listed, its page, its upgrade.
    /// The WMI entity and the hid.dll open are Windows': a test starts with the interface the factory makes.
    /// </summary>
    [Collection(DeviceManagerEvents.Name)]
    public class VoxBoxDeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "voxbox-device-" + Guid.NewGuid().ToString("N"));
        private readonly USBDeviceManager manager = DeviceManager<USBDeviceManager>.GetInstance();

        public VoxBoxDeviceTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Recursive, because the devices' output files are still inside.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AVoxBoxIsListedOpensItsPageAndIsDroppedWhenNoLongerSeen()
        {
            SimpleIoc.Default.Register<VoxBoxViewModel>();
            DeviceListViewModel list = new DeviceListViewModel();
            MainViewModel main = new MainViewModel(null);
            VoxBoxUnderTest voxBox = new VoxBoxUnderTest("VOX-LIST", Path.Combine(folder, "out.bin"));
            try
            {
                Keep(voxBox);
                Assert.Contains(voxBox, list.DeviceList);
                // Its DFU-mode interface (as during its upgrade) is kept for the upgrade, not listed.
                VoxBoxUnderTest dfuMode = new VoxBoxUnderTest("VOX-LIST", Path.Combine(folder, "dfu.bin")) { ProductType = ProductType.VoxBoxDFU };
                // The DeviceID is changed as well, so the interface also carries the DFU pid in
                // its path.
                dfuMode.DeviceID = dfuMode.DeviceID.Replace("pid_0130", "pid_0131");
                Keep(dfuMode);
                // The list still holds one entry for the serial, and it is the normal-mode
                // interface.
                Assert.Same(voxBox, Assert.Single(list.DeviceList.OfType<USBDevice>(), listed => listed.SerialNumber == "VOX-LIST"));
                // The manager keeps the first interface for that serial too.
                Assert.Same(voxBox, Assert.Single(manager.GetUSBDevices(), kept => kept.SerialNumber == "VOX-LIST"));

                list.SelectDeviceCommand.Execute(voxBox);
                VoxBoxViewModel page = SimpleIoc.Default.GetInstance<VoxBoxViewModel>();
                Assert.Equal(PageType.VoxBox, main.ShowingPageType);
                Assert.Same(page, main.CurrentViewModel);
                // The page shows the device's Revision as it is given.
                Assert.Equal("0100", page.FirmwareVersion);
                Assert.True(page.DeviceUpgrade.FirmwareButtonEnabled);

                // Unplugged: the detection ticks (1 s) no longer see it. The list follows on the UI thread,
                // which a test has not, so the manager's own list is checked.
                Assert.True(SpinWait.SpinUntil(() => !manager.GetUSBDevices().Contains(voxBox), 10000));
            }
            finally
            {
                main.Cleanup();
            }
        }

        [Fact]
        public void AnUpgradeOfTheVoxBoxIsCheckedAgainstItsOwnJsonAndReachesTheDevice()
        {
            // 34 bytes; the four ASCII bytes start at offset 1, so byte 0 stays zero.
            byte[] header = new byte[34];
            Encoding.ASCII.GetBytes("VBX1").CopyTo(header, 1);
            // Two frames on separate lines. The first carries the header and version 1.2.3, which
            // matches the server's JSON.
            byte[] image = Encoding.ASCII.GetBytes(string.Join("\n", VoxBoxUpgraderTests.Frame(header.Concat(Encoding.ASCII.GetBytes("VoxBox;Version=1.2.3;BuildID=45")).ToArray()), VoxBoxUpgraderTests.Frame(0x03, 0xAA)));
            string written = Path.Combine(folder, "out.bin");
            List<FirmwareUpgradeState> states = ListenToManager();
            // No context to post to: the test's thread waits while the check and the download go on.
            SynchronizationContext testContext = SynchronizationContext.Current;
            // With no context, the continuations run on the thread pool instead of being posted
            // back to this thread, which Wait and Result keep blocked.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                using (FirmwareServer server = new FirmwareServer())
                {
                    // The md5 is the image's own, so the download check passes; the URL points
                    // back to this server.
                    server.Files["/voxbox.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.2.3\",\"URL\":\"" + server.Url("/voxbox.hex") + "\",\"md5\":\"" + DfuUpgraderTests.Md5(image) + "\"}");
                    server.Files["/voxbox.hex"] = image;
                    // A static setting: it stays set for any test that runs later.
                    AppConfig.VOXBOX_IMAGE_CONFIG_URL = server.Url("/voxbox.json");
                    VoxBoxUnderTest voxBox = new VoxBoxUnderTest("VOX-UPGRADE", written);
                    Keep(voxBox);
                    // Still plugged in: detection keeps seeing it throughout.
                    voxBox.HeartBeat = int.MaxValue / 2;

                    // What the page's Update runs: the check, then the upgrade.
                    manager.CheckIfHasNewFirmware(voxBox).Wait();
                    Assert.True(voxBox.upgrader.RomInfoFromServer.isNewerVersion);
                    Assert.True(manager.UpgradeDevice(voxBox).Result);

                    // The VoxBoxUpgrader's trigger reaches the device; the device's reply takes it on to the reset.
                    Assert.True(SpinWait.SpinUntil(() => Written(written).Length == 64, 5000));
                    // The reply starts with the trigger command's first byte, the way the device
                    // answers it.
                    voxBox.Reply(HIDConstants.COMMAND_UPDATE_TRIGGER[0], 0, 0, 0);
                    // 128 bytes: the reset report follows the trigger.
                    Assert.True(SpinWait.SpinUntil(() => Written(written).Length == 128, 5000));
                    Assert.Equal(Padded(HIDConstants.OUTPUT_REPORT_UPDATE_TRIGGER).Concat(Padded(HIDConstants.OUTPUT_REPORT_UPDATE_RESET)), Written(written));
                    // The reset written, the manager reports the VoxBox waiting for its DFU mode (Initial).
                    Assert.True(SpinWait.SpinUntil(() => { lock (states) { return states.Last() == FirmwareUpgradeState.Initial; } }, 5000));
                    lock (states)
                    {
                        Assert.Contains(FirmwareUpgradeState.DownloadDone, states);
                        Assert.Contains(FirmwareUpgradeState.UpgradeInProgress, states);
                    }
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(testContext);
            }
        }

        #region Helpers

        /// <summary>
        /// The device manager's step for a VoxBox interface that detection has found (from OnDeviceEnumedFromReg).
        /// </summary>
        private void Keep(USBHIDDevice device)
        {
            // KeepVoxBox is private, so it is invoked by reflection with the manager as the
            // target.
            typeof(USBDeviceManager).GetMethod("KeepVoxBox", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, new object[] { device });
        }

        /// <summary>
        /// Records the upgrade states the manager raises. The update pages that tests left listening to the
        /// manager are let go first: their handlers name WPF dialogs, which Mono cannot load.
        /// </summary>
        private List<FirmwareUpgradeState> ListenToManager()
        {
            // Setting the events' backing fields to null drops every earlier subscriber, including
            // those from other tests.
            typeof(USBDeviceManager).GetField("OnCheckingFirmwareStateChange", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, null);
            typeof(USBDeviceManager).GetField("OnDeviceUpgradeStateChange", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, null);
            List<FirmwareUpgradeState> states = new List<FirmwareUpgradeState>();
            manager.OnDeviceUpgradeStateChange += (sender, args) =>
            {
                lock (states)
                {
                    states.Add(args.Type);
                }
            };
            return states;
        }

        private static byte[] Written(string path)
        {
            // FileShare.ReadWrite, because the device's stream still holds the file open for
            // writing.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] bytes = new byte[file.Length];
                file.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        private static byte[] Padded(byte[] report)
        {
            byte[] padded = new byte[64];
            // The report must be at most 64 bytes, or CopyTo throws; the rest stays zero.
            report.CopyTo(padded, 0);
            return padded;
        }

        #endregion
    }

    /// <summary>
    /// The tests that raise the device manager's events and keep view models subscribed to them: a list view model
    /// hands an event to the thread that made it, so these run one after the other, not beside each other.
    /// </summary>
    [CollectionDefinition(Name)]
    public class DeviceManagerEvents
    {
        public const string Name = "Device manager events";
    }

    /// <summary>
    /// The HID interface that CYDEZODeviceFactory.GetUSBDevice makes for HID\VID_095D&amp;PID_0130&amp;REV_0100
    /// on the vendor page. Opening it (hid.dll) gives it its serial number and, as the output stream, a file
    /// that receives the reports written to it; a reply is raised as its read loop raises an input report.
    /// </summary>
    internal sealed class VoxBoxUnderTest : USBHIDDeviceN
    {
        private readonly string serialNumber;
        private readonly string outputPath;
        private FileStream output;

        public VoxBoxUnderTest(string serialNumber, string outputPath) : base(DeviceMode.Mode550p60)
        {
            this.serialNumber = serialNumber;
            this.outputPath = outputPath;
            // The path the manager reads: vid, pid, the lower-cased serial, then the HID interface
            // GUID in braces ("B" format).
            DeviceID = @"\\?\hid#vid_095d&pid_0130#" + serialNumber.ToLower() + "#" + HIDConstants.GUID_DEVINTERFACE_HID.ToString("B");
            ProductType = ProductType.VoxBox;
            Vid = 0x095D;
            Pid = (int)USBProductId.VoxBox;
            Revision = "0100";
            UsagePage = 0xFFA0;
        }

        public override bool OpenDevice()
        {
            SerialNumber = serialNumber;
            // FileMode.Create empties a previous file. FileShare.ReadWrite lets Written read it
            // while it is open.
            output = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, FileOptions.Asynchronous);
            // Input and output reports of 64 bytes each, matching Padded and Reply.
            HIDStream stream = new HIDStream(DeviceID, SerialNumber, 64, 64);
            stream.OpenStream(output.SafeFileHandle);
            // hidStream is private to USBHIDDevice, so the stream is set by reflection.
            typeof(USBHIDDevice).GetField("hidStream", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, stream);
            return true;
        }

        /// <summary>
        /// A 64-byte input report from the device: report ID 0, then the given bytes.
        /// </summary>
        public void Reply(params byte[] bytes)
        {
            byte[] report = new byte[64];
            // Offset 1 leaves report ID 0, so at most 63 bytes fit.
            bytes.CopyTo(report, 1);
            OnDeviceDataReceivedEvent handlers = (OnDeviceDataReceivedEvent)typeof(USBHIDDevice)
                .GetField("OnDfuInputReport", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            // The handler field is null until something subscribes; here, the upgrader has
            // subscribed before the test replies.
            handlers(this, new HIDDataReceivedEventArgs { DataBytes = report, device = this });
        }
    }
}

using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
using CalsaLia.ViewModel.DeviceViewModel;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// A failed firmware update ends: the device class leaves update mode, and the update page follows only its device.
    /// </summary>
    [Collection(DeviceManagerEvents.Name)]
    public class FailedUpgradeTests
    {
        #region Device class

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AFailedCheckOfTheImageLeavesTheDeviceUpgradableAndRemovable(bool md5Matches)
        {
            // The image has no DFU suffix: with a matching MD5 it fails the CRC check, else the MD5 check.
            byte[] image = new byte[100];
            using (FirmwareServer server = new FirmwareServer())
            {
                // "00" never matches a real MD5, so the false case fails the MD5 check.
                CYDEZOSlash slash = await CheckedSlash(server, image, md5Matches ? DfuUpgraderTests.Md5(image) : "00", "SN1");
                bool locked = false;
                // locked latches once CanUpgrade turns false and stays true after it turns back.
                slash.PropertyChanged += (sender, e) => locked |= e.PropertyName == "CanUpgrade" && !slash.CanUpgrade;

                slash.TrigUpgrade();

                // The upgrade locks the device, then its failure unlocks it.
                Assert.True(WaitUntil(() => locked && slash.CanUpgrade));
                // The firmware-update page's row shows its failure text for UpgradeError.
                Assert.Equal(FirmwareUpgradeState.UpgradeError, slash.upgrader.CurrentUpgradeStage);
                Assert.True(slash.IsNormalMode());
                Assert.True(slash.CanRemove());
            }
        }

        [Fact]
        public async Task ADeviceNotBackAfterItsDetachIsReportedOnceAndLeavesUpdateMode()
        {
            byte[] image = DfuUpgraderTests.DfuFile(new byte[100]);
            using (FirmwareServer server = new FirmwareServer())
            {
                CYDEZOSlash slash = await CheckedSlash(server, image, DfuUpgraderTests.Md5(image), "SN2");
                int notBack = 0;
                slash.OnDeviceUpgradeStateChange += (sender, args) => { if (args.Type == FirmwareUpgradeState.DeviceNotBack) Interlocked.Increment(ref notBack); };

                slash.TrigUpgrade();

                // Detached, its DFU-mode interface never arrives: the wait (60 s) is cut short.
                Assert.True(WaitUntil(() => slash.upgrader.CurrentUpgradeStage == FirmwareUpgradeState.Detach));
                // Calls the private StartWaitTimer with 1 and DetachTimeout in place of the long
                // wait. Renaming that method breaks this line.
                typeof(DfuUpgrader).GetMethod("StartWaitTimer", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(slash.upgrader, new object[] { 1, FirmwareUpgradeState.DetachTimeout });

                Assert.True(WaitUntil(() => notBack > 0 && slash.IsNormalMode()));
                // Exactly once, even if the timer and the detach path both end the update.
                Assert.Equal(1, notBack);
                Assert.True(slash.CanRemove());
            }
        }

        [Fact]
        public async Task AnUpgradeThroughTheManagerThatCannotStartReturnsFalse()
        {
            // Not checked against the server, the DFU upgrader has no image to fetch: it ends in UpgradeError.
            USBDeviceManager manager = DeviceManager<USBDeviceManager>.GetInstance();
            USBHIDDevice device = new USBHIDDevice(DeviceMode.Noraml) { SerialNumber = "SN-NO-IMAGE", Revision = "0102", ProductType = ProductType.Slash };

            Assert.False(await manager.UpgradeDevice(device));
            Assert.False(manager.UpgradeDeviceSync(device, null, null));
        }

        #endregion

        #region Update page

        [Fact]
        public async Task ASlashPageDoesNotFollowTheManagersCheckOfAVoxBox()
        {
            // The page's handlers name WPF dialogs, which Mono cannot load: reaching them throws here.
            CYDEZOSlash slash = NewSlash("SN3");
            DeviceUpgradeViewModel slashPage = new DeviceUpgradeViewModel();
            slashPage.SetDevice(slash);
            USBHIDDevice voxBox = new USBHIDDevice(DeviceMode.Mode550p60) { SerialNumber = "VOX-PAGE", Revision = "0100", ProductType = ProductType.VoxBox };
            using (FirmwareServer server = new FirmwareServer())
            {
                server.Files["/voxbox.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.6\",\"URL\":\"" + server.Url("/voxbox.hex") + "\",\"md5\":\"00\"}");
                AppConfig.VOXBOX_IMAGE_CONFIG_URL = server.Url("/voxbox.json");

                await DeviceManager<USBDeviceManager>.GetInstance().CheckIfHasNewFirmware(voxBox);
            }

            // Read after the server is gone: the check's result stays on the upgrader.
            Assert.True(voxBox.upgrader.RomInfoFromServer.isNewerVersion);
            // The page set to the Slash did not pick up the VoxBox's newer version.
            Assert.Null(slashPage.FirmwareNewVersion);
        }

        [Fact]
        public void APageSetToASecondDeviceIgnoresTheFirstOnesEvents()
        {
            // The page's handlers show WPF popups, which Mono cannot load: the test reads who receives the events.
            CYDEZOSlash first = new CYDEZOSlash(null);
            CYDEZOSlash second = new CYDEZOSlash(null);
            DeviceUpgradeViewModel page = new DeviceUpgradeViewModel();
            page.SetDevice(first);
            page.SetDevice(second);

            foreach (string eventName in new[] { "OnCheckingFirmwareStateChange", "OnDeviceUpgradeStateChange" })
            {
                Assert.Null(Handlers(first, eventName));
                // The second device has exactly one handler, and it is the page.
                Assert.Same(page, Assert.Single(Handlers(second, eventName).GetInvocationList()).Target);
            }
        }

        #endregion

        /// <summary>
        /// A Slash on its DFU-runtime interface that has checked the server for image (version 2.0, the given MD5).
        /// </summary>
        private static async Task<CYDEZOSlash> CheckedSlash(FirmwareServer server, byte[] image, string md5, string serialNumber)
        {
            server.Files["/rom.json"] = Encoding.UTF8.GetBytes("{\"version\":\"2.0\",\"URL\":\"" + server.Url("/image.dfu") + "\",\"md5\":\"" + md5 + "\"}");
            server.Files["/image.dfu"] = image;
            CYDEZOSlash slash = NewSlash(serialNumber);
            // The Slash becomes upgradable asynchronously after SetUSBDevice.
            Assert.True(WaitUntil(() => slash.CanUpgrade));
            await slash.upgrader.CheckNewFirmwareFromServerN(ProductType.Slash, server.Url("/rom.json"), serialNumber, "0102", false);
            return slash;
        }

        private static CYDEZOSlash NewSlash(string serialNumber)
        {
            CYDEZOSlash slash = new CYDEZOSlash(null);
            slash.SetUSBDevice(new USBDFURTDevice { SerialNumber = serialNumber, SerialNumberWithHW = serialNumber + "::HW", Revision = "0102", ProductName = "Slash" });
            return slash;
        }

        private static Delegate Handlers(PLCMUSBDFUCompatibleDevice device, string eventName)
        {
            // A field-like event is backed by a private field of the same name, which is null when
            // nothing is subscribed.
            return (Delegate)typeof(PLCMUSBDFUCompatibleDevice).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(device);
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Returning false after 10 s makes the caller's Assert.True fail instead of
                // hanging.
                if (watch.ElapsedMilliseconds > 10000)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }
    }
}

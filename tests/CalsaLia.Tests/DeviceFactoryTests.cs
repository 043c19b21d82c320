/*
 * Checks CYDEZODeviceFactory.GetVidPidInfo. It fills PID, VID and revision from the given hardware
 * IDs and device ID, and gives 0, 0 and an empty revision when it cannot.
 */
using CalsaLia.Device.DeviceManagement;
using Xunit;

namespace CalsaLia.Tests
{
    public class DeviceFactoryTests
    {
        /// <summary>
        /// Each row gives the hardware IDs, the device ID, then PID before VID. Mixed-case IDs are
        /// read. A HID device ID against a USB hardware ID, a hub without a VID, or null IDs all
        /// give zeros.
        /// </summary>
        [Theory]
        [InlineData(new[] { @"USB\VID_095D&PID_9212&REV_0102", @"USB\VID_095D&PID_9212" }, @"USB\VID_095D&PID_9212\SN0123", 0x9212, 0x095D, "0102")]
        [InlineData(new[] { @"HID\Vid_095d&Pid_3001&Rev_0100&MI_03&Col02", @"HID_DEVICE_UP:FFA0_U:0001" }, @"HID\VID_095D&PID_3001&MI_03&COL02\7&1A&0&0001", 0x3001, 0x095D, "0100")]
        [InlineData(new[] { @"USB\VID_095D&PID_9212&REV_0102" }, @"HID\VID_095D&PID_9212\7&1A", 0, 0, "")]
        [InlineData(new[] { @"USB\ROOT_HUB30" }, @"USB\ROOT_HUB30\4&2", 0, 0, "")]
        [InlineData(null, @"USB\VID_095D&PID_9212\SN0123", 0, 0, "")]
        public void GetVidPidInfoReadsTheFirstHardwareId(string[] hardwareIds, string deviceId, int pid, int vid, string revision)
        {
            CYDEZODeviceFactory.GetVidPidInfo(hardwareIds, deviceId, out int foundPid, out int foundVid, out string foundRevision);

            Assert.Equal(pid, foundPid);
            Assert.Equal(vid, foundVid);
            Assert.Equal(revision, foundRevision);
        }
    }
}

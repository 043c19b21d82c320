using System;
using CalsaLia.Device.DeviceReport;
using CalsaLia.Device.DeviceUpgrade.VoxBoxUpgrade;

namespace CalsaLia.Device.DeviceEventArgs
{
    public delegate void OnVoxBoxFirmwareStateChangeEvent(object sender, VoxBoxFirmwareUpgradeEventArgs args);

    #region Class VoxBoxFirmwareUpgradeEventArgs
    /// <summary>
    /// A step of the VoxBox upgrade; for SendPacket, Data is the output report to write to the device.
    /// </summary>
    public class VoxBoxFirmwareUpgradeEventArgs : EventArgs
    {
        /// <param name="report">The report to send, or null.</param>
        /// <param name="targetDevice">The VoxBox mode the report is meant for; no handler reads it.</param>
        public VoxBoxFirmwareUpgradeEventArgs(string serialNumber, VoxBoxUpgradeEvent type, HIDReport report, ProductType targetDevice)
        {
            this.SerialNumber = serialNumber;
            this.Type = type;
            // Data is whatever report.Bytes returns; it is null when the step carries no report.
            this.Data = report != null ? report.Bytes : null;
        }

        public string SerialNumber { get; private set; }

        public VoxBoxUpgradeEvent Type { get; private set; }

        public byte[] Data { get; private set; }
    }
    #endregion

    #region Class FirmwareUpgradeProgressEventArgs
    /// <summary>
    /// Share of the VoxBox firmware frames sent so far.
    /// </summary>
    public class FirmwareUpgradeProgressEventArgs : VoxBoxFirmwareUpgradeEventArgs
    {
        /// <summary>
        /// Progress always names VoxBoxDFU as the target.
        /// </summary>
        public FirmwareUpgradeProgressEventArgs(string serialNumber, VoxBoxUpgradeEvent type, HIDReport report)
            : base(serialNumber, type, report, ProductType.VoxBoxDFU)
        {
        }

        /// <summary>
        /// This is not a constructor argument: the sender sets it after construction, else it stays
        /// 0.
        /// </summary>
        public int Percent { get; set; }
    }
    #endregion
}

/*
 * Carries one progress step of a firmware download or upgrade to OnFirmwareStateChangeEvent
 * handlers: serial number, state, byte counts and percentage. All of them are set once in the
 * constructor and are read-only afterwards.
 */
using System;
using CalsaLia.Device.DeviceUpgrade;

namespace CalsaLia.Device.DeviceEventArgs
{
    public delegate void OnFirmwareStateChangeEvent(object sender, FirmwareUpgradeEventArgs args);

    #region Class FirmwareUpgradeEventArgs
    /// <summary>
    /// Progress of a firmware download or upgrade.
    /// </summary>
    public class FirmwareUpgradeEventArgs : EventArgs
    {
        /// <param name="productType">The product being upgraded; no handler reads it.</param>
        public FirmwareUpgradeEventArgs(string serialNumber, FirmwareUpgradeState type, long totalBytes, long receivedBytes, int percentage, ProductType productType)
        {
            this.SerialNumber = serialNumber;
            this.Type = type;
            this.TotalBytes = totalBytes;
            this.ReceivedBytes = receivedBytes;
            // Percentage is stored as given, not computed from ReceivedBytes and TotalBytes, so
            // nothing here checks that it matches them; for example, 50 of 200 bytes could come
            // with any percentage.
            this.Percentage = percentage;
        }

        public string SerialNumber { get; private set; }

        public FirmwareUpgradeState Type { get; private set; }

        public long TotalBytes { get; private set; }

        public long ReceivedBytes { get; private set; }

        public int Percentage { get; private set; }
    }
    #endregion
}

/*
 * Carries one step of a firmware check for a device to OnCheckingNewFirmwareChangeEvent handlers:
 * the device's serial number, the state, the image details from the server and a percentage. The
 * constructor sets every value and the private setters keep them fixed afterwards.
 */
using System;
using CalsaLia.Device.DeviceUpgrade;

namespace CalsaLia.Device.DeviceEventArgs
{
    public delegate void OnCheckingNewFirmwareChangeEvent(object sender, FirmwareCheckingEventArgs args);

    #region Class FirmwareCheckingEventArgs
    /// <summary>
    /// Progress and result of checking the firmware server for a device.
    /// </summary>
    public class FirmwareCheckingEventArgs : EventArgs
    {
        public FirmwareCheckingEventArgs(string serialNumber, FirmwareUpgradeState upgradeState, ServerRomInfo serverRomInfo, int percentage)
        {
            this.SerialNumber = serialNumber;
            this.upgradeState = upgradeState;
            this.ServerRomInfo = serverRomInfo;
            this.Percentage = percentage;
        }

        public string SerialNumber { get; private set; }

        public FirmwareUpgradeState upgradeState { get; private set; }

        public ServerRomInfo ServerRomInfo { get; private set; }

        public int Percentage { get; private set; }
    }
    #endregion
}

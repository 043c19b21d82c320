namespace CalsaLia.Device.DeviceUpgrade
{
    #region Enum FirmwareUpgradeState
    /// <summary>
    /// Stage of a firmware check or upgrade.
    /// </summary>
    public enum FirmwareUpgradeState
    {
        /// <summary>
        /// The values are implicit and follow declaration order, starting with Idle at 0, the
        /// default of an unset field. Inserting a member shifts every later value.
        /// </summary>
        Idle,
        Initial,

        // Checking the server for a newer firmware
        CheckingInProgress,
        CheckedDone,
        CheckingError,

        // Downloading the firmware file
        DownloadInProgress,
        DownloadDone,
        DownloadError,
        DownloadCancel,
        DownloadTimeout,
        DownloadFailed,

        // Validating the file
        CrcValidateSucceed,
        CrcValidateFailed,
        MD5ValidateSucceed,
        MD5ValidateFailed,
        CertificateValidateSucceed,
        CertificateValidateFalied,

        // Switching the device to DFU mode and flashing it
        Detach,
        DetachTimeout,
        UpgradeInProgress,
        UpgradeDone,
        UpgradeError,

        // The device cannot be upgraded now
        DeviceInCall,
        DeviceNotFound,
        /// <summary>
        /// On a detach timeout, DfuUpgrader.OnWaitTimeout also ends a PLCMUSBDevice's upgrade with
        /// this state.
        /// </summary>
        DeviceNotBack
    }
    #endregion
}

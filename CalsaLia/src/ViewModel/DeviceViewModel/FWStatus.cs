namespace CalsaLia.ViewModel.DeviceViewModel
{
    #region Firmware status of the update page

    /// <summary>
    /// The state the single-device update page shows (DeviceUpgradeViewModel.FirmwareUpdateStatus).
    /// </summary>
    public enum FWUpdateStatus
    {
        /// <summary>
        /// Several names repeat FWDetectionStatus members but with other numeric values (UpToDate
        /// is 2 here, 1 there), so convert between the two enums by name, never by cast.
        /// </summary>
        Checking,
        CheckFailed,
        UpToDate,
        WaitingForUpdate,
        Downloading,
        DownloadCompleted,
        Installing,
        InstallCompleted,
        Failed,
        Completed,
        Uncompleted
    }

    /// <summary>
    /// The result of the last firmware check, from which the update page starts (DeviceUpgradeViewModel.FirmwareDetectionStatus).
    /// </summary>
    public enum FWDetectionStatus
    {
        None,               // not checked yet: the page offers the check
        UpToDate,
        WaitingForUpdate,
        CheckFailed,
        Uncompleted
    }

    #endregion
}

namespace CalsaLia.Device.DeviceUpgrade.VoxBoxUpgrade
{
    #region Enum VoxBoxUpgradeErrorType
    /// <summary>
    /// Why a VoxBox upgrade was aborted.
    /// </summary>
    public enum VoxBoxUpgradeErrorType
    {
        /// <summary>
        /// None stays in AbortReason until an abort sets another value.
        /// </summary>
        None,
        DeviceBusy,
        TriggerFailure,
        InvalidResponse,
        WriteFailure,
        Timeout,
        StateMachine
    }
    #endregion

    #region Enum VoxBoxFSMState
    /// <summary>
    /// States of the VoxBox upgrade state machine.
    /// </summary>
    public enum VoxBoxFSMState
    {
        /// <summary>
        /// AudioMode is the initial state, and Error and DownloadSuccess both return to it.
        /// </summary>
        AudioMode,
        EnumerationMode,
        UpgradeMode
    }
    #endregion

    #region Enum VoxBoxFSMEvent
    /// <summary>
    /// Events of the VoxBox upgrade state machine.
    /// </summary>
    public enum VoxBoxFSMEvent
    {
        InitUpgrade,
        TriggerOkay,
        DeviceReady,
        /// <summary>
        /// Raised by the host-ready timer, not by a device report.
        /// </summary>
        StartFrameTransmission,
        DownloadSuccess,
        Error
    }
    #endregion

    #region Enum VoxBoxUpgradeEvent
    /// <summary>
    /// What the VoxBox upgrader reports to the device manager.
    /// </summary>
    public enum VoxBoxUpgradeEvent
    {
        WaitingForDfu,
        /// <summary>
        /// Asks the listener to write the attached report to the given product type.
        /// </summary>
        SendPacket,
        ProgressUpdate,
        FlashingDone,
        Error
    }
    #endregion
}

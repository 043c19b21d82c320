namespace CalsaLia.Device.DeviceUpgrade
{
    using System;
    using System.Threading.Tasks;

    using CalsaLia.Device.DeviceEventArgs;
    using CalsaLia.Device.DeviceManagement;
    using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
    using CalsaLia.LogTool;

    using Newtonsoft.Json.Linq;

    #region Enum RemoteControllerActiveStatus
    /// <summary>
    /// Whether a remote controller is connected to the Utopia and active; the default means it is not.
    /// </summary>
    public enum RemoteControllerActiveStatus
    {
        Inactive = 0,
        Active
    }
    #endregion

    #region Class RemoteControllerUpgrader
    /*==========================================
     * The firmware of a Utopia's remote controller: checks the firmware server,
     * downloads the image as a device upgrade does (DfuUpgrader), hands it to
     * the Utopia (PUT "remote_control_upgrade") and follows the reply.
     * The remote's status comes as the UTOPIA_REMOTECONTROLLER_STATUS notification.
    =========================================*/
    public class RemoteControllerUpgrader : GalaSoft.MvvmLight.ObservableObject
    {
        #region Fields
        private readonly CYDEZOUtopia device;

        // Checks the server and downloads the remote's image; its states are the remote's, not the Utopia's.
        private readonly DfuUpgrader imageFetcher;

        /// <summary>
        /// Idle until the fetcher reports a check or download state.
        /// </summary>
        private FirmwareUpgradeState remoteControllerUpgradeState = FirmwareUpgradeState.Idle;
        private RemoteControllerActiveStatus remoteControllerActiveStatus = RemoteControllerActiveStatus.Inactive;
        #endregion

        public RemoteControllerUpgrader(CYDEZOUtopia device)
        {
            this.device = device;
            imageFetcher = new DfuUpgrader(device);
            // CheckServer uses CheckNewFirmwareFromServerN, so the check results arrive only on
            // the N event.
            imageFetcher.OnCheckingFirmwareStateChangeN += ImageFetcher_OnCheckingFirmwareStateChange;
            // Download and MD5 states arrive here and become the remote's state.
            imageFetcher.OnUpgradeStateChange += ImageFetcher_OnUpgradeStateChange;
        }

        #region "Property, Get/Set"
        public FirmwareUpgradeState RemoteControllerUpgradeState
        {
            get
            {
                return remoteControllerUpgradeState;
            }
            set
            {
                // MvvmLight's Set raises PropertyChanged only when the value actually changes.
                Set(ref remoteControllerUpgradeState, value);
            }
        }

        public RemoteControllerActiveStatus RemoteControllerActiveStatus
        {
            get
            {
                return remoteControllerActiveStatus;
            }
            private set
            {
                Set(ref remoteControllerActiveStatus, value);
            }
        }

        /// <summary>
        /// A download or an upgrade of the remote controller is running.
        /// </summary>
        private bool IsBusy
        {
            get
            {
                // DownloadDone and MD5ValidateSucceed count as busy because the image sits between
                // download and PUT. Any error state or UpgradeDone lets a new check or upgrade
                // start.
                return RemoteControllerUpgradeState == FirmwareUpgradeState.DownloadInProgress
                    || RemoteControllerUpgradeState == FirmwareUpgradeState.DownloadDone
                    || RemoteControllerUpgradeState == FirmwareUpgradeState.MD5ValidateSucceed
                    || RemoteControllerUpgradeState == FirmwareUpgradeState.UpgradeInProgress;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Checks the firmware server for the remote controller's image (CheckingInProgress, then CheckedDone or CheckingError),
        /// unless a download or an upgrade of the remote is running.
        /// </summary>
        public void UpdateRemoteControllerStatus()
        {
            // A check would overwrite the running state with CheckingInProgress and CheckedDone
            // through the N event.
            if (IsBusy)
            {
                LogHelper.Debug("[{0}][RemoteControllerUpgrader] Busy in {1}, status not updated", device.SerialNumber, RemoteControllerUpgradeState);
                return;
            }
            CheckServer();
        }

        public void EnableListenRemoteControllerStatusChange(bool enable)
        {
            // Removing first leaves at most one handler after repeated calls with true. A call
            // with false removes it.
            device.OnCYDEZODeviceNotification -= Device_OnCYDEZODeviceNotification;
            if (enable)
            {
                device.OnCYDEZODeviceNotification += Device_OnCYDEZODeviceNotification;
            }
        }
        #endregion

        #region Upgrade
        /// <summary>
        /// Downloads the remote controller's image and sends it to the Utopia, in the background.
        /// </summary>
        internal Task StartUpgrade()
        {
            if (IsBusy)
            {
                LogHelper.Debug("[{0}][RemoteControllerUpgrader] Already in {1}", device.SerialNumber, RemoteControllerUpgradeState);
                // Returns a completed task, so the caller can always await the result.
                return Task.FromResult(0);
            }
            // Runs on the thread pool so the caller is not blocked by the download. RunUpgrade
            // catches its own exceptions.
            return Task.Run(() => RunUpgrade());
        }

        private async Task RunUpgrade()
        {
            try
            {
                // Without an earlier check there is no URL. If this check fails, RomInfoFromServer
                // stays null and the download reports DownloadError.
                if (imageFetcher.RomInfoFromServer == null)
                {
                    await CheckServer().ConfigureAwait(false);
                }
                // A null image has already been reported (DownloadError, DownloadCancel, DownloadTimeout or MD5ValidateFailed).
                byte[] image = await imageFetcher.DownloadFirmwareImage(imageFetcher.RomInfoFromServer).ConfigureAwait(false);
                if (image == null)
                {
                    return;
                }

                LogHelper.Info("[{0}][RemoteControllerUpgrader] Sending the remote controller's image ({1} bytes)", device.SerialNumber, image.Length);
                device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
                // Remove-then-add keeps one handler across repeated upgrades. It is subscribed
                // before the PUT so a quick reply is not missed.
                device.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;
                // Set before the PUT so IsBusy already holds while the image is sent.
                RemoteControllerUpgradeState = FirmwareUpgradeState.UpgradeInProgress;
                if (!device.PutRemoteControllerFirmware(image))
                {
                    LogHelper.Error("[{0}][RemoteControllerUpgrader] The device did not take the image", device.SerialNumber);
                    // No reply will follow a refused PUT, so the handler is dropped here.
                    device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
                    RemoteControllerUpgradeState = FirmwareUpgradeState.UpgradeError;
                }
            }
            catch (Exception e)
            {
                LogHelper.Exception(e);
                // An exception may come after the subscription, so the handler is dropped here as
                // well.
                device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
                RemoteControllerUpgradeState = FirmwareUpgradeState.UpgradeError;
            }
        }

        private Task CheckServer()
        {
            // The remote's own version is not known to the host: any image on the server counts as an update.
            return imageFetcher.CheckNewFirmwareFromServerN(ProductType.Utopia, AppConfig.REMOTE_CONTROLLER_IMAGE_CONFIG_URL,
                device.SerialNumber, string.Empty, false);
        }
        #endregion

        #region Event handlers
        private void ImageFetcher_OnCheckingFirmwareStateChange(object sender, FirmwareCheckingEventArgs args)
        {
            // Check states from the fetcher are mirrored as the remote's state.
            RemoteControllerUpgradeState = args.upgradeState;
        }

        private void ImageFetcher_OnUpgradeStateChange(object sender, FirmwareUpgradeEventArgs args)
        {
            RemoteControllerUpgradeState = args.Type;
        }

        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if (args.OpCode != OP_CODE.UTOPIA_REMOTE_CONTROL_UPDATE)
            {
                return;
            }
            // One-shot: the first UTOPIA_REMOTE_CONTROL_UPDATE report ends the wait for a reply.
            device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
            // A header without status_code gives null, which counts as an error below.
            string statusCode = JObject.Parse(args.ReportHeader).Value<string>("status_code");
            LogHelper.Info("[{0}][RemoteControllerUpgrader] The device answered the upgrade with {1}", device.SerialNumber, statusCode);
            // Only the exact string "200" counts as success.
            RemoteControllerUpgradeState = statusCode == "200" ? FirmwareUpgradeState.UpgradeDone : FirmwareUpgradeState.UpgradeError;
        }

        private void Device_OnCYDEZODeviceNotification(object sender, PLCMUSBDeviceNotificationEventArgs args)
        {
            // A missing or empty body leaves the active status unchanged.
            if (args.NotifyType != NOTIFY_TYPE.UTOPIA_REMOTECONTROLLER_STATUS || args.Body == null || args.Body.Length == 0)
            {
                return;
            }
            LogHelper.Debug("[{0}][RemoteControllerUpgrader] Remote controller status {1}", device.SerialNumber, BitConverter.ToString(args.Body));
            // Only the first byte is read: any non-zero value means Active.
            RemoteControllerActiveStatus = args.Body[0] != 0 ? RemoteControllerActiveStatus.Active : RemoteControllerActiveStatus.Inactive;
        }
        #endregion
    }
    #endregion
}

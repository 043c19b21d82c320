using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using Newtonsoft.Json;

namespace CalsaLia.Device.DeviceUpgrade.StandardUpgrade
{
    /// <summary>
    /// The firmware engine of a device with a USB DFU 1.1 interface: checks the firmware server,
    /// downloads and validates the image, detaches the runtime interface into DFU mode and
    /// flashes the image with DNLOAD/GETSTATUS on the DFU-mode interface.
    /// </summary>
    public class DfuUpgrader : INotifyPropertyChanged
    {
        #region Fields

        // A download that receives nothing for this long ends in DownloadTimeout.
        private const int DOWNLOAD_TIMEOUT_MS = 30000;
        // After DETACH the DFU-mode interface must arrive within this time (else DetachTimeout).
        private const int DETACH_TIMEOUT_MS = 60000;
        // After the flash the runtime interface must come back within this time (else DeviceNotBack).
        private const int REBOOT_TIMEOUT_MS = 180000;

        /// <summary>
        /// Only the constructor that was called sets one of owner and usbDevice. SerialNumber and
        /// ProductType read owner first, and EndFailedUpgrade and OnWaitTimeout behave differently
        /// for an owner.
        /// </summary>
        private readonly PLCMUSBDevice owner;
        private readonly USBDevice usbDevice;
        /// <summary>
        /// Replaced through SetDfuDevice as the device re-enumerates: the runtime interface before
        /// DETACH, the DFU-mode interface after.
        /// </summary>
        private USBDFUDevice dfuDevice;

        /// <summary>
        /// Non-null only while a download runs, so a cancel outside a download does nothing.
        /// </summary>
        private CancellationTokenSource downloadCancel;
        /// <summary>
        /// At most one wait runs at a time: for the DFU-mode interface after DETACH, or for the
        /// reboot after flashing.
        /// </summary>
        private Timer waitTimer;
        /// <summary>
        /// Tags which wait is running, so stopping one kind of wait never cancels the other.
        /// </summary>
        private FirmwareUpgradeState waitTimeoutState;
        /// <summary>
        /// Guards waitTimer and waitTimeoutState between callers and the timer thread.
        /// </summary>
        private readonly object timerLock = new object();

        // The validated bytes to flash (without DFU suffix and prefix), kept from download/file until the DFU interface arrives.
        private byte[] firmwarePayload;

        private FirmwareUpgradeState currentUpgradeStage = FirmwareUpgradeState.Idle;
        private ServerRomInfo romInfoFromServer;
        private bool inProgress;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Check results for a PLCMUSBDevice owner (CheckNewFirmwareFromServerN).
        /// </summary>
        public event OnCheckingNewFirmwareChangeEvent OnCheckingFirmwareStateChangeN;

        /// <summary>
        /// Check results for a USBDevice (CheckNewFirmwareFromServer).
        /// </summary>
        public event OnCheckingNewFirmwareChangeEvent OnCheckingFirmwareStateChange;

        public event OnFirmwareStateChangeEvent OnUpgradeStateChange;

        #endregion

        #region Construction

        public DfuUpgrader(PLCMUSBDevice owner)
        {
            this.owner = owner;
        }

        public DfuUpgrader(USBDevice device)
        {
            this.usbDevice = device;
        }

        #endregion

        #region Properties

        public FirmwareUpgradeState CurrentUpgradeStage
        {
            get { return currentUpgradeStage; }
            set
            {
                // Raises PropertyChanged on every set, even for the same value. Download progress
                // repeats DownloadInProgress.
                currentUpgradeStage = value;
                RaisePropertyChanged("CurrentUpgradeStage");
            }
        }

        public ServerRomInfo RomInfoFromServer
        {
            get { return romInfoFromServer; }
            private set
            {
                romInfoFromServer = value;
                RaisePropertyChanged("RomInfoFromServer");
            }
        }

        public bool isInProgress
        {
            get { return inProgress; }
            private set
            {
                // Raises PropertyChanged only when the value changes.
                if (inProgress != value)
                {
                    inProgress = value;
                    RaisePropertyChanged("isInProgress");
                }
            }
        }

        /// <summary>
        /// The DFU file that UpgradeDeviceFromLocalFile flashes.
        /// </summary>
        public string LocalFilePath { get; set; }

        private string SerialNumber
        {
            get { return owner != null ? owner.SerialNumber : usbDevice?.SerialNumber; }
        }

        private ProductType ProductType
        {
            get { return owner != null ? owner.ProductType : (usbDevice != null ? usbDevice.ProductType : ProductType.Invalid); }
        }

        #endregion

        #region Check

        /// <summary>
        /// Checks romUrl for a newer firmware than revision; results go out through OnCheckingFirmwareStateChangeN.
        /// </summary>
        public Task CheckNewFirmwareFromServerN(ProductType productType, string romUrl, string serialNumber, string revision, bool silentMode)
        {
            return CheckFromServer(productType, romUrl, serialNumber, revision, silentMode, true);
        }

        /// <summary>
        /// Checks the firmware server (romUrl, by default AppConfig.VOXBOX_IMAGE_CONFIG_URL for a VoxBox,
        /// else AppConfig.SLASH_IMAGE_CONFIG_URL) for the device; results go out through OnCheckingFirmwareStateChange.
        /// </summary>
        public Task CheckNewFirmwareFromServer(DeviceObject device, bool silentMode, string romUrl = null)
        {
            // Only a null romUrl is replaced by the default URL.
            romUrl = romUrl ?? (device.ProductType == ProductType.VoxBox ? AppConfig.VOXBOX_IMAGE_CONFIG_URL : AppConfig.SLASH_IMAGE_CONFIG_URL);
            return CheckFromServer(device.ProductType, romUrl, device.SerialNumber,
                (device as USBDevice)?.Revision, silentMode, false);
        }

        private async Task CheckFromServer(ProductType productType, string romUrl, string serialNumber, string revision, bool silentMode, bool ownerEvent)
        {
            LogHelper.Info("[{0}][DfuUpgrader.CheckFromServer] url {1}, revision {2}, silent {3}", serialNumber, romUrl, revision, silentMode);
            // Set before the request, so listeners see CheckingInProgress even when the request
            // fails at once.
            CurrentUpgradeStage = FirmwareUpgradeState.CheckingInProgress;
            RaiseChecking(ownerEvent, new FirmwareCheckingEventArgs(serialNumber, FirmwareUpgradeState.CheckingInProgress, null, 0));
            try
            {
                string json;
                using (WebClient client = new WebClient())
                {
                    json = await client.DownloadStringTaskAsync(new Uri(romUrl)).ConfigureAwait(false);
                }
                ServerRomInfo info = JsonConvert.DeserializeObject<ServerRomInfo>(json);
                // A partial answer is reported like a network error, as CheckingError.
                if (info == null || string.IsNullOrEmpty(info.version) || string.IsNullOrEmpty(info.URL))
                {
                    throw new InvalidDataException("The firmware information has no version or URL");
                }
                // Any isNewerVersion in the JSON is overwritten by this comparison.
                info.isNewerVersion = VersionUtil.IsNewerVersion(productType, info.version, revision);
                // Replaced only on success; after a CheckingError the previous result stays.
                RomInfoFromServer = info;
                CurrentUpgradeStage = FirmwareUpgradeState.CheckedDone;
                LogHelper.Info("[{0}][DfuUpgrader.CheckFromServer] server version {1}, newer: {2}", serialNumber, info.version, info.isNewerVersion);
                RaiseChecking(ownerEvent, new FirmwareCheckingEventArgs(serialNumber, FirmwareUpgradeState.CheckedDone, info, 100));
            }
            catch (Exception ex) when (ex is WebException || ex is JsonException || ex is InvalidDataException
                || ex is UriFormatException || ex is ArgumentNullException)
            {
                LogHelper.Error("[{0}][DfuUpgrader.CheckFromServer] {1}", serialNumber, ex.Message);
                CurrentUpgradeStage = FirmwareUpgradeState.CheckingError;
                RaiseChecking(ownerEvent, new FirmwareCheckingEventArgs(serialNumber, FirmwareUpgradeState.CheckingError, null, 0));
            }
        }

        #endregion

        #region Download

        /// <summary>
        /// Downloads romInfo.URL with progress (DownloadInProgress, then DownloadDone, DownloadError,
        /// DownloadCancel or DownloadTimeout) and checks its MD5 against romInfo.md5 (MD5ValidateSucceed/Failed).
        /// Returns the image, or null on failure or cancel.
        /// </summary>
        public Task<byte[]> DownloadFirmwareImage(ServerRomInfo romInfo)
        {
            // upgradeFollows false: a plain download leaves isInProgress false on success, and an
            // MD5 failure does not add UpgradeError.
            return DownloadImage(romInfo, false);
        }

        /// <summary>
        /// Cancels a running download; it ends in DownloadCancel.
        /// </summary>
        public void CancelDownloadByResume()
        {
            // Local copy, because the download may clear the field at the same time.
            CancellationTokenSource cancel = downloadCancel;
            if (cancel != null)
            {
                LogHelper.Info("[{0}][DfuUpgrader.CancelDownloadByResume] Cancelling the download", SerialNumber);
                cancel.Cancel();
            }
        }

        private async Task<byte[]> DownloadImage(ServerRomInfo romInfo, bool upgradeFollows)
        {
            if (romInfo == null || string.IsNullOrEmpty(romInfo.URL))
            {
                LogHelper.Error("[{0}][DfuUpgrader.DownloadImage] No firmware URL", SerialNumber);
                EndUpgrade(FirmwareUpgradeState.DownloadError, 0);
                return null;
            }
            isInProgress = true;
            CancellationTokenSource cancel = new CancellationTokenSource();
            // Published before the request so CancelDownloadByResume can reach it.
            downloadCancel = cancel;
            bool timedOut = false;
            bool downloading = true;
            int lastPercentage = -1;
            byte[] image = null;
            // The default failure: a WebException that is neither a cancel nor a timeout, or an
            // invalid URL, ends as DownloadError.
            FirmwareUpgradeState failure = FirmwareUpgradeState.DownloadError;
            ReportState(FirmwareUpgradeState.DownloadInProgress, 0, 0, 0);
            // One-shot watchdog, re-armed by each progress event, so the 30 s limit applies to
            // idle time, not to the whole download.
            using (WebClient client = new WebClient())
            using (Timer watchdog = new Timer(state => { timedOut = true; client.CancelAsync(); }, null, DOWNLOAD_TIMEOUT_MS, Timeout.Infinite))
            using (cancel.Token.Register(client.CancelAsync))
            {
                client.DownloadProgressChanged += (sender, e) =>
                {
                    // Progress is posted to the caller's context and may arrive after the download has ended.
                    if (!downloading)
                    {
                        return;
                    }
                    watchdog.Change(DOWNLOAD_TIMEOUT_MS, Timeout.Infinite);
                    // Only a change in whole percent is reported, so at most about 101 progress
                    // events are raised.
                    if (e.ProgressPercentage != lastPercentage)
                    {
                        lastPercentage = e.ProgressPercentage;
                        ReportState(FirmwareUpgradeState.DownloadInProgress, e.TotalBytesToReceive, e.BytesReceived, e.ProgressPercentage);
                    }
                };
                try
                {
                    image = await client.DownloadDataTaskAsync(new Uri(romInfo.URL)).ConfigureAwait(false);
                }
                catch (WebException ex)
                {
                    LogHelper.Error("[{0}][DfuUpgrader.DownloadImage] {1} ({2})", SerialNumber, ex.Message, ex.Status);
                    // The user cancel is tested first: a cancel that meets a watchdog timeout ends
                    // as DownloadCancel.
                    if (cancel.IsCancellationRequested)
                    {
                        failure = FirmwareUpgradeState.DownloadCancel;
                    }
                    else if (timedOut || ex.Status == WebExceptionStatus.Timeout)
                    {
                        failure = FirmwareUpgradeState.DownloadTimeout;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // A cancel that meets the end of the transfer ends the task as cancelled, without a WebException.
                    LogHelper.Error("[{0}][DfuUpgrader.DownloadImage] {1}", SerialNumber, ex.Message);
                    failure = cancel.IsCancellationRequested ? FirmwareUpgradeState.DownloadCancel : FirmwareUpgradeState.DownloadTimeout;
                }
                catch (UriFormatException ex)
                {
                    LogHelper.Error("[{0}][DfuUpgrader.DownloadImage] {1}", SerialNumber, ex.Message);
                }
                // Cleared before the client and watchdog are disposed, so a late progress event
                // returns before touching the disposed timer.
                downloading = false;
            }
            // Cleared before Dispose so a later CancelDownloadByResume finds no source.
            downloadCancel = null;
            cancel.Dispose();
            if (image == null)
            {
                EndUpgrade(failure, 0);
                return null;
            }

            // Listeners see DownloadDone first, then MD5ValidateSucceed or MD5ValidateFailed.
            ReportState(FirmwareUpgradeState.DownloadDone, image.Length, image.Length, 100);
            if (!IsMd5Valid(image, romInfo.md5))
            {
                EndUpgrade(FirmwareUpgradeState.MD5ValidateFailed, 0);
                if (upgradeFollows)
                {
                    EndFailedUpgrade();
                }
                return null;
            }
            ReportState(FirmwareUpgradeState.MD5ValidateSucceed, 0, 0, 100);
            // Stays true when UpgradeDevice goes on to validate and flash, and becomes false after
            // a plain download.
            isInProgress = upgradeFollows;
            return image;
        }

        private bool IsMd5Valid(byte[] image, string expectedMd5)
        {
            // A missing MD5 counts as a mismatch, so an image is never accepted unchecked.
            if (string.IsNullOrEmpty(expectedMd5))
            {
                LogHelper.Error("[{0}][DfuUpgrader.IsMd5Valid] The server gave no MD5", SerialNumber);
                return false;
            }
            string md5;
            using (MD5 hash = MD5.Create())
            {
                // Upper-case hex without dashes, 32 characters; for example, bytes 0x0A 0xFF would
                // give "0AFF".
                md5 = BitConverter.ToString(hash.ComputeHash(image)).Replace("-", string.Empty);
            }
            bool valid = string.Equals(md5, expectedMd5.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!valid)
            {
                LogHelper.Error("[{0}][DfuUpgrader.IsMd5Valid] MD5 {1} differs from the server's {2}", SerialNumber, md5, expectedMd5);
            }
            return valid;
        }

        #endregion

        #region Upgrade

        /// <summary>
        /// Sets the DFU interface to work on: the DFU-runtime interface (for DETACH) or the DFU-mode interface (for DNLOAD).
        /// </summary>
        public void SetDfuDevice(USBDFUDevice device)
        {
            dfuDevice = device;
            // Only the DFU-mode interface stops the detach wait. Setting the runtime interface, or
            // null, keeps it running.
            if (device != null && device._deviceType == DeviceType.USBDFU)
            {
                // The DFU-mode interface has arrived: stop waiting for it.
                StopWaitTimer(FirmwareUpgradeState.DetachTimeout);
            }
        }

        /// <summary>
        /// isFromDfu false: download and validate the server's image, then DETACH the runtime interface
        /// (returns whether the download and validation succeeded). isFromDfu true: flash the image on the
        /// DFU-mode interface (downloading it first when none is kept).
        /// </summary>
        public async Task<bool> UpgradeDevice(bool isFromDfu)
        {
            LogHelper.Info("[{0}][DfuUpgrader.UpgradeDevice] isFromDfu {1}, local {2}", SerialNumber, isFromDfu, DfuUtil.IsLocalUpdate);
            // A payload kept from the download before DETACH is flashed without downloading again.
            if (isFromDfu && firmwarePayload != null)
            {
                return await Task.Run(() => Flash()).ConfigureAwait(false);
            }
            // A local update reads LocalFilePath and never contacts the server.
            if (isFromDfu && DfuUtil.IsLocalUpdate)
            {
                return await Task.Run(() => ReadLocalFile() && Flash()).ConfigureAwait(false);
            }
            if (RomInfoFromServer == null)
            {
                LogHelper.Error("[{0}][DfuUpgrader.UpgradeDevice] No firmware information from the server", SerialNumber);
                EndUpgrade(FirmwareUpgradeState.UpgradeError, 0);
                return false;
            }
            // upgradeFollows true keeps isInProgress set, and for an owner it adds UpgradeError
            // after an MD5 failure.
            byte[] image = await DownloadImage(RomInfoFromServer, true).ConfigureAwait(false);
            // ValidateImage keeps firmwarePayload, which the later call on the DFU-mode interface
            // flashes.
            if (image == null || !ValidateImage(image))
            {
                return false;
            }
            if (isFromDfu)
            {
                return await Task.Run(() => Flash()).ConfigureAwait(false);
            }
            // true means DETACH was tried and the wait started, not that the upgrade finished. A
            // failed detach shows up later as a timeout state.
            await Task.Run(() => DetachDevice()).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Upgrades from LocalFilePath: DETACH on the runtime interface, or flash at once on the DFU-mode interface.
        /// </summary>
        public void UpgradeDeviceFromLocalFile()
        {
            // Fire-and-forget: the outcome is reported only through OnUpgradeStateChange.
            Task.Run(() =>
            {
                if (ReadLocalFile())
                {
                    DetachOrFlash();
                }
            });
        }

        /// <summary>
        /// Rescue with an image in memory: DETACH on the runtime interface, or flash at once on the DFU-mode interface.
        /// </summary>
        public void StartRescueFromLocalDFUFile(byte[] buffer)
        {
            Task.Run(() =>
            {
                // Set before validation. A failed check clears it again through EndUpgrade.
                isInProgress = true;
                if (ValidateImage(buffer))
                {
                    DetachOrFlash();
                }
            });
        }

        /// <summary>
        /// The runtime interface is back after the upgrade: stop waiting for it.
        /// </summary>
        public void NotifyWaitingRebootBack()
        {
            StopWaitTimer(FirmwareUpgradeState.DeviceNotBack);
        }

        private void DetachOrFlash()
        {
            // A DFU-mode interface means the device is already detached, so it is flashed at once.
            if (dfuDevice != null && dfuDevice._deviceType == DeviceType.USBDFU)
            {
                Flash();
            }
            else
            {
                DetachDevice();
            }
        }

        private bool ReadLocalFile()
        {
            isInProgress = true;
            byte[] image;
            try
            {
                image = File.ReadAllBytes(LocalFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                LogHelper.Error("[{0}][DfuUpgrader.ReadLocalFile] {1}: {2}", SerialNumber, LocalFilePath, ex.Message);
                EndUpgrade(FirmwareUpgradeState.UpgradeError, 0);
                return false;
            }
            return ValidateImage(image);
        }

        /// <summary>
        /// Checks the DFU suffix CRC (CrcValidateSucceed/Failed) and keeps the bytes to flash.
        /// </summary>
        private bool ValidateImage(byte[] image)
        {
            DfuFileSize size = new DfuFileSize();
            // Fills size with the total, prefix and suffix lengths that are used to cut out the
            // payload.
            if (!DfuUtil.CheckDfuSuffix(image, size))
            {
                EndUpgrade(FirmwareUpgradeState.CrcValidateFailed, 0);
                EndFailedUpgrade();
                return false;
            }
            // Replaces any payload kept earlier.
            firmwarePayload = DfuUtil.GetPayload(image, size);
            LogHelper.Info("[{0}][DfuUpgrader.ValidateImage] {1} bytes, prefix {2}, suffix {3}", SerialNumber, size.total, size.prefix, size.suffix);
            ReportState(FirmwareUpgradeState.CrcValidateSucceed, 0, 0, 100);
            return true;
        }

        /// <summary>
        /// Sends DFU_DETACH to the runtime interface and waits for the DFU-mode interface (SetDfuDevice).
        /// </summary>
        private void DetachDevice()
        {
            // Prefers the interface from SetDfuDevice, then the constructor's device if it is a
            // USBDFUDevice.
            USBDFUDevice device = dfuDevice ?? usbDevice as USBDFUDevice;
            if (device == null || device.DfuInterfaceHandle == IntPtr.Zero)
            {
                // Without a handle, DETACH is skipped but the wait still starts, so a device that
                // enters DFU mode by other means is still flashed.
                LogHelper.Warn("[{0}][DfuUpgrader.DetachDevice] No open DFU-runtime interface; waiting for the DFU interface", SerialNumber);
            }
            else
            {
                IntPtr handle = device.DfuInterfaceHandle;
                byte interfaceNumber = DfuUtil.GetInterfaceNumber(handle);
                ushort detachTimeout;
                int transferSize;
                // detachTimeout is the wDetachTimeOut sent with the request; the transfer size is
                // not needed here.
                DfuUtil.GetFunctionalDescriptor(handle, out detachTimeout, out transferSize);
                // A device may reset before it acknowledges DETACH, so a failed request is not final:
                // the wait below decides.
                if (!DfuUtil.Detach(handle, interfaceNumber, detachTimeout))
                {
                    LogHelper.Warn("[{0}][DfuUpgrader.DetachDevice] DFU_DETACH was not acknowledged", SerialNumber);
                }
            }
            // Reported after DETACH was tried, whether or not it was acknowledged.
            ReportState(FirmwareUpgradeState.Detach, 0, 0, 0);
            // Stopped by SetDfuDevice with the DFU-mode interface or by Flash; otherwise
            // DetachTimeout after 60 s.
            StartWaitTimer(DETACH_TIMEOUT_MS, FirmwareUpgradeState.DetachTimeout);
        }

        /// <summary>
        /// DFU 1.1 download of the kept payload: DNLOAD blocks of wTransferSize, GETSTATUS after each,
        /// a zero-length DNLOAD, then the manifestation phase. Ends in UpgradeDone or UpgradeError.
        /// </summary>
        private bool Flash()
        {
            isInProgress = true;
            // Flashing means the DFU-mode interface is present even if SetDfuDevice never received
            // it.
            StopWaitTimer(FirmwareUpgradeState.DetachTimeout);
            // Local copy, because EndUpgrade clears the field.
            byte[] payload = firmwarePayload;
            USBDFUDevice device = dfuDevice ?? usbDevice as USBDFUDevice;
            if (payload == null || device == null || device.DfuInterfaceHandle == IntPtr.Zero)
            {
                LogHelper.Error("[{0}][DfuUpgrader.Flash] No image or no open DFU interface", SerialNumber);
                EndUpgrade(FirmwareUpgradeState.UpgradeError, 0);
                return false;
            }
            IntPtr handle = device.DfuInterfaceHandle;
            byte interfaceNumber = DfuUtil.GetInterfaceNumber(handle);
            ushort detachTimeout;
            int transferSize;
            DfuUtil.GetFunctionalDescriptor(handle, out detachTimeout, out transferSize);
            LogHelper.Info("[{0}][DfuUpgrader.Flash] {1} bytes in blocks of {2} on interface {3}", SerialNumber, payload.Length, transferSize, interfaceNumber);

            byte status;
            byte state;
            int pollTimeout;
            // Start from dfuIDLE: clear a previous error or abort a previous transfer.
            if (DfuUtil.GetStatus(handle, interfaceNumber, out status, out pollTimeout, out state) && state != DfuUtil.STATE_DFU_IDLE)
            {
                if (state == DfuUtil.STATE_DFU_ERROR)
                {
                    DfuUtil.ClearStatus(handle, interfaceNumber);
                }
                else
                {
                    DfuUtil.Abort(handle, interfaceNumber);
                }
            }

            ReportState(FirmwareUpgradeState.UpgradeInProgress, payload.Length, 0, 0);
            int sent = 0;
            int lastPercentage = 0;
            ushort blockNumber = 0;
            while (sent < payload.Length)
            {
                // The last block is shorter. For example, a 10000-byte payload with a transfer
                // size of 4096 gives blocks of 4096, 4096 and 1808.
                byte[] block = new byte[Math.Min(transferSize, payload.Length - sent)];
                Array.Copy(payload, sent, block, 0, block.Length);
                // Every block must leave the device in dfuDNLOAD-IDLE with status OK; anything
                // else aborts the transfer.
                if (!DfuUtil.Download(handle, interfaceNumber, blockNumber, block)
                    || !DfuUtil.WaitWhileBusy(handle, interfaceNumber, out status, out state)
                    || status != DfuUtil.STATUS_OK || state != DfuUtil.STATE_DFU_DNLOAD_IDLE)
                {
                    LogHelper.Error("[{0}][DfuUpgrader.Flash] Block {1} failed: status {2}, state {3}", SerialNumber, blockNumber, status, state);
                    DfuUtil.Abort(handle, interfaceNumber);
                    EndUpgrade(FirmwareUpgradeState.UpgradeError, lastPercentage);
                    return false;
                }
                sent += block.Length;
                // wBlockNum is a ushort and wraps after 65535.
                blockNumber++;
                // long arithmetic keeps sent * 100 from overflowing on large payloads. For
                // example, 4096 of 10000 bytes gives 40.
                int percentage = (int)(sent * 100L / payload.Length);
                if (percentage != lastPercentage)
                {
                    lastPercentage = percentage;
                    ReportState(FirmwareUpgradeState.UpgradeInProgress, payload.Length, sent, percentage);
                }
            }

            // The zero-length DNLOAD ends the download; the device then manifests the image.
            if (!DfuUtil.Download(handle, interfaceNumber, blockNumber, new byte[0]))
            {
                EndUpgrade(FirmwareUpgradeState.UpgradeError, lastPercentage);
                return false;
            }
            // A device that resets to manifest stops answering GETSTATUS: that is a success.
            if (DfuUtil.WaitWhileBusy(handle, interfaceNumber, out status, out state) && (status != DfuUtil.STATUS_OK || state == DfuUtil.STATE_DFU_ERROR))
            {
                LogHelper.Error("[{0}][DfuUpgrader.Flash] Manifestation failed: status {1}, state {2}", SerialNumber, status, state);
                EndUpgrade(FirmwareUpgradeState.UpgradeError, 100);
                return false;
            }
            LogHelper.Info("[{0}][DfuUpgrader.Flash] Done, waiting for the device to reboot", SerialNumber);
            EndUpgrade(FirmwareUpgradeState.UpgradeDone, 100);
            // NotifyWaitingRebootBack stops this wait; otherwise DeviceNotBack after 180 s.
            StartWaitTimer(REBOOT_TIMEOUT_MS, FirmwareUpgradeState.DeviceNotBack);
            return true;
        }

        #endregion

        #region Helpers

        private void ReportState(FirmwareUpgradeState state, long totalBytes, long receivedBytes, int percentage)
        {
            CurrentUpgradeStage = state;
            OnUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, state, totalBytes, receivedBytes, percentage, ProductType));
        }

        /// <summary>
        /// Reports the state that ends an upgrade and resets the job: no image kept, not in progress, not local.
        /// </summary>
        private void EndUpgrade(FirmwareUpgradeState state, int percentage)
        {
            // Cleared so a later UpgradeDevice(true) never flashes a stale image.
            firmwarePayload = null;
            // IsLocalUpdate is static on DfuUtil, so ending any upgrader's job clears it for all
            // of them.
            DfuUtil.IsLocalUpdate = false;
            isInProgress = false;
            ReportState(state, 0, 0, percentage);
        }

        /// <summary>
        /// After a failed MD5 or CRC check of a PLCMUSBDevice's upgrade is reported, reports UpgradeError,
        /// on which its device class ends the upgrade. A USBDeviceManager's device ends its upgrade itself.
        /// </summary>
        private void EndFailedUpgrade()
        {
            if (owner != null)
            {
                ReportState(FirmwareUpgradeState.UpgradeError, 0, 0, 0);
            }
        }

        private void StartWaitTimer(int timeoutMs, FirmwareUpgradeState timeoutState)
        {
            lock (timerLock)
            {
                // Replacing the timer disposes the running one, so only the latest wait can fire.
                waitTimer?.Dispose();
                waitTimeoutState = timeoutState;
                waitTimer = new Timer(OnWaitTimeout, timeoutState, timeoutMs, Timeout.Infinite);
            }
        }

        private void StopWaitTimer(FirmwareUpgradeState timeoutState)
        {
            lock (timerLock)
            {
                // A stop for the other kind of wait leaves the running wait alone.
                if (waitTimer != null && waitTimeoutState == timeoutState)
                {
                    waitTimer.Dispose();
                    waitTimer = null;
                }
            }
        }

        private void OnWaitTimeout(object timeoutState)
        {
            lock (timerLock)
            {
                // A callback queued before its timer was stopped or replaced finds no match and
                // does nothing.
                if (waitTimer == null || waitTimeoutState != (FirmwareUpgradeState)timeoutState)
                {
                    return;
                }
                waitTimer.Dispose();
                waitTimer = null;
            }
            // Logs and reports outside the lock, so event handlers run without timerLock held.
            LogHelper.Error("[{0}][DfuUpgrader.OnWaitTimeout] {1}", SerialNumber, timeoutState);
            // A PLCMUSBDevice's device class leaves update mode on DeviceNotBack, and reports it once
            bool endsAsNotBack = owner != null && (FirmwareUpgradeState)timeoutState == FirmwareUpgradeState.DetachTimeout;
            EndUpgrade(endsAsNotBack ? FirmwareUpgradeState.DeviceNotBack : (FirmwareUpgradeState)timeoutState, 0);
        }

        private void RaiseChecking(bool ownerEvent, FirmwareCheckingEventArgs args)
        {
            // Each check reports on only one event, chosen by the method that started it.
            if (ownerEvent)
            {
                OnCheckingFirmwareStateChangeN?.Invoke(this, args);
            }
            else
            {
                OnCheckingFirmwareStateChange?.Invoke(this, args);
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

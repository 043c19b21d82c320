/*
 * Drives a firmware update page for a USB camera. One status value, FirmwareUpdateStatus, decides
 * which labels, progress bar and button text the view shows, and redrawing for the Checking or
 * Downloading status is also what starts a check or an upgrade on the device. Results come either
 * from the shared USB device manager, filtered to the device given to SetDevice(USBDevice), or
 * from the device given to SetDevice(PLCMUSBDevice); each result updates the status and redraws
 * the page. FirmwareDetectionStatus keeps the outcome of the last check, so errors and cancels can
 * fall back to it. The single command either cancels a running download or moves the status one
 * step and redraws, and ShowUpdatePage must run first so HWCompatible and the progress range are
 * set.
 */
using GalaSoft.MvvmLight.CommandWpf;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.LogTool;
using CalsaLia.Properties;
using System;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    public class DeviceUpgradeViewModel : BaseViewModel
    {
        /// <summary>
        /// Singleton from DeviceManager&lt;USBDeviceManager&gt;.GetInstance. Every check, upgrade
        /// and cancel for activeDevice goes through it.
        /// </summary>
        private USBDeviceManager deviceManager = DeviceManager<USBDeviceManager>.GetInstance();
        /// <summary>
        /// Result of the last completed check, or UpToDate after a finished upgrade. Downloads and
        /// installs never move it, so UpdateFirmwareStatusByDetection can return the page to it
        /// after a failure or cancel.
        /// </summary>
        public FWDetectionStatus FirmwareDetectionStatus { get; set; }
        /// <summary>
        /// Set by ShowUpdatePage. When false, each redraw leaves the main button disabled and an
        /// incompatibility message replaces the new-version label.
        /// </summary>
        public bool HWCompatible { get; set; }

        private FWUpdateStatus firmwareUpdateStatus;
        private string firmwareNewVersion;
        private string currentVesrionVisibility;
        private string newVesrionVisibility;
        private string upToDateVisibility;
        private string uncompletedVisibility;
        private string uncompletedDesc;
        private string firmwareButton;
        private string firmwareButtonVisibility;
        private bool firmwareButtonEnabled;
        private string installingAlert;
        private string installSuccess;

        /// <summary>
        /// Backing fields of the progress bar bindings: description text, percentage label,
        /// transferred size, visibility, and a value that lies within the minimum and maximum set
        /// by ShowUpdatePage.
        /// </summary>
        private string pbDesc;
        private string pbPercentage;
        private string pbFileSize;
        private string pbVisibility;
        private int pbValue;
        private int pbMinimum;
        private int pbMaximum;

        private string spinnerVisibility;

        public DeviceUpgradeViewModel()
        {
            // The device manager raises the check and upgrade of every plain USB device: the page follows only its own.
            deviceManager.OnCheckingFirmwareStateChange += (sender, args) => { if (IsActiveDevice(args.SerialNumber)) OnCheckingFirmwareStateChange(sender, args); };
            deviceManager.OnDeviceUpgradeStateChange += (sender, args) => { if (IsActiveDevice(args.SerialNumber)) OnDeviceUpgradeStateChange(sender, args); };
            // Downloading is the only status in which the button reads Cancel, so a press then
            // stops the transfer and leaves the status unchanged here. In every other status the
            // press advances the state machine, and the redraw starts whatever the new status
            // needs.
            FirmwareUpdateCommand = new RelayCommand(() =>
            {
                if (this.FirmwareUpdateStatus == FWUpdateStatus.Downloading)
                {
                    LogHelper.Debug("[DeviceUpgradeViewModel::FirmwareUpdateCommand] CancelDownload");
                    // activeDevice takes precedence over TargetDevice here and everywhere an
                    // action is started on a device. With neither set, the press only logs.
                    if (activeDevice != null)
                    {
                        deviceManager.CancelDownload(activeDevice);
                    }
                    else if (TargetDevice != null)
                    {
                        TargetDevice.CancelDownloadFirmware();
                    }
                }
                else
                {
                    // The status must change before the redraw, because the redraw reads it to
                    // decide what to show and which device action to start.
                    UpdateFirmwareStatus();
                    UpdateFirmwareView();
                }

            });
        }

        public override void SetDevice(PLCMUSBDevice device)
        {
            // The page follows only the device it shows.
            if (TargetDevice != null)
            {
                // Delegates built here compare equal to the ones added earlier for the same method
                // and instance, so -= removes them. Without this, the previous device's events
                // would keep updating this page.
                TargetDevice.OnCheckingFirmwareStateChange -= new OnCheckingNewFirmwareChangeEvent(OnCheckingFirmwareStateChange);
                TargetDevice.OnDeviceUpgradeStateChange -= new OnFirmwareStateChangeEvent(OnDeviceUpgradeStateChange);
            }
            base.SetDevice(device);

            // Removing before adding keeps exactly one subscription when the same device is set
            // twice. A -= for a handler that was never added has no effect.
            device.OnCheckingFirmwareStateChange -= new OnCheckingNewFirmwareChangeEvent(OnCheckingFirmwareStateChange);
            device.OnCheckingFirmwareStateChange += new OnCheckingNewFirmwareChangeEvent(OnCheckingFirmwareStateChange);

            device.OnDeviceUpgradeStateChange -= new OnFirmwareStateChangeEvent(OnDeviceUpgradeStateChange);
            device.OnDeviceUpgradeStateChange += new OnFirmwareStateChangeEvent(OnDeviceUpgradeStateChange);
        }

        /// <summary>
        /// Selects the manager path. Once activeDevice is set, every action and every filtered
        /// manager event uses it, and its Revision becomes the shown current version. This overload
        /// does not call the base SetDevice.
        /// </summary>
        public override void SetDevice(USBDevice device)
        {
            activeDevice = device;
            this.FirmwareVersion = device.Revision;
        }

        /// <summary>
        /// Returns false while no USB device has been set, so manager events are ignored until
        /// SetDevice(USBDevice) runs. Serial numbers are compared with ordinal string equality.
        /// </summary>
        private bool IsActiveDevice(string serialNumber)
        {
            return activeDevice != null && serialNumber == activeDevice.SerialNumber;
        }

        /// <summary>
        /// These events are raised toward the page's host. DeviceNotFoundEvent fires when a device
        /// is reported lost during an upgrade. MenuEnabledChangeEvent passes false while Checking,
        /// Downloading, Installing or Uncompleted is shown, and true for the other drawn statuses.
        /// </summary>
        public delegate void OnDeviceNotFoundEvent();
        public delegate void OnMenuEnabledChangeEvent(bool isEnabled);
        public event OnDeviceNotFoundEvent DeviceNotFoundEvent;
        public event OnMenuEnabledChangeEvent MenuEnabledChangeEvent;

        /// <summary>
        /// Entry point when the page opens. It starts no check: the page shows the last detection
        /// result, and a detection value outside the four known ones is drawn as CheckFailed.
        /// </summary>
        public void ShowUpdatePage(bool isCompatible)
        {
            HWCompatible = isCompatible;

            //Setup Progress Bar.
            PbMinimum = 0;
            // A maximum of 100 matches the percentages the events carry, so PbValue takes them
            // without scaling.
            PbMaximum = 100;
            UpdateFirmwareStatusByDetection();
            UpdateFirmwareView();
        }

        private void OnDeviceNotFound()
        {
            // With no subscriber, the null-conditional call drops the notice.
            DeviceNotFoundEvent?.Invoke();
        }

        private void OnMenuEnabledChange(bool isEnabled)
        {
            MenuEnabledChangeEvent?.Invoke(isEnabled);
        }

        /// <summary>
        /// Handles progress and results of a check from either source. The bar takes the percentage
        /// for every state, but only CheckedDone and CheckingError change the status; any other
        /// state leaves it as it is.
        /// </summary>
        private void OnCheckingFirmwareStateChange(object sender, FirmwareCheckingEventArgs args)
        {
            int percentage = args.Percentage;
            FirmwareUpgradeState state = args.upgradeState;
            this.PbValue = percentage;
            this.PbPercentage = percentage + "%";

            switch (state)
            {
                case FirmwareUpgradeState.CheckedDone:
                    ServerRomInfo info = args.ServerRomInfo;
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnCheckingFirmwareStateChange] isNewerVersion: {0}, version: {1}", info.isNewerVersion, info.version);
                    //Has new firmware.
                    if (info.isNewerVersion)
                    {
                        this.FirmwareNewVersion = info.version;
                        // An update is offered only when the manager's device is in Mode550p60 or
                        // the other device reports CanUpgrade; otherwise even a newer version ends
                        // at Uncompleted. Both status fields are set together, so a later fallback
                        // restores this same result.
                        if ((activeDevice != null && activeDevice.DeviceMode == DeviceMode.Mode550p60) || (TargetDevice != null && TargetDevice.CanUpgrade))
                        {
                            this.FirmwareUpdateStatus = FWUpdateStatus.WaitingForUpdate;
                            this.FirmwareDetectionStatus = FWDetectionStatus.WaitingForUpdate;
                        }
                        else
                        {
                            this.FirmwareUpdateStatus = FWUpdateStatus.Uncompleted;
                            this.FirmwareDetectionStatus = FWDetectionStatus.Uncompleted;
                        }
                    }
                    else
                    {
                        // The same gate applies when there is no newer version. For example, a
                        // TargetDevice with CanUpgrade false and no activeDevice ends at
                        // Uncompleted, not UpToDate.
                        if ((activeDevice != null && activeDevice.DeviceMode == DeviceMode.Mode550p60) || (TargetDevice != null && TargetDevice.CanUpgrade))
                        {
                            this.FirmwareUpdateStatus = FWUpdateStatus.UpToDate;
                            this.FirmwareDetectionStatus = FWDetectionStatus.UpToDate;
                        }
                        else
                        {
                            this.FirmwareUpdateStatus = FWUpdateStatus.Uncompleted;
                            this.FirmwareDetectionStatus = FWDetectionStatus.Uncompleted;
                        }
                    }

                    UpdateFirmwareView();
                    break;

                case FirmwareUpgradeState.CheckingError:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnCheckingFirmwareStateChange] check update failed. DeviceMode is {0}.", activeDevice?.DeviceMode);
                    if ((activeDevice != null && activeDevice.DeviceMode == DeviceMode.Mode550p60) || (TargetDevice != null && TargetDevice.CanUpgrade))
                    {
                        // Only a check started from the page, shown as status Checking, gets a
                        // popup. In any other status the failure just changes what is drawn.
                        if (this.FirmwareUpdateStatus == FWUpdateStatus.Checking)
                        {
                            var title = "Check Failed";
                            var message = "Check for updates failed. Please try again later.";
                            CommonUtils.ShowPopupWindow(title, message, false);
                        }
                        // Both fields become CheckFailed, so the button reads Check for Updates
                        // and any later fallback lands on the same state.
                        this.FirmwareUpdateStatus = FWUpdateStatus.CheckFailed;
                        this.FirmwareDetectionStatus = FWDetectionStatus.CheckFailed;
                        UpdateFirmwareView();
                    }
                    else
                    {
                        this.FirmwareUpdateStatus = FWUpdateStatus.Uncompleted;
                        this.FirmwareDetectionStatus = FWDetectionStatus.Uncompleted;
                        UpdateFirmwareView();
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles download and install progress. Download error, timeout, cancel, failed
        /// validations and UpgradeError fall back to the last detection result and redraw, and all
        /// of them except cancel show a popup. Lost-device states keep the status and notify the
        /// host instead.
        /// </summary>
        private void OnDeviceUpgradeStateChange(object sender, FirmwareUpgradeEventArgs args)
        {
            int percentage = args.Percentage;
            long receiveBytes = args.ReceivedBytes;
            long totalBytes = args.TotalBytes;
            FirmwareUpgradeState type = args.Type;

            this.PbValue = percentage; //Upgrade percentage.
            this.PbPercentage = percentage + "%";

            switch (type)
            {
                case FirmwareUpgradeState.DownloadInProgress:
                    // Bytes are divided by 1048576 (2^20) and rounded to two places. For example,
                    // 5242880 of 31457280 bytes shows as "5 MB/30 MB", and 1572864 bytes shows as
                    // "1.5 MB".
                    this.PbFileSize = Math.Round((receiveBytes / 1048576.0), 2) + " MB/"
                        + Math.Round((totalBytes / 1048576.0), 2) + " MB";
                    break;

                case FirmwareUpgradeState.DownloadDone:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] DOWNLOADDONE");
                    this.PbFileSize = Math.Round((totalBytes / 1048576.0), 2) + " MB";
                    // The Installing redraw sets PbValue back to 0 and clears the percentage and
                    // size, overriding what was written above until the next event sets them.
                    this.FirmwareUpdateStatus = FWUpdateStatus.Installing;
                    UpdateFirmwareView();
                    break;

                case FirmwareUpgradeState.DownloadError:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] DownloadError");
                    // Returns to the status of the last check, for example WaitingForUpdate, so
                    // the button offers the update again.
                    UpdateFirmwareStatusByDetection();
                    UpdateFirmwareView();
                    var title = "Download Failed";
                    var message = "Download failed. Please try again later.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    break;

                case FirmwareUpgradeState.DownloadCancel:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] DownloadCancel");
                    // Shows how far the transfer got. The fallback redraw below leaves PbFileSize
                    // as it is, but it hides the bar.
                    this.PbFileSize = Math.Round((receiveBytes / 1048576.0), 2) + " MB/"
                        + Math.Round((totalBytes / 1048576.0), 2) + " MB";
                    UpdateFirmwareStatusByDetection();
                    UpdateFirmwareView();
                    break;

                case FirmwareUpgradeState.DownloadTimeout:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] DownloadTimeout");
                    UpdateFirmwareStatusByDetection();
                    UpdateFirmwareView();
                    // title and message were declared in the DownloadError section. A switch block
                    // shares one scope, so each later section assigns them before use.
                    title = "Download Failed";
                    message = "Download timeout. Please try again later.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    break;

                case FirmwareUpgradeState.MD5ValidateFailed:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] MD5ValidateFailed");
                    UpdateFirmwareStatusByDetection();
                    UpdateFirmwareView();
                    title = Resources.ERROR_UPDATE_FAILED;
                    message = "Installation failed. Please try again later.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    break;

                case FirmwareUpgradeState.CertificateValidateFalied:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] CertificateValidateFalied");
                    UpdateFirmwareStatusByDetection();
                    UpdateFirmwareView();
                    title = Resources.ERROR_UPDATE_FAILED;
                    message = "Installation failed. Please try again later.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    break;

                case FirmwareUpgradeState.CertificateValidateSucceed:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] CertificateValidateSucceed");
                    // An intermediate step: only the progress bar changes.
                    break;

                case FirmwareUpgradeState.UpgradeDone:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] UpgradeDone");
                    // The Completed redraw also sets FirmwareDetectionStatus to UpToDate, so a
                    // later fallback shows the new firmware as current.
                    this.FirmwareUpdateStatus = FWUpdateStatus.Completed;
                    UpdateFirmwareView();
                    break;

                case FirmwareUpgradeState.UpgradeError:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] UpgradeError");
                    UpdateFirmwareStatusByDetection();
                    UpdateFirmwareView();
                    title = Resources.ERROR_UPDATE_FAILED;
                    message = "Installation failed. Please try again later.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    break;

                case FirmwareUpgradeState.DeviceNotBack:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] DeviceNotBack");
                    // A lost device leaves the status as it was, and the host is told through
                    // DeviceNotFoundEvent after the popup call.
                    title = Resources.ERROR_UPDATE_FAILED;
                    message = "The camera cannot be detected. Please make sure that the camera is connected correctly.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    OnDeviceNotFound();
                    break;

                case FirmwareUpgradeState.DeviceNotFound:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] DeviceNotFound");
                    title = Resources.ERROR_UPDATE_FAILED;
                    message = "The camera cannot be detected. Please make sure that the camera is connected correctly.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    OnDeviceNotFound();
                    break;

                case FirmwareUpgradeState.CrcValidateFailed:
                    LogHelper.Debug("[DeviceUpgradeViewModel::OnDeviceUpgradeStateChange] CrcValidateFailed");
                    UpdateFirmwareStatusByDetection();
                    UpdateFirmwareView();
                    title = Resources.ERROR_UPDATE_FAILED;
                    message = "Installation failed. Please try again later.";
                    CommonUtils.ShowPopupWindow(title, message, false);
                    break;
            }
        }

        /// <summary>
        /// Maps the stored detection result one to one onto the page status. Any other detection
        /// value becomes CheckFailed, so the button offers a new check.
        /// </summary>
        private void UpdateFirmwareStatusByDetection()
        {
            switch (this.FirmwareDetectionStatus)
            {
                case FWDetectionStatus.UpToDate:
                    this.FirmwareUpdateStatus = FWUpdateStatus.UpToDate;
                    break;

                case FWDetectionStatus.WaitingForUpdate:
                    this.FirmwareUpdateStatus = FWUpdateStatus.WaitingForUpdate;
                    break;

                case FWDetectionStatus.CheckFailed:
                    this.FirmwareUpdateStatus = FWUpdateStatus.CheckFailed;
                    break;

                case FWDetectionStatus.Uncompleted:
                    this.FirmwareUpdateStatus = FWUpdateStatus.Uncompleted;
                    break;

                default:
                    this.FirmwareUpdateStatus = FWUpdateStatus.CheckFailed;
                    break;
            }
        }

        /// <summary>
        /// Moves the status one step when the button is pressed, before the redraw acts on it. A
        /// failed or up-to-date check becomes a new check, a waiting update becomes a download, and
        /// an unfinished or interrupted install becomes a new download. Statuses without a case,
        /// such as Checking and Completed, stay unchanged and are only redrawn.
        /// </summary>
        private void UpdateFirmwareStatus()
        {
            switch (this.FirmwareUpdateStatus)
            {
                case FWUpdateStatus.CheckFailed:
                    this.FirmwareUpdateStatus = FWUpdateStatus.Checking;
                    break;

                case FWUpdateStatus.UpToDate:
                    this.FirmwareUpdateStatus = FWUpdateStatus.Checking;
                    break;

                case FWUpdateStatus.WaitingForUpdate:
                    this.FirmwareUpdateStatus = FWUpdateStatus.Downloading;
                    break;

                case FWUpdateStatus.Failed:
                    // Failed goes back to the last detection result instead of retrying.
                    UpdateFirmwareStatusByDetection();
                    break;
                case FWUpdateStatus.Uncompleted:
                case FWUpdateStatus.Downloading:
                case FWUpdateStatus.DownloadCompleted:
                case FWUpdateStatus.Installing:
                case FWUpdateStatus.InstallCompleted:
                    this.FirmwareUpdateStatus = FWUpdateStatus.Downloading;
                    break;
            }
        }

        /// <summary>
        /// Redraws the whole page from FirmwareUpdateStatus, and for Checking and Downloading it
        /// also starts the matching device action. It should run once after each status change
        /// meant to take effect, since each call in one of those two statuses starts the action
        /// again.
        /// </summary>
        private void UpdateFirmwareView()
        {
            //Reset UI
            FirmwareButtonEnabled = HWCompatible;
            // Every element is reset first, so each case lists only what it shows, and any element
            // a case leaves alone stays hidden.
            FirmwareButtonVisibility = "Visible";
            SpinnerVisibility = "Collapsed";
            CurrentVesrionVisibility = "Collapsed";
            NewVesrionVisibility = "Collapsed";
            UpToDateVisibility = "Collapsed";
            UncompletedVisibility = "Collapsed";
            PbVisibility = "Collapsed";
            InstallingAlert = "Collapsed";
            InstallSuccess = "Collapsed";

            switch (this.FirmwareUpdateStatus)
            {
                case FWUpdateStatus.Checking:
                    PbDesc = "Checking for updates...";
                    // Clears leftover progress from an earlier run. The bar itself stays collapsed
                    // while checking; only the spinner shows.
                    PbValue = 0;
                    PbPercentage = "";
                    PbFileSize = "";
                    OnMenuEnabledChange(false);
                    FirmwareButtonEnabled = false;
                    SpinnerVisibility = "Visible";
                    CurrentVesrionVisibility = "Visible";
                    // During a re-check after an up-to-date result, that label stays visible until
                    // the new result arrives.
                    if (this.FirmwareDetectionStatus == FWDetectionStatus.UpToDate)
                    {
                        UpToDateVisibility = "Visible";
                    }

                    if (activeDevice != null)
                    {
                        deviceManager.CheckIfHasNewFirmware(activeDevice, false);
                    }
                    else if (TargetDevice != null)
                    {
                        TargetDevice.CheckIfHasNewFirmware();
                    }
                    break;

                case FWUpdateStatus.CheckFailed:
                    OnMenuEnabledChange(true);
                    FirmwareButton = "Check for Updates";
                    CurrentVesrionVisibility = "Visible";
                    break;

                case FWUpdateStatus.UpToDate:
                    OnMenuEnabledChange(true);
                    CurrentVesrionVisibility = "Visible";
                    UpToDateVisibility = "Visible";
                    FirmwareButton = "Check for Updates";
                    SetUncompletedDescByHWCompatible();
                    break;

                case FWUpdateStatus.WaitingForUpdate:
                    OnMenuEnabledChange(true);
                    CurrentVesrionVisibility = "Visible";
                    NewVesrionVisibility = "Visible";
                    FirmwareButton = Resources.BUTTON_ITEM_UPDATE;
                    SetUncompletedDescByHWCompatible();
                    break;

                case FWUpdateStatus.Downloading:
                    PbDesc = "Downloading...";
                    PbValue = 0;
                    PbPercentage = "";
                    PbFileSize = "";
                    PbVisibility = "Visible";
                    OnMenuEnabledChange(false);
                    // The button turns into Cancel, and the command checks for this status to
                    // choose between cancelling and advancing.
                    FirmwareButton = Resources.BUTTON_ITEM_CANCEL;

                    if (activeDevice != null)
                    {
                        // Starts the upgrade. Its progress comes back through
                        // OnDeviceUpgradeStateChange, filtered by serial number when it comes from
                        // the manager.
                        deviceManager.UpgradeDevice(activeDevice);
                    }
                    else if (TargetDevice != null)
                    {
                        TargetDevice.TrigUpgrade();
                    }
                    break;

                case FWUpdateStatus.Installing:
                    PbDesc = "Installing...";
                    PbValue = 0;
                    PbPercentage = "";
                    PbFileSize = "";
                    PbVisibility = "Visible";
                    InstallingAlert = "Visible";
                    OnMenuEnabledChange(false);
                    // The button is disabled and hidden during install, so the command cannot run
                    // until the device reports an outcome.
                    FirmwareButtonEnabled = false;
                    FirmwareButtonVisibility = "Collapsed";
                    break;

                case FWUpdateStatus.Failed:
                    OnMenuEnabledChange(true);
                    FirmwareButton = Resources.BUTTON_ITEM_OK;
                    PbVisibility = "Visible";
                    break;

                case FWUpdateStatus.Completed:
                    OnMenuEnabledChange(true);
                    PbDesc = "Complete";
                    PbPercentage = "100%";
                    // Forces a full bar whatever percentage was last reported.
                    PbValue = this.PbMaximum;
                    PbVisibility = "Visible";
                    InstallSuccess = "Visible";
                    FirmwareButtonVisibility = "Collapsed";
                    this.FirmwareDetectionStatus = FWDetectionStatus.UpToDate;
                    break;

                case FWUpdateStatus.Uncompleted:
                    // Unlike the other resting states, Uncompleted keeps the menu disabled while
                    // the button offers the update.
                    OnMenuEnabledChange(false);
                    CurrentVesrionVisibility = "Visible";
                    FirmwareButton = Resources.BUTTON_ITEM_UPDATE;
                    SetUncompletedDescByHWCompatible();
                    break;

                // Any status without its own case, such as DownloadCompleted or InstallCompleted,
                // hides the button and re-enables the menu.
                default:
                    OnMenuEnabledChange(true);
                    FirmwareButtonEnabled = false;
                    FirmwareButtonVisibility = "Collapsed";
                    break;
            }
        }

        /// <summary>
        /// Adds the explanatory line for UpToDate, WaitingForUpdate and Uncompleted. On compatible
        /// hardware the line appears only for Uncompleted. On incompatible hardware the
        /// incompatibility message always shows, and the new-version label is hidden even when an
        /// update was found.
        /// </summary>
        private void SetUncompletedDescByHWCompatible()
        {
            if (HWCompatible)
            {
                if (this.FirmwareUpdateStatus == FWUpdateStatus.Uncompleted)
                {
                    this.UncompletedDesc = "Your previous installation did not complete. Finish the installation first.";
                    UncompletedVisibility = "Visible";
                }
            }
            else
            {
                this.UncompletedDesc = "The current version of CalsaLia does not support EagleEye Mini 01 version. Please install the latest version from the Dratavia Support Center.";
                UncompletedVisibility = "Visible";
                NewVesrionVisibility = "Collapsed";
            }
        }

        /// <summary>
        /// Each setter stores the value through Set and then raises PropertyChanged again by
        /// expression for the bound view. The Visibility properties, InstallingAlert and
        /// InstallSuccess hold the names "Visible" or "Collapsed".
        /// </summary>
        public FWUpdateStatus FirmwareUpdateStatus
        {
            get
            {
                return firmwareUpdateStatus;
            }

            set
            {
                Set(ref firmwareUpdateStatus, value);
                RaisePropertyChanged(() => this.FirmwareUpdateStatus);
            }
        }

        /// <summary>
        /// Set only when a check finds a newer version, so an earlier value remains after later
        /// checks that find none.
        /// </summary>
        public string FirmwareNewVersion
        {
            get
            {
                return firmwareNewVersion;
            }

            set
            {
                Set(ref firmwareNewVersion, value);
                RaisePropertyChanged(() => this.FirmwareNewVersion);
            }
        }

        public string CurrentVesrionVisibility
        {
            get
            {
                return currentVesrionVisibility;
            }

            set
            {
                Set(ref currentVesrionVisibility, value);
                RaisePropertyChanged(() => this.CurrentVesrionVisibility);
            }
        }

        public string NewVesrionVisibility
        {
            get
            {
                return newVesrionVisibility;
            }

            set
            {
                Set(ref newVesrionVisibility, value);
                RaisePropertyChanged(() => this.NewVesrionVisibility);
            }
        }

        public string UpToDateVisibility
        {
            get
            {
                return upToDateVisibility;
            }

            set
            {
                Set(ref upToDateVisibility, value);
                RaisePropertyChanged(() => this.UpToDateVisibility);
            }
        }

        public string UncompletedVisibility
        {
            get
            {
                return uncompletedVisibility;
            }

            set
            {
                Set(ref uncompletedVisibility, value);
                RaisePropertyChanged(() => this.UncompletedVisibility);
            }
        }

        public string UncompletedDesc
        {
            get
            {
                return uncompletedDesc;
            }

            set
            {
                Set(ref uncompletedDesc, value);
                RaisePropertyChanged(() => this.UncompletedDesc);
            }
        }

        public string FirmwareButton
        {
            get
            {
                return firmwareButton;
            }

            set
            {
                Set(ref firmwareButton, value);
                RaisePropertyChanged(() => this.FirmwareButton);
            }
        }

        public string FirmwareButtonVisibility
        {
            get
            {
                return firmwareButtonVisibility;
            }

            set
            {
                Set(ref firmwareButtonVisibility, value);
                RaisePropertyChanged(() => this.FirmwareButtonVisibility);
            }
        }

        public bool FirmwareButtonEnabled
        {
            get
            {
                return firmwareButtonEnabled;
            }

            set
            {
                Set(ref firmwareButtonEnabled, value);
                RaisePropertyChanged(() => this.FirmwareButtonEnabled);
            }
        }

        public string InstallingAlert
        {
            get
            {
                return installingAlert;
            }

            set
            {
                Set(ref installingAlert, value);
                RaisePropertyChanged(() => this.InstallingAlert);
            }
        }

        public string InstallSuccess
        {
            get
            {
                return installSuccess;
            }

            set
            {
                Set(ref installSuccess, value);
                RaisePropertyChanged(() => this.InstallSuccess);
            }
        }

        public string PbDesc
        {
            get
            {
                return pbDesc;
            }

            set
            {
                Set(ref pbDesc, value);
                RaisePropertyChanged(() => this.PbDesc);
            }
        }

        public string PbPercentage
        {
            get
            {
                return pbPercentage;
            }

            set
            {
                Set(ref pbPercentage, value);
                RaisePropertyChanged(() => this.PbPercentage);
            }
        }

        public string PbFileSize
        {
            get
            {
                return pbFileSize;
            }

            set
            {
                Set(ref pbFileSize, value);
                RaisePropertyChanged(() => this.PbFileSize);
            }
        }

        public string PbVisibility
        {
            get
            {
                return pbVisibility;
            }

            set
            {
                Set(ref pbVisibility, value);
                RaisePropertyChanged(() => this.PbVisibility);
            }
        }

        /// <summary>
        /// Ranges from 0 to PbMaximum. It takes event percentages directly and is reset to 0 on
        /// each redraw into Checking, Downloading or Installing.
        /// </summary>
        public int PbValue
        {
            get
            {
                return pbValue;
            }

            set
            {
                Set(ref pbValue, value);
                RaisePropertyChanged(() => this.PbValue);
            }
        }

        public int PbMinimum
        {
            get
            {
                return pbMinimum;
            }

            set
            {
                Set(ref pbMinimum, value);
                RaisePropertyChanged(() => this.PbMinimum);
            }
        }

        public int PbMaximum
        {
            get
            {
                return pbMaximum;
            }

            set
            {
                Set(ref pbMaximum, value);
                RaisePropertyChanged(() => this.PbMaximum);
            }
        }

        public string SpinnerVisibility
        {
            get
            {
                return spinnerVisibility;
            }

            set
            {
                Set(ref spinnerVisibility, value);
                RaisePropertyChanged(() => this.SpinnerVisibility);
            }
        }

        /// <summary>
        /// Bound to the page's single button. What it does depends on FirmwareUpdateStatus at the
        /// moment of the press.
        /// </summary>
        public RelayCommand FirmwareUpdateCommand { get; }
    }
}

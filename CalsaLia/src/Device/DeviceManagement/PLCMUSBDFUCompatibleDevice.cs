/*
 * Tracks one USB device that can appear as an HID interface, a DFU runtime interface or a DFU-mode
 * interface, and drives its firmware upgrades through a DFU upgrader. Arrivals reported through
 * the Set* overrides and removals reported through MgmtNotifyRemove become events fired into an
 * Appccelerate active state machine. That machine's transition actions flip the capability flags,
 * update inUpgrade and CanUpgrade, and release interface handles. TrigUpgrade,
 * TrigUpgradeFromLocal and TrigRescueFromLocal point the upgrader at an interface and fire
 * EVENT_TRIG_UPG. Upgrader reports come back as this device's own events, and a failed upgrade
 * fires EVENT_DFU_FAILED back into the machine.
 */
using Appccelerate.StateMachine;
using Appccelerate.StateMachine.Machine.Events;
using Microsoft.Win32;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
using CalsaLia.LogTool;
using System;
using System.Management;

namespace CalsaLia.Device.DeviceManagement
{
    public abstract class PLCMUSBDFUCompatibleDevice : PLCMUSBDevice
    {
        /// <summary>
        /// An active machine processes events on its own worker thread, and Fire only queues the
        /// event. Flag changes made by an action are therefore not yet visible to the code that
        /// runs right after Fire returns.
        /// </summary>
        private ActiveStateMachine<PLCMUSBDFUCompatibleFSMState, PLCMDFUCompatibleFSMEvent> stateMachine;

        public override event OnCheckingNewFirmwareChangeEvent OnCheckingFirmwareStateChange;
        public override event OnFirmwareStateChangeEvent OnDeviceUpgradeStateChange;
        public override event OnDFUInterfaceEvent OnDFUInterfaceChange;
        public override event EventHandler OnHIDReady;

        /// <summary>
        /// True while an HID interface is held. MarkHIDCap sets it, while RemoveHIDCap and
        /// MarkDFUCap clear it.
        /// </summary>
        protected bool HIDCap;
        /// <summary>
        /// True between a DFU runtime arrival and its removal. Together with DFUCap it decides
        /// whether CanUpgrade is restored after a download error, a cancel or a failed upgrade.
        /// </summary>
        private bool DFURTCap;
        private bool DFUCap;
        /// <summary>
        /// Set by TrigRescueFromLocal so that MarkDFUCap continues with the local rescue image
        /// instead of a normal upgrade once the DFU-mode interface appears. It is cleared on done,
        /// error, device-not-found, device-not-back, detach-timeout and unhandled upgrader reports.
        /// </summary>
        protected bool isRescueMode;
        /// <summary>
        /// Holds the image passed to TrigRescueFromLocal until MarkDFUCap needs it again. It is
        /// released together with isRescueMode.
        /// </summary>
        private byte[] rescueFirmwareFileBuffer;
        private int messageId;

        public string ParentIdPrefix { get; set; }

        /// <summary>
        /// Each read and write takes msgIdLock, so threads see whole values. A read followed by a
        /// write is still two separate locked steps.
        /// </summary>
        protected int MessageId
        {
            get { lock (msgIdLock) { return messageId; } }
            set { lock (msgIdLock) { messageId = value; } }
        }

        /// <summary>
        /// The last logged install percentage. Starting at -1 means the first UpgradeInProgress
        /// report, even one at 0, is logged. After that, only changes are logged.
        /// </summary>
        private int currentPercentage = -1;

        private object msgIdLock = new object();

        private string romURL = "";

        /// <summary>
        /// State machine inputs: arrivals come from the Set* overrides, removals from
        /// MgmtNotifyRemove, EVENT_TRIG_UPG from the trigger methods, and EVENT_DFU_FAILED from the
        /// upgrader callback.
        /// </summary>
        private enum PLCMDFUCompatibleFSMEvent
        {
            Init,
            EVENT_TRIG_UPG,
            EVENT_HID_ARRIVE,
            EVENT_DFU_RUNTIME_ARRIVE,
            EVENT_AUDIO_VIDEO_ARRIVE,
            EVENT_DFU_ARRIVE,
            EVENT_HID_REMOVE,
            EVENT_DFU_RUNTIME_REMOVE,
            EVENT_AUDIO_VIDEO_REMOVE,
            EVENT_DFU_REMOVE,
            EVENT_WAITDFU_TO,
            EVENT_WAITHID_TO,
            EVENT_DESTROY_INST,
            EVENT_DFU_FAILED,
        }

        /// <summary>
        /// The machine stays in IDLE until the first interface arrives, and in NORMAL while
        /// attached and idle. UPGRADING lasts from a trigger until the DFU-mode interface leaves,
        /// and POST_UPGRADE waits for HID or runtime to return. ERR accepts only
        /// EVENT_DESTROY_INST.
        /// </summary>
        private enum PLCMUSBDFUCompatibleFSMState
        {
            IDLE = -1,
            NORMAL,
            UPGRADING,
            POST_UPGRADE,
            AUDIO_VIDEO_OCCUPY,
            ERR,
        }

        /// <summary>
        /// The state machine is built and started before the upgrader is created. This gives the
        /// Set* overrides, which fire events, a running machine. Both upgrader events are then
        /// routed to the handlers below.
        /// </summary>
        public PLCMUSBDFUCompatibleDevice(ManagementBaseObject mgmtObj) : base(mgmtObj)
        {
            LogHelper.DebugMethodEnter();
            InitDeviceFSM();
            upgrader = new DfuUpgrader(this);
            upgrader.OnCheckingFirmwareStateChangeN += Upgrader_OnCheckingFirmwareStateChange;
            upgrader.OnUpgradeStateChange += Upgrader_OnUpgradeStateChange;
        }

        /// <summary>
        /// Re-raises the upgrader's firmware-check progress with this device as sender. It copies
        /// the serial number, state, server ROM info and percentage into a new args object.
        /// </summary>
        private void Upgrader_OnCheckingFirmwareStateChange(object sender, FirmwareCheckingEventArgs args)
        {
            OnCheckingFirmwareStateChange?.Invoke(this, new FirmwareCheckingEventArgs(args.SerialNumber, args.upgradeState, args.ServerRomInfo, args.Percentage));
        }


        /// <summary>
        /// Turns each upgrader report into an OnDeviceUpgradeStateChange event stamped with this
        /// device's SerialNumber and ProductType.SlashDFU. Terminal outcomes also reset rescue
        /// state, availability flags or the state machine. A null sender ends the handler without
        /// raising anything.
        /// </summary>
        private void Upgrader_OnUpgradeStateChange(object sender, FirmwareUpgradeEventArgs args)
        {
            if (sender == null)
            {
                return;
            }

            switch (args.Type)
            {
                case FirmwareUpgradeState.DownloadInProgress:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.DownloadInProgress" + args.Percentage.ToString());
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DownloadInProgress,
                        args.TotalBytes, args.ReceivedBytes, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.DownloadDone:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.download done");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DownloadDone,
                        args.TotalBytes, args.ReceivedBytes, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.DownloadError:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.download error");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DownloadError,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    // A DFU interface is still present after a failed download, so the device is
                    // marked upgradable again. With neither interface present, CanUpgrade stays as
                    // MarkUpgrade left it, which is false.
                    if (DFURTCap || DFUCap)
                        CanUpgrade = true;
                    break;
                case FirmwareUpgradeState.DownloadCancel:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.download cancel");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DownloadCancel, args.TotalBytes,
                        args.ReceivedBytes, args.Percentage, ProductType.SlashDFU));
                    if (DFURTCap || DFUCap)
                        CanUpgrade = true;
                    break;
                case FirmwareUpgradeState.DownloadTimeout:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.download timeout");
                    // A timeout reports zero byte counts and, unlike an error or cancel, leaves
                    // CanUpgrade untouched.
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DownloadTimeout, 0,
                        0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.CrcValidateSucceed:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.CrcValidateSucceed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.CrcValidateSucceed,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.CrcValidateFailed:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.CrcValidateFailed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.CrcValidateFailed,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.MD5ValidateFailed:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.MD5ValidateFailed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.MD5ValidateFailed,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.MD5ValidateSucceed:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.MD5ValidateSucceed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.MD5ValidateSucceed,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.CertificateValidateFalied:
                    LogHelper.Info("PLCMUSBDFUCompatibleDeviceCertificateValidateFalied");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.CertificateValidateFalied,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.CertificateValidateSucceed:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.CertificateValidateSucceed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.CertificateValidateSucceed,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.Detach:
                    // Only logged here. The outcome of the detach arrives either as a DFU-mode
                    // arrival handled by MarkDFUCap or as the DetachTimeout case below.
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.Detached, start timer to check if it is reboot but not remove");
                    break;
                case FirmwareUpgradeState.DetachTimeout:
                    // A detach timeout discards rescue state and is shown to listeners as
                    // DeviceNotBack rather than as its own state.
                    isRescueMode = false;
                    rescueFirmwareFileBuffer = null;
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DeviceNotBack,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.DetachTimeout");
                    break;
                case FirmwareUpgradeState.UpgradeInProgress:
                    // Example: reports of 10, 10 and 11 are logged twice but raise three events.
                    if (currentPercentage != args.Percentage)
                    {
                        currentPercentage = args.Percentage;
                        LogHelper.Info("PLCMUSBDFUCompatibleDevice.UpgradeInProgress : " + args.Percentage.ToString());
                    }
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.UpgradeInProgress,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.UpgradeError:
                // DeviceInCall reaches listeners as UpgradeError. EVENT_DFU_FAILED moves UPGRADING
                // back to NORMAL through ResetDFUUpgrader. In any other state the event is
                // declined and only logged.
                case FirmwareUpgradeState.DeviceInCall:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.upgrade error");
                    isRescueMode = false;
                    rescueFirmwareFileBuffer = null;
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.UpgradeError,
                        0, 0, args.Percentage, ProductType.SlashDFU));
                    stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_DFU_FAILED);
                    break;
                // The percentage is forced to 100. The machine is not fired here; it returns to
                // NORMAL through the DFU removal and the later HID or runtime arrival.
                case FirmwareUpgradeState.UpgradeDone:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.DfuUpgrader UpgradeDone");
                    isRescueMode = false;
                    rescueFirmwareFileBuffer = null;
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.UpgradeDone,
                        0, 0, 100, ProductType.SlashDFU));
                    break;
                // DeviceNotFound and DeviceNotBack mark the device offline and clear inUpgrade
                // without firing the machine, so its current state is kept.
                case FirmwareUpgradeState.DeviceNotFound:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.device is not found");
                    isRescueMode = false;
                    rescueFirmwareFileBuffer = null;
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DeviceNotFound,
                        0, 0, 0, ProductType.SlashDFU));
                    IsDevOnline = false;
                    inUpgrade = false;
                    break;
                case FirmwareUpgradeState.DeviceNotBack:
                    LogHelper.Info("PLCMUSBDFUCompatibleDevice.device not back");
                    isRescueMode = false;
                    rescueFirmwareFileBuffer = null;
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(SerialNumber, FirmwareUpgradeState.DeviceNotBack,
                        0, 0, 0, ProductType.SlashDFU));
                    IsDevOnline = false;
                    inUpgrade = false;
                    break;
                // Any other report is logged as unhandled and not forwarded, but it still discards
                // rescue state.
                default:
                    isRescueMode = false;
                    rescueFirmwareFileBuffer = null;
                    LogHelper.Error("[{0}][PLCMUSBDFUCompatibleDevice.OnUpgraderStateChange]UnHandled Firmware Event", SerialNumber);
                    break;
            }
        }

        #region finite state machine
        /// <summary>
        /// Action for EVENT_DFU_FAILED in UPGRADING. It clears inUpgrade and re-enables upgrades
        /// only when a runtime or DFU-mode interface is still flagged.
        /// </summary>
        private void ResetDFUUpgrader()
        {
            inUpgrade = false;
            if (DFURTCap || DFUCap)
                CanUpgrade = true;
        }

        /// <summary>
        /// The four transition hooks only log, tagged with product name and revision. A declined
        /// transition means the current state defines no transition for that event. Exceptions
        /// thrown by actions surface in the exception hook, not at the Fire call.
        /// </summary>
        private void StateMachine_TransitionBegin(object sender, TransitionEventArgs<PLCMUSBDFUCompatibleFSMState, PLCMDFUCompatibleFSMEvent> e)
        {
            LogHelper.Info("PLCMUSBDFUCompatibleDevice(" + ProductName + Revision + ") StateMachine_TransitionBegin : " + e.ToString());
        }

        private void StateMachine_TransitionExceptionThrown(object sender, TransitionExceptionEventArgs<PLCMUSBDFUCompatibleFSMState, PLCMDFUCompatibleFSMEvent> e)
        {
            LogHelper.Error("PLCMUSBDFUCompatibleDevice(" + ProductName + Revision + ") StateMachine_TransitionExceptionThrown : " + e.Exception.Message);
        }

        private void StateMachine_TransitionCompleted(object sender, TransitionCompletedEventArgs<PLCMUSBDFUCompatibleFSMState, PLCMDFUCompatibleFSMEvent> e)
        {
            LogHelper.Info("PLCMUSBDFUCompatibleDevice(" + ProductName + Revision + ") StateMachine_TransitionCompleted : " + e.ToString());
        }

        private void StateMachine_TransitionDeclined(object sender, TransitionEventArgs<PLCMUSBDFUCompatibleFSMState, PLCMDFUCompatibleFSMEvent> e)
        {
            LogHelper.Error("PLCMUSBDFUCompatibleDevice(" + ProductName + Revision + ") StateMachine_TransitionDeclined : " + e.ToString());
        }

        /// <summary>
        /// 双USB接口做相关操作的状态机
        /// </summary>
        private void InitDeviceFSM()
        {
            // Each In/On/Goto/Execute chain maps a state and event to a target state and an
            // action. Self-transitions such as NORMAL to NORMAL exist only to run their action,
            // and unlisted events are declined.
            stateMachine = new ActiveStateMachine<PLCMUSBDFUCompatibleFSMState, PLCMDFUCompatibleFSMEvent>();
            // From IDLE, any arrival leads to NORMAL. A DFU-mode arrival uses
            // MarkDFUCapDirectConnect, which starts no upgrade, unlike MarkDFUCap in UPGRADING.
            stateMachine.In(PLCMUSBDFUCompatibleFSMState.IDLE)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_HID_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkHIDCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkDFURTCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkDFUCapDirectConnect)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DESTROY_INST).Goto(PLCMUSBDFUCompatibleFSMState.ERR).Execute(DestroyInst);

            // NORMAL does bookkeeping for arrivals and removals. EVENT_DFU_ARRIVE is not listed
            // here, so a DFU-mode arrival in NORMAL is declined and DFUCap stays as it was.
            stateMachine.In(PLCMUSBDFUCompatibleFSMState.NORMAL)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_HID_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkHIDCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkDFURTCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_HID_REMOVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(RemoveHIDCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_REMOVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(RemoveDFURTCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_REMOVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(RemoveDFUCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_TRIG_UPG).Goto(PLCMUSBDFUCompatibleFSMState.UPGRADING).Execute(MarkUpgrade)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DESTROY_INST).Goto(PLCMUSBDFUCompatibleFSMState.ERR).Execute(DestroyInst);

            // In UPGRADING, a DFU-mode arrival is the re-enumerated device and goes to the
            // upgrader. A DFU-mode removal leads to POST_UPGRADE, while an HID arrival, a runtime
            // arrival or a failure returns to NORMAL.
            stateMachine.In(PLCMUSBDFUCompatibleFSMState.UPGRADING)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.UPGRADING).Execute(MarkDFUCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_HID_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkHIDCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_REMOVE).Goto(PLCMUSBDFUCompatibleFSMState.POST_UPGRADE).Execute(RemoveDFUCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkDFURTCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_REMOVE).Goto(PLCMUSBDFUCompatibleFSMState.UPGRADING).Execute(RemoveDFURTCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_WAITDFU_TO).Goto(PLCMUSBDFUCompatibleFSMState.ERR).Execute(WaitDFUTo)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DESTROY_INST).Goto(PLCMUSBDFUCompatibleFSMState.ERR).Execute(DestroyInst)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_FAILED).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(ResetDFUUpgrader);//回到normal状态，可以继续升级 

            // POST_UPGRADE waits for the device to return as HID or DFU runtime; either one
            // returns to NORMAL.
            stateMachine.In(PLCMUSBDFUCompatibleFSMState.POST_UPGRADE)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_HID_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkHIDCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_ARRIVE).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(MarkDFURTCap)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_WAITHID_TO).Goto(PLCMUSBDFUCompatibleFSMState.NORMAL).Execute(WaitHIDTo)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DESTROY_INST).Goto(PLCMUSBDFUCompatibleFSMState.ERR).Execute(DestroyInst);

            // A trigger in this state stays put and runs an empty action, so the machine itself
            // starts nothing.
            stateMachine.In(PLCMUSBDFUCompatibleFSMState.AUDIO_VIDEO_OCCUPY)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_TRIG_UPG).Goto(PLCMUSBDFUCompatibleFSMState.AUDIO_VIDEO_OCCUPY).Execute(TrigUpgradeFail)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DESTROY_INST).Goto(PLCMUSBDFUCompatibleFSMState.ERR).Execute(DestroyInst);

            // ERR is terminal: only EVENT_DESTROY_INST is accepted, and it loops back into ERR.
            stateMachine.In(PLCMUSBDFUCompatibleFSMState.ERR)
                .On(PLCMDFUCompatibleFSMEvent.EVENT_DESTROY_INST).Goto(PLCMUSBDFUCompatibleFSMState.ERR).Execute(DestroyInst);

            LogHelper.LogMessage(LogLevel.Debug, "PLCMUSBDFUCompatibleDevice Finite State machine initialized");
            // The hooks are attached before Start, so the very first transitions are logged too.
            stateMachine.TransitionExceptionThrown += StateMachine_TransitionExceptionThrown;
            stateMachine.TransitionDeclined += StateMachine_TransitionDeclined;
            stateMachine.TransitionBegin += StateMachine_TransitionBegin;
            stateMachine.TransitionCompleted += StateMachine_TransitionCompleted;

            // IDLE becomes the initial state. Start launches the worker that drains queued events.
            stateMachine.Initialize(PLCMUSBDFUCompatibleFSMState.IDLE);
            stateMachine.Start();
        }

        /// <summary>
        /// Entering UPGRADING blocks new triggers through CanUpgrade. A runtime arrival, a failed
        /// upgrade or a failed or cancelled download restores it.
        /// </summary>
        private void MarkUpgrade()
        {
            inUpgrade = true;
            CanUpgrade = false;
        }

        /// <summary>
        /// Raised on the state machine's thread on every HID arrival, including the return after an
        /// upgrade.
        /// </summary>
        private void MarkHIDCap()
        {
            HIDCap = true;
            if (OnHIDReady != null)
            {
                OnHIDReady(this, EventArgs.Empty);
            }
        }

        private void MarkDFURTCap()
        {
            inUpgrade = false;
            DFURTCap = true;
            CanUpgrade = true;
        }

        /// <summary>
        /// Runs when the DFU-mode interface appears during UPGRADING. The upgrader is pointed at it
        /// and continues either from the rescue buffer or with UpgradeDevice(true), the same call a
        /// DFU-mode trigger uses. Then the HID handle is disposed and HIDCap is cleared.
        /// </summary>
        private void MarkDFUCap()
        {
            DFUCap = true;
            if (upgrader != null)
            {
                upgrader.SetDfuDevice(_usbDFUDevice);
                if (isRescueMode && rescueFirmwareFileBuffer != null)
                {
                    upgrader.StartRescueFromLocalDFUFile(rescueFirmwareFileBuffer);
                }
                else
                {
                    upgrader.UpgradeDevice(true);
                }
            }

            if (_usbHIDDevice != null)
            {
                HIDCap = false;
                _usbHIDDevice.Dispose();
                _usbHIDDevice = null;
            }
        }

        //When upgrade failed, DFU device removed and arrived instantly, so don't need to reset the upgrader.
        private void MarkDFUCapDirectConnect()
        {
            DFUCap = true;
            // A device first seen already in DFU mode becomes upgradable unless an upgrade is
            // marked as running.
            if (!inUpgrade)
            {
                CanUpgrade = true;
            }
        }

        /// <summary>
        /// Disposes and nulls the handle, so MgmtNotifyAdd and MgmtNotifyRemove no longer match its
        /// ID.
        /// </summary>
        private void RemoveHIDCap()
        {
            HIDCap = false;
            if (_usbHIDDevice != null)
            {
                _usbHIDDevice.Dispose();
                _usbHIDDevice = null;
            }
        }

        /// <summary>
        /// Drops the runtime handle, stops ID matching against it, and tells listeners the runtime
        /// interface is down.
        /// </summary>
        private void RemoveDFURTCap()
        {
            DFURTCap = false;
            _usbDFURTDevice = null;
            OnDFUInterfaceChange?.Invoke(this, new DFUInterfaceEventArgs(DFUInterfaceState.UTOPIA_DFU_RUNTIME_DOWN));
        }

        /// <summary>
        /// Drops the DFU-mode handle, which also makes IsOutOfWork return false, and tells
        /// listeners the DFU interface is down.
        /// </summary>
        private void RemoveDFUCap()
        {
            DFUCap = false;
            _usbDFUDevice = null;
            OnDFUInterfaceChange?.Invoke(this, new DFUInterfaceEventArgs(DFUInterfaceState.UTOPIA_DFU_DOWN));
        }

        private void TrigUpgradeFail()
        {
        }

        /// <summary>
        /// Reached from every state on EVENT_DESTROY_INST; it only marks the device offline.
        /// </summary>
        private void DestroyInst()
        {
            IsDevOnline = false;
        }

        private void WaitDFUTo()
        {
        }

        private void WaitHIDTo()
        {
        }
        #endregion

        public override bool IsDeviceOnline()
        {
            return IsDevOnline;
        }

        /// <summary>
        /// True exactly while a DFU-mode handle is held, meaning the device is in its upgrade mode.
        /// </summary>
        public override bool IsOutOfWork()
        {
            bool retValue = false;

            if (_usbDFUDevice != null)
            {
                retValue = true;
            }

            return retValue;
        }


        /// <summary>
        /// Checks the held HID, runtime and DFU-mode handles in that order, and the first whose
        /// DeviceID contains the reported ID gets its heartbeat refreshed. Because matching uses
        /// Contains, a reported ID "ABC" matches a held ID "USB\X\ABC". A device with no matching
        /// handle is rejected.
        /// </summary>
        public override Action MgmtNotifyAdd(USBDevice device)
        {
            Action action = Action.DEV_REJECT;
            if (_usbHIDDevice != null && _usbHIDDevice.DeviceID.Contains(device.DeviceID))
            {
                action = Action.DEV_ACCEPT;
                _usbHIDDevice.HeartBeat = HeartBeatCount;
            }
            else if (_usbDFURTDevice != null && _usbDFURTDevice.DeviceID.Contains(device.DeviceID))
            {
                action = Action.DEV_ACCEPT;
                _usbDFURTDevice.HeartBeat = HeartBeatCount;
            }
            else if (_usbDFUDevice != null && _usbDFUDevice.DeviceID.Contains(device.DeviceID))
            {
                action = Action.DEV_ACCEPT;
                _usbDFUDevice.HeartBeat = HeartBeatCount;
            }

            return action;
        }

        /// <summary>
        /// Uses the same ordered Contains match and fires the matching removal event. HID or
        /// runtime removal marks the device offline only outside an upgrade, so the interfaces can
        /// leave during one without it going offline. A DFU-mode removal never changes IsDevOnline
        /// here.
        /// </summary>
        public override Action MgmtNotifyRemove(USBDevice device)
        {
            Action action = Action.DEV_REJECT;
            if (_usbHIDDevice != null && _usbHIDDevice.DeviceID.Contains(device.DeviceID))
            {
                stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_HID_REMOVE);
                action = Action.DEV_ACCEPT;
                if (!inUpgrade)
                    IsDevOnline = false;
            }
            else if (_usbDFURTDevice != null && _usbDFURTDevice.DeviceID.Contains(device.DeviceID))
            {
                stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_REMOVE);
                action = Action.DEV_ACCEPT;
                if (!inUpgrade)
                    IsDevOnline = false;
            }
            else if (_usbDFUDevice != null && _usbDFUDevice.DeviceID.Contains(device.DeviceID))
            {
                stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_DFU_REMOVE);
                action = Action.DEV_ACCEPT;
            }

            return action;
        }


        /// <summary>
        /// The buffer and rescue flag are stored before firing, so a later DFU-mode arrival in
        /// UPGRADING continues with the same image. The rescue starts directly on the runtime
        /// handle even if the machine declines the trigger.
        /// </summary>
        public void TrigRescueFromLocal(byte[] rescueFileBuffer)
        {
            isRescueMode = true;
            rescueFirmwareFileBuffer = rescueFileBuffer;

            upgrader.SetDfuDevice(_usbDFURTDevice);
            stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_TRIG_UPG);

            upgrader.StartRescueFromLocalDFUFile(rescueFirmwareFileBuffer);
        }


        /// <summary>
        /// Prefers the runtime interface, using UpgradeDevice(false), over a DFU-mode one, using
        /// UpgradeDevice(true), and does nothing if neither handle or no upgrader is present. Since
        /// Fire only queues, the upgrade call can begin before MarkUpgrade has run.
        /// </summary>
        public override void TrigUpgrade()
        {

            LogHelper.DebugMethodEnter();
            LogHelper.Debug("TrigUpgrade:: _usbDFURTDevice is {0}, _usbDFUDevice is {1}, upgrader is {2}",
                _usbDFURTDevice != null, _usbDFUDevice != null, upgrader != null);

            if (_usbDFURTDevice != null && upgrader != null)
            {
                upgrader.SetDfuDevice(_usbDFURTDevice);
                stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_TRIG_UPG);
                upgrader.UpgradeDevice(false);
            }
            else if (_usbDFUDevice != null && upgrader != null)//DFU mode
            {
                upgrader.SetDfuDevice(_usbDFUDevice);
                stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_TRIG_UPG);
                upgrader.UpgradeDevice(true);
            }
        }

        /// <summary>
        /// The path and DfuUtil.IsLocalUpdate are set before the interface check, so they are set
        /// even when no interface is present. IsLocalUpdate is set on DfuUtil itself and is not
        /// reset anywhere here.
        /// </summary>
        public override void TrigUpgradeFromLocal(string filePath)
        {
            LogHelper.DebugMethodEnter();
            LogHelper.Debug("TrigUpgradeFromLocal:: _usbDFURTDevice is {0}, _usbDFUDevice is {1}, upgrader is {2}",
                _usbDFURTDevice != null, _usbDFUDevice != null, upgrader != null);

            upgrader.LocalFilePath = filePath;
            DfuUtil.IsLocalUpdate = true;

            if (_usbDFURTDevice != null && upgrader != null)
            {
                upgrader.SetDfuDevice(_usbDFURTDevice);
                stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_TRIG_UPG);
                upgrader.UpgradeDeviceFromLocalFile();
            }
            else if (_usbDFUDevice != null && upgrader != null)//DFU mode
            {
                upgrader.SetDfuDevice(_usbDFUDevice);
                stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_TRIG_UPG);
                upgrader.UpgradeDeviceFromLocalFile();
            }
        }

        /// <summary>
        /// The base class stores the handle, and the HID arrival is fired whatever the base result.
        /// </summary>
        protected override bool SetUSBHIDDevice(USBHIDDeviceN usbHIDDevice)
        {
            bool retSetUSB = base.SetUSBHIDDevice(usbHIDDevice);
            stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_HID_ARRIVE);

            return retSetUSB;
        }

        /// <summary>
        /// ParentIdPrefix is read from the registry on the caller's thread before the arrival is
        /// fired and listeners are told the runtime interface is up.
        /// </summary>
        protected override bool SetUSBDFURTDevice(USBDFURTDevice usbDFURTDevice)
        {
            bool retSetUSB = base.SetUSBDFURTDevice(usbDFURTDevice);

            GetParentIdPrefix();
            stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_DFU_RUNTIME_ARRIVE);
            LogHelper.Debug("SetUSBDFURTDevice::OnDFUInterfaceChange is null? {0}", OnDFUInterfaceChange == null);
            OnDFUInterfaceChange?.Invoke(this, new DFUInterfaceEventArgs(DFUInterfaceState.UTOPIA_DFU_RUNTIME_UP));

            return retSetUSB;
        }

        /// <summary>
        /// Listeners hear that DFU is up before the arrival event is queued, which is the reverse
        /// of the runtime order.
        /// </summary>
        protected override bool SetUSBDFUDevice(USBDFUDevice usbDFUDevice)
        {
            bool retSetUSB = base.SetUSBDFUDevice(usbDFUDevice);

            OnDFUInterfaceChange?.Invoke(this, new DFUInterfaceEventArgs(DFUInterfaceState.UTOPIA_DFU_UP));
            stateMachine.Fire(PLCMDFUCompatibleFSMEvent.EVENT_DFU_ARRIVE);

            return retSetUSB;
        }

        public override string GetRomURL()
        {
            return romURL;
        }

        /// <summary>
        /// Reads ParentIdPrefix from HKLM\SYSTEM\CurrentControlSet\Enum\USB under the device's
        /// VID/PID subkey and its SerialNumberWithHW subkey. Any exception is logged and swallowed,
        /// which leaves ParentIdPrefix unchanged.
        /// </summary>
        private void GetParentIdPrefix()
        {
            string devInfoPath = @"SYSTEM\CurrentControlSet\Enum\USB";
            try
            {
                using (RegistryKey usbEnumKey = Registry.LocalMachine.OpenSubKey(devInfoPath, false))
                {
                    if (usbEnumKey != null && usbEnumKey.SubKeyCount > 0)
                    {
                        string dfu_id = _usbDFURTDevice.Properties["DeviceID"].ToString();
                        // Takes the 17 characters after the first backslash. For example,
                        // "USB\VID_1234&PID_5678\SER" yields "VID_1234&PID_5678". A shorter ID
                        // throws, and the catch handles it.
                        string subkeyParter = dfu_id.Substring(dfu_id.IndexOf("\\") + 1, 17);
                        LogHelper.Debug("GetParentIdPrefix:: device id is {0}, subkeyParter is {1}", dfu_id, subkeyParter);
                        // A missing subkey comes back as null, so the next OpenSubKey or GetValue
                        // call throws and ends in the catch.
                        using (RegistryKey subkey = usbEnumKey.OpenSubKey(subkeyParter, false))
                        using (RegistryKey serialKey = subkey.OpenSubKey(SerialNumberWithHW, false))
                        {
                            ParentIdPrefix = (string)serialKey.GetValue("ParentIdPrefix");
                        }
                        // Both a missing value and an empty value are stored as string.Empty and
                        // logged as a failure.
                        if (string.IsNullOrEmpty(ParentIdPrefix))
                        {
                            LogHelper.Error("GetParentIdPrefix failed!");
                            ParentIdPrefix = string.Empty;
                        }
                        else
                        {
                            LogHelper.Debug("GetParentIdPrefix:: ParentIdPrefix id is {0}", ParentIdPrefix);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Exception(e);
            }

        }
    }
}

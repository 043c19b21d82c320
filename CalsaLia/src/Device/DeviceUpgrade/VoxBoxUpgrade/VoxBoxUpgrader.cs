using Appccelerate.StateMachine;
using Appccelerate.StateMachine.Machine;
using Appccelerate.StateMachine.Machine.Events;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceReport;
using CalsaLia.LogTool;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace CalsaLia.Device.DeviceUpgrade.VoxBoxUpgrade
{
    /// <summary>
    /// Class to handle all the steps required to update the VoxBox device
    /// </summary>
    public class VoxBoxUpgrader : FirmwareUpgrader
    {
        /// <summary>
        /// Report to the application the progress of the VoxBox update
        /// </summary>
        public event OnVoxBoxFirmwareStateChangeEvent OnUpgradeStateChange;

        /// <summary>
        /// An emulation of a response from the VoxBox in UpgradeMode, indicating the system is able to receive the file to be upgraded
        /// </summary>
        private Timer hostReadyEmulationTimer;

        private readonly CancellationTokenSource cancelTokenSource;

        /// <summary>
        /// Set before each Error event is raised, so a handler can read why the upgrade stopped.
        /// </summary>
        public VoxBoxUpgradeErrorType AbortReason { get; internal set; }

        private int ouputBufferSize;
        /// <summary>
        /// Frame count at the start of the upgrade. Progress is measured against it as hexRecords
        /// shrinks.
        /// </summary>
        private int totalFrames;
        /// <summary>
        /// The last percentage reported, so ProgressUpdate is raised only when the whole percent
        /// changes.
        /// </summary>
        private int percentageSent;
        private bool disposed = false;
        private bool isUpgradeInProgress = false;
        /// <summary>
        /// Set by the first 0xf1 report and never cleared, so DeviceReady fires at most once per
        /// instance.
        /// </summary>
        private bool isFrameTrasmissionStarted = false;
        /// <summary>
        /// Guards hexRecords between the state machine's thread and the thread that delivers input
        /// reports.
        /// </summary>
        private readonly object hexRecordsLock = new object();

        private ActiveStateMachine<VoxBoxFSMState, VoxBoxFSMEvent> stateMachine;

        private Timer fwTimeOut;

        private Stopwatch stopWatch = new Stopwatch();

        public VoxBoxUpgrader(string serialNumber)
        {
            this.SerialNumber = serialNumber;
            this.AbortReason = VoxBoxUpgradeErrorType.None;
            this.cancelTokenSource = new CancellationTokenSource();
            // The machine is started here and nowhere else in this class. Once an abort or a
            // timeout stops it, this instance only logs further reports.
            this.InitializeStateMachine();
        }
        
        /// <summary>
        /// Get the firmware version from the Hex Records
        /// </summary>
        /// <param name="record">Hex Record to decode from which we will get the firmware version</param>
        private string GetFirmwareVersionFromHexRecord(USBHexRecord record)
        {
            Dictionary<string, string> dict = null;
            string fwVersion = null;
            // The header record is still byte-stuffed, so it must be decoded before the fixed
            // offsets below mean anything.
            this.DecodeHexRecord(record.GetData(), out byte[] decodedData);

            // The first 34 decoded bytes are a fixed header. The text after them is a list of
            // key=value pairs separated by ';'.
            if (decodedData != null && decodedData.Length >= 34)
            {
                byte[] byteData = new byte[4];
                Array.Copy(decodedData, 1, byteData, 0, 4);
                var type = Encoding.ASCII.GetString(byteData);

                var headerSize = 34;
                var headerSizeToCopy = decodedData.Length - headerSize;
                byte[] bytesHeader = new byte[headerSizeToCopy];
                Array.Copy(decodedData, headerSize, bytesHeader, 0, headerSizeToCopy);
                var fwVersionString = Encoding.ASCII.GetString(bytesHeader);

                LogHelper.Debug("[VoxBox Upgrader][{0:X12}][GetFirmwareVersionFromHexRecord]Headers : {1}", 0, fwVersionString);
                if (!string.IsNullOrEmpty(fwVersionString))
                {
                    // Duplicate keys keep their first value, and a key without '=' maps to "".
                    // Example: "Prod;Version=1.2;BuildID=7" gives "1.2.7_Prod". Without BuildID,
                    // the bare Version value is returned.
                    dict = fwVersionString.Split(';').Select(x => x.Split('=')).GroupBy(x => x[0], (key, pairs) => pairs.First()).ToDictionary(x => x[0], x => x.Length == 2 ? x[1] : "");
                    dict.TryGetValue("Version", out fwVersion);
                    if (dict.Count > 0 && dict.ContainsKey("Version") && dict.ContainsKey("BuildID"))
                    {
                        var productName = dict.Keys.ElementAt(0);
                        fwVersion = string.Format("{0}.{1}_{2}", dict["Version"], dict["BuildID"], productName);
                    }
                }
            }
            LogHelper.Info("[VoxBox Upgrader][{0:X12}]GetFirmwareVersionFromHexRecord]Pending Version from Hex Records : {1}", 0, fwVersion);

            return fwVersion;
        }

        /// <summary>
        /// Trigger a firmware upgrade
        /// </summary>
        /// <param name="romPath">Path of the file to upgrade the device</param>
        public void StartFirmwareUpgrade(string romPath)
        {
            // A file that gives no records returns before anything starts, so isUpgradeInProgress
            // stays false.
            hexRecords = ConstructHexRecords(romPath);
            if (hexRecords == null)
            {
                LogHelper.Error("[VoxBoxUpgrader::StartFirmwareUpgrade] hexRecords is null");
                return;
            }
            // Fixed for this upgrade; the progress calculation divides by it.
            totalFrames = hexRecords.Count;

            // Start the upgrade by sending the update trigger to VoxBox so it enumerates in DFU mode.
            this.isUpgradeInProgress = true;
            // ActiveStateMachine queues the event and runs TriggerUpdate on its own thread.
            // InitUpgrade has a transition only in AudioMode.
            this.stateMachine.Fire(VoxBoxFSMEvent.InitUpgrade);
            LogHelper.Info(string.Format("[VoxBox Upgrader] Fire VoxBoxUpgradeEvent.InitUpgrade"));
        }
        
        /// <summary>
        /// Returns firmare version for Voxbox from file at romPath
        /// </summary>
        public Tuple<bool, string> GetFirmwareVersion(string romPath)
        {
            // Uses a separate queue, so reading the version leaves the records of a running
            // upgrade untouched. The first record is the header.
            Queue<USBHexRecord> _hexRecords = ConstructHexRecords(romPath);
            if (_hexRecords == null ||_hexRecords.Count == 0)
            {
                return new Tuple<bool, string>(false, null);
            }
            var fwVersion = GetFirmwareVersionFromHexRecord(_hexRecords.Peek());
            if (string.IsNullOrEmpty(fwVersion))
            {
                return new Tuple<bool, string>(false, null);
            }
            return new Tuple<bool, string>(true, fwVersion);

        }

        /// <summary>
        /// Set the ouBuffer size for the output to be sent. This is required since some devices can receive more data than others
        /// </summary>
        /// <param name="_ouputBufferSize">Output bufffer size. 64 for VoxBox</param>
        public void SetOutputBufferSize(int _ouputBufferSize)
        {
            // Must be at least 2 before frames are sent: one byte holds the report ID and the
            // remaining bytes carry frame data.
            this.ouputBufferSize = _ouputBufferSize;            
        }

        /// <summary>
        /// Handle the received input report, in response to an output report we sent.
        /// </summary>
        public void HandleInputReport(byte[] data)
        {
            // After an abort, a timeout or Dispose the machine is stopped, and late reports are
            // only logged.
            if (!stateMachine.IsRunning)
            {
                LogHelper.Error("Firmware upgrader has stopped. Unhandled input report report=" + "[" + BitConverter.ToString(data) + "]");
                return;
            }

            // Handling error case it device is busy if input report command type is 0xff
            if (data[1] == 0xff && data[4] == 0x0e)
            {
                // Reports are read with data[1] as the command byte and data[4] as its status, so
                // they need at least five bytes.
                stateMachine.Fire(VoxBoxFSMEvent.Error, VoxBoxUpgradeErrorType.DeviceBusy);
                LogHelper.Info(string.Format("[VoxBox Upgrader] Fire VoxBoxUpgradeErrorType.DeviceBusy"));
                LogHelper.Error("[VoxBox Upgrader] Device is busy. Try again.");
            }
            else if (data[1] == HIDConstants.COMMAND_UPDATE_TRIGGER[0])
            {
                // Only status 0 moves the machine on, and TriggerOkay is handled only in
                // AudioMode.
                if (data[4] == 0)
                {
                    LogHelper.Info("[VoxBox Upgrader] update trigger okay");
                    stateMachine.Fire(VoxBoxFSMEvent.TriggerOkay);
                    LogHelper.Info(string.Format("[VoxBox Upgrader] Fire VoxBoxUpgradeEvent.TriggerOkay"));
                }
                else
                {
                    LogHelper.Error("[VoxBox Upgrader] update trigger error");
                    stateMachine.Fire(VoxBoxFSMEvent.Error, VoxBoxUpgradeErrorType.TriggerFailure);
                    LogHelper.Info(string.Format("[VoxBox Upgrader] Fire VoxBoxUpgradeEvent.TriggerFailure"));
                }
            }
            else if (data[1] == 0xf1)
            {
                // Repeated 0xf1 reports are ignored, so HostReady and the transmission timer start
                // only once.
                if (!isFrameTrasmissionStarted)
                {
                    LogHelper.Info(string.Format("[VoxBox Upgrader] Device is ready for upgrade in DFU mode"));
                    isFrameTrasmissionStarted = true;
                    stateMachine.Fire(VoxBoxFSMEvent.DeviceReady); //Device Ready message to start sending firmware
                    LogHelper.Info(string.Format("[VoxBox Upgrader] Fire VoxBoxUpgradeEvent.DeviceReady"));
                }
            }
            else if (data[1] == 0xf3 && data[2] == 0x00)
            {
                LogHelper.LogMessage(LogLevel.Info, "[VoxBox Upgrader]Firmware download is successful");
                // Handled only in UpgradeMode, where it returns the machine to AudioMode and runs
                // Done.
                stateMachine.Fire(VoxBoxFSMEvent.DownloadSuccess);
                LogHelper.Info(string.Format("[VoxBox Upgrader] Fire VoxBoxUpgradeEvent.DownloadSuccess"));
            }
            else if (data[1] == 0xf4)
            {

                // An 0xf4 report with both status bytes zero is accepted without any action.
                if (data[2] != 0x00 || data[3] != 0x00)
                {
                    LogHelper.Error("[VoxBox Upgrader]PSOC flashing failed!");
                    stateMachine.Fire(VoxBoxFSMEvent.Error, VoxBoxUpgradeErrorType.InvalidResponse);
                }
            }
            else if (isResponseOkay(data))
            {
                // Reached only when the unstuffed response has 0 as its second byte; any other
                // value falls to the error branch below.
                LogHelper.Info("[VoxBox Upgrader]Response Okay [{0}]", Encoding.UTF8.GetString(data));
                // Calculate percentage uploaded so far, ignore resending packed
                int percentage = (int)Math.Round((double)(100 * ((this.totalFrames - hexRecords.Count))) / this.totalFrames);
                
                // Frames are dequeued before they are sent, so the count includes the frame just
                // acknowledged. Example: 200 frames with 50 left gives 75.
                if (percentageSent != percentage)
                {                    
                    FirmwareUpgradeProgressEventArgs args = new FirmwareUpgradeProgressEventArgs(this.SerialNumber, VoxBoxUpgradeEvent.ProgressUpdate, null) { Percent = percentage };
                    percentageSent = args.Percent;
                    if (OnUpgradeStateChange != null)
                    {
                        this.OnUpgradeStateChange(this, args);
                    }
                }
                // The next frame is sent directly from this thread, not through the state machine.
                // Each okay response releases one frame, and once the queue is empty nothing more
                // is sent.
                LogHelper.Info("[VoxBox Upgrader]percentage is [{0}]", percentage);

                // Tramsmit frames only if there is any data. Done is any case    
                TrasmitFrames();
            }
            else
            {
                LogHelper.Error("[VoxBox Upgrader]Unhandled input report from device. Report=" + "[" + BitConverter.ToString(data) + "]");
                // In AudioMode an Error aborts without a state change; in the other two states it
                // also returns the machine to AudioMode.
                stateMachine.Fire(VoxBoxFSMEvent.Error, VoxBoxUpgradeErrorType.InvalidResponse);
            }
        }

        /// <summary>
        /// Publically visible method so the caller can be notified if a firmware upgrade is already in progress
        /// </summary>
        public bool IsUpdateInProgress()
        {
            // Set when the trigger is fired, and cleared by Done, AbortFlashing and the timeout.
            return this.isUpgradeInProgress;
        }

        public void Dispose()
        {
            LogHelper.Debug("[VoxBox Upgrader]Releasing upgrader");
            // Clean up any resources associated with this device.
            this.Dispose(true);
            // When Dispose is called explicitly, there is no need for the GC to finalize
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Decode the data received in a hex record. Only the bytes between the encoders must be returned.
        /// All the rest is metadata which does not contain relevant data to be processed
        /// </summary>
        /// <param name="encodedBytes">Encoded bytes of the hex record</param>
        /// <param name="decodedBytes">Decoded bytes of the hex record</param>
        private void DecodeHexRecord(byte[] encodedBytes, out byte[] decodedBytes)
        {
            // Stays null when the record contains no ETX.
            decodedBytes = null;

            if (encodedBytes != null && encodedBytes.Length > 0)
            {
                bool foundStart = false;
                bool prefixFound = false;
                List<byte> finalBytes = new List<byte>();

                // STX bytes are dropped, a DLE marks the next byte as data, and each ETX publishes
                // everything collected so far. The list is never cleared, so a second frame in one
                // record is appended to the first. Example: 01 41 10 04 42 04 gives 41 04 42.
                foreach (var b in encodedBytes)
                {
                    if (prefixFound)
                    {
                        finalBytes.Add(b); //Add the prefixed value and proceed iterating to look for next prefix
                        prefixFound = false;
                    }
                    else
                    {
                        switch (b)
                        {
                            case 0x01: //STX found subsequent bytes contain data
                                {
                                    break;
                                }
                            case 0x04: // ETX found hence return all bytes that have been captured
                                {
                                    foundStart = true;
                                    break;
                                }
                            case 0x10: //Found a DLE, check if its the prefix
                                {
                                    prefixFound = true;
                                    continue;
                                }
                            default:
                                {
                                    finalBytes.Add(b);
                                    break;
                                }
                        }
                    }

                    if (foundStart)
                    {
                        decodedBytes = finalBytes.ToArray(); //Return all the bytes in between STX and ETX
                        prefixFound = false;
                        foundStart = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs once; later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.resetLocalData();
                }
                disposed = true;
            }
        }

        private void resetLocalData()
        {
            try
            {
                LogHelper.Debug("[VoxBox Upgrader]Clearing local variables");

                this.cancelTokenSource.Cancel();

                this.hexRecords?.Clear();
                this.hexRecords = null;

                this.stopWatch.Stop();
                this.hostReadyEmulationTimer?.Stop();
                this.hostReadyEmulationTimer?.Dispose();
                if (fwTimeOut != null)
                {
                    this.fwTimeOut.Stop();
                    this.fwTimeOut.Dispose();
                }
            }
            catch(Exception e)
            {
                LogHelper.Info(string.Format("[VoxBox Upgrader]Exception while clearing local variables, {0}", e.Data));
            }


            // Kept outside the try so the machine stops even when releasing the timers throws.
            if (this.stateMachine != null)
                this.stateMachine.Stop();
        }

        /// <summary>
        /// Create the state machine and create all the transition states
        /// </summary>
        private void InitializeStateMachine()
        {
            // Create the state machine
            this.stateMachine = new ActiveStateMachine<VoxBoxFSMState, VoxBoxFSMEvent>();
            
            // Define the behaviors in each transition in and out of a state
            this.stateMachine
                .In(VoxBoxFSMState.AudioMode)
                    .On(VoxBoxFSMEvent.InitUpgrade)
                    .Execute(this.TriggerUpdate)
                    .On(VoxBoxFSMEvent.TriggerOkay)
                    .Goto(VoxBoxFSMState.EnumerationMode)
                    .Execute(this.ResetDevice)
                    .On(VoxBoxFSMEvent.Error)
                    .Execute<VoxBoxUpgradeErrorType>(this.AbortFlashing);

            // In AudioMode, InitUpgrade and Error run their actions without leaving the state;
            // only TriggerOkay moves on. EnumerationMode has transitions only for DeviceReady and
            // Error.
            this.stateMachine
                .In(VoxBoxFSMState.EnumerationMode)
                    .On(VoxBoxFSMEvent.DeviceReady)
                    .Goto(VoxBoxFSMState.UpgradeMode)
                    .Execute(this.HostReady)
                    .On(VoxBoxFSMEvent.Error)
                    .Goto(VoxBoxFSMState.AudioMode)
                    .Execute<VoxBoxUpgradeErrorType>(this.AbortFlashing);

            // StartFrameTransmission has no Goto, so TrasmitFrames runs while the machine stays in
            // UpgradeMode.
            this.stateMachine
                .In(VoxBoxFSMState.UpgradeMode)
                    //This is fired when the Fw Upgrader receives a Host ready message from device
                    .On(VoxBoxFSMEvent.StartFrameTransmission)
                    .Execute(this.TrasmitFrames)
                    //This is fired when the Fw Upgrader receives a Download success message from device receives end of all frames
                    .On(VoxBoxFSMEvent.DownloadSuccess)
                    .Goto(VoxBoxFSMState.AudioMode)
                    .Execute(this.Done)
                    .On(VoxBoxFSMEvent.Error)
                    .Goto(VoxBoxFSMState.AudioMode)
                    .Execute<VoxBoxUpgradeErrorType>(this.AbortFlashing);

            // An exception thrown by a transition action is reported to the app rather than
            // escaping the machine's thread.
            this.stateMachine.TransitionExceptionThrown += this.StateMachine_TransitionExceptionThrown;

            // Kick off the state machine
            this.stateMachine.Initialize(VoxBoxFSMState.AudioMode);
            // Initialize must come before Start. The machine begins in AudioMode.
            this.stateMachine.Start();
            LogHelper.Debug("[VoxBox Upgrader]State machine initialized");
        }

        private void StateMachine_TransitionExceptionThrown(object sender, TransitionExceptionEventArgs<VoxBoxFSMState, VoxBoxFSMEvent> e)
        {
            LogHelper.Error("[VoxBox Upgrader]Something went wrong. Report error to app");
            // Set before the event is raised so handlers read the reason.
            this.AbortReason = VoxBoxUpgradeErrorType.StateMachine;
            VoxBoxFirmwareUpgradeEventArgs args = new VoxBoxFirmwareUpgradeEventArgs(this.SerialNumber, VoxBoxUpgradeEvent.Error, null, ProductType.VoxBoxDFU);

            if (this.OnUpgradeStateChange != null)
            {
                this.OnUpgradeStateChange(this, args);
            }
        }

        /// <summary>
        /// Step 1. Send the packet to "tell" the VoxBox it needs to update, which will re-enumerate it in DFU mode
        /// </summary>
        private void TriggerUpdate()
        {
            LogHelper.Info("[VoxBox Upgrader]Sending update trigger to Device");
            // The timeout starts before the trigger is sent, so a device that never answers still
            // ends the upgrade. The value is in minutes: 5 would give 300000 ms.
            startFWUpgradeTimeoutCheck(HIDConstants.UPDATE_TIMEOUT, false);
            // The stopwatch measures the time from the trigger to Done.
            this.StartCallTimer();
            this.sendPacket(ProductType.VoxBox, HIDConstants.OUTPUT_REPORT_UPDATE_TRIGGER);
        }

        /// <summary>
        /// Reset the device
        /// </summary>
        private void ResetDevice()
        {
            LogHelper.Info("[VoxBox Upgrader]Sending reset trigger to Device");
            // The reset goes to the device under its normal product type; the listener is then
            // told to wait for the DFU-mode device.
            this.sendPacket(ProductType.VoxBox, HIDConstants.OUTPUT_REPORT_UPDATE_RESET);
            // Trigger the event so the Firmware Upgrader can start sending the commands to update the device

            VoxBoxFirmwareUpgradeEventArgs args = new VoxBoxFirmwareUpgradeEventArgs(this.SerialNumber, VoxBoxUpgradeEvent.WaitingForDfu, null, ProductType.VoxBoxDFU);

            if (this.OnUpgradeStateChange != null)
            {
                this.OnUpgradeStateChange(this, args);
            }
        }

        /// <summary>
        /// Step 2. The device should be in UpgradeMode now. Send the packet indicating the host is ready
        /// </summary>
        private void HostReady()
        {
            LogHelper.Info("[VoxBox Upgrader]Sending Host ready event to Device");
            // From here on, packets go to the DFU-mode product type. The emulation timer starts
            // frame transmission 5 s later, whether or not the device answers.
            this.sendPacket(ProductType.VoxBoxDFU, HIDConstants.OUTPUT_REPORT_HOST_READY);
            // Emulate response of device. Case  we do not hit VoxBox Device
            this.startHostReadyEmulation();
        }

        /// <summary>
        /// Step 3. Send the Firmware packets
        /// When hexRecords is empty, we are done sending the data.
        /// </summary>
        private void TrasmitFrames()
        {
            // Called on the state machine's thread (host ready) and on the device's report thread (frame okay)
            lock (hexRecordsLock)
            {
                // Sends one frame per call; the rest are released one at a time by okay responses
                // in HandleInputReport.
                if (hexRecords.Count > 0)
                {
                    LogHelper.Info(String.Format("[VoxBox Upgrader]Sending {0}/{1} frame to Device start", totalFrames - hexRecords.Count + 1, totalFrames));
                    TransmitFrameData(hexRecords.Dequeue());
                    LogHelper.Info(String.Format("[VoxBox Upgrader]Sending {0}/{1} frame to Device end", totalFrames - hexRecords.Count + 1, totalFrames));
                }
                else
                {
                    LogHelper.Info("[VoxBox Upgrader]Firmware packet transmission done.");
                    return;
                }
            }
        }

        /// <summary>
        /// Handle error while flashing the device
        /// </summary>
        private void AbortFlashing(VoxBoxUpgradeErrorType reason)
        {
            LogHelper.Error("[VoxBox Upgrader]Flashing is aborted");
            // The timeout is stopped first so it can't raise a second Error for this abort.
            stopFWUpgradeTimeoutCheck();
            this.isUpgradeInProgress = false;
            // Trigger the event so the Firmware Upgrader aborts the upgrade
            VoxBoxFirmwareUpgradeEventArgs e = new VoxBoxFirmwareUpgradeEventArgs(this.SerialNumber, VoxBoxUpgradeEvent.Error, null, ProductType.VoxBoxDFU);
            // Set before the event is raised so the handler can read it.
            this.AbortReason = reason;
            if (this.OnUpgradeStateChange != null)
            {
                this.OnUpgradeStateChange(this, e);
            }

            // Stopped last; after this, reports are only logged and WriteFailed does nothing.
            if (stateMachine.IsRunning)
                this.stateMachine.Stop();
        }

        private void Done()
        {
            LogHelper.Info("[VoxBox Upgrader]Flashing is done");
            // Unlike an abort, this leaves the machine running in AudioMode.
            this.isUpgradeInProgress = false;
            // Trigger the event so the Firmware Upgrader can keep track of what happened. This fires the Callback declared in the Firmware Upgrader
            VoxBoxFirmwareUpgradeEventArgs args = new VoxBoxFirmwareUpgradeEventArgs(this.SerialNumber, VoxBoxUpgradeEvent.FlashingDone, null, ProductType.VoxBoxDFU);
            if (this.OnUpgradeStateChange != null)
            {
                this.OnUpgradeStateChange(this, args);
            }
            this.StopCallTimer();
            this.stopFWUpgradeTimeoutCheck();
        }

        /// <summary>
        /// assert if writing failed
        /// </summary>
        public void WriteFailed()
        {
            LogHelper.Error("[VoxBox Upgrader]Failed to write message");
            // Guarded so that a write failure after an abort or a timeout raises no second Error.
            if (stateMachine.IsRunning)
            {
                stateMachine.Fire(VoxBoxFSMEvent.Error, VoxBoxUpgradeErrorType.WriteFailure);
            }

        }

        private void startFWUpgradeTimeoutCheck(double time, bool autoResetTimer)
        {
            // A one-shot timer of time × 60000 ms, for example 5 → 300000. Each call replaces the
            // field with a new timer.
            fwTimeOut = new Timer((time * 60 * 1000)); // Convert to milliseconds
            fwTimeOut.AutoReset = false;
            fwTimeOut.Elapsed += new ElapsedEventHandler(this.FWUpgradeTimeout);
            fwTimeOut.Enabled = true;
            LogHelper.Info("Started FW Upgrade Timer");
        }

        public void stopFWUpgradeTimeoutCheck()
        {
            // Each step has its own try, so a null fwTimeOut from an earlier stop only logs. Done,
            // AbortFlashing and the timeout can all reach this method.
            try
            {
                fwTimeOut.Enabled = false;
            }
            catch (Exception e)
            {
                LogHelper.LogMessage(LogLevel.Error, string.Format("[VoxBox Upgrader]Exception occured during timeout disable"));
            }

            try
            {
                // A new delegate with the same target and method removes the handler added in
                // startFWUpgradeTimeoutCheck.
                fwTimeOut.Elapsed -= new ElapsedEventHandler(this.FWUpgradeTimeout);
            }
            catch (Exception e)
            {
                LogHelper.Error(string.Format("[VoxBox Upgrader]Exception occured during timeout disable"));
            }

            try
            {
                fwTimeOut.Dispose();
                fwTimeOut = null;
            }
            catch (Exception e)
            {
                LogHelper.Error(string.Format("[VoxBox Upgrader]Exception occured during timeout disable"));

            }

            LogHelper.Info("[VoxBox Upgrader]Stopping FW Upgrade Timer");

        }


        private void FWUpgradeTimeout(Object source, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread. It ends the upgrade directly instead of firing an
            // event on the machine.
            LogHelper.Error(string.Format("[VoxBox Upgrader]Error. Timeout ({0}min) happened during update", HIDConstants.UPDATE_TIMEOUT));
                        // Trigger the event so the Firmware Upgrader can keep track of what happened. This fires the Callback declared in the Firmware Upgrader
            VoxBoxFirmwareUpgradeEventArgs args = new VoxBoxFirmwareUpgradeEventArgs(this.SerialNumber, VoxBoxUpgradeEvent.Error, null, ProductType.VoxBoxDFU);
            // Set before the event so the handler reads Timeout.
            this.AbortReason = VoxBoxUpgradeErrorType.Timeout;
            if (this.OnUpgradeStateChange != null)
            {
                this.OnUpgradeStateChange(this, args);
            }
            stopFWUpgradeTimeoutCheck();
            // The upgrade ends here, as in AbortFlashing: late responses send no more frames
            this.isUpgradeInProgress = false;
            if (stateMachine.IsRunning)
                this.stateMachine.Stop();
        }

        /// <summary>
        /// Send the packet (HID report) to device
        /// </summary>
        /// <param name="targetDevice"></param>
        /// <param name="buffer"></param>
        private void sendPacket(ProductType targetDevice, byte[] buffer)
        {
            // Sending means raising SendPacket synchronously: the subscriber does the write, and
            // with no subscriber the packet goes nowhere.
            HIDReportOut report = new HIDReportOut(buffer);
            VoxBoxFirmwareUpgradeEventArgs args = new VoxBoxFirmwareUpgradeEventArgs(this.SerialNumber, VoxBoxUpgradeEvent.SendPacket, report, targetDevice);
            if (this.OnUpgradeStateChange != null)
            {
                this.OnUpgradeStateChange(this, args);
            }
        }
        
        private bool isResponseOkay(byte[] bytes)
        {
            bool isReturnOkay = false;

            //Check if the response is Okay
            byte[] RxData = null;

            // Example: 00 01 05 00 04 unstuffs to 05 00 FF FF FF. The second byte is 0, so the
            // response is okay.
            this.BuildRxFrame(bytes, out RxData);

            if (RxData != null && RxData[1] == 0x00)
            {
                isReturnOkay = true;
            }
            else
            {
                LogHelper.Error("[VoxBox Upgrader]Frame response error");
            }
            return isReturnOkay;
        }

        private bool TransmitFrameData(USBHexRecord hexRecord)
        {
            bool retVal = false;

            if (hexRecord.GetData() != null && hexRecord.GetData().Length > 0)
            {                         
                // The record's bytes go out as stored, with STX, ETX and DLE included.
                byte[] data = hexRecord.GetData();
                //Initialize the buffer to send it across the interface with 255. this is to mark the end of data in the buffer
                byte[] framePayload = Enumerable.Repeat((byte)255, ouputBufferSize).ToArray();

                // Break the frame data into chunks of hidTxBufferLen size that can be transmitted across
                var packets = from index in Enumerable.Range(0, data.Length)
                              let iGroup = index / (this.ouputBufferSize - 1)// Breaking Inpacket size (63 bytes) in the case of (voxbox) to send at a time. 1 byte reserved for report ID)
                              group data[index] by iGroup;

                // Each chunk holds up to size-1 bytes, follows report ID 0 and is padded with
                // 0xFF. The group keeps first-seen order, so chunks go out in record order.
                // Example: size 64 and 150 bytes give 63, 63 and 24 data bytes, with 39 padding
                // bytes in the last report.
                foreach (var packet in packets)
                {
                    //Initializing the packet with 255
                    framePayload = Enumerable.Repeat((byte)255, ouputBufferSize).ToArray();
                    //First Byte is Report ID of 0.
                    framePayload[0] = 0;
                    //Copying it to the frame payload, Size of packet will the Maximum In packet Size (eg for voxbox it is 63 byte.)
                    packet.ToArray().CopyTo(framePayload, 1);
                    //Write the report
                    sendPacket(ProductType.VoxBoxDFU, framePayload);
                }

                // Returns false only for an empty record, which Parse never creates.
                retVal = true;
            }

            return retVal;
        }

        private void startHostReadyEmulation()
        {
            //start timer
            hostReadyEmulationTimer = new Timer(5000);
            // A 5 s one-shot timer; each call creates a new one.
            hostReadyEmulationTimer.Elapsed += OnTimedEvent;
            hostReadyEmulationTimer.AutoReset = false;
            hostReadyEmulationTimer.Enabled = true;
        }
        
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            LogHelper.LogMessage(LogLevel.Info, "[VoxBox Upgrader]Initiated firmware transmission");
            // Runs on a thread-pool thread, and the event is handled only in UpgradeMode.
            stateMachine.Fire(VoxBoxFSMEvent.StartFrameTransmission);
        }

        /// <summary>
        /// Undoes the byte stuffing of a response: a DLE makes the next byte data, a plain STX
        /// restarts at index 0, and a plain ETX ends the frame once two bytes are collected. RxData
        /// has the input's length and holds 0xFF past the decoded bytes.
        /// </summary>
        private void BuildRxFrame(byte[] buff, out byte[] RxData)
        {
            bool isPrefixSet = false; //Sets to true if prefix is detected

            //Get the buffer length
            int length = buff.Length;

            //Initialize the size of the data out
            RxData = Enumerable.Repeat((byte)255, length).ToArray();
            
            ushort RxDataCount = 0;
            bool isExit = false;

            //Iterate each of the bytes checking for byte stuffing
            for (int bufferCount = 0; length > 0 && !isExit;)
            {
                length--;

                switch (buff[bufferCount])
                {
                    case 0x01:
                    {
                        if (isPrefixSet)
                        {
                            RxData[RxDataCount++] = buff[bufferCount];
                            isPrefixSet = false;
                        }
                        else
                        {
                                // Restarting discards everything before the STX, including a
                                // leading report ID.
                                RxDataCount = 0;
                        }
                        break;
                    }
                    case 0x04:
                    {
                        if (isPrefixSet)
                        {
                            RxData[RxDataCount++] = buff[bufferCount];

                            isPrefixSet = false;
                        }	// Found an ETX so the process is exit if we are not in the middle of a DLE sequence
                        else if (RxDataCount > 1)
                        {
                            // An ETX that arrives with fewer than two bytes collected is skipped.
                            isExit = true;
                        }
                        break;
                    }
                    case 0x10:
                    {
                        if (isPrefixSet)
                        {
                            RxData[RxDataCount++] = buff[bufferCount];

                            isPrefixSet = false;
                        }
                        else
                        {
                            isPrefixSet = true;
                        }
                        break;
                    }
                    default:
                    {
                        // A DLE followed by an ordinary byte simply adds that byte.
                        RxData[RxDataCount++] = buff[bufferCount];
                        isPrefixSet = false;
                        break;
                    }
                }
                bufferCount++;

            }
        }
         
        private void StartCallTimer()
        {
            stopWatch.Start();
        }

        private void StopCallTimer()
        {
            stopWatch.Stop();
            // Get the elapsed time as a TimeSpan value.
            TimeSpan ts = stopWatch.Elapsed;
            LogHelper.Debug(String.Format("[VoxBox Upgrader]Time elapsed: {0:hh\\:mm\\:ss\\:ffff}", ts));
        }
    }
}

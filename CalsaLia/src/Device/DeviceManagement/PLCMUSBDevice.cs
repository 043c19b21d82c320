/*
 * Abstract observable base for one physical device that can show up as three kinds of USB
 * interface: HID, DFU and DFU runtime, matched by serial number. An arriving interface is first
 * accepted by FunctionNotifyAdd when its serial matches. SetUSBDevice then stamps its heartbeat
 * and passes it to a per-kind setter that copies serial, revision and names into bindable
 * properties. RemoveStaleInterface compares those heartbeat stamps with HeartBeatCount and reports
 * interfaces that have not been refreshed. HID input reports flow through OnAsyncDataEvent into
 * the notification and async-report events. A locked table of pending HID requests, keyed by
 * message id, can carry a timeout that a periodic sweep turns into a timeout event.
 */
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.Device.DeviceUSBCommonAPI;
using CalsaLia.LogTool;
using CalsaLia.Device.MachineSpecificInfo.ParameterInstance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;

namespace CalsaLia.Device.DeviceManagement
{
    public abstract class PLCMUSBDevice : GalaSoft.MvvmLight.ObservableObject
    {
        /// <summary>
        /// Each stays null until its Set* method pairs an interface; RemoveStaleInterface hands a
        /// stale one to the subclass's MgmtNotifyRemove.
        /// </summary>
        public USBHIDDeviceN _usbHIDDevice = null;
        public USBDFUDevice _usbDFUDevice = null;

        public USBDFURTDevice _usbDFURTDevice = null;

        /// <summary>
        /// Guards both pending-request dictionaries; AddPendingRequest,
        /// RemovePendingRequestByTimer, RemovePendingAudioDiagStart and RemovePendingRequest all
        /// take it before touching either one.
        /// </summary>
        protected object PendingRequestLock = new Object();
        /// <summary>
        /// Values are "TYPE CODE", two space-separated enum names that the timeout and audio-diag
        /// sweeps parse back into OP_TYPE and OP_CODE.
        /// </summary>
        protected Dictionary<string, string> PendingRequest = new Dictionary<string, string>();
        /// <summary>
        /// Holds an entry only for requests added with a positive timeout, so a request without one
        /// is never expired by the timer sweep.
        /// </summary>
        protected Dictionary<string, HIDCommandMetaData> PendingRequestMetaData = new Dictionary<string, HIDCommandMetaData>();

        protected Boolean IsDevOnline = true;
        /// <summary>
        /// Read by IsNormalMode and IsDeviceMustUpgradeFirst; CanRemove allows detaching whenever
        /// it is false.
        /// </summary>
        protected Boolean inUpgrade = false;

        #region Private fields

        private string _name;
        private bool _canUpgrade;
        private string _serialNumberWithHW = string.Empty;
        private string _serialNumber = string.Empty;
        private string _revision = string.Empty;
        private string _fullRevision = string.Empty;

        private string _productName = string.Empty;
        protected string _manufactureName = "";

        private ProductType _productType = ProductType.Invalid;

        #endregion

        #region Event

        public event OnPLCMUSBDeviceAsyncDataEvent OnCYDEZODeviceAsyncInputReport;
        public event OnPLCMUSBDeviceNotificationEvent OnCYDEZODeviceNotification;
        public event OnPLCMUSBHIDCommandEvent OnPLCMUSBHIDCommandNotify;

        /// <summary>
        /// Event for the firmware upgrading state change
        /// </summary>
        public abstract event OnCheckingNewFirmwareChangeEvent OnCheckingFirmwareStateChange;
        public abstract event OnFirmwareStateChangeEvent OnDeviceUpgradeStateChange;
        public abstract event OnDFUInterfaceEvent OnDFUInterfaceChange;
        public abstract event System.EventHandler OnHIDReady;

        #endregion

        public PLCMUSBDevice(ManagementBaseObject mgmtObj) 
        {
            //work around to avoid ProductName not initialized error.
            ProductName = "";
        }

        #region device notification handlers

        /// <summary>
        /// this method is invoked when a device is found.
        /// </summary>
        /// <param name="device"></param>
        /// <returns>the action to take for the device.</returns>
        public abstract PLCMUSBDevice.Action MgmtNotifyAdd(USBDevice device);

        /// <summary>
        /// this method is invoked when a device is detached.
        /// </summary>
        /// <param name="device"></param>
        public abstract PLCMUSBDevice.Action MgmtNotifyRemove(USBDevice device);

        #endregion

        #region interface methods
        /// <summary>
        /// start upgrade
        /// </summary>
        public abstract void TrigUpgrade();

        public abstract void TrigUpgradeFromLocal(string filePath);

        /// <summary>
        /// check if current device allow remove.
        /// no device allow detached when in upgrade progress.
        /// </summary>
        /// <returns></returns>
        public bool CanRemove()
        {
          // While upgrading, removal is allowed only in the checking and download stages listed;
          // any other stage returns false. The stages are read from upgrader, so an upgrader must
          // be assigned whenever inUpgrade is true.
          return    IsNormalMode()
                || upgrader.CurrentUpgradeStage == FirmwareUpgradeState.CheckingInProgress
                || upgrader.CurrentUpgradeStage == FirmwareUpgradeState.CheckedDone
                || upgrader.CurrentUpgradeStage == FirmwareUpgradeState.DownloadCancel
                || upgrader.CurrentUpgradeStage == FirmwareUpgradeState.DownloadDone
                || upgrader.CurrentUpgradeStage == FirmwareUpgradeState.DownloadInProgress
                || upgrader.CurrentUpgradeStage == FirmwareUpgradeState.DownloadError
                || upgrader.CurrentUpgradeStage == FirmwareUpgradeState.DownloadTimeout;
        }

        public bool IsNormalMode()
        {
            return inUpgrade == false;
        }


        public bool IsDeviceMustUpgradeFirst
        {
            get
            {
                // True when no upgrade is running yet a DFU-mode interface is paired.
                return inUpgrade == false && _usbDFUDevice != null;
            }
        }


        public bool CanUpgrade
        {
            get
            {
                return _canUpgrade;
            }
            set
            {
                // Set raises PropertyChanged only when the value changes; the next line raises it
                // again even when it does not.
                Set(ref _canUpgrade, value);
                RaisePropertyChanged(() => CanUpgrade);
            }
        }

        public abstract bool IsDeviceOnline();
        public abstract bool IsOutOfWork();

        public void CancelDownloadFirmware()
        {
            if (upgrader != null)
            {
                upgrader.CancelDownloadByResume();
            }
        }

        public abstract string GetRomURL();

        public abstract void CheckIfHasNewFirmware();

        #endregion

        #region virtual device interface

        public virtual Action FunctionNotifyAdd(USBDevice device)
        {
            // Only DEV_ACCEPT or DEV_REJECT can come back from here.
            Action ret = Action.DEV_REJECT;
            //some x86 device will add other non-0 bytes end of SerialNumber, eg:
            //136424470099A11021871A430F171455001B63436878A88559B3B9AB3864D5EE
            //12345678\0\0\0\0\0\0
            //so we need remove "\0" before we compare
            string deviceSerialNum = device.SerialNumber;
            // TrimEnd strips every trailing NUL, not just one, so padding of any length is removed
            // before comparing.
            if (deviceSerialNum.EndsWith("\0"))
            {
                deviceSerialNum = deviceSerialNum.TrimEnd("\0".ToCharArray());
            }

            string thisSerialNum = SerialNumber;
            // The stored serial is trimmed too, since a value copied straight from a device could
            // still carry padding.
            if (thisSerialNum.EndsWith("\0"))
            {
                thisSerialNum = thisSerialNum.TrimEnd("\0".ToCharArray());
            }

            //if they are belong to same device, we accept the request.
            if (deviceSerialNum.Equals(thisSerialNum))
            {
                ret = Action.DEV_ACCEPT;
                // Stamping the current count marks the interface as fresh, so RemoveStaleInterface
                // does not drop it right away.
                device.HeartBeat = HeartBeatCount; //its a new device, set valid HB.
            }

            return ret;
        }

        public virtual bool SetUSBDevice(USBDevice device)
        {
            bool ret = true;

            // A serial or product-type mismatch is only logged; the interface is still paired
            // below.
            if(SerialNumber != device.SerialNumber)
            {
                LogHelper.Debug("SetUSBDevice::SerialNumber different, PLCMUSB SN is {0}, USB SN is {1}", SerialNumber,device.SerialNumber);
            }
            if (ProductType != device.ProductType)
            {
                LogHelper.Debug("SetUSBDevice::ProductType different, PLCMUSB ptype is {0}, USB ptype is {1}", ProductType, device.ProductType);
            }

            // Every interface passed in is stamped, including one of an unknown kind that is then
            // rejected.
            device.HeartBeat = HeartBeatCount;//now we assume this is a valid command, set device.HBC to this.HBC

            // Dispatches on _deviceType and casts to the concrete class; the setters' own results
            // are ignored, so any known kind returns true.
            if(device._deviceType == DeviceType.USBDFU)
            {
                SetUSBDFUDevice((USBDFUDevice)device);
            }
            else if(device._deviceType == DeviceType.USBDFURT)
            {
                SetUSBDFURTDevice((USBDFURTDevice)device);
            }
            else if(device._deviceType == DeviceType.USBHID)
            {
                SetUSBHIDDevice((USBHIDDeviceN)device);
            }
            else
            {
                ret = false;
            }

            LogHelper.Debug("SetUSBDevice::Set revision to {0}, arrive device is {1}",
                string.IsNullOrEmpty( this.Revision)?"Empty":this.Revision, device._deviceType);

            // Any setter may have changed _usbDFUDevice, which this property reads.
            RaisePropertyChanged(() => IsDeviceMustUpgradeFirst);
            return ret;
        }

        /// <summary>
        /// this method will be invoked when a device is determined add to this CYDEZO device.
        /// </summary>
        /// <param name="usbDFURTDevice"></param>
        /// <returns></returns>
        protected virtual bool SetUSBDFURTDevice(USBDFURTDevice usbDFURTDevice)
        {
            bool result = false;
            // Once a runtime interface is paired, a new one is accepted only if its serial equals
            // the stored serial; the first one is always accepted.
            if (_usbDFURTDevice != null && !usbDFURTDevice.SerialNumber.Equals(SerialNumber))
            {
                return result;
            }

            this._usbDFURTDevice = usbDFURTDevice;
            LogHelper.Debug("SetUSBDFURTDevice:: set revision {0}", string.IsNullOrEmpty(this._usbDFURTDevice.Revision) ? "empty" : this._usbDFURTDevice.Revision);
            // Stored serials are NUL-trimmed so later comparisons against trimmed values match.
            SerialNumber = usbDFURTDevice.SerialNumber.TrimEnd(
                new char[] { '\0' });
            SerialNumberWithHW = usbDFURTDevice.SerialNumberWithHW.TrimEnd(
                    new char[] { '\0' });
            Revision = usbDFURTDevice.Revision;
            Name = usbDFURTDevice.Name;
            FullRevision = usbDFURTDevice.FullRevision;
            if (string.IsNullOrEmpty(FullRevision))
            {
                // Falls back to a normalized form of Revision when the device reports no full
                // revision.
                FullRevision = VersionUtil.GetNormalizedVersion(Revision);
            }
			LogHelper.Debug("PLCMUSBDevice::SetUSBDFURTDevice usbDFURTDevice product name is {0}", 
				usbDFURTDevice.ProductName);
            // For the White and WhiteDFU product ids, ProductName is left as it is. Otherwise an
            // empty name is filled in, and a stored name that contains the device's name is cut
            // down to it. Example: stored "X-DFU" contains "X", so it becomes "X". A name that
            // does not contain it is kept.
            if (_usbDFURTDevice.Pid != (int)USBProductId.White && _usbDFURTDevice.Pid != (int)USBProductId.WhiteDFU)
            {
                if (ProductName.Equals(""))
                {
                    ProductName = usbDFURTDevice.ProductName;
                }
                else if (ProductName.Contains(usbDFURTDevice.ProductName))
                {
                    ProductName = usbDFURTDevice.ProductName;
                }
            }
            // For Slash, the display Name follows ProductName rather than the interface's own
            // Name.
            if (_usbDFURTDevice.Pid == (int)USBProductId.Slash)
            {
                Name = ProductName;
            }

            result = true;

            // Lets an upgrader that is waiting for the device to come back after a reboot continue
            // once the runtime interface reappears.
            if (GetUpgrader() != null)
            {
                upgrader.NotifyWaitingRebootBack();
            }

            return result;

        }

        /// <summary>
        /// this method notifies the listeners of async input with the given header and request info.
        /// </summary>
        protected void NotifyCYDEZODeviceAsyncInput(string header, OP_TYPE type,
            OP_CODE code, OP_NOTIFY_DATA_TYPE dataType)
        {

            // Carries only the header and request info: the JSON body is empty and the binary
            // buffer is null.
            PLCMUSBDeviceAsyncEventArgs args = new PLCMUSBDeviceAsyncEventArgs(this, header, "", null,
                        type, code, dataType);
            if (OnCYDEZODeviceAsyncInputReport != null)
            {
                OnCYDEZODeviceAsyncInputReport.Invoke(this, args);
            }
        }

        /// <summary>
        /// The base has no parser and returns null, so OnAsyncDataEvent raises no async report
        /// unless a subclass overrides this.
        /// </summary>
        protected virtual MessageReport GetAsyncData()
        {
            return null ;
        }

        protected virtual void OnAsyncDataEvent(Object sender, HIDDataReceivedEventArgs args)
        {
            // Drops reports from any HID object other than the one currently paired, for example
            // one replaced by a later SetUSBHIDDevice that is still subscribed.
            if (sender != this._usbHIDDevice || args == null)
            {
                return;
            }
            try
            {
                byte[] dataBytes = args.DataBytes;

                // A 4-byte report is treated as a short notification: byte 1 holds the
                // NOTIFY_TYPE, and bytes 2 and 3 are copied as the body.
                if (dataBytes != null && dataBytes.Count() == 4)
                {
                    if (dataBytes[1] == (int)NOTIFY_TYPE.UTOPIA_WIFI)
                    {
                        byte[] body = new byte[] { dataBytes[2], dataBytes[3] };
                        PLCMUSBDeviceNotificationEventArgs nargs = new
                            PLCMUSBDeviceNotificationEventArgs(NOTIFY_TYPE.UTOPIA_WIFI, body);
                        if (OnCYDEZODeviceNotification != null)
                        {
                            OnCYDEZODeviceNotification.Invoke(this, nargs);
                        }
                        // A recognised short notification is not also passed to GetAsyncData.
                        return;
                    }
                    else if (dataBytes[1] == (int)NOTIFY_TYPE.UTOPIA_REMOTECONTROLLER_STATUS)
                    {
                        byte[] body = new byte[] { dataBytes[2], dataBytes[3] };
                        PLCMUSBDeviceNotificationEventArgs nargs = new
                             PLCMUSBDeviceNotificationEventArgs(NOTIFY_TYPE.UTOPIA_REMOTECONTROLLER_STATUS, body);
                        if (OnCYDEZODeviceNotification != null)
                        {
                            OnCYDEZODeviceNotification.Invoke(this, nargs);
                        }
                        return;
                    }
                }

                // Other reports, including 4-byte ones of any other type, are handed to the
                // subclass parser.
                MessageReport report = GetAsyncData();
                if (OnCYDEZODeviceAsyncInputReport != null && report != null)
                {
                    OP_TYPE type = report.GetTriggedRequestType();
                    OP_CODE code = report.GetTriggedRequestCode();
                    String hdr = report.GetMessageHeader();
                    String json = "";
                    byte[] buffer = report.GetMessageBinaryBody();
                    // Bodies of type OTHER are decoded as UTF-8 into the json field, and the raw
                    // buffer is also kept in the event args; other bodies use the parsed JSON
                    // text.
                    if(report.GetMessageBodyType()==ReportPDUParser.MESSAGE_BODY_TYPE_OTHER)
                    {
                        json = System.Text.Encoding.UTF8.GetString(buffer);
                    }
                    else
                    {
                        json = report.GetMessageJsonBody();
                    }
                    
                    PLCMUSBDeviceAsyncEventArgs asyncArgs = new PLCMUSBDeviceAsyncEventArgs(this,hdr, json, buffer, type, code,
                        OP_NOTIFY_DATA_TYPE.UTOPIA_NOTIFY_DATA_RESPONSE_DATA_READY);
                    if (OnCYDEZODeviceAsyncInputReport != null)
                    {
                        OnCYDEZODeviceAsyncInputReport.Invoke(this, asyncArgs);
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception from parsing or from a handler is logged and swallowed, so the HID
                // input callback never sees it.
                LogHelper.Warn("Handle async data error");
                LogHelper.Exception(e);
            }



        }

        public void AddPendingRequest(string msgId, string request, int timeout)
        {
            lock (this.PendingRequestLock)
            {
                LogHelper.Debug("AddPendingRequest::{0}////{1}", msgId, request);
                // Dictionary.Add throws ArgumentException for a message id that is already
                // pending; the lock is released as the exception leaves.
                this.PendingRequest.Add(msgId, request);
                // The timeout is in seconds (see RemovePendingRequestByTimer); zero or a negative
                // value stores no metadata.
                if (timeout > 0)
                {
                    HIDCommandMetaData metaData = new HIDCommandMetaData(DateTime.Now, timeout);
                    this.PendingRequestMetaData.Add(msgId, metaData);
                }

            }
        }

        public void RemovePendingRequestByTimer()
        {
            lock (this.PendingRequestLock)
            {
                // Indexes are walked from the end, and each entry is read through ElementAt rather
                // than foreach, because entries are removed inside the loop.
                for (int i = PendingRequestMetaData.Count - 1; i >= 0; --i)
                {
                    string key = PendingRequestMetaData.ElementAt(i).Key;
                    var value = PendingRequestMetaData.ElementAt(i).Value;
                    DateTime timestamp = value.GetTimestamp();
                    int timeout = value.GetTimeout();
                    // Example: a request stored at 10:00:00 with timeout 5 expires at 10:00:05 and
                    // is removed on the first sweep at or after that time.
                    DateTime expireTime = timestamp.AddSeconds(timeout);
                    if (DateTime.Compare(DateTime.Now, expireTime) >= 0)
                    {
                        // The metadata entry is removed even when no matching request remains.
                        PendingRequestMetaData.Remove(key);
                        string requestdata = "";
                        // The timeout event is raised only if the request itself was still pending
                        // and was removed here.
                        if (PendingRequest.TryGetValue(key, out requestdata) && PendingRequest.Remove(key))
                        {
                            LogHelper.Debug("RemovePendingRequest for timeout by msgid ={0}", key);
                            // The stored request must split into exactly two tokens that parse as
                            // enum names; otherwise it is dropped without an event.
                            string[] requestParam = requestdata.Split(new[] { ' ' });
                            if (requestParam != null && requestParam.Length == 2)
                            {
                                OP_TYPE optype = OP_TYPE.UTOPIA_INVALID_TYPE;
                                OP_CODE opcode = OP_CODE.UTOPIA_INVALID_CODE;

                                bool typeParsed = Enum.TryParse<OP_TYPE>(requestParam[0], out optype);
                                bool codeParsed = Enum.TryParse<OP_CODE>(requestParam[1], out opcode);
                               
                                if (typeParsed && codeParsed)
                                {
                                    PLCMUSBHIDCommandEventArgs args = new PLCMUSBHIDCommandEventArgs(
                                        HID_COMMAND_NOTIFY.UTOPIA_HID_COMMAND_TIMEOUT, optype, opcode);
                                    if (OnPLCMUSBHIDCommandNotify != null)
                                    {

                                        // Handlers run while PendingRequestLock is still held.
                                        OnPLCMUSBHIDCommandNotify.Invoke(this, args);
                                    }
                                }
                                else
                                {
                                    LogHelper.Debug("Parse command type and code failed. msgid ={0}", key);
                                }

                            }
                        }
                    }

                }
            }
        }

        public Boolean RemovePendingAudioDiagStart()
        {
            Boolean ret = false;
            lock (this.PendingRequestLock)
            {
                // Scans from the newest index down and stops at the first audio-diag-start request
                // it finds, so at most one entry is removed per call.
                for (int i = PendingRequest.Count - 1; i >= 0; --i)
                {
                    string key = PendingRequest.ElementAt(i).Key;
                    string[] requestdata = (PendingRequest.ElementAt(i).Value).Split(new[] { ' ' });
                    if (requestdata != null && requestdata.Length == 2)
                    {
                        OP_TYPE optype = OP_TYPE.UTOPIA_INVALID_TYPE;
                        OP_CODE opcode = OP_CODE.UTOPIA_INVALID_CODE;

                        bool typeParsed = Enum.TryParse<OP_TYPE>(requestdata[0], out optype);
                        bool codeParsed = Enum.TryParse<OP_CODE>(requestdata[1], out opcode);

                        if (typeParsed && codeParsed)
                        {
                            if (opcode == OP_CODE.UTOPIA_AUDIO_DIAG_START)
                            {
                                if (PendingRequest.Remove(key))
                                {
                                    PendingRequestMetaData.Remove(key);
                                    LogHelper.Debug("RemovePendingAudioDiagStart msgid ={0}", key);
                                }
                                // Returns true once a matching request is found; requests whose
                                // value does not parse are skipped.
                                ret = true;
                                break;
                            }
                        }
                    }
                        
                }
            }
            return ret;
        }

        public Boolean RemovePendingRequest(string msgId, out string request)
        {
            bool ret = false;
            // Dictionary lookups throw on a null key, so a null id returns false before the lock
            // is taken.
            if (msgId == null)
            {
                request = "";
                return false;
            }

            lock (this.PendingRequestLock)
            {
                // When the id is missing, TryGetValue leaves request null, not "".
                ret = PendingRequest.TryGetValue(msgId, out request);
                if (ret)
                {
                    ret = PendingRequest.Remove(msgId); //remove this pending request
                    if (ret)
                    {
                        LogHelper.Debug("RemovePendingRequest::Found specified pending request{0}, msgid ={1}", request, msgId);
                        // Requests added without a timeout have no metadata, so this Remove can
                        // return false without affecting the result.
                        if (PendingRequestMetaData.Remove(msgId))
                        {
                            LogHelper.Debug("RemovePendingRequestMetaData::Found specified pending request meta data:{0}", msgId);
                        }
                    }

                }
                else
                {
                    LogHelper.Warn("RemovePendingRequest::Not found specified pending request, msgid={0}", msgId);
                    if (PendingRequest.Count() > 0)
                    {
                        // The log lists every pending message id to help trace which request a
                        // reply missed.
                        LogHelper.Warn("RemovePendingRequest::Current pending request list:{0}", string.Join(",", PendingRequest.Keys.ToArray()));
                    }
                }
            }

            return ret;

        }

        public void RemoveStaleInterface()
        {
            // An interface counts as stale when its stamp lags HeartBeatCount by more than 2.
            // Example: stamp 5 with count 8 gives 7 < 8, so it is removed; with count 7 it is
            // kept.
            if (_usbDFUDevice != null && _usbDFUDevice.HeartBeat + 2 < this.HeartBeatCount)
            {//USBDFU  is out of commission.
                this.MgmtNotifyRemove(_usbDFUDevice);
            }

            if (_usbHIDDevice != null && _usbHIDDevice.HeartBeat + 2 < this.HeartBeatCount)
            {//USBHID is out of commission.
                this.MgmtNotifyRemove(_usbHIDDevice);
            }

            if (_usbDFURTDevice != null && _usbDFURTDevice.HeartBeat + 2 < this.HeartBeatCount)
            {//USBDFURT is out of commission.
                this.MgmtNotifyRemove(_usbDFURTDevice);
            }

        }

        /// <summary>
        /// this method will be invoked when a device is determined add to this CYDEZO device.
        /// </summary>
        /// <param name="usbHIDDevice"></param>
        /// <returns></returns>
        protected virtual bool SetUSBHIDDevice(USBHIDDeviceN usbHIDDevice)
        {
            bool result = false;
            // A second HID interface whose serial equals the stored one is ignored; a differing
            // serial replaces the paired object.
            if (_usbHIDDevice != null && usbHIDDevice.SerialNumber.Equals(SerialNumber))
            {
                //we only handle new device events
                return result;
            }

            //pair new device to this object.
            this._usbHIDDevice = usbHIDDevice;
            //register async callback
            this._usbHIDDevice.OnHIDInputReport += OnAsyncDataEvent;

            // The serial is trimmed only after the handler is attached and the object paired.
            SerialNumber = usbHIDDevice.SerialNumber.TrimEnd(
                new char[] { '\0' }); //converge device SN format;
            SerialNumberWithHW = usbHIDDevice.SerialNumberWithHW.TrimEnd(
                    new char[] { '\0' });
			LogHelper.Debug("PLCMUSBDevice::SetUSBHIDDevice usbHIDDevice product name is {0}",
				usbHIDDevice.ProductName);
            // Same narrowing as for DFU runtime: fill an empty name, or shorten a stored name that
            // contains the device's name. This setter applies it for every product id.
            if (ProductName.Equals(""))
            {
                ProductName = usbHIDDevice.ProductName;
            }
            else if (ProductName.Contains(usbHIDDevice.ProductName))
            {
                ProductName = usbHIDDevice.ProductName;
            }
            result = true;
            return result;
        }

        /// <summary>
        /// this method will be invoked when a device is determined add to this CYDEZO device.
        /// </summary>
        /// <param name="usbDFUDevice"></param>
        /// <returns></returns>
        protected virtual bool SetUSBDFUDevice(USBDFUDevice usbDFUDevice)
        {
            bool result = false;
            // A DFU interface is accepted on first arrival, or when its serial differs from the
            // stored one; a repeat with the same serial changes nothing.
            if (this._usbDFUDevice != null && usbDFUDevice.SerialNumber.Equals(SerialNumber))
            {
                return result;
            }
            this._usbDFUDevice = usbDFUDevice;
            SerialNumber = usbDFUDevice.SerialNumber.TrimEnd(
                new char[] { '\0' });
            SerialNumberWithHW = usbDFUDevice.SerialNumberWithHW.TrimEnd(
                    new char[] { '\0' });
            LogHelper.Debug("SetUSBDFUDevice:: set revision {0}", string.IsNullOrEmpty(usbDFUDevice.Revision) ? "empty" : usbDFUDevice.Revision);
            // Revision and Name are copied from the DFU interface unconditionally, replacing any
            // values from another interface.
            Revision = usbDFUDevice.Revision;
            Name = usbDFUDevice.Name;
            FullRevision = usbDFUDevice.FullRevision;
            if (string.IsNullOrEmpty(FullRevision))
            {
                FullRevision = VersionUtil.GetNormalizedVersion(Revision);
            }
			LogHelper.Debug("PLCMUSBDevice::SetUSBDFUDevice usbDFUDevice product name is {0}",
				usbDFUDevice.ProductName);

            //get the product name.
            if (ProductName == null || ProductName.Equals(""))
            {
                ProductName = usbDFUDevice.ProductName;
            }
            else if (ProductName.Contains(usbDFUDevice.ProductName))
            {
                ProductName = usbDFUDevice.ProductName;
            }
            // Slash always takes ProductName as Name; other products take it only when the
            // interface supplied no Name.
            if (this._usbDFUDevice.Pid == (int)USBProductId.Slash)
            {
                Name = ProductName;
            }
            //Name may be empty for some device.
            else if (string.IsNullOrEmpty(Name))
            {
                Name = ProductName;
            }
            result = true;

            return result;

        }

        #endregion

        /// <summary>
        /// May return null when no upgrader is assigned; callers here check before use.
        /// </summary>
        public DfuUpgrader GetUpgrader()
        {
            return upgrader;
        }

        #region utility method
        public string GetName()
        {
            return this.Name;
        }

        public string GetProductName()
        {
            return this.ProductName;
        }

        public string GetManufactureName()
        {
            return this._manufactureName;
        }

        public string GetRevision()
        {
            return this.Revision;
        }

        public string GetSerialNumber()
        {
            return this.SerialNumber;
        }

        #endregion

        #region properties

        public string SerialNumberWithHW
        {
            get { return _serialNumberWithHW; }
            set
            {
                Set(ref _serialNumberWithHW, value);
                RaisePropertyChanged(() => SerialNumberWithHW);
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                Set(ref _serialNumber, value);
                RaisePropertyChanged(() => SerialNumber);
            }
        }

        public string FullRevision
        {
            get { return _fullRevision; }
            set
            {
                Set(ref _fullRevision, value);
                RaisePropertyChanged(() => FullRevision);
            }
        }

        public string Revision
        {
            get { return _revision; }
            set
            {
                Set(ref _revision, value);
                LogHelper.Debug("Device revision set, value is {0}",
					value==null?"null":value);
                RaisePropertyChanged(() => Revision);
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                Set(ref _name, value);
                RaisePropertyChanged(() => Name);
            }
        }

        public string ProductName
        {
            get { return _productName; }
            set
            {
                Set(ref _productName, value);
                RaisePropertyChanged(() => ProductName);
            }
        }

        public ProductType ProductType
        {
            get { return _productType; }
            set
            {
                Set(ref _productType, value);
                RaisePropertyChanged(() => ProductType);
            }
        }

        public bool PromptNewDevice
        {
            get;
            set;
        }

        public bool PromptNewFirmware
        {
            get;
            set;
        }

        /// <summary>
        /// Current heartbeat tick; SetUSBDevice and FunctionNotifyAdd copy it onto interfaces, and
        /// RemoveStaleInterface measures their age against it.
        /// </summary>
        public int HeartBeatCount
        {
            get;
            set;
        }

        /// <summary>
        /// Assigned from outside and may be null; CheckIfHasNewFirmware, CancelDownloadFirmware and
        /// SetUSBDFURTDevice test for null, but CanRemove reads it when inUpgrade is true.
        /// </summary>
        public DfuUpgrader upgrader { get; set; }

        #endregion

        public enum Action
        {
            DEV_ACCEPT = 0,
            /// <summary>
            /// Shares value 0 with DEV_ACCEPT, so the two compare equal.
            /// </summary>
            DEV_ADD = DEV_ACCEPT, // USBDeviceManager's name for a device that matched
            DEV_REJECT = 1,
            DEV_STOP = 2
        }

        /// <summary>
        /// Records when a pending request was added and its timeout in seconds;
        /// RemovePendingRequestByTimer adds them to find the expiry time.
        /// </summary>
        public class HIDCommandMetaData
        {
            private DateTime _timestamp;
            private int _timeout;
            public HIDCommandMetaData(DateTime now, int timeout)
            {
                _timestamp = now;
                _timeout = timeout;
            }

            public int GetTimeout()
            {
                return _timeout;
            }

            public DateTime GetTimestamp()
            {
                return _timestamp;
            }
        }
    }
}

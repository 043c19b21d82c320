/*
 * Sends REST-style requests to a USB device over HID feature reports and matches the device's
 * replies back to them. Each Trig method builds a RestfulMessageRequest for one resource key, puts
 * the 0x05 byte in front of the PDU, and records the message id with an op type and op code in the
 * pending-request table. It then sends the buffer with SendFeatureReport. Large binary bodies are
 * sent as a series of PDUs. GetAsyncData reads feature reports until a MessageReport is complete
 * and uses CheckHeader to match its msg_id to a pending entry. On status 200 it caches a GET body
 * in one of the string properties, or re-issues a GET after a PUT. A one-second timer prunes stale
 * pending entries from construction onward.
 */
namespace CalsaLia.Device.DeviceManagement
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.Dynamic;

    using System.Management;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Security.Cryptography;
    using GalaSoft.MvvmLight.Messaging;


    using NLog;

    using CalsaLia.TaskManger;
    using CalsaLia.Device.DeviceUSBCommonAPI;
    using CalsaLia.Device.DeviceMessage;
    using CalsaLia.LogTool;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using GalaSoft.MvvmLight.Ioc;
    using CalsaLia.Device.DeviceEventArgs;
    using CalsaLia.MVVM.Services;
    using System.Windows;
    using CalsaLia.Extensions;

    /*==========================================
     * HC100 device that supports HID communication to receive and send messages
     * 
    =========================================*/
    public abstract class CYDEZOHighEndDevice : PLCMUSBDFUCompatibleDevice
    {
        /// <summary>
        /// Each concrete device supplies this address; CheckIfHasNewFirmware hands it to the
        /// upgrader together with the serial number and revision.
        /// </summary>
        public abstract override string GetRomURL();

        protected string hj = string.Empty;

        /// <summary>
        /// Timer that drives RemovePendingRequestByTimer; RegularlyCheckHidCmd assigns it a 1000 ms
        /// auto-resetting instance from the constructor.
        /// </summary>
        private System.Timers.Timer hidCmdTimer = new System.Timers.Timer();
        /// <summary>
        /// Size of one PDU payload. Every outgoing and incoming HID buffer is HID_BUFF_LEN + 1
        /// bytes (2047 + 1 = 2048), because index 0 holds the 0x05 byte and the PDU starts at index
        /// 1. GetAsyncData strips that first byte again before parsing. Every buffer is sized from
        /// this field at call time, so a subclass that changes it changes every request and read
        /// together.
        /// </summary>
        protected int HID_BUFF_LEN = 2047;

        /// <summary>
        /// Starts the pending-request timer inside the base constructor, so pruning runs before any
        /// subclass constructor body executes. ProductType starts as Utopia, and the White checks
        /// further down only take effect if something later assigns ProductType.White.
        /// </summary>
        public CYDEZOHighEndDevice(ManagementBaseObject mgmtObj) : base(mgmtObj)
        {
            this.ProductType = ProductType.Utopia;
            RegularlyCheckHidCmd();
        }

        #region "Property, Get/Set"
        /* JSON object save here */
        public string GeneralSettings { get; set; }
        /// <summary>
        /// Holds the reply to the wifi_available_ssid GET. Replies to wifi_status go to WifiStatus,
        /// and saved-SSID replies are not cached at all.
        /// </summary>
        public string WifiSettings { get; set; }
        public string NetworkSettings { get; set; }
        /// <summary>
        /// These auto-properties only store the raw JSON body text written by
        /// UpdateBindingProperty. Unlike NeedOOB and AbilityLevel, they raise no change
        /// notification.
        /// </summary>
        public string WifiStatus { get; set; }
        public string BluetoothSettings { get; set; }
        public string ProvisionStatus { get; set; }
        public string ProvisionServer { get; set; }
        /// <summary>
        /// Raw device_info body. The same reply also fills AbilityLevel from its ability_level
        /// field.
        /// </summary>
        public string DeviceInfo { get; set; }

        /// <summary>
        /// Tri-state flag: null means no successful OOB reply has been seen yet. true or false
        /// comes from the "result" field of a 200 reply handled by HandleOOBResult.
        /// </summary>
        protected bool? _needOOB = null;
        public bool? NeedOOB
        {
            get
            {
                return _needOOB;
            }
            set
            {
                Set(ref _needOOB, value);
                RaisePropertyChanged(() => NeedOOB);
            }
        }
        /// <summary>
        /// Starts empty and is set only when a device_info reply arrives. A reply without
        /// ability_level resets it to empty rather than to null.
        /// </summary>
        private string _abilityLevel = string.Empty;
        public string AbilityLevel
        {
            get
            {
                return _abilityLevel;
            }
            set
            {
                Set(ref _abilityLevel, value);
                RaisePropertyChanged(() => AbilityLevel);
            }
        }

        #endregion

        /// <summary>
        /// With AutoReset true, the Elapsed handler runs every 1000 ms on a thread-pool thread, not
        /// on the UI thread. RemovePendingRequestByTimer therefore runs concurrently with the Trig
        /// methods and GetAsyncData that add and remove entries in the same pending table.
        /// </summary>
        protected void RegularlyCheckHidCmd()
        {
            hidCmdTimer = new System.Timers.Timer(1000);
            hidCmdTimer.AutoReset = true;
            hidCmdTimer.Elapsed += (sender, e) =>
            {
                RemovePendingRequestByTimer();
            };
            hidCmdTimer.Enabled = true;
            hidCmdTimer.Start();
        }
        /// <summary>
        /// Hooks a one-shot handler for the OOB reply and then sends the if_need_oob GET. The
        /// result arrives later through HandleOOBResult and lands in NeedOOB; this method returns
        /// before that happens.
        /// </summary>
        public virtual void UpdateOOBStatus()
        {
            LogHelper.DebugMethodEnter();
            // Removing before adding keeps at most one subscription of this handler even if
            // UpdateOOBStatus is called repeatedly. Without the removal, each call would add
            // another copy, and one reply would set NeedOOB several times.
            OnCYDEZODeviceAsyncInputReport -= new OnPLCMUSBDeviceAsyncDataEvent(HandleOOBResult);
            OnCYDEZODeviceAsyncInputReport += new OnPLCMUSBDeviceAsyncDataEvent(HandleOOBResult);
            // Timeout value 2 is stored with the pending entry, so the timer may drop this request
            // if the reply is late. In that case HandleOOBResult never fires and NeedOOB keeps its
            // previous value.
            TrigGetOOB(2);
            LogHelper.DebugMethodExit();
        }
        /// <summary>
        /// Runs for every async input report, but acts only on UTOPIA_OOB. The handler unsubscribes
        /// itself before parsing, so a malformed header that makes JObject.Parse throw still leaves
        /// it detached.
        /// </summary>
        private void HandleOOBResult(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if(args.OpCode == OP_CODE.UTOPIA_OOB)
            {
                LogHelper.Debug("CYDEZOUtopia::HandleOOBResult Get OOB status: {0}", args.ReportBody);
                OnCYDEZODeviceAsyncInputReport -= HandleOOBResult;
                // ReportHeader and ReportBody are expected to be JSON strings; status_code is read
                // as text, so the comparison is with the string "200".
                string resp_code = JObject.Parse(args.ReportHeader).Value<string>("status_code");
                // On any other status NeedOOB is left untouched, so it stays null if no earlier
                // reply succeeded.
                if (resp_code == "200")
                {
                    // Value<bool> on a missing "result" property throws, because a non-nullable
                    // bool cannot take null.
                    NeedOOB = JObject.Parse(args.ReportBody).Value<bool>("result");
                }
            }
        }
        //check if the device is on the latest version!
        public override void CheckIfHasNewFirmware()
        {
            // Without an upgrader nothing is checked and nothing is reported; the call is silently
            // skipped.
            if (upgrader != null) //Sometime OfflineMode mess up
            {
                LogHelper.Debug("CheckIfHasNewFirmware:: Revision is null? {0}", string.IsNullOrEmpty(Revision));
                // The final false is passed unchanged to the upgrader; its meaning is defined
                // there.
                upgrader.CheckNewFirmwareFromServerN(ProductType, this.GetRomURL(), SerialNumber, Revision, false);
            }
        }

        protected override bool SetUSBDFUDevice(USBDFUDevice usbDFUDevice)
        {
            // The base result is returned unchanged. Only ProductName is adjusted afterwards, and
            // only for names ending in DFU.
            bool result = base.SetUSBDFUDevice(usbDFUDevice);

            if (ProductName.EndsWith("DFU"))
            {
                // Cuts the trailing "DFU" and any commas or spaces left before it. For example
                // "Cam, DFU" has 8 characters; Substring(0, 5) gives "Cam, ", and TrimEnd(',', '
                // ') gives "Cam". A name that is just "DFU" becomes empty.
                ProductName = ProductName.Substring(0, ProductName.Length - 3).TrimEnd(',', ' ');
            }

            return result;
        }

        /// <summary>
        /// Template shared by the single-PDU GET methods below: take a fresh message id, let
        /// RestfulMessageRequest encode one PDU, copy it behind the 0x05 byte, register the pending
        /// request, then send. The reply is not awaited here. It is picked up later by GetAsyncData
        /// and, on status 200, stored in WifiSettings.
        /// </summary>
        public string TrigGetAvailableSSID(int timeout = 0)
        {
            // Nothing in this method reassigns the local, so the caller gets "500" whether or not
            // anything was sent. The device's real status code only appears in the header that
            // GetAsyncData parses.
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                // Post-increment: if MessageId is 7, the request carries "7" and the field becomes
                // 8. An id is consumed whenever HIDCap is true, even when no device is attached
                // and nothing is sent.
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "wifi_available_ssid", messgeId, HID_BUFF_LEN);
                // The out buffer replaces the array allocated above. Its return value is ignored
                // because a bodiless GET is assumed to fit in one PDU.
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                // hidBuff[0] = 0x05, and the PDU goes to hidBuff[1..]. With HID_BUFF_LEN 2047, a
                // 2047-byte PDU exactly fills indices 1 to 2047 of the 2048-byte buffer.
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    // The entry is added before sending, so a reply read immediately afterwards
                    // already finds its msg_id in CheckHeader. The key string "type code" is what
                    // MessageReport later splits back into the op type and op code.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_WIFI_AVAILABLE_SSID, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
            
            return resCode;
        }

        /// <summary>
        /// A 200 reply fills GeneralSettings. The same GET is also sent automatically by
        /// TrigGetAction after a successful general-settings PUT.
        /// </summary>
        public string TrigGetGeneralSettings(int timeout = 0)
        {
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "general", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_GENERAL_SETTING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
            
            return resCode;
        }

        /// <summary>
        /// Sends a partial update of the general settings: empty or null strings are left out of
        /// the JSON, so the device keeps its current values for them. After a 200 reply,
        /// TrigGetAction re-reads the settings so GeneralSettings reflects the change.
        /// </summary>
        public string TrigPutGeneralSettings(
            string deviceName,
            string contry_region,
            string ntp_server_addr,
            string ntp_server_mode,
            bool vividMode,
            int timeout = 0)
        {
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "general", messgeId, HID_BUFF_LEN);

                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                // Example: deviceName "Room A", all other strings empty and vividMode true produce
                // {"device_name":"Room A","camera_vivid_mode":true}.
                if (!string.IsNullOrEmpty(deviceName))
                {
                    jw.WritePropertyName("device_name");
                    jw.WriteValue(deviceName);
                }
                if (!string.IsNullOrEmpty(contry_region))
                {
                    jw.WritePropertyName("country_region");
                    jw.WriteValue(contry_region);
                }
                if (!string.IsNullOrEmpty(ntp_server_addr))
                {
                    jw.WritePropertyName("ntp_server");
                    jw.WriteValue(ntp_server_addr);
                }
                if (!string.IsNullOrEmpty(ntp_server_mode))
                {
                    jw.WritePropertyName("ntp_mode");
                    jw.WriteValue(ntp_server_mode);
                }
                // The bool cannot be left out, so every call also sets camera_vivid_mode; callers
                // that only rename the device must still pass the current vivid value.
                jw.WritePropertyName("camera_vivid_mode");
                jw.WriteValue(vividMode);
                jw.WriteEndObject();
                jw.Flush();
                // Flush pushes the writer's buffered text into the StringWriter; reading the
                // builder before Flush could yield an incomplete object.
                string json = sw.GetStringBuilder().ToString();

                req.AddJsonBody(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_GENERAL_SETTING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// A 200 reply is cached in WifiStatus.
        /// </summary>
        public string TrigGetWifiStatus(int timeout = 0)
        {
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "wifi_status", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_WIFI_STATUS, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }
        /// <summary>
        /// The caller's string is sent as the JSON body as-is; it is not parsed or checked here. A
        /// null or empty string sends a PUT with no body.
        /// </summary>
        public string TrigPutWifi(string wifiConnectParameter, int timeout = 0)
        {
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "wifi", messgeId, HID_BUFF_LEN);

                // Count() here is the LINQ character count of the string, so the check is
                // equivalent to a non-empty test.
                if (wifiConnectParameter != null && wifiConnectParameter.Count() != 0)
                {
                    req.AddJsonBody(wifiConnectParameter);
                }
                req.GetPDU(out lbuff);


                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    // TrigGetAction has no case for UTOPIA_WIFI and UpdateBindingProperty ignores
                    // it, so a successful Wi-Fi PUT changes no cached property. Callers wanting
                    // fresh status must send TrigGetWifiStatus themselves.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_WIFI, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// A 200 reply is cached in BluetoothSettings.
        /// </summary>
        public string TrigGetBluetoothSettings(int timeout = 0)
        {
            string resCode = "500";

            if(HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "bluetooth", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_BLUETOOTH, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// Caller-built JSON body, sent unchanged. A 200 reply makes TrigGetAction send
        /// TrigGetBluetoothSettings, which refreshes BluetoothSettings.
        /// </summary>
        public string TrigPutBluetoothSettings(string bluetoothSettings, int timeout = 0)
        {
            string resCode = "500";
            if(HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "bluetooth", messgeId, HID_BUFF_LEN);

                if (bluetoothSettings != null && bluetoothSettings.Count() != 0)
                {
                    req.AddJsonBody(bluetoothSettings);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_BLUETOOTH, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// Fetches the config file. UpdateBindingProperty has an explicit empty case for
        /// UTOPIA_CONFIG, so the body is not cached. It remains available only in the MessageReport
        /// that GetAsyncData returns.
        /// </summary>
        public string TrigGetConfig(int timeout = 0)
        {
            string resCode = "500";
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "config_file", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_CONFIG, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }
        /// <summary>
        /// Uploads a config file as a binary body that may span several PDUs. GetPDU is called
        /// repeatedly until it reports PDU_DONE, and each chunk goes out in its own feature report.
        /// </summary>
        public string TrigPutConfig(string file, int timeout = 0)
        {
            string resCode = "500";
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "config_file", messgeId, HID_BUFF_LEN);
                // A null file makes Encoding.UTF8.GetBytes throw ArgumentNullException before
                // anything is sent, but after a message id was consumed.
                req.AddBinaryBody(Encoding.UTF8.GetBytes(file));

                // Starting from PDU_AGAIN means a send failure on the first chunk leaves ret
                // unequal to PDU_DONE, so no pending entry is created.
                int ret = RestfulMessageRequest.PDU_AGAIN;
                byte[] hidBuff = null;
                int len = HID_BUFF_LEN + 1;
                do
                {
                    // Each call yields the next chunk. For a body needing three PDUs, the first
                    // two calls return a value other than PDU_DONE and the third returns PDU_DONE,
                    // giving three sends.
                    ret = req.GetPDU(out lbuff);
                    byte[] reqData = new byte[] { 0x05 };
                    hidBuff = new byte[HID_BUFF_LEN + 1];
                    Array.Copy(reqData, hidBuff, 1);
                    Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);
                    // A failed send stops the upload part-way. Remaining chunks are not sent and
                    // the request is not registered, so a later reply with this id would fail to
                    // match.
                    if (_usbHIDDevice != null && !_usbHIDDevice.SendFeatureReport(hidBuff, len))
                    {
                        break;
                    }
                }
                while (ret != RestfulMessageRequest.PDU_DONE);

                // Unlike the single-PDU methods, registration happens after sending. The timeout
                // therefore starts counting from the last chunk rather than the first.
                if (ret == RestfulMessageRequest.PDU_DONE)
                { //put only success in all pdus have dealt.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_CONFIG, timeout);
                }
            }

            return resCode;
        }
        /// <summary>
        /// A 200 reply is cached in ProvisionStatus.
        /// </summary>
        public string TrigGetProvisionStatus(int timeout = 0)
        {
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "provision_status", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice !=null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_PROVISION_STATUS, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }
        /// <summary>
        /// A 200 reply is cached in ProvisionServer. The same GET follows a successful
        /// TrigPutProvisionServer through TrigGetAction.
        /// </summary>
        public string TrigGetProvisionServer(int timeout = 0)
        {
            string resCode = "500";

            if(HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "provision_server", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN+1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_PROVISION_SERVER, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
            return resCode;
        }

        /// <summary>
        /// Caller-built JSON is sent unchanged; an empty or null string sends a bodiless PUT.
        /// </summary>
        public string TrigPutProvisionServer(string provisionServerSettings, int timeout = 0)
        {
            string resCode = "500";

            if(HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "provision_server", messgeId, HID_BUFF_LEN);
                if (provisionServerSettings != null && provisionServerSettings.Count() != 0)
                {
                    req.AddJsonBody(provisionServerSettings);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_PROVISION_SERVER, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// A 200 reply fills DeviceInfo and, from its ability_level field, AbilityLevel.
        /// </summary>
        public string TrigGetDeviceInfo(int timeout = 0)
        {
            string resCode = "500";

            if(HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "device_info", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_DEVICE_INFO, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// Shared by TrigLogin and TrigSetPassword. Unlike the Trig methods, it has no HIDCap check
        /// of its own and returns the message id instead of a status code. Callers can therefore
        /// correlate the id with the later reply.
        /// </summary>
        protected string PutPassword(string password, string command, int timeout)
        {
            byte[] lbuff = new byte[HID_BUFF_LEN];

            string messgeId = (this.MessageId++).ToString();
            RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, command, messgeId, HID_BUFF_LEN);
            // An empty or null body string sends the PUT with no JSON at all.
            if (password != null && password.Count() != 0)
            {
                req.AddJsonBody(password);
            }
            req.GetPDU(out lbuff);

            byte[] reqData = new byte[] { 0x05 };
            byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
            Array.Copy(reqData, hidBuff, 1);
            Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

            int len = HID_BUFF_LEN + 1;
            if(_usbHIDDevice != null)
            {
                OP_CODE cmdcode = OP_CODE.UTOPIA_PASSWORD;
                // Only the exact command "login" maps to UTOPIA_LOGIN. Any other command,
                // including "admin", is registered as UTOPIA_PASSWORD.
                if (command == "login")
                {
                    cmdcode = OP_CODE.UTOPIA_LOGIN;
                }
                AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + cmdcode, timeout);
                _usbHIDDevice.SendFeatureReport(hidBuff, len);
            }
            // The id is returned even when no HID device was present and nothing was sent.
            return messgeId;
        }

        /// <summary>
        /// Returns the message id from PutPassword when HIDCap is true, otherwise "500". Callers
        /// receive either a request id or a status-like string from the same method.
        /// </summary>
        public string TrigLogin(string password, int timeout = 0)
        {
            string resCode = "500";

            if (HIDCap)
            {
                // Serialising the ExpandoObject yields {"password":"..."}, so quotes or
                // backslashes in the password are escaped by Json.NET rather than breaking the
                // body.
                dynamic loginArg = new ExpandoObject();
                loginArg.password = password;
                string json = JsonConvert.SerializeObject(loginArg);
                resCode = PutPassword(json, "login", timeout);
            }
            return resCode;
        }

        /// <summary>
        /// Unlike TrigLogin, the argument is passed straight through as the JSON body, so the
        /// caller must supply an already-formed JSON object.
        /// </summary>
        public string TrigSetPassword(string password, int timeout = 0)
        {
            string resCode = "500";
            if (HIDCap)
            {
                resCode = PutPassword(password, "admin", timeout);
            }
            return resCode;
        }

        /// <summary>
        /// Sends {"action":"reset"} to the ops resource under op code UTOPIA_FACTORY_RESET.
        /// </summary>
        public string TrigFactoryReset(int timeout = 0)
        {
            return TrigSystemOps("reset", timeout);
        }

        /// <summary>
        /// Builds {"action":&lt;action&gt;} for the ops resource. Only "reset" and "restart" map to
        /// real op codes; any other action is still sent but registered as UTOPIA_INVALID_CODE.
        /// Like the other status-returning Trig methods, it returns the initial "500".
        /// </summary>
        protected string TrigSystemOps(String action, int timeout)
        {
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "ops", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("action");
                jw.WriteValue(action);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                // The writer always emits at least the braces and the action property, so this
                // guard holds whenever the method reaches it.
                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    OP_CODE cmdcode = OP_CODE.UTOPIA_INVALID_CODE;
                    // The comparison is ordinal and case-sensitive, so "Reset" would fall through
                    // to UTOPIA_INVALID_CODE.
                    if (action.Equals("reset"))
                    {
                        cmdcode = OP_CODE.UTOPIA_FACTORY_RESET;
                    }
                    else if (action.Equals("restart"))
                    {
                        cmdcode = OP_CODE.UTOPIA_SYSTEM_RESTART;
                    }
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + cmdcode, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// Saved-SSID replies are explicitly ignored by UpdateBindingProperty. This method returns
        /// nothing, and the data stays in the MessageReport from GetAsyncData.
        /// </summary>
        public void TrigGetSavedSSID(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "wifi_saved_ssid", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_WIFI_SAVED_SSID, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Same path as TrigFactoryReset with action "restart" and op code UTOPIA_SYSTEM_RESTART.
        /// </summary>
        public string TrigSystemRestart(int timeout = 0)
        {
            return TrigSystemOps("restart", timeout);
        }

        /// <summary>
        /// Fetches the system log. No case in UpdateBindingProperty handles UTOPIA_SYSTEM_LOG, so
        /// the body is only in the returned MessageReport.
        /// </summary>
        public string TrigGetSystemLog(int timeout = 0)
        {
            string resCode = "500";

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "system_log", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if(_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_SYSTEM_LOG, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }

            return resCode;
        }

        /// <summary>
        /// Common body for the four preset methods. presetKey chooses the resource ("preset_1" or
        /// "preset_2"), action goes in {"action":...}, and presetOpCode is what the reply is
        /// matched under.
        /// </summary>
        protected void TrigOpPreset(String presetKey, string action, OP_CODE presetOpCode, int timeout)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, presetKey, messgeId, HID_BUFF_LEN);

                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("action");
                jw.WriteValue(action);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + presetOpCode, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Slot and action are paired here with a matching op code. Keeping the three arguments
        /// consistent is what lets the reply be told apart from a restore or from the other slot.
        /// </summary>
        public void TrigSavePreset1(int timeout = 0)
        {
            TrigOpPreset("preset_1", "save", OP_CODE.UTOPIA_PRESET_SAVE_1, timeout);
        }

        public void TrigRestorePreset1(int timeout = 0)
        {
            TrigOpPreset("preset_1", "restore", OP_CODE.UTOPIA_PRESET_RESTORE_1, timeout);
        }

        public void TrigSavePreset2(int timeout = 0)
        {
            TrigOpPreset("preset_2", "save", OP_CODE.UTOPIA_PRESET_SAVE_2, timeout);
        }

        public void TrigRestorePreset2(int timeout = 0)
        {
            TrigOpPreset("preset_2", "restore", OP_CODE.UTOPIA_PRESET_RESTORE_2, timeout);
        }

        /// <summary>
        /// Reads the auto_tracking resource. The reply matches under UTOPIA_AUTO_TRACKING, the same
        /// code TrigTalkerTracking and TrigPutCameraTracking register.
        /// </summary>
        public void TrigGetCameraTracking(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "auto_tracking", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_AUTO_TRACKING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// The JSON string is added as the body without an emptiness check, unlike TrigPutWifi; its
        /// handling of null or empty input is left to AddJsonBody.
        /// </summary>
        public void TrigPutCameraTracking(String jsonStr, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "auto_tracking", messgeId, HID_BUFF_LEN);
                req.AddJsonBody(jsonStr);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_AUTO_TRACKING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// GET and PUT for smooth_transition share op code UTOPIA_SMOOTH_TRANSITION; only the op
        /// type in the pending key distinguishes them.
        /// </summary>
        public void TrigGetSmoothTransition(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "smooth_transition", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_SMOOTH_TRANSITION, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        public void TrigPutSmoothTransition(String json, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "smooth_transition", messgeId, HID_BUFF_LEN);
                req.AddJsonBody(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_SMOOTH_TRANSITION, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Reads the maximum_zoom_level resource; no cached property is updated for this op code.
        /// </summary>
        public void TrigGetMaximumZoom(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "maximum_zoom_level", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_MAXIMUM_ZOOM, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        public void TrigPutMaximumZoom(String json, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "maximum_zoom_level", messgeId, HID_BUFF_LEN);
                req.AddJsonBody(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_MAXIMUM_ZOOM, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// For ProductType.White this and the other conversation-view and presenter-mode methods
        /// return before HIDCap is checked. They consume no message id and send nothing.
        /// </summary>
        public void TrigGetConversationView(int timeout = 0)
        {
            if (ProductType == ProductType.White)
                return;
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "conversation_view", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_CONVERSATION_VIEW, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        public void TrigPutConversationView(String json, int timeout = 0)
        {
            if (ProductType == ProductType.White)
                return;
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "conversation_view", messgeId, HID_BUFF_LEN);
                req.AddJsonBody(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_CONVERSATION_VIEW, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// The presenter-mode methods address the device resource "lecture_mode" but register as
        /// UTOPIA_PRESENTER_MODE, so the op code name and the wire key differ.
        /// </summary>
        public void TrigGetPresenterMode(int timeout = 0)
        {
            if (ProductType == ProductType.White)
                return;
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "lecture_mode", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_PRESENTER_MODE, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        public void TrigPutPresenterMode(String json, int timeout = 0)
        {
            if (ProductType == ProductType.White)
                return;
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "lecture_mode", messgeId, HID_BUFF_LEN);
                req.AddJsonBody(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_PRESENTER_MODE, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Sends {"action":"auto_tracking"} to the remote resource, as a remote-control action
        /// would. The reply matches under UTOPIA_AUTO_TRACKING, the same key the camera-tracking
        /// PUT uses.
        /// </summary>
        public void TrigTalkerTracking(bool isOn, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "remote", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("action");
                jw.WriteValue("auto_tracking");
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }

                req.GetPDU(out lbuff);
                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_AUTO_TRACKING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// action is written into {"action":...} without checking; the device decides which values
        /// it accepts.
        /// </summary>
        public void TrigBluetoothPair(string action, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "bluetooth_pair", messgeId, HID_BUFF_LEN);

                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("action");
                jw.WriteValue(action);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }

                req.GetPDU(out lbuff);
                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_BLUETOOTH_PAIR, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Audio settings GET; the body is not cached, because UpdateBindingProperty has no audio
        /// case.
        /// </summary>
        public void TrigGetAudioSetting(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "audio", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_AUDIO_SETTING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Variant where acoustic_beam is a JSON boolean. All four fields are always written, e.g.
        /// {"noise_blocker":true,"acoustic_beam":false,"stereo":true,"bass":false}.
        /// </summary>
        public void TrigPutAudioSettingV1(bool noiseBlock, bool acousticFence, bool stereo, bool bass, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "audio", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("noise_blocker");
                jw.WriteValue(noiseBlock);
                jw.WritePropertyName("acoustic_beam");
                jw.WriteValue(acousticFence);
                jw.WritePropertyName("stereo");
                jw.WriteValue(stereo);
                jw.WritePropertyName("bass");
                jw.WriteValue(bass);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }
                // The outgoing JSON is logged at debug level before it is encoded.
                LogHelper.Debug(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_AUDIO_SETTING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Variant where acoustic_beam is a string and is omitted when empty. The device then keeps
        /// its current beam setting while the three booleans are still overwritten.
        /// </summary>
        public void TrigPutAudioSetting(bool noiseBlock, String acousticFence, bool stereo, bool bass, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "audio", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("noise_blocker");
                jw.WriteValue(noiseBlock);
                // Example: noiseBlock true, acousticFence "", stereo false, bass true gives
                // {"noise_blocker":true,"stereo":false,"bass":true}.
                if (!string.IsNullOrEmpty(acousticFence))
                {
                    jw.WritePropertyName("acoustic_beam");
                    jw.WriteValue(acousticFence);
                }
                jw.WritePropertyName("stereo");
                jw.WriteValue(stereo);
                jw.WritePropertyName("bass");
                jw.WriteValue(bass);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }
                LogHelper.Debug(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_AUDIO_SETTING, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Requests the recorded diagnostic file. Its reply is one of the three audio-diagnostic
        /// codes for which CheckHeader raises a response-coming notification as soon as the header
        /// arrives.
        /// </summary>
        public void TrigGetAudioDiagnosticRecord(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "audio_diagnostic_record", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_AUDIO_DIAG_FILE, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Writes {"enable":true} or {"enable":false} to the osd resource.
        /// </summary>
        public void TrigPutOSD(bool enable, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "osd", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("enable");
                jw.WriteValue(enable);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_OSD, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        public void TrigGetOSD(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "osd", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_OSD, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Starting a diagnostic recording is sent as a GET on its own resource key, not as a PUT.
        /// Its pending entry stays open until a reply arrives, the timer removes it, or
        /// TrigAudioDiagStop removes it.
        /// </summary>
        public void TrigAudioDiagStart(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "audio_diagnostic_record_start", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_AUDIO_DIAG_START, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Sends the stop request and then removes the still-pending start request, so the start's
        /// entry is not left to expire on the timer.
        /// </summary>
        public void TrigAudioDiagStop(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "audio_diagnostic_record_stop", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_AUDIO_DIAG_STOP, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                    // Removal runs after the send, and only when a device is attached. The log
                    // line prints the stop request's id, not the id of the start request being
                    // removed.
                    if (RemovePendingAudioDiagStart())
                    {
                        LogHelper.Debug("Remove pending audio start command by msgId:{0}.", messgeId);
                    }
                    else
                    {
                        LogHelper.Warn("Remove pending audio start command failed by msgId:{0}.", messgeId);
                    }
                }
            }
        }

        /// <summary>
        /// Queries call_status_check; no cached property is updated for UTOPIA_INCALL_STATUS.
        /// </summary>
        public void TrigGetInCallStatus(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "call_status_check", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_INCALL_STATUS, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Sent by UpdateOOBStatus. The reply reaches NeedOOB only through the HandleOOBResult
        /// subscription, not through UpdateBindingProperty.
        /// </summary>
        public void TrigGetOOB(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "if_need_oob", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_OOB, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Requests the coredump_log resource, matched as UTOPIA_GET_CORE_DUMP_FILE.
        /// </summary>
        public void TrigGetCoreDumpLog(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "coredump_log", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_GET_CORE_DUMP_FILE, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Sent as a GET on the cancel resource and tracked like any other request. It does not
        /// remove other pending entries itself.
        /// </summary>
        public void TrigCancel(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "cancel", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_COMMAND_CANCEL, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Reads enable_password; the reply is not cached.
        /// </summary>
        public void TrigGetEnablePasswordSetting(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "enable_password", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_ENABLE_PASSWORD, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Reads simple_password; the PUT counterpart writes the same key.
        /// </summary>
        public void TrigGetSimplePasswordSetting(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "simple_password", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_SIMPLE_PASSWORD, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Body is {"simple_password":true|false}, using the same property name as the resource
        /// key.
        /// </summary>
        public void TrigPutSimplePasswordSetting(bool simplePassOn, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "simple_password", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("simple_password");
                jw.WriteValue(simplePassOn);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_SIMPLE_PASSWORD, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// time is always written as a JSON number and timezone only when non-empty. For example
        /// timeVal 42 and timezone "" give {"time":42}. The value is sent as given, with no unit
        /// conversion here.
        /// </summary>
        protected void TrigPutTimeSync(long timeVal, string timezone, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "time_sync", messgeId, HID_BUFF_LEN);

                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("time");
                jw.WriteValue(timeVal);
                if (!string.IsNullOrEmpty(timezone))
                {
                    jw.WritePropertyName("timezone");
                    jw.WriteValue(timezone);
                }
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_TIME_SYNC, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Lists installed certificates via cert_info; per-certificate details come from
        /// TrigGetCertDetail.
        /// </summary>
        public void TrigGetInstalledCertificates(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "cert_info", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_CERT_INFO, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        // details maybe return according to the type.
        // for white, wifi_server_detail/wifi_client_detail/provision_client_detail/provision_server_detail
        public void TrigGetCertDetail(String type, int timeout = 0)
        {

            // The type string serves both as the resource key and as the selector for the op code.
            // Only the four listed values are sent; anything else returns early, but after a
            // message id was already consumed.
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                OP_CODE cmdcode = OP_CODE.UTOPIA_INVALID_CODE;
                switch (type)
                {
                    case "wifi_server_detail":
                        cmdcode = OP_CODE.UTOPIA_WIFI_CA_CERT_DETAIL;
                        break;
                    case "wifi_client_detail":
                        cmdcode = OP_CODE.UTOPIA_WIFI_CLIENT_CERT_DETAIL;
                        break;
                    case "provision_client_detail":
                        cmdcode = OP_CODE.UTOPIA_PROVISION_CLIENT_CERT_DETAIL;
                        break;
                    case "provision_server_detail":
                        cmdcode = OP_CODE.UTOPIA_PROVISION_SERVER_CERT_DETAIL;
                        break;
                }
                if (cmdcode == OP_CODE.UTOPIA_INVALID_CODE)
                {
                    return;
                }
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, type, messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + cmdcode, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Removes a certificate by writing {"ca_type":&lt;type&gt;} to ca_delete. The type is not
        /// checked against the names TrigGetCertDetail accepts.
        /// </summary>
        public void TrigPutCertDelete(String type, int timeout = 0)
        {

            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "ca_delete", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("ca_type");
                jw.WriteValue(type);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                if (json != null && json.Count() != 0)
                {
                    req.AddJsonBody(json);
                }

                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_CERT_DELETE, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Default timeout is 10, unlike the 0 used by most methods. An empty or null JSON string
        /// sends the PUT without a body.
        /// </summary>
        public void TrigPutCSRInfo(String jString, int timeout = 10)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "csr_info_provision", messgeId, HID_BUFF_LEN);
                if (!string.IsNullOrEmpty(jString))
                {
                    req.AddJsonBody(jString);
                }
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_CSR_INFO, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Retrieves the generated CSR file, registered as UTOPIA_CSR_FILE.
        /// </summary>
        public void TrigGetCSRFile(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "csr_file_provision", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.UTOPIA_CSR_FILE, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Reads server_ca_validation but registers as WHITE_CA_GET. The PUT on the same key in
        /// TrigPutProvisionCAValidation registers as UTOPIA_PROVISION_CA_VALIDATION, so the two
        /// replies are told apart by op code.
        /// </summary>
        public void TrigGetServerCertValidation(int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_GET, "server_ca_validation", messgeId, HID_BUFF_LEN);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_GET + " " + OP_CODE.WHITE_CA_GET, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Certificate uploads use the chunked loop because a file can exceed one PDU. The default
        /// timeout of 10 applies from the moment the last chunk is sent.
        /// </summary>
        public void TrigPutWifiCaFile(byte[] certFileContent, int timeout = 10)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "wifi_ca_cert", messgeId, HID_BUFF_LEN);
                // With null content no body is attached, and the loop still runs GetPDU until
                // PDU_DONE.
                if (certFileContent != null)
                {
                    req.AddBinaryBody(certFileContent);
                }

                int ret = RestfulMessageRequest.PDU_AGAIN;
                byte[] hidBuff = null;
                int len = HID_BUFF_LEN + 1;
                do
                {
                    ret = req.GetPDU(out lbuff);
                    byte[] reqData = new byte[] { 0x05 };
                    hidBuff = new byte[HID_BUFF_LEN + 1];
                    Array.Copy(reqData, hidBuff, 1);
                    Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);
                    if (_usbHIDDevice != null && !_usbHIDDevice.SendFeatureReport(hidBuff, len))
                    {
                        break;
                    }
                }
                while (ret != RestfulMessageRequest.PDU_DONE);

                if (ret == RestfulMessageRequest.PDU_DONE)
                { //put only success in all pdus have dealt.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_WIFI_CA, timeout);
                }
            }
        }
        /// <summary>
        /// Same chunked upload as the CA file, to wifi_client_cert and registered as
        /// UTOPIA_WIFI_CLIENT.
        /// </summary>
        public void TrigPutWifiClientFile(byte[] certFileContent, int timeout = 10)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "wifi_client_cert", messgeId, HID_BUFF_LEN);
                if (certFileContent != null)
                {
                    req.AddBinaryBody(certFileContent);
                }


                int ret = RestfulMessageRequest.PDU_AGAIN;
                byte[] hidBuff = null;
                int len = HID_BUFF_LEN + 1;
                do
                {
                    ret = req.GetPDU(out lbuff);
                    byte[] reqData = new byte[] { 0x05 };
                    hidBuff = new byte[HID_BUFF_LEN + 1];
                    Array.Copy(reqData, hidBuff, 1);
                    Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);
                    if (_usbHIDDevice != null && !_usbHIDDevice.SendFeatureReport(hidBuff, len))
                    {
                        break;
                    }
                }
                while (ret != RestfulMessageRequest.PDU_DONE);

                if (ret == RestfulMessageRequest.PDU_DONE)
                { //put only success in all pdus have dealt.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_WIFI_CLIENT, timeout);
                }
            }
        }
        /// <summary>
        /// Sends {"password":...} for the client certificate. The JSON writer escapes the value,
        /// and a null pwd is written as JSON null.
        /// </summary>
        public void TrigPutWifiClientCertPWD(string pwd, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "wifi_client_cert_password", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("password");
                jw.WriteValue(pwd);
                jw.WriteEndObject();
                jw.Flush();
                string json = sw.GetStringBuilder().ToString();

                req.AddJsonBody(json);
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_WIFI_CLIENT_PWD, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }
        /// <summary>
        /// Chunked upload to provision_pem, registered as UTOPIA_PROVISION_PEM after every chunk
        /// has been sent.
        /// </summary>
        public void TrigPutProvisionPEMFile(byte[] certFileContent, int timeout = 10)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "provision_pem", messgeId, HID_BUFF_LEN);
                if (certFileContent != null)
                {
                    req.AddBinaryBody(certFileContent);
                }

                int ret = RestfulMessageRequest.PDU_AGAIN;
                byte[] hidBuff = null;
                int len = HID_BUFF_LEN + 1;
                do
                {
                    ret = req.GetPDU(out lbuff);
                    byte[] reqData = new byte[] { 0x05 };
                    hidBuff = new byte[HID_BUFF_LEN + 1];
                    Array.Copy(reqData, hidBuff, 1);
                    Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);
                    if (_usbHIDDevice != null && !_usbHIDDevice.SendFeatureReport(hidBuff, len))
                    {
                        break;
                    }
                }
                while (ret != RestfulMessageRequest.PDU_DONE);

                if (ret == RestfulMessageRequest.PDU_DONE)
                { //put only success in all pdus have dealt.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_PROVISION_PEM, timeout);
                }
            }
        }

        /// <summary>
        /// Chunked upload to provision_server_ca, registered as UTOPIA_PROVISION_SERVER_CA.
        /// </summary>
        public void TrigPutProvisionServerCaFile(byte[] certFileContent, int timeout = 10)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "provision_server_ca", messgeId, HID_BUFF_LEN);
                if (certFileContent != null)
                {
                    req.AddBinaryBody(certFileContent);
                }

                int ret = RestfulMessageRequest.PDU_AGAIN;
                byte[] hidBuff = null;
                int len = HID_BUFF_LEN + 1;
                do
                {
                    ret = req.GetPDU(out lbuff);
                    byte[] reqData = new byte[] { 0x05 };
                    hidBuff = new byte[HID_BUFF_LEN + 1];
                    Array.Copy(reqData, hidBuff, 1);
                    Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);
                    if (_usbHIDDevice != null && !_usbHIDDevice.SendFeatureReport(hidBuff, len))
                    {
                        break;
                    }
                }
                while (ret != RestfulMessageRequest.PDU_DONE);

                if (ret == RestfulMessageRequest.PDU_DONE)
                { //put only success in all pdus have dealt.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_PROVISION_SERVER_CA, timeout);
                }
            }
        }

        /// <summary>
        /// Writes {"enable":true|false} to server_ca_validation.
        /// </summary>
        public void TrigPutProvisionCAValidation(bool enableCAValidation, int timeout = 0)
        {
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "server_ca_validation", messgeId, HID_BUFF_LEN);
                System.IO.StringWriter sw = new System.IO.StringWriter();
                JsonWriter jw = new JsonTextWriter(sw);
                jw.WriteStartObject();
                jw.WritePropertyName("enable");
                jw.WriteValue(enableCAValidation);
                jw.WriteEndObject();
                jw.Flush();

                req.AddJsonBody(sw.GetStringBuilder().ToString());
                req.GetPDU(out lbuff);

                byte[] reqData = new byte[] { 0x05 };
                byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
                Array.Copy(reqData, hidBuff, 1);
                Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

                int len = HID_BUFF_LEN + 1;
                if (_usbHIDDevice != null)
                {
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_PROVISION_CA_VALIDATION, timeout);
                    _usbHIDDevice.SendFeatureReport(hidBuff, len);
                }
            }
        }

        /// <summary>
        /// Uploads remote-control firmware in chunks. The reply can arrive as a notification rather
        /// than through the pending table, which CheckHeader handles by treating an unmatched
        /// UTOPIA_REMOTE_CONTROL_UPDATE as done.
        /// </summary>
        public string TrigPutRemoteControllerFW(byte[] file, int timeout = 0)
        {
            string resCode = "500";
            if (HIDCap)
            {
                byte[] lbuff = new byte[HID_BUFF_LEN];
                string messgeId = (this.MessageId++).ToString();
                RestfulMessageRequest req = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "remote_control_upgrade", messgeId, HID_BUFF_LEN);
                req.AddBinaryBody(file);

                int ret = RestfulMessageRequest.PDU_AGAIN;
                byte[] hidBuff = null;
                int len = HID_BUFF_LEN + 1;
                do
                {
                    ret = req.GetPDU(out lbuff);
                    byte[] reqData = new byte[] { 0x05 };
                    hidBuff = new byte[HID_BUFF_LEN + 1];
                    Array.Copy(reqData, hidBuff, 1);
                    Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);
                    if (_usbHIDDevice != null && !_usbHIDDevice.SendFeatureReport(hidBuff, len))
                    {
                        break;
                    }
                }
                while (ret != RestfulMessageRequest.PDU_DONE);

                if (ret == RestfulMessageRequest.PDU_DONE)
                { //put only success in all pdus have dealt.
                    AddPendingRequest(messgeId, OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_REMOTE_CONTROL_UPDATE, timeout);
                }
            }
            return resCode;
        }

        /// <summary>
        /// Returns true once the report's header is readable, and reports through the out
        /// parameters whether the header's msg_id matched a pending request. When the header is not
        /// yet complete, everything stays at its default: false, empty strings.
        /// </summary>
        protected bool CheckHeader(MessageReport mr, string msgId, out string request, out string resCode, out bool remvRet)
        {
            bool isDone = false;
            remvRet = false;
            resCode = "";
            request = "";
            string hdr = mr.TryGetMessageHeader();
            // Until enough PDUs have arrived, TryGetMessageHeader yields null or empty, and the
            // caller retries after each further PDU.
            if (hdr != null && hdr.Length != 0)
            {
                isDone = true;
                JObject jo = JObject.Parse(hdr);
                // A header missing status_code or msg_id makes the indexer return null, and
                // ToString then throws NullReferenceException, which GetAsyncData logs and
                // rethrows.
                resCode = jo["status_code"].ToString();
                msgId = jo["msg_id"].ToString();
                // The lock covers both the removal and the use of the removed entry, so another
                // thread using the same lock cannot remove or reuse this id in between.
                lock (PendingRequestLock)
                {
                    remvRet = RemovePendingRequest(msgId, out request);
                    if (remvRet)
                    {
                        // The removed entry is the "type code" string registered by a Trig method.
                        // Storing it on the report lets GetTriggedRequestType and
                        // GetTriggedRequestCode decide how GetAsyncData handles the body.
                        mr.SetTriggedRequest(request);
                        OP_TYPE rOPType = mr.GetTriggedRequestType();
                        OP_CODE rOPCode = mr.GetTriggedRequestCode();
                        // For the three audio-diagnostic codes, listeners are told that a response
                        // is coming as soon as the header matches, before the rest of the body is
                        // read.
                        if (rOPCode == OP_CODE.UTOPIA_AUDIO_DIAG_START
                            || rOPCode == OP_CODE.UTOPIA_AUDIO_DIAG_STOP
                            || rOPCode == OP_CODE.UTOPIA_AUDIO_DIAG_FILE)
                        {
                            NotifyCYDEZODeviceAsyncInput(hdr, rOPType, rOPCode, OP_NOTIFY_DATA_TYPE.UTOPIA_NOTIFY_DATA_RESPONSE_COMMING);
                        }
                    }
                    else
                    {
                        // No entry was removed here, so SetTriggedRequest was not called in this
                        // method; the check reads whatever request the report already carries.
                        if (mr.GetTriggedRequestCode() == OP_CODE.UTOPIA_REMOTE_CONTROL_UPDATE)
                        { //It's ok, white just send the resp by notify messge, so it may not in pendingReq.
                            isDone = true;
                            remvRet = true;
                        }
                        LogHelper.Debug("Remove pending request by msgId:{0} failed, should T.O. occurred.", msgId);
                    }
                }
            }

            return isDone;
        }

        /// <summary>
        /// Reads one full reply from the device. The first feature report supplies the header, and
        /// more reports are read until the MessageReport says it is complete. It returns null when
        /// no header arrives or the msg_id has no pending entry. On status 200 it either caches the
        /// body or triggers a follow-up GET.
        /// </summary>
        protected override MessageReport GetAsyncData()
        {
            byte[] rspData = new byte[] { 0x05 };
            byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
            Array.Copy(rspData, hidBuff, 1);

            int len = HID_BUFF_LEN + 1;
            // The read reuses hidBuff, whose first byte was set to 0x05 just before.
            _usbHIDDevice.GetFeatureReport(ref hidBuff, ref len);
            // The first byte is the 0x05 slot, not payload, so it is stripped before the bytes are
            // parsed as a PDU.
            MessageReport mr = new MessageReport(ToolSet.TrimStart1Byte(hidBuff));

            bool isDone = false;
            string resCode = "";
            string request = "";
            string msgId = "";
            bool remvRet = false;


            //Get header first......
            isDone = CheckHeader(mr, msgId,  out request, out resCode, out remvRet);

            #region "GET PDU from adapter util got all data buff."
            // The header may arrive complete in the first read or spread over several, so the loop
            // both gathers body PDUs and retries the header check.
            while (!mr.MessageIsDone())
            {
                // The previous read overwrote the whole buffer, so the leading byte must be
                // restored before each new request.
                hidBuff[0] = 0x05;
                _usbHIDDevice.GetFeatureReport(ref hidBuff, ref len);
                try
                {
                    byte[] pdu = ToolSet.TrimStart1Byte(hidBuff);
                    // A PDU whose first two bytes are both 0x00 is treated as an empty read and
                    // not added to the message.
                    if (pdu[0] != 0x00 || pdu[1] != 0x00)
                    {
                        mr.AddPDU(pdu);
                    }
                    else // data insufficient.
                    {
                        mr.DumpDetailInfo();
                        LogHelper.Warn("Receive data unfinished.");
                        // The loop only runs while the message is incomplete, so an empty read
                        // ends it with a partial message. The header and remvRet checks below then
                        // decide whether anything is returned.
                        if (!mr.MessageIsDone()) break;
                    }

                    // CheckHeader is re-run only until it first succeeds; later PDUs do not
                    // re-parse the header or touch the pending table again.
                    if (!isDone)
                    {
                        isDone = CheckHeader(mr, msgId, out request, out resCode, out remvRet);
                    }
                }
                catch (Exception e1)
                {
                    LogHelper.Warn("Read Report data error: {0}", e1.Message);
                    LogHelper.Exception(e1);
                    LogHelper.Debug("What got Feature Bytes:{0}", BitConverter.ToString(hidBuff).Replace("-", " "));
                    // Read failures are logged with a hex dump of the raw buffer and then passed
                    // on to the caller; no partial report is returned.
                    throw e1;
                }
            }
            #endregion

            string header = mr.GetMessageHeader();
            // A reply whose header never became readable is dropped without touching any cached
            // property.
            if (header == null || header.Length == 0)
                return null;

            // A msg_id with no pending entry (already expired by the timer, or never registered)
            // makes the whole reply be discarded, except for the remote-control update case
            // accepted in CheckHeader.
            if (!remvRet)
            {
                LogHelper.Debug("Remove pending request by msgId:{0} failed, should T.O. occurred. Now data exhaust.",
                            msgId);
                return null;
            }


            // Only a 200 reply updates state. Other codes are logged, and the report is still
            // returned so callers can inspect the header.
            if (resCode.Equals("200"))
            {
                String body = "";
                // Binary bodies are decoded as UTF-8 text, so a config file fetched by
                // TrigGetConfig arrives in the same string form as a JSON body.
                if (mr.GetMessageBodyType() == ReportPDUParser.MESSAGE_BODY_TYPE_OTHER)
                {
                    byte[] chunk = mr.GetMessageBinaryBody();
                    body = System.Text.Encoding.UTF8.GetString(chunk);
                }
                else
                {
                    body = mr.GetMessageJsonBody();
                }
                if (mr.GetTriggedRequestType() == OP_TYPE.UTOPIA_GET)
                {
                    // A GET reply replaces the cached string for its op code; op codes without a
                    // case are ignored.
                    UpdateBindingProperty(mr.GetTriggedRequestCode(), body);
                }
                else if (mr.GetTriggedRequestType() == OP_TYPE.UTOPIA_PUT)
                {
                    // A successful PUT is followed by a GET for the same area, so the cached
                    // property reflects what the device actually stored. For example, a
                    // general-settings PUT leads to TrigGetGeneralSettings, whose 200 reply then
                    // sets GeneralSettings.
                    TrigGetAction(mr.GetTriggedRequestCode());
                }
            }
            else
            {
                // The report is still returned below with its header, so callers can read the
                // failing status code themselves.
                LogHelper.Debug("Get feature report with resCode not 200, header content:{0}", header);
            }

            return mr;
        }

        /// <summary>
        /// Only three PUT op codes trigger a follow-up read. The GETs use their default timeout of
        /// 0 and get new message ids, and their replies come back through GetAsyncData like any
        /// other.
        /// </summary>
        protected void TrigGetAction(OP_CODE requestCode)
        {
            switch (requestCode)
            {
                case OP_CODE.UTOPIA_GENERAL_SETTING:
                    TrigGetGeneralSettings();
                    break;
                case OP_CODE.UTOPIA_BLUETOOTH:
                    TrigGetBluetoothSettings();
                    break;
                case OP_CODE.UTOPIA_PROVISION_SERVER:
                    TrigGetProvisionServer();
                    break;
            }
        }

        /// <summary>
        /// Maps a GET reply's op code to the property that caches its body. Op codes not listed,
        /// and the three in the final group, leave every property unchanged.
        /// </summary>
        protected void UpdateBindingProperty(OP_CODE requestCode, String body)
        {
            switch (requestCode)
            {
                case OP_CODE.UTOPIA_GENERAL_SETTING:
                    GeneralSettings = body;
                    break;
                case OP_CODE.UTOPIA_DEVICE_INFO:
                    DeviceInfo = body;
                    // JObject.Parse throws if a device_info body is not a JSON object; DeviceInfo
                    // has already been assigned by then. A missing ability_level yields null,
                    // which is turned into an empty string.
                    AbilityLevel = JObject.Parse(body).Value<string>("ability_level") ?? string.Empty;
                    break;
                case OP_CODE.UTOPIA_PROVISION_SERVER:
                    ProvisionServer = body;
                    break;
                case OP_CODE.UTOPIA_PROVISION_STATUS:
                    ProvisionStatus = body;
                    break;
                case OP_CODE.UTOPIA_BLUETOOTH:
                    BluetoothSettings = body;
                    break;
                case OP_CODE.UTOPIA_WIFI_STATUS:
                    WifiStatus = body;
                    break;
                case OP_CODE.UTOPIA_WIFI_AVAILABLE_SSID:
                    WifiSettings = body;
                    break;
                // These replies are recognised but deliberately not cached; their data is only in
                // the MessageReport returned by GetAsyncData.
                case OP_CODE.UTOPIA_WIFI_SAVED_SSID:
                case OP_CODE.UTOPIA_WIFI:
                case OP_CODE.UTOPIA_CONFIG:
                    break;

            }
        }

    }
}

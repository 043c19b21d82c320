namespace CalsaLia.Device.DeviceManagement
{
    using System;
    using System.Management;

    using CalsaLia.Device.DeviceUSBCommonAPI;

    using Newtonsoft.Json.Linq;

    /*==========================================
     * White: the high-end camera bar. Besides the requests of every
     * high-end device it has the network (Ethernet, IPv4, 802.1X, network
     * mode), miscellaneous (USB injector, compatible mode, microphone,
     * stereo audio), three more camera presets and the camera extension features.
    =========================================*/
    public class CYDEZOWhite : CYDEZOHighEndDevice
    {
        #region "Resources and keys of the White requests"
        // The device's resource names (the "url" of a request) and the JSON keys that a White adds;
        // the replies carry the same keys, which UtopiaViewModel reads.
        private const string URL_NETWORK_STATUS = "network_status";
        private const string URL_NETWORK_CONNECT = "network_connect";
        private const string URL_NETWORK_IPV4 = "network_ipv4";
        private const string URL_NETWORK_ETHERNET_8021X = "network_ethernet_8021x";
        private const string URL_MISCELLANEOUS = "miscellaneous";
        private const string URL_PRESET_HOME = "preset_home";
        private const string URL_PRESET_3 = "preset_3";
        private const string URL_PRESET_4 = "preset_4";
        private const string URL_EXTENSION_FEATURES = "extension_features";

        public const string KEY_USB_INJECTOR = "usb_injector";
        public const string KEY_COMPATIBLE_MODE = "compatible_mode";
        public const string KEY_MICROPHONE_ENABLE = "microphone_enable";
        public const string KEY_STEREO_AUDIO = "stereo_audio";
        public const string KEY_SKIN_ENHANCEMENT = "skin_enhancement";
        public const string KEY_WIDE_DYNAMIC_RANGE = "wide_dynamic_range";
        public const string KEY_PARTICIPANT_COUNT = "participant_count";
        #endregion

        /// <summary>
        /// The base constructor runs first, so this value replaces any ProductType it assigned.
        /// </summary>
        public CYDEZOWhite(ManagementBaseObject mgmtObj) : base(mgmtObj)
        {
            this.ProductType = ProductType.White;
        }

        public override string GetRomURL()
        {
            return AppConfig.WHITE_IMAGE_CONFIG_URL;
        }

        #region "Network"
        public void TrigGetNetworkStatus(int timeout = 0)
        {
            SendRequest(RestfulMessageRequest.REQUEST_GET, URL_NETWORK_STATUS, null, OP_CODE.WHITE_NETWORK_STATUS, timeout);
        }

        /// <summary>
        /// Switches the network mode ({"network_mode":"Ethernet"|"None"|"Wi-Fi"}),
        /// and joins or forgets a Wi-Fi network ("WIFI_SETTINGS").
        /// </summary>
        public void TrigPutNetworkConnect(string json, int timeout = 0)
        {
            SendRequest(RestfulMessageRequest.REQUEST_PUT, URL_NETWORK_CONNECT, json, OP_CODE.WHITE_NETWORK_CONNECT, timeout);
        }

        /// <summary>
        /// Sets the Ethernet IPv4 settings: {"network_mode"?, "IPV4setting":{dhcp, main_ip_address, mask, gateway, dns1, dns2, dns_domain}}.
        /// </summary>
        public void TrigPutNetworIPv4(string json, int timeout = 0)
        {
            SendRequest(RestfulMessageRequest.REQUEST_PUT, URL_NETWORK_IPV4, json, OP_CODE.WHITE_NETWORK_IPV4, timeout);
        }

        /// <summary>
        /// Sets the Ethernet 802.1X security: {"Security_802_1_x":{securityType, eapMethod, phase2,
        /// anonymousIdentity, caCert, clientCert, identity, privateKey, dhcp, ...}}, the object the network status returns.
        /// </summary>
        public void TrigPutNetworkEthernet8021x(string json, int timeout = 0)
        {
            SendRequest(RestfulMessageRequest.REQUEST_PUT, URL_NETWORK_ETHERNET_8021X, json, OP_CODE.WHITE_NETWORK_ETHERNET_8021X, timeout);
        }
        #endregion

        #region "Miscellaneous"
        /// <summary>
        /// The reply holds usb_injector, compatible_mode, microphone_enable and stereo_audio.
        /// </summary>
        public void TrigGetMiscellaneous(int timeout = 0)
        {
            SendRequest(RestfulMessageRequest.REQUEST_GET, URL_MISCELLANEOUS, null, OP_CODE.WHITE_MISCELLANEOUS, timeout);
        }

        /// <summary>
        /// This body carries only usb_injector and compatible_mode. The microphone and stereo
        /// setters PUT to the same resource with a single key each, so all four replies come back
        /// under WHITE_MISCELLANEOUS and differ only by message ID.
        /// </summary>
        public void TrigPutMiscellaneous(bool usbInjector, bool compatibleMode, int timeout = 0)
        {
            JObject body = new JObject { { KEY_USB_INJECTOR, usbInjector }, { KEY_COMPATIBLE_MODE, compatibleMode } };
            SendRequest(RestfulMessageRequest.REQUEST_PUT, URL_MISCELLANEOUS, body.ToString(Newtonsoft.Json.Formatting.None), OP_CODE.WHITE_MISCELLANEOUS, timeout);
        }

        public void TrigPutMicrophoneEnable(bool enable, int timeout = 0)
        {
            JObject body = new JObject { { KEY_MICROPHONE_ENABLE, enable } };
            SendRequest(RestfulMessageRequest.REQUEST_PUT, URL_MISCELLANEOUS, body.ToString(Newtonsoft.Json.Formatting.None), OP_CODE.WHITE_MISCELLANEOUS, timeout);
        }

        public void TrigPutStereoAudio(bool enable, int timeout = 0)
        {
            JObject body = new JObject { { KEY_STEREO_AUDIO, enable } };
            SendRequest(RestfulMessageRequest.REQUEST_PUT, URL_MISCELLANEOUS, body.ToString(Newtonsoft.Json.Formatting.None), OP_CODE.WHITE_MISCELLANEOUS, timeout);
        }
        #endregion

        #region "Camera presets and extension features"
        /// <summary>
        /// Each preset pair shares one resource and differs only in the "save" or "restore" action.
        /// The separate OP_CODEs keep the two replies apart.
        /// </summary>
        public void TrigSavePresetHome(int timeout = 0)
        {
            TrigOpPreset(URL_PRESET_HOME, "save", OP_CODE.WHITE_PRESET_SAVE_HOME, timeout);
        }

        public void TrigRestorePresetHome(int timeout = 0)
        {
            TrigOpPreset(URL_PRESET_HOME, "restore", OP_CODE.WHITE_PRESET_RESTORE_HOME, timeout);
        }

        public void TrigSavePreset3(int timeout = 0)
        {
            TrigOpPreset(URL_PRESET_3, "save", OP_CODE.WHITE_PRESET_SAVE_3, timeout);
        }

        public void TrigRestorePreset3(int timeout = 0)
        {
            TrigOpPreset(URL_PRESET_3, "restore", OP_CODE.WHITE_PRESET_RESTORE_3, timeout);
        }

        public void TrigSavePreset4(int timeout = 0)
        {
            TrigOpPreset(URL_PRESET_4, "save", OP_CODE.WHITE_PRESET_SAVE_4, timeout);
        }

        public void TrigRestorePreset4(int timeout = 0)
        {
            TrigOpPreset(URL_PRESET_4, "restore", OP_CODE.WHITE_PRESET_RESTORE_4, timeout);
        }

        /// <summary>
        /// The body always holds all three flags, so every call sets each of them; this method
        /// cannot send just one.
        /// </summary>
        public void TrigSetExtensionFeatures(bool skinEnhancement, bool wideDynamicRange, bool participantCount, int timeout = 0)
        {
            JObject body = new JObject
            {
                { KEY_SKIN_ENHANCEMENT, skinEnhancement },
                { KEY_WIDE_DYNAMIC_RANGE, wideDynamicRange },
                { KEY_PARTICIPANT_COUNT, participantCount }
            };
            SendRequest(RestfulMessageRequest.REQUEST_PUT, URL_EXTENSION_FEATURES, body.ToString(Newtonsoft.Json.Formatting.None), OP_CODE.WHITE_EXTENSION_FEATURES, timeout);
        }

        /// <summary>
        /// The reply holds skin_enhancement, wide_dynamic_range and participant_count.
        /// </summary>
        public void TrigGetExtensionFeatures(int timeout = 0)
        {
            SendRequest(RestfulMessageRequest.REQUEST_GET, URL_EXTENSION_FEATURES, null, OP_CODE.WHITE_EXTENSION_FEATURES, timeout);
        }
        #endregion

        /// <summary>
        /// Sends one single-PDU request as feature report 5 and registers it as pending,
        /// so that the reply reaches OnCYDEZODeviceAsyncInputReport with its OP_TYPE and OP_CODE.
        /// </summary>
        private void SendRequest(string requestType, string url, string json, OP_CODE code, int timeout)
        {
            // Without HID capability the request is dropped before a message ID is taken, so no
            // reply or timeout will ever follow it.
            if (!HIDCap)
            {
                return;
            }

            byte[] lbuff;
            // The post-increment gives every sent request a new ID, and the pending entry and its
            // reply are matched by that ID.
            string messgeId = (this.MessageId++).ToString();
            RestfulMessageRequest req = new RestfulMessageRequest(requestType, url, messgeId, HID_BUFF_LEN);
            // A null or empty json sends the request without a body, as the GET methods do.
            if (!string.IsNullOrEmpty(json))
            {
                req.AddJsonBody(json);
            }
            req.GetPDU(out lbuff);

            // The report is one byte longer than the PDU because byte 0 carries report ID 5 and
            // the PDU fills bytes 1 to HID_BUFF_LEN. A PDU longer than HID_BUFF_LEN makes
            // Array.Copy throw.
            byte[] hidBuff = new byte[HID_BUFF_LEN + 1];
            hidBuff[0] = 0x05;
            Array.Copy(lbuff, 0, hidBuff, 1, lbuff.Length);

            // When there is no USB device the message ID is already used up, but nothing is
            // registered or sent.
            if (_usbHIDDevice != null)
            {
                // Every request type other than GET is registered as UTOPIA_PUT.
                OP_TYPE type = requestType == RestfulMessageRequest.REQUEST_GET ? OP_TYPE.UTOPIA_GET : OP_TYPE.UTOPIA_PUT;
                // register first, so that a fast reply finds its request
                AddPendingRequest(messgeId, type + " " + code, timeout);
                // The length includes the report ID byte.
                _usbHIDDevice.SendFeatureReport(hidBuff, HID_BUFF_LEN + 1);
            }
        }
    }
}

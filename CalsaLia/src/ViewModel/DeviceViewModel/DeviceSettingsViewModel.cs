/*
 * Holds a Utopia or White device's General, Bluetooth and Audio settings and its last sign-in
 * answer as bindable properties. They are filled from the replies the device raises on its
 * asynchronous input report event. SetDevice moves the subscription from the old device to the new
 * one and clears every value, so nothing from a previous device is shown.
 * Device_OnCYDEZODeviceAsyncInputReport reads each reply's header and passes a successful GET to
 * OnGetReply, which overwrites only the keys the reply carries. The bass value read from the
 * device is kept apart from the bound Bass box, so a "ResetBass" notification can restore it.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    /// <summary>
    /// The values of the General, Bluetooth, Audio settings and Sign-in pages of a Utopia or White, read from the
    /// device's replies under the keys their Save commands write, so that a Save sends back what the page shows.
    /// </summary>
    public class DeviceSettingsViewModel : BaseViewModel
    {
        #region Fields

        private string _deviceName = string.Empty;
        private string _region = string.Empty;
        private string _ntpMode = string.Empty;
        private string _ntpServer = string.Empty;
        private bool _vividMode;
        private bool _bluetoothEnable;
        private bool _autoPairEnable;
        private bool _bleEnable;
        private bool _noiseBlocker;
        private bool _acousticBeam;
        private bool _stereo;
        private bool _bass;
        /// <summary>
        /// The bass value the device last reported. Bass is the box the user may have changed
        /// without saving, and OnNotificationMessage copies this value back into it.
        /// </summary>
        private bool _deviceBass;
        private bool? _signInAccepted;

        #endregion

        #region Constructor

        public DeviceSettingsViewModel()
        {
            // Registers for every NotificationMessage sent through the messenger.
            // OnNotificationMessage reacts only to "ResetBass", so any sender of that text resets
            // the bass box of this instance.
            MessengerInstance.Register<NotificationMessage>(this, OnNotificationMessage);
        }

        #endregion

        #region General ("general": device_name, country_region, ntp_mode, ntp_server, camera_vivid_mode)

        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                Set(ref _deviceName, value);
            }
        }

        public string Region
        {
            get
            {
                return _region;
            }
            set
            {
                Set(ref _region, value);
            }
        }

        public string NtpMode
        {
            get
            {
                return _ntpMode;
            }
            set
            {
                Set(ref _ntpMode, value);
            }
        }

        public string NtpServer
        {
            get
            {
                return _ntpServer;
            }
            set
            {
                Set(ref _ntpServer, value);
            }
        }

        public bool VividMode
        {
            get
            {
                return _vividMode;
            }
            set
            {
                Set(ref _vividMode, value);
            }
        }

        #endregion

        #region Bluetooth ("bluetooth": enable, autopair_enable, ble_enable)

        public bool BluetoothEnable
        {
            get
            {
                return _bluetoothEnable;
            }
            set
            {
                Set(ref _bluetoothEnable, value);
            }
        }

        public bool AutoPairEnable
        {
            get
            {
                return _autoPairEnable;
            }
            set
            {
                Set(ref _autoPairEnable, value);
            }
        }

        public bool BleEnable
        {
            get
            {
                return _bleEnable;
            }
            set
            {
                Set(ref _bleEnable, value);
            }
        }

        #endregion

        #region Audio ("audio": noise_blocker, acoustic_beam, stereo, bass)

        public bool NoiseBlocker
        {
            get
            {
                return _noiseBlocker;
            }
            set
            {
                Set(ref _noiseBlocker, value);
            }
        }

        public bool AcousticBeam
        {
            get
            {
                return _acousticBeam;
            }
            set
            {
                Set(ref _acousticBeam, value);
            }
        }

        public bool Stereo
        {
            get
            {
                return _stereo;
            }
            set
            {
                Set(ref _stereo, value);
            }
        }

        public bool Bass
        {
            get
            {
                return _bass;
            }
            set
            {
                Set(ref _bass, value);
            }
        }

        #endregion

        #region Sign-in

        /// <summary>
        /// The device's answer to the last sign-in: null before any, true accepted, false refused.
        /// </summary>
        public bool? SignInAccepted
        {
            get
            {
                return _signInAccepted;
            }
            set
            {
                Set(ref _signInAccepted, value);
            }
        }

        #endregion

        #region SetDevice

        public override void SetDevice(PLCMUSBDevice device)
        {
            // Unsubscribing the previous device first stops its late replies from writing into the
            // new device's values. It also means that calling SetDevice again with the same device
            // leaves exactly one handler attached.
            if (TargetDevice != null)
            {
                TargetDevice.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
            }

            base.SetDevice(device);
            // Subscribed after base.SetDevice has stored the device as TargetDevice, so the next
            // SetDevice finds it there to unsubscribe. The device must not be null here, because
            // its event is used directly.
            device.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;
            // A newly shown device starts from empty values, until its own replies come
            DeviceName = Region = NtpMode = NtpServer = string.Empty;
            // _deviceBass is cleared as well, so a ResetBass that arrives before the device's
            // audio reply sets Bass to false rather than to the previous device's value.
            VividMode = BluetoothEnable = AutoPairEnable = BleEnable = NoiseBlocker = AcousticBeam = Stereo = Bass = _deviceBass = false;
            SignInAccepted = null;
        }

        #endregion

        #region Device replies and messages

        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            try
            {
                // The reply header is JSON whose status_code must read "200". A header without
                // that key counts as failed, and a header that is not JSON throws and ends in the
                // catch below.
                bool succeeded = JObject.Parse(args.ReportHeader).Value<string>("status_code") == "200";
                // Unlike GET replies, which are dropped when they fail, a sign-in PUT reply sets
                // SignInAccepted either way. PUT replies for other op codes are ignored here.
                if (args.OpType == OP_TYPE.UTOPIA_PUT && args.OpCode == OP_CODE.UTOPIA_LOGIN)
                {
                    SignInAccepted = succeeded;
                }
                else if (args.OpType == OP_TYPE.UTOPIA_GET && succeeded)
                {
                    OnGetReply(args.OpCode, args.ReportBody);
                }
            }
            catch (Exception e)
            {
                // Parse or conversion failures inside OnGetReply also land here, so a malformed
                // reply is logged and never reaches the code that raised the event.
                LogHelper.Error("DeviceSettingsViewModel: the reply to {0} {1} could not be read", args.OpType, args.OpCode);
                LogHelper.Exception(e);
            }
        }

        private void OnGetReply(OP_CODE code, string body)
        {
            // Replies to op codes other than these three are ignored.
            switch (code)
            {
                case OP_CODE.UTOPIA_GENERAL_SETTING:
                    JObject general = JObject.Parse(body);
                    // A key missing from the reply yields null, and the ?? keeps the current
                    // value. For example, a general reply of only {"device_name":"Room 1"} changes
                    // DeviceName and leaves Region, NtpMode, NtpServer and VividMode as they were.
                    DeviceName = general.Value<string>("device_name") ?? DeviceName;
                    Region = general.Value<string>("country_region") ?? Region;
                    NtpMode = general.Value<string>("ntp_mode") ?? NtpMode;
                    NtpServer = general.Value<string>("ntp_server") ?? NtpServer;
                    VividMode = general.Value<bool?>("camera_vivid_mode") ?? VividMode;
                    break;
                case OP_CODE.UTOPIA_BLUETOOTH:
                    JObject bluetooth = JObject.Parse(body);
                    BluetoothEnable = bluetooth.Value<bool?>("enable") ?? BluetoothEnable;
                    AutoPairEnable = bluetooth.Value<bool?>("autopair_enable") ?? AutoPairEnable;
                    BleEnable = bluetooth.Value<bool?>("ble_enable") ?? BleEnable;
                    break;
                case OP_CODE.UTOPIA_AUDIO_SETTING:
                    JObject audio = JObject.Parse(body);
                    NoiseBlocker = audio.Value<bool?>("noise_blocker") ?? NoiseBlocker;
                    AcousticBeam = audio.Value<bool?>("acoustic_beam") ?? AcousticBeam;
                    Stereo = audio.Value<bool?>("stereo") ?? Stereo;
                    _deviceBass = audio.Value<bool?>("bass") ?? _deviceBass;
                    // Bass follows the device's value on every audio reply, which discards any
                    // unsaved change to the box.
                    Bass = _deviceBass;
                    break;
            }
        }

        /// <summary>
        /// "ResetBass" (SetAudioSettingsCommand: the restart the bass boost needs was declined or failed):
        /// the bass box shows the device's value again.
        /// </summary>
        private void OnNotificationMessage(NotificationMessage message)
        {
            if (message.Notification == "ResetBass")
            {
                Bass = _deviceBass;
            }
        }

        #endregion
    }
}

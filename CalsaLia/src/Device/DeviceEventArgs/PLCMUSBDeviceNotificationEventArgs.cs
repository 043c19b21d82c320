using System;

namespace CalsaLia.Device.DeviceEventArgs
{
    public delegate void OnPLCMUSBDeviceNotificationEvent(object sender, PLCMUSBDeviceNotificationEventArgs args);

    #region Class PLCMUSBDeviceNotificationEventArgs
    /// <summary>
    /// An unsolicited notification of a high-end device (Wi-Fi or remote controller status).
    /// </summary>
    public class PLCMUSBDeviceNotificationEventArgs : EventArgs
    {
        /// <param name="type">The notification.</param>
        /// <param name="body">Its two data bytes.</param>
        public PLCMUSBDeviceNotificationEventArgs(NOTIFY_TYPE type, byte[] body)
        {
            this.NotifyType = type;
            // Body is kept as passed, not copied; the meaning of its two bytes depends on
            // NotifyType.
            this.Body = body;
        }

        public NOTIFY_TYPE NotifyType { get; private set; }

        public byte[] Body { get; private set; }
    }
    #endregion
}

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
        /// <param name="type">The notification; no handler reads it yet.</param>
        /// <param name="body">Its two data bytes; no handler reads them yet.</param>
        public PLCMUSBDeviceNotificationEventArgs(NOTIFY_TYPE type, byte[] body)
        {
        }
    }
    #endregion
}

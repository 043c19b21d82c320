using System;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.Device.DeviceEventArgs
{
    /// <summary>
    /// Handlers get the reading interface in device; DataBytes[0] is the report ID, so the payload
    /// starts at index 1.
    /// </summary>
    public delegate void OnDeviceDataReceivedEvent(object sender, HIDDataReceivedEventArgs args);

    #region Class HIDDataReceivedEventArgs
    /// <summary>
    /// One input report read from a device interface.
    /// </summary>
    public class HIDDataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The report exactly as read, report ID first.
        /// </summary>
        public byte[] DataBytes { get; set; }

        /// <summary>
        /// The interface that read it.
        /// </summary>
        public DeviceObject device { get; set; }
    }
    #endregion
}

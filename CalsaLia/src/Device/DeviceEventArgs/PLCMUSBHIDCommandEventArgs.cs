using System;

namespace CalsaLia.Device.DeviceEventArgs
{
    /// <summary>
    /// The args keep nothing, so a handler learns that a request timed out but not which one.
    /// </summary>
    public delegate void OnPLCMUSBHIDCommandEvent(object sender, PLCMUSBHIDCommandEventArgs args);

    #region Class PLCMUSBHIDCommandEventArgs
    /// <summary>
    /// Something happened to a pending HID REST request (it timed out).
    /// </summary>
    public class PLCMUSBHIDCommandEventArgs : EventArgs
    {
        /// <param name="notify">What happened; no handler reads it.</param>
        /// <param name="type">The request's verb; no handler reads it.</param>
        /// <param name="code">The request's resource; no handler reads it.</param>
        public PLCMUSBHIDCommandEventArgs(HID_COMMAND_NOTIFY notify, OP_TYPE type, OP_CODE code)
        {
        }
    }
    #endregion
}

using System;
using System.Management;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.Device.DeviceEventArgs
{
    #region Class DeviceChangeEventArgs
    /// <summary>
    /// A device was enumerated, has arrived or was removed.
    /// </summary>
    public class DeviceChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Null unless the sender sets it, as for a change that concerns only a plain USBDevice.
        /// </summary>
        public PLCMUSBDevice CYDEZODevice { get; set; }

        /// <summary>
        /// A plain USB device that arrived or was removed (a VoxBox), when the change is not a PLCMUSBDevice's.
        /// </summary>
        public USBDevice USBDevice { get; set; }
    }
    #endregion

    #region Class USBChangeEventArgs
    /// <summary>
    /// A USB change seen through WMI: MgmtObj is the Win32_PnPEntity, or null when the search found nothing.
    /// </summary>
    public class USBChangeEventArgs : DeviceChangeEventArgs
    {
        /// <summary>
        /// Null here is the heartbeat of an empty or failed search, not a removal.
        /// </summary>
        public ManagementBaseObject MgmtObj { get; set; }
    }
    #endregion
}

using System;

namespace CalsaLia.Device.DeviceEventArgs
{
    /// <summary>
    /// The args carry no data, so a handler can only react to the event having fired.
    /// </summary>
    public delegate void OnDFUInterfaceEvent(object sender, DFUInterfaceEventArgs args);

    #region Class DFUInterfaceEventArgs
    /// <summary>
    /// A DFU-runtime or DFU-mode interface of a device came up or went down.
    /// </summary>
    public class DFUInterfaceEventArgs : EventArgs
    {
        /// <param name="state">What happened; no handler reads it.</param>
        public DFUInterfaceEventArgs(DFUInterfaceState state)
        {
        }
    }
    #endregion
}

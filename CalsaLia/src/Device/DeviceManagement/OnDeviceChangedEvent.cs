using CalsaLia.Device.DeviceEventArgs;

namespace CalsaLia.Device.DeviceManagement
{
    /// <summary>
    /// A device was enumerated, has arrived or was removed.
    /// </summary>
    public delegate void OnDeviceChangedEvent(object sender, DeviceChangeEventArgs args);
}

namespace CalsaLia.Device.DeviceManagement
{
    /// <summary>
    /// The device search was denied access (WMI).
    /// </summary>
    public delegate void OnAccessDeniedEvent();
}

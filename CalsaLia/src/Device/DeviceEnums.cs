namespace CalsaLia.Device
{
    #region Enum ProductType
    /// <summary>
    /// Product family of a device object or of one of its USB interfaces.
    /// The ...DFU values name an interface that upgrades the product (DFU runtime or DFU mode).
    /// </summary>
    public enum ProductType
    {
        /// <summary>
        /// Invalid is 0, the value of any unset ProductType.
        /// </summary>
        Invalid,
        Slash,
        SlashDFU,
        Utopia,
        UtopiaDFU,
        White,
        WhiteDFU,
        VoxBox,
        VoxBoxDFU,
        VVX
    }
    #endregion

    #region Enum DeviceMode
    /// <summary>
    /// Mode a USB HID device object was created for.
    /// </summary>
    public enum DeviceMode
    {
        /// <summary>
        /// Noraml is 0, the default DeviceMode.
        /// </summary>
        Noraml,
        SlashDFU,
        WhiteDFU,
        UtopiaDFU,
        Mode550p60
    }
    #endregion

    #region Enum DeviceType
    /// <summary>
    /// Kind of USB interface a device object talks to.
    /// </summary>
    public enum DeviceType
    {
        INVALID,
        Noraml,

        // One value with two names: the device manager filters HID interfaces as "Noraml",
        // PLCMUSBDevice.SetUSBDevice attaches the same interfaces as "USBHID".
        USBHID = Noraml,

        /// <summary>
        /// Counts on from USBHID (1), so USBDFU is 2 and USBDFURT 3. The value 1 may print as
        /// either name.
        /// </summary>
        USBDFU,
        USBDFURT
    }
    #endregion
}

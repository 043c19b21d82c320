namespace CalsaLia.Device
{
    #region Enum PageType
    /// <summary>
    /// Pages of the main window, named in ViewNavigationMessage and CurrentUIViewChangedMessage.
    /// </summary>
    public enum PageType
    {
        /// <summary>
        /// Values follow declaration order, so inserting a page shifts the number of every later
        /// page.
        /// </summary>
        DeviceList,
        DeviceUpgrade,
        Utopia,
        AudioMeter,
        AudioTest,
        OSD,
        General,
        Bluetooth,
        AudioSettings,
        Camera,
        CameraTracking,
        Lab,
        Certificates,
        Miscellaneous,
        NetworkSettings,
        Provision,
        Reset,

        // The pages of a Slash and of a VoxBox (the device list opens them).
        Slash,
        VoxBox
    }
    #endregion
}

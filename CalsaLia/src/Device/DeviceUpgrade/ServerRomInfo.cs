namespace CalsaLia.Device.DeviceUpgrade
{
    #region Class ServerRomInfo
    /// <summary>
    /// The firmware server's description of the latest image (JSON: version, URL, md5),
    /// plus whether it is newer than the device's firmware.
    /// </summary>
    public class ServerRomInfo
    {
        /// <summary>
        /// A check succeeds only when version and URL are non-empty (DfuUpgrader.CheckFromServer).
        /// </summary>
        public string version { get; set; }

        public string URL { get; set; }

        /// <summary>
        /// Hex digest, compared case-insensitively after trimming. An empty value makes the
        /// download fail validation.
        /// </summary>
        public string md5 { get; set; }

        /// <summary>
        /// Set by the app after comparing version with the device's firmware (VersionUtil.IsNewerVersion).
        /// </summary>
        public bool isNewerVersion { get; set; }
    }
    #endregion
}

using System.Configuration;

namespace CalsaLia.Device
{
    #region Class AppConfig
    /// <summary>
    /// Settings read from the appSettings of CalsaLia.exe.config (src\App.config).
    /// The fields can be reassigned, e.g. by a test that points them at a local server.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// URL of the JSON that describes the latest Slash firmware (version, URL, md5).
        /// </summary>
        public static string SLASH_IMAGE_CONFIG_URL = ConfigurationManager.AppSettings["SLASH_IMAGE_CONFIG_URL"];

        /// <summary>
        /// URL of the JSON that describes the latest Utopia firmware.
        /// </summary>
        public static string UTOPIA_IMAGE_CONFIG_URL = ConfigurationManager.AppSettings["UTOPIA_IMAGE_CONFIG_URL"];

        /// <summary>
        /// URL of the JSON that describes the latest White firmware.
        /// </summary>
        public static string WHITE_IMAGE_CONFIG_URL = ConfigurationManager.AppSettings["WHITE_IMAGE_CONFIG_URL"];

        /// <summary>
        /// URL of the JSON that describes the latest firmware of the Utopia's remote controller.
        /// </summary>
        public static string REMOTE_CONTROLLER_IMAGE_CONFIG_URL = ConfigurationManager.AppSettings["REMOTE_CONTROLLER_IMAGE_CONFIG_URL"];

        /// <summary>
        /// URL of the JSON that describes the latest VoxBox firmware (a hex-record image).
        /// </summary>
        public static string VOXBOX_IMAGE_CONFIG_URL = ConfigurationManager.AppSettings["VOXBOX_IMAGE_CONFIG_URL"];
    }
    #endregion
}

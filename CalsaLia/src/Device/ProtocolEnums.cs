namespace CalsaLia.Device
{
    // Enums of the HID REST protocol of the high-end devices (Utopia, White).
    // A pending request is stored as the text "<OP_TYPE> <OP_CODE>" and read back with Enum.TryParse,
    // so every name is one word and every value distinct (no aliases).

    #region Enum OP_TYPE
    /// <summary>
    /// Verb of a HID REST request.
    /// </summary>
    public enum OP_TYPE
    {
        /// <summary>
        /// INVALID_TYPE is 0, so a default OP_TYPE reads as invalid; GET is 1 and PUT is 2.
        /// </summary>
        UTOPIA_INVALID_TYPE = 0,
        UTOPIA_GET,
        UTOPIA_PUT
    }
    #endregion

    #region Enum OP_CODE
    /// <summary>
    /// Resource of a HID REST request, so that a reply can be matched to its request.
    /// </summary>
    public enum OP_CODE
    {
        /// <summary>
        /// A pending request is stored by member name, so renaming a member makes a stored request
        /// unreadable. Values count up in declaration order, so inserting a member shifts every
        /// later number.
        /// </summary>
        UTOPIA_INVALID_CODE = 0,

        // Settings and status
        UTOPIA_GENERAL_SETTING,
        UTOPIA_DEVICE_INFO,
        UTOPIA_CONFIG,
        UTOPIA_OOB,
        UTOPIA_INCALL_STATUS,
        UTOPIA_TIME_SYNC,
        UTOPIA_COMMAND_CANCEL,

        // Wi-Fi
        UTOPIA_WIFI,
        UTOPIA_WIFI_STATUS,
        UTOPIA_WIFI_AVAILABLE_SSID,
        UTOPIA_WIFI_SAVED_SSID,
        UTOPIA_WIFI_CA,
        UTOPIA_WIFI_CLIENT,
        UTOPIA_WIFI_CLIENT_PWD,
        UTOPIA_WIFI_CA_CERT_DETAIL,
        UTOPIA_WIFI_CLIENT_CERT_DETAIL,

        // Bluetooth
        UTOPIA_BLUETOOTH,
        UTOPIA_BLUETOOTH_PAIR,

        // Provisioning and certificates
        UTOPIA_PROVISION_STATUS,
        UTOPIA_PROVISION_SERVER,
        UTOPIA_PROVISION_PEM,
        UTOPIA_PROVISION_SERVER_CA,
        UTOPIA_PROVISION_CA_VALIDATION,
        UTOPIA_PROVISION_CLIENT_CERT_DETAIL,
        UTOPIA_PROVISION_SERVER_CERT_DETAIL,
        UTOPIA_CERT_INFO,
        UTOPIA_CERT_DELETE,
        UTOPIA_CSR_INFO,
        UTOPIA_CSR_FILE,

        // Administration
        UTOPIA_LOGIN,
        UTOPIA_PASSWORD,
        UTOPIA_ENABLE_PASSWORD,
        UTOPIA_SIMPLE_PASSWORD,
        UTOPIA_FACTORY_RESET,
        UTOPIA_SYSTEM_RESTART,
        UTOPIA_SYSTEM_LOG,
        UTOPIA_GET_CORE_DUMP_FILE,
        UTOPIA_REMOTE_CONTROL_UPDATE,

        // Camera
        UTOPIA_PRESET_SAVE_1,
        UTOPIA_PRESET_RESTORE_1,
        UTOPIA_PRESET_SAVE_2,
        UTOPIA_PRESET_RESTORE_2,
        UTOPIA_AUTO_TRACKING,
        UTOPIA_SMOOTH_TRANSITION,
        UTOPIA_MAXIMUM_ZOOM,
        UTOPIA_CONVERSATION_VIEW,
        UTOPIA_PRESENTER_MODE,
        UTOPIA_OSD,

        // Audio
        UTOPIA_AUDIO_SETTING,
        UTOPIA_AUDIO_DIAG_START,
        UTOPIA_AUDIO_DIAG_STOP,
        UTOPIA_AUDIO_DIAG_FILE,

        // White
        WHITE_CA_GET,
        WHITE_MISCELLANEOUS,
        WHITE_NETWORK_STATUS,
        WHITE_NETWORK_IPV4,
        WHITE_NETWORK_ETHERNET_8021X,
        WHITE_NETWORK_CONNECT,
        WHITE_PRESET_SAVE_HOME,
        WHITE_PRESET_RESTORE_HOME,
        WHITE_PRESET_SAVE_3,
        WHITE_PRESET_RESTORE_3,
        WHITE_PRESET_SAVE_4,
        WHITE_PRESET_RESTORE_4,
        WHITE_EXTENSION_FEATURES
    }
    #endregion

    #region Enum OP_NOTIFY_DATA_TYPE
    /// <summary>
    /// What an asynchronous reply event carries: only the header (COMMING) or the whole reply (DATA_READY).
    /// </summary>
    public enum OP_NOTIFY_DATA_TYPE
    {
        /// <summary>
        /// Both are implicit: COMMING is 0 and DATA_READY is 1.
        /// </summary>
        UTOPIA_NOTIFY_DATA_RESPONSE_COMMING,
        UTOPIA_NOTIFY_DATA_RESPONSE_DATA_READY
    }
    #endregion

    #region Enum NOTIFY_TYPE
    /// <summary>
    /// Unsolicited 4-byte notification of a high-end device: the value is the report's byte 1.
    /// </summary>
    public enum NOTIFY_TYPE
    {
        /// <summary>
        /// These values are set explicitly because they must equal byte 1 of the notification
        /// report. No member is 0, so default(NOTIFY_TYPE) is not a named value.
        /// </summary>
        UTOPIA_WIFI = 2,
        UTOPIA_REMOTECONTROLLER_STATUS = 3
    }
    #endregion

    #region Enum HID_COMMAND_NOTIFY
    /// <summary>
    /// A single member, with value 0.
    /// </summary>
    public enum HID_COMMAND_NOTIFY
    {
        UTOPIA_HID_COMMAND_TIMEOUT
    }
    #endregion

    #region Enum DFUInterfaceState
    /// <summary>
    /// A DFU-runtime or DFU-mode interface of a device came up or went down.
    /// </summary>
    public enum DFUInterfaceState
    {
        /// <summary>
        /// Each mode has its own up and down value, since the runtime and DFU interfaces have
        /// different PIDs and appear and disappear separately.
        /// </summary>
        UTOPIA_DFU_RUNTIME_UP,
        UTOPIA_DFU_RUNTIME_DOWN,
        UTOPIA_DFU_UP,
        UTOPIA_DFU_DOWN
    }
    #endregion
}

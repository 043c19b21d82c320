namespace CalsaLia.Model
{
    #region Wi-Fi enums

    /// <summary>
    /// Security of a Wi-Fi network; ToString() is sent as "securityType".
    /// </summary>
    public enum WifiSecurity
    {
        /// <summary>
        /// Member names are sent as text, so renaming one changes what the device receives.
        /// </summary>
        NONE,
        WEP,
        PSK,
        EAP
    }

    /// <summary>
    /// 802.1X EAP method; ToString() is sent as "eapMethod".
    /// </summary>
    public enum WifiEAP
    {
        /// <summary>
        /// AKA_PRIME and UNAUTH_TLS are sent with their underscores.
        /// </summary>
        NONE,
        PEAP,
        TLS,
        TTLS,
        PWD,
        MD5,
        FAST,
        SIM,
        AKA,
        AKA_PRIME,
        UNAUTH_TLS
    }

    /// <summary>
    /// Phase 2 authentication; ToString() is sent as "phase2".
    /// </summary>
    public enum WifiPhase2
    {
        NONE,
        PAP,
        MSCHAP,
        MSCHAPV2,
        GTC,
        MD5,
        CHAP
    }

    /// <summary>
    /// Automatic PAC provisioning of EAP-FAST.
    /// </summary>
    public enum WifiPACProvisioning
    {
        NONE,
        ANONYMOUS,
        AUTHENTICATED,
        BOTH
    }

    #endregion

    #region Wi-Fi JSON objects (the member names are the device's JSON keys)

    /// <summary>
    /// One network of the device's available-SSID list.
    /// </summary>
    public class WifiSSIDInfo
    {
        /// <summary>
        /// Properties rather than fields, but the member names are still the JSON keys.
        /// </summary>
        public string ssid { get; set; }
        public string encryptionType { get; set; }
    }

    /// <summary>
    /// Parameters of a Wi-Fi "connect" or "delete" action.
    /// </summary>
    public class WifiConnectParam
    {
        public string ssid;
        public string securityType;
        public string eapMethod;
        public string phase2;
        public string caCert;
        public string clientCert;
        public string identity;
        public string anonymousIdentity;
        public string password;
        /// <summary>
        /// The snake_case names are the device's keys; renaming them to C# style would change the
        /// JSON.
        /// </summary>
        public bool auto_connect;
        /// <summary>
        /// An int, not a bool, so it serialises as a number.
        /// </summary>
        public int dhcp;
        public string ip_address;
        public string gateway;
        public string subnet_mask;
        public string dns1;
        public string dns2;
    }

    /// <summary>
    /// A Wi-Fi action (Utopia's "wifi" PUT).
    /// </summary>
    public class WifiActionInfo
    {
        public string wifi_action;
        public WifiConnectParam wifi_connect_param;
    }

    /// <summary>
    /// A Wi-Fi action in the White's network-connect PUT.
    /// </summary>
    public class NetworkWifiActionInfo
    {
        public string network_mode;
        /// <summary>
        /// The upper-case name is itself the JSON key.
        /// </summary>
        public WifiActionInfo WIFI_SETTINGS;
    }

    #endregion
}

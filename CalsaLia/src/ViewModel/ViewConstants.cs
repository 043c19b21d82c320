/*
 * Gathers UI constants and three small message payloads used by the view models. The constants
 * cover product display names, byte sizes, visibility names, network and Wi-Fi security option
 * labels, menu colours and image resource paths. The message classes carry plain public fields set
 * once by their constructors. ViewNavigationMessage asks for a PageType with an optional
 * parameter. CurrentUIViewChangedMessage reports a move from one PageType to another.
 * ToastWindowPopupMessage carries a success flag and text.
 */
using CalsaLia.Device;
using CalsaLia.Utils;

namespace CalsaLia.ViewModel
{
    #region Class ViewConstants Desciption: UI used constants
    /// <summary>
    /// Members are const, so the compiler copies their values into every caller; callers in other
    /// assemblies keep the old value until they are rebuilt.
    /// </summary>
    public class ViewConstants
    {
        #region constant
        /// <summary>
        /// The SLASH, UTOPIA and WHITE suffixes here match the ICON_PATH_PORTRAIT_* and
        /// ICON_PATH_PRODUCT_* paths below, so each name lines up with its images by suffix.
        /// </summary>
        public const string DRATAVIA_SLASH = "EagleEye Mini Camera";
        public const string DRATAVIA_UTOPIA = "Dratavia Studio";
        public const string DRATAVIA_WHITE = "EagleEye Cube";

        /// <summary>
        /// These are powers of 1024: 1024, 1024² = 1,048,576 and 1024³ = 1,073,741,824. Typed as
        /// long so products such as 5 * SIZE_GIGABYTE = 5,368,709,120 stay above the int limit
        /// without overflow.
        /// </summary>
        public const long SIZE_KILOBYTE = 1024L;
        public const long SIZE_MEGABYTE = 1048576L;
        public const long SIZE_GIGABYTE = 1073741824L;

        /// <summary>
        /// The texts equal the member names of System.Windows.Visibility, so they can be turned
        /// into that enum with Enum.Parse or bound as strings.
        /// </summary>
        public const string VISIBILITY_COLLAPSED = "Collapsed";
        public const string VISIBILITY_HIDDEN = "Hidden";
        public const string VISIBILITY_VISIBLE = "Visible";

        /// <summary>
        /// "None" also appears in SECURITY_NONE, PHASE2_NONE and AUTOMATIC_PAC_PROVISIONING_NONE,
        /// so comparing the string alone cannot tell which option list a value came from.
        /// </summary>
        public const string NETWORK_NONE = "None";
        public const string NETWORK_WIFI = "Wi-Fi";
        public const string NETWORK_ETHERNET = "Ethernet";

        public const string SECURITY_NONE = "None";
        public const string SECURITY_WEP = "WEP";
        public const string SECURITY_PSK = "WPA/WPA2/FT PSK";
        public const string SECURITY_EAP = "802.1 x EAP";

        /// <summary>
        /// "MD5" is used both here and in PHASE2_MD5, so an EAP method and a Phase 2 choice can
        /// hold the same text.
        /// </summary>
        public const string EAP_PEAP = "PEAP";
        public const string EAP_TLS = "TLS";
        public const string EAP_TTLS = "TTLS";
        public const string EAP_PWD = "PWD";
        public const string EAP_MD5 = "MD5";
        public const string EAP_FAST = "FAST";

        public const string PHASE2_NONE = "None";
        public const string PHASE2_PAP = "PAP";
        public const string PHASE2_MSCHAP = "MSCHAP";
        public const string PHASE2_MSCHAPV2 = "MSCHAPV2";
        public const string PHASE2_GTC = "GTC";
        public const string PHASE2_MD5 = "MD5";
        public const string PHASE2_CHAP = "CHAP";

        public const string AUTOMATIC_PAC_PROVISIONING_NONE = "None";
        public const string AUTOMATIC_PAC_PROVISIONING_ANONYMOUS = "Anonymous";
        public const string AUTOMATIC_PAC_PROVISIONING_AUTHENTICATED = "Authenticated";
        public const string AUTOMATIC_PAC_PROVISIONING_BOTH = "Both";

        /// <summary>
        /// Three choices for how the CA certificate is handled, shown as UI labels.
        /// </summary>
        public const string CA_DON_NOT_VALIDATE = "Do not validate";
        public const string CA_DEVICE_CERTIFICATE = "Device certificate";
        public const string CA_SYSTEM_CERTIFICATE = "Use system certificates";

        public const string IP_DHCP = "DHCP";
        public const string IP_STATIC = "Static";

        /// <summary>
        /// Hex RGB colour strings in WPF's "#RRGGBB" form, which brush converters accept directly.
        /// </summary>
        public const string FOREGROUND_MENU_ACTIVE = "#0277BD";
        public const string FOREGROUND_MENU_INACTIVE = "#666668";

        /// <summary>
        /// These paths start with "/" and have no assembly name, so WPF resolves them against the
        /// application's own resources.
        /// </summary>
        public const string ICON_PATH_PORTRAIT_SLASH = "/Resources/Image/common/portrait_slash.png";
        public const string ICON_PATH_PORTRAIT_UTOPIA = "/Resources/Image/common/portrait_utopia.png";
        public const string ICON_PATH_PORTRAIT_WHITE = "/Resources/Image/common/portrait_white.png";

        public const string ICON_PATH_STATUS_NORMAL = "/Resources/Image/common/status@2x.png";
        public const string ICON_PATH_STATUS_FOCUS = "/Resources/Image/common/status_focus@2x.png";
        public const string ICON_PATH_SYSTEM_NORMAL = "/Resources/Image/common/settings@2x.png";
        public const string ICON_PATH_SYSTEM_FOCUS = "/Resources/Image/common/settings_focus@2x.png";
        public const string ICON_PATH_UPDATE_NORMAL = "/Resources/Image/common/update_normal@2x.png";
        public const string ICON_PATH_UPDATE_FOCUS = "/Resources/Image/common/update_focus@2x.png";
        public const string ICON_PATH_ADMIN_NORMAL = "/Resources/Image/common/general@2x.png";
        public const string ICON_PATH_ADMIN_FOCUS = "/Resources/Image/common/general_focus@2x.png";
        public const string ICON_PATH_DIAGNOSTICS_NORMAL = "/Resources/Image/common/diagnostics@2x.png";
        public const string ICON_PATH_DIAGNOSTICS_FOCUS = "/Resources/Image/common/diagnostics_focus@2x.png";

        public const string ICON_PATH_DEVICE_SELECT = "/Resources/Image/common/Device_select@2x.png";
        public const string ICON_PATH_DEVICE_UNSELECT = "/Resources/Image/common/Device_unselect@2x.png";

        public const string ICON_PATH_FIRMWARE_UPDATE_SELECT = "/Resources/Image/common/FirmwareUpdate_select@2x.png";
        public const string ICON_PATH_FIRMWARE_UPDATE_UNSELECT = "/Resources/Image/common/FirmwareUpdate_unselect@2x.png";
        
        /// <summary>
        /// The SLASH large icon is 192 px while UTOPIA and WHITE use 176 px, so code picking a
        /// large icon by product must use these exact names.
        /// </summary>
        public const string ICON_PATH_PRODUCT_SLASH_76 = "/Resources/Image/slash/slash_76x76@2x.png";
        public const string ICON_PATH_PRODUCT_SLASH_192 = "/Resources/Image/slash/slash_192x192@2x.png";
        public const string ICON_PATH_PRODUCT_UTOPIA_76 = "/Resources/Image/utopia/utopia_76x76@2x.png";
        public const string ICON_PATH_PRODUCT_UTOPIA_176 = "/Resources/Image/utopia/utopia_176x176@2x.png";
        public const string ICON_PATH_PRODUCT_WHITE_76 = "/Resources/Image/white/White@2x.png";
        public const string ICON_PATH_PRODUCT_WHITE_176 = "/Resources/Image/white/White@2x.png";
        /// <summary>
        /// This pack path names the CalsaLia assembly with ";component", so it resolves the same
        /// way even when used from another assembly.
        /// </summary>
        public const string ICON_PATH_PRODUCT_UTOPIA_REMOTE = "/CalsaLia;component/Resources/Image/utopia/remote@2x.png";

        public const string ICON_PATH_DEVICE_UPDATING = "/Resources/Image/common/device_state_updating@2x.png";
        public const string ICON_PATH_DEVICE_NEED_RECOVER = "/Resources/Image/common/device_state_alert@2x.png";

        public const string ICON_PATH_WIFI_DISCONNECTION = "/Resources/Image/common/wifi_disconnect@2x.png";
        public const string ICON_PATH_WIFI_SYMBOL = "/Resources/Image/common/wifi@2x.png";

        /// <summary>
        /// Levels run from 0 (no signal) to 3 (strong). The blue set has only levels 1 to 3, so a
        /// zero level has no blue image.
        /// </summary>
        public const string ICON_PATH_WIFI_NO = "/Resources/Image/common/wifi_0@2x.png";
        public const string ICON_PATH_WIFI_WEAK = "/Resources/Image/common/wifi_1@2x.png";
        public const string ICON_PATH_WIFI_MEDIUM = "/Resources/Image/common/wifi_2@2x.png";
        public const string ICON_PATH_WIFI_STRONG = "/Resources/Image/common/wifi_3@2x.png";
        public const string ICON_PATH_WIFI_BLUE_WEAK = "/Resources/Image/common/wifi_blue_1@2x.png";
        public const string ICON_PATH_WIFI_BLUE_MEDIUM = "/Resources/Image/common/wifi_blue_2@2x.png";
        public const string ICON_PATH_WIFI_BLUE_STRONG = "/Resources/Image/common/wifi_blue_3@2x.png";
        
        /// <summary>
        /// These paths must match the resource file names character for character, or the image
        /// fails to load.
        /// </summary>
        public const string ICON_PATH_ETHERNET_ON = "/Resources/Image/common/ethernet_on_48.png";
        public const string ICON_PATH_ETHERNET_OFF = "/Resources/Image/common/ethernet_off_48.png";
        public const string ICON_PATH_STATUS_DOT_ON = "/Resources/Image/common/stauts-dot-on.png";
        public const string ICON_PATH_STATUS_DOT_OFF = "/Resources/Image/common/stauts-dot-off.png";
        
        public const string ICON_PATH_ALERT_TRIANGLE = "/Resources/Image/common/alert_triangle@2x.png";

        /// <summary>
        /// Four battery images, ordered from empty to high.
        /// </summary>
        public const string ICON_PATH_BATTERY_EMPTY = "/Resources/Image/common/battery_empty@2x.png";
        public const string ICON_PATH_BATTERY_LOW = "/Resources/Image/common/battery_Low@2x.png";
        public const string ICON_PATH_BATTERY_MIDDLE = "/Resources/Image/common/battery_middle@2x.png";
        public const string ICON_PATH_BATTERY_HIGH = "/Resources/Image/common/battery_high@2x.png";
        #endregion
    }
    #endregion

    #region Class ViewNavigationMessage Desciption: 控制画面内引用的消息
    /// <summary>
    /// Request to show TargetPage. MessageParam is an untyped object, so the receiving page must
    /// know which type to cast it to.
    /// </summary>
    public class ViewNavigationMessage
    {
        public PageType TargetPage;
        public object MessageParam;               // 画面的附加参数

        public ViewNavigationMessage (PageType Target, object Param)
        {
            this.TargetPage = Target;
            this.MessageParam = Param;
        }
    }
    #endregion

    #region Class CurrentUIViewChangedMessage Desciption: 当前UI更新消息
    /// <summary>
    /// Reports a completed page change. Both pages are carried so a receiver can react both to
    /// leaving PreviousPage and to entering CurrentPage.
    /// </summary>
    public class CurrentUIViewChangedMessage
    {
        public PageType PreviousPage;
        public PageType CurrentPage;
        public object MessageParam;               // 画面的附加参数

        public CurrentUIViewChangedMessage (PageType Previous, PageType Current, object Param)
        {
            this.PreviousPage = Previous;
            this.CurrentPage = Current;
            this.MessageParam = Param;
        }
    }
    #endregion

    #region Class ToastWindowPopupMessage Desciption: Message - Toast弹出消息
    /// <summary>
    /// Toast request. Success tells a positive result from a failed one, and Message is the text to
    /// show.
    /// </summary>
    public class ToastWindowPopupMessage
    {
        public bool Success;
        public string Message;
        public ToastWindowPopupMessage (bool succeess, string message)
        {
            this.Success = succeess;
            this.Message = message;
        }
    }
    #endregion
}

/*
 * Declares three enums whose members get implicit int values starting at 0 in declaration order,
 * so inserting or reordering a member renumbers every later one.
 */
namespace CalsaLia.ViewModel
{
    /// <summary>
    /// Stages run in order from SignIn = 0 to Complete = 6, so any code that compares or steps
    /// through these values depends on this order.
    /// </summary>
    public enum OOBStage
    {
        SignIn,
        ChangePWD,
        Country,
        DeviceName,
        WiFi,
        Provisioning,
        Complete
    }

    public enum PopupType
    {
        SHOW_SIMPLE_MESSAGE,
        SHOW_SIMPLE_ERROR_MESSAGE,
        SHOW_SIMPLE_IMAGE_MESSAGE,
        JOIN_WIFI_BY_SSID,
        JOIN_OTHER_NETWORK
    }

    /// <summary>
    /// Each section entry (Menu_System, Menu_Admin, Menu_Diagnostics) sits just before its
    /// sub-entries, for example Menu_Status = 0, Menu_Update = 1, Menu_System = 2.
    /// </summary>
    public enum MenuType
    {
        Menu_Status,
        Menu_Update,

        // Menu - System
        Menu_System,
        Menu_System_Camera,
        Menu_Admin_CameraTracking,
        Menu_System_BTPair,
        Menu_System_Audio_Settings,

        // Menu - Admin
        Menu_Admin,
        Menu_Admin_Login,
        Menu_Admin_General,
        Menu_Admin_Wifi,
        Menu_Admin_Network,
        Menu_Admin_Bluetooth,
        Menu_Admin_Configuration,
        Menu_Admin_Provision,
        Menu_Admin_Password,
        Menu_Admin_Certificates,
        Menu_Admin_Restart,
        Menu_Admin_Reset,
        Menu_Admin_Miscellaneous,
        Menu_Admin_Lab,

        // Menu - Diagnostics
        Menu_Diagnostics,
        Menu_Diagnostics_AudioMeter,
        Menu_Diagnostics_AudioTest,
        Menu_Diagnostics_OSD,
        Menu_Diagnostics_Log
    }
}

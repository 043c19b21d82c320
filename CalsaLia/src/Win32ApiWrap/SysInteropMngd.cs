namespace SysInteropMngd
{
    #region user32

    /// <summary>
    /// TrackPopupMenu / TrackPopupMenuEx flags (winuser.h).
    /// </summary>
    [System.Flags]
    public enum TmrFlags : uint
    {
        /// <summary>
        /// With this flag TrackPopupMenu returns the chosen command ID instead of posting
        /// WM_COMMAND.
        /// </summary>
        TPM_RETURNCMD = 0x0100
    }

    #endregion

    #region dwmapi

    /// <summary>
    /// DWMWINDOWATTRIBUTE values for DwmSetWindowAttribute (dwmapi.h).
    /// </summary>
    public enum DWM : int
    {
        DWMWA_NCRENDERING_POLICY = 2
    }

    #endregion
}

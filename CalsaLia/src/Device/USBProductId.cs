namespace CalsaLia.Device
{
    #region Enum USBProductId
    /// <summary>
    /// USB product IDs (vendor 0x095D), compared with the PID read from the HardwareID.
    /// Slash 0x3001 and White 0x9212 (running) / 0x9213 (DFU) are the PIDs the code itself names;
    /// the other values are placeholders, distinct from each other.
    /// </summary>
    public enum USBProductId
    {
        Slash = (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D40,
        SlashDFU = (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D41,
        Utopia = (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D40,
        UtopiaDFU = (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D41,
        White = (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D40,
        WhiteDFU = (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D41,
        /// <summary>
        /// ProductConstant maps VoxBox and VoxDFU to ProductType.VoxBox and VoxBoxDFU.
        /// </summary>
        VoxBox = 0x0130,
        VoxDFU = 0x0131,
        /// <summary>
        /// VVX has no entry in SupportedPidDict, so an interface with this PID is ignored.
        /// </summary>
        VVX = 0x0140
    }
    #endregion
}

namespace CalsaLia.Device
{
    #region Class CYDEZOConstants
    public static class CYDEZOConstants
    {
        /// <summary>
        /// PIDs of the CYDEZO products: D40 is the running device (HID and DFU-runtime interfaces),
        /// D41 the same device re-enumerated in DFU mode.
        /// Slash D40 (0x3001) and White D40/D41 (0x9212/0x9213) are the PIDs the code itself names;
        /// the others are placeholders, distinct from each other.
        /// </summary>
        public enum CYDEZO_PID
        {
            /// <summary>
            /// The factory compares these with the PID parsed from HardwareID; D40 and D41 of one
            /// family map to the same device class.
            /// </summary>
            PID_SLASH_BT_D40 = 0x3001,
            PID_SLASH_BT_D41 = 0x3002,
            PID_UTOPIA_BT_D40 = 0x9210,
            PID_UTOPIA_BT_D41 = 0x9211,
            PID_WHITE_BT_D40 = 0x9212,
            PID_WHITE_BT_D41 = 0x9213
        }
    }
    #endregion
}

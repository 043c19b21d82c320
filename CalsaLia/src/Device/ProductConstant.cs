using System.Collections.Generic;

namespace CalsaLia.Device
{
    #region Class ProductConstant
    /// <summary>
    /// SupportedUsagePageDict has no SlashDFU, UtopiaDFU or WhiteDFU key, so its indexer throws
    /// KeyNotFoundException for those three; TryGetValue returns false instead. RING_ON and
    /// RING_OFF are single arrays that every caller shares.
    /// </summary>
    public static class ProductConstant
    {
        /// <summary>
        /// PIDs of the supported products, running and DFU mode: an interface whose PID is not here is ignored,
        /// so both are needed or a device that re-enumerates in DFU mode is never upgraded.
        /// </summary>
        public static readonly Dictionary<ProductType, int> SupportedPidDict = new Dictionary<ProductType, int>
        {
            { ProductType.Slash, (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D40 },
            { ProductType.SlashDFU, (int)CYDEZOConstants.CYDEZO_PID.PID_SLASH_BT_D41 },
            { ProductType.Utopia, (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D40 },
            { ProductType.UtopiaDFU, (int)CYDEZOConstants.CYDEZO_PID.PID_UTOPIA_BT_D41 },
            { ProductType.White, (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D40 },
            { ProductType.WhiteDFU, (int)CYDEZOConstants.CYDEZO_PID.PID_WHITE_BT_D41 },
            { ProductType.VoxBox, (int)USBProductId.VoxBox },
            { ProductType.VoxBoxDFU, (int)USBProductId.VoxDFU }
        };

        /// <summary>
        /// HID usage page the app talks to, per product: the vendor page 0xFFA0 that the device manager
        /// requires of the Utopia and White HID collections (taken for Slash as well, and for the VoxBox,
        /// whose report table in HIDControl names usages but no page).
        /// </summary>
        public static readonly Dictionary<ProductType, int> SupportedUsagePageDict = new Dictionary<ProductType, int>
        {
            { ProductType.Slash, 0xFFA0 },
            { ProductType.Utopia, 0xFFA0 },
            { ProductType.White, 0xFFA0 },
            { ProductType.VoxBox, 0xFFA0 },
            { ProductType.VoxBoxDFU, 0xFFA0 }
        };

        /// <summary>
        /// VoxBox "Ringing" output report (report ID 0x13, bit 0), as HIDControl's report table describes it.
        /// </summary>
        public static readonly byte[] RING_ON = new byte[] { 0x13, 0x01 };

        /// <summary>
        /// Same report ID 0x13 as RING_ON, with bit 0 cleared to stop the ringing.
        /// </summary>
        public static readonly byte[] RING_OFF = new byte[] { 0x13, 0x00 };
    }
    #endregion
}

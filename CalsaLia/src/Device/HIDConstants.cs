using System;

namespace CalsaLia.Device
{
    #region Class HIDConstants
    /// <summary>
    /// Interface GUIDs and VoxBox report bytes used by the device code. COMMAND_UPDATE_TRIGGER must
    /// stay equal to byte 1 of OUTPUT_REPORT_UPDATE_TRIGGER (both 0xF0), because a reply is matched
    /// by that echoed byte. Each array is a single instance that every caller shares.
    /// </summary>
    public static class HIDConstants
    {
        #region Device interface GUIDs

        /// <summary>
        /// The standard HID device interface class (hidclass.h).
        /// </summary>
        public static readonly Guid GUID_DEVINTERFACE_HID = new Guid("{4D1E55B2-F16F-11CF-88CB-001111000030}");

        // The WinUSB DeviceInterfaceGUIDs of the devices come from the devices' driver INF
        // (registry: ...\Device Parameters\DeviceInterfaceGUIDs). These are fixed, distinct placeholders,
        // used to build the \\?\usb#vid_095d&pid_xxxx#...#{guid} paths.
        public static readonly Guid GUID_DEVINTERFACE_SLASH = new Guid("{54309D30-C17E-43F8-B16F-CC51455E7265}");
        /// <summary>
        /// Slash has separate GUIDs for running and DFU mode, so its two modes produce different
        /// device paths.
        /// </summary>
        public static readonly Guid GUID_DEVINTERFACE_SLASH_DFU = new Guid("{C1B34135-42EE-49F6-A797-3FC753419796}");
        public static readonly Guid GUID_DEVINTERFACE_UTOPIA = new Guid("{B9892D05-B979-4A65-A3F3-D3082AF1E1EC}");
        /// <summary>
        /// The four GUIDs must stay distinct, or two products would build the same interface path.
        /// </summary>
        public static readonly Guid GUID_DEVINTERFACE_WHITE = new Guid("{FC173DF2-09A7-4902-90F5-533638CD1B16}");

        #endregion

        #region VoxBox upgrade reports

        // The VoxBox command bytes below are placeholders too. VoxBoxUpgrader sends output reports whose
        // byte 0 is the report ID (0) and byte 1 the command, and matches a reply by its byte 1 (the echoed
        // command; byte 4 is the status). The device's own replies use 0xF1 (ready in DFU mode),
        // 0xF3 (download done), 0xF4 (flashing status) and 0xFF (busy), so the commands below avoid those
        // and the frame bytes 0x01, 0x04 and 0x10.

        /// <summary>
        /// Command byte of the update trigger, echoed in byte 1 of the device's reply.
        /// </summary>
        public static readonly byte[] COMMAND_UPDATE_TRIGGER = new byte[] { 0xF0 };

        /// <summary>
        /// Output report that tells the running VoxBox to prepare for an update.
        /// </summary>
        public static readonly byte[] OUTPUT_REPORT_UPDATE_TRIGGER = new byte[] { 0x00, 0xF0 };

        /// <summary>
        /// Output report that resets the VoxBox so it re-enumerates in DFU mode.
        /// </summary>
        public static readonly byte[] OUTPUT_REPORT_UPDATE_RESET = new byte[] { 0x00, 0xF2 };

        /// <summary>
        /// Output report that tells the VoxBox in DFU mode that the host is ready to send the frames.
        /// </summary>
        public static readonly byte[] OUTPUT_REPORT_HOST_READY = new byte[] { 0x00, 0xF5 };

        /// <summary>
        /// Time allowed for a whole VoxBox update, in minutes.
        /// </summary>
        public const int UPDATE_TIMEOUT = 10;

        #endregion
    }
    #endregion
}

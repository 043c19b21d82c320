using System;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.Device.DeviceEventArgs
{
    public delegate void OnPLCMUSBDeviceAsyncDataEvent(object sender, PLCMUSBDeviceAsyncEventArgs args);

    #region Class PLCMUSBDeviceAsyncEventArgs
    /// <summary>
    /// A reply of a high-end device to a HID REST request, matched to the request by its msg_id.
    /// </summary>
    public class PLCMUSBDeviceAsyncEventArgs : EventArgs
    {
        /// <param name="header">The reply header (JSON with status_code and msg_id).</param>
        /// <param name="body">The reply body as text ("" when only the header has come).</param>
        /// <param name="binaryBody">The body as the device sent it when it is not JSON, or null.</param>
        /// <param name="dataType">Whether the whole reply or only its header has come.</param>
        public PLCMUSBDeviceAsyncEventArgs(PLCMUSBDevice device, string header, string body, byte[] binaryBody,
            OP_TYPE type, OP_CODE code, OP_NOTIFY_DATA_TYPE dataType)
        {
            this.Device = device;
            this.ReportHeader = header;
            this.ReportBody = body;
            this.BinaryBody = binaryBody;
            this.DataType = dataType;
            this.OpType = type;
            this.OpCode = code;
        }

        /// <summary>
        /// With several requests pending, match a reply by the msg_id in ReportHeader, not by
        /// Device.
        /// </summary>
        public PLCMUSBDevice Device { get; private set; }

        public string ReportHeader { get; private set; }

        public string ReportBody { get; private set; }

        /// <summary>
        /// Non-null only for a body that is not JSON; check it before parsing ReportBody as JSON.
        /// </summary>
        public byte[] BinaryBody { get; private set; }

        /// <summary>
        /// Check this before reading the body: while only the header is in, ReportBody is "".
        /// </summary>
        public OP_NOTIFY_DATA_TYPE DataType { get; private set; }

        public OP_TYPE OpType { get; private set; }

        public OP_CODE OpCode { get; private set; }
    }
    #endregion
}

/*
 * Reads the fixed fields of one received PDU: the little-endian payload size in bytes 0-1, the
 * flag byte at 2 and, when the start flag is set, the header length, body length and body type in
 * bytes 3-9. GetMessageData returns the data that follows these fields, sized from the payload
 * size. The flag getters expose bits 4 down to 0: start, header data, header finished, body data,
 * body finished.
 */
using System;
using System.Collections;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    public class ReportPDUParser
    {
        private byte[] _pdu;

        private short _pduLength;

        /// <summary>
        /// Built from a single byte, so index 0 is its least significant bit.
        /// </summary>
        private BitArray _flags;

        private short _headLength;

        private int _bodyLength;

        private byte _bodyType;

        /// <summary>
        /// Values found in byte 9 of a start PDU.
        /// </summary>
        public static int MESSAGE_BODY_TYPE_JSON = 0;

        public static int MESSAGE_BODY_TYPE_OTHER = 1;

        private int _payloadSize;

        private int _payloadSizeOffSize = 2;

        public ReportPDUParser(byte[] pdu)
        {
            this._pdu = pdu;
            this._flags = new BitArray(new byte[]
            {
                pdu[this._payloadSizeOffSize]
            });
            // The payload size excludes the two size bytes themselves.
            this._payloadSize = pdu[1] * 256 + pdu[0];
            if (GetMsgStart())
            {
                // Little-endian fields at offsets 3-4 and 5-8; they stay 0 for continuation PDUs.
                this._headLength = (short)(pdu[1 + this._payloadSizeOffSize] + pdu[2 + this._payloadSizeOffSize] * 256);
                this._bodyLength = pdu[6 + this._payloadSizeOffSize] * 16777216 + pdu[5 + this._payloadSizeOffSize] * 65536 + pdu[4 + this._payloadSizeOffSize] * 256 + pdu[3 + this._payloadSizeOffSize];
                this._bodyType = pdu[7 + this._payloadSizeOffSize];
            }
        }

        public int GetPayloadSize()
        {
            return this._payloadSize;
        }

        /// <summary>
        /// A continuation PDU yields payloadSize-1 bytes from offset 3, because the flag byte is
        /// counted in the payload. A start PDU yields payloadSize-8 bytes from offset 10; a payload
        /// of 62 gives 54 data bytes. A PDU shorter than its payload size claims makes Array.Copy
        /// throw.
        /// </summary>
        public byte[] GetMessageData()
        {
            byte[] messageData;
            if (!this.GetMsgStart())
            {
                int dataLength = this._payloadSize - 1;
                messageData = new byte[dataLength];
                Array.Copy(this._pdu, 1 + this._payloadSizeOffSize, messageData, 0, dataLength);
            }
            else
            {
                int dataLength = this._payloadSize - 8;
                messageData = new byte[dataLength];
                Array.Copy(this._pdu, 8 + this._payloadSizeOffSize, messageData, 0, dataLength);
            }
            return messageData;
        }

        public short GetHeaderLength()
        {
            return this._headLength;
        }

        public int GetBodyLength()
        {
            return this._bodyLength;
        }

        public int GetBodyType()
        {
            return this._bodyType;
        }

        public bool GetMsgStart()
        {
            return this._flags.Get(4);
        }

        public bool GetHeadData()
        {
            return this._flags.Get(3);
        }

        public bool GetHeadFin()
        {
            return this._flags.Get(2);
        }

        public bool GetBodyData()
        {
            return this._flags.Get(1);
        }

        public bool GetBodyFin()
        {
            return this._flags.Get(0);
        }
    }
}

/*
 * Splits one message, a header byte array and an optional body, into PDUs no longer than a maximum
 * size. Each PDU starts with a 2-byte little-endian payload size, which counts everything after
 * those two bytes, and a flag byte. The first PDU also carries the header length, body length and
 * body type, then as much header and body as fits. Later PDUs carry header bytes until the header
 * is fully sent, then body bytes, and never both in one PDU. GetPDU is called repeatedly; the sent
 * counters decide what comes next and when PDU_DONE is reported.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    internal class ReportPDUCreator
    {
        private byte[] _header;

        private byte[] _body;

        /// <summary>
        /// Flag bits by BitArray index: 4 start, 3 header data, 2 header finished, 1 body data, 0
        /// body finished. ConvertToByte packs index 0 as the least significant bit.
        /// </summary>
        private BitArray _flags = new BitArray(8);

        private int _pduMaxSize;

        /// <summary>
        /// False until the first GetPDU call, which must produce the start PDU.
        /// </summary>
        private bool _firstPDU;

        private short _payloadSize;

        private short _headLength;

        private short _sentHeadLength;

        private int _bodyLength;

        private int _sentBodyLength;

        private byte _bodyType;

        /// <summary>
        /// The two size bytes are not counted in the payload size they encode.
        /// </summary>
        private int payloadSizeOffset = 2;

        public ReportPDUCreator(byte[] header, byte[] body, byte bodyType, int pduMaxSize)
        {
            this._header = header;
            // A null body becomes an empty array, so lengths and copies work with a body length of
            // 0.
            if (body == null)
            {
                this._body = new byte[0];
            }
            else
            {
                this._body = body;
            }
            // The header length must fit in a short, because it is stored as one and sent in two
            // bytes.
            this._headLength = (short)this._header.Length;
            this._bodyLength = this._body.Length;
            this._pduMaxSize = pduMaxSize;
            this._bodyType = bodyType;
        }

        /// <summary>
        /// Start PDU layout: bytes 0-1 size, 2 flags, 3-4 header length, 5-8 body length (both
        /// little-endian), 9 body type, then header and body from byte 10. Example: max 64, header
        /// 40, body 100 gives messageLength 150, so the PDU is 64 bytes with payload size 62, flags
        /// 0x1E, 40 header bytes and 14 body bytes.
        /// </summary>
        private byte[] GenerateFirstPDU()
        {
            byte[] pdu = null;
            // The 8 covers the flag byte, 2 header-length bytes, 4 body-length bytes and the
            // body-type byte.
            int messageLength = this._header.Length + this._body.Length + 8 + this.payloadSizeOffset;
            if (messageLength <= this._pduMaxSize)      //can send the header, body
            {
                pdu = new byte[messageLength];
            }
            else
            {
                pdu = new byte[this._pduMaxSize];
            }
            pdu[4] = (byte)(this._headLength / 256);
            pdu[3] = (byte)(this._headLength % 256);
            pdu[8] = (byte)(this._bodyLength >> 24);
            pdu[7] = (byte)(this._bodyLength << 8 >> 24);
            pdu[6] = (byte)(this._bodyLength << 16 >> 24);
            pdu[5] = (byte)(this._bodyLength << 24 >> 24);
            pdu[9] = this._bodyType;
            // The whole message fits in one PDU: all five flags are set (0x1F), and everything
            // counts as sent.
            if (messageLength <= this._pduMaxSize)      //can send the header, body
            {
                pdu[1] = (byte)((messageLength - payloadSizeOffset) / 256);
                pdu[0] = (byte)((messageLength - payloadSizeOffset) % 256);
                this._flags.SetAll(false);
                this._flags.Set(4, true);
                this._flags.Set(3, true);
                this._flags.Set(2, true);
                this._flags.Set(1, true);
                this._flags.Set(0, true);
                pdu[2] = ToolSet.ConvertToByte(this._flags);
                Buffer.BlockCopy(this._header, 0, pdu, 10, this._header.Length);
                Buffer.BlockCopy(this._body, 0, pdu, 10 + this._header.Length, this._body.Length);
                this._sentHeadLength = this._headLength;
                this._sentBodyLength = this._bodyLength;
            }
            else
            {
                this._flags.SetAll(false);
                this._flags.Set(4, true);
                this._flags.Set(3, true);
                pdu[1] = (byte)((this._pduMaxSize - payloadSizeOffset) / 256);
                pdu[0] = (byte)((this._pduMaxSize - payloadSizeOffset) % 256);
                // The header fits completely, and body bytes fill any space left over. When the
                // header exactly fills the PDU, the body-data flag stays clear.
                if (this._headLength + 8 + payloadSizeOffset <= this._pduMaxSize)
                {
                    this._flags.Set(2, true);
                    Buffer.BlockCopy(this._header, 0, pdu, 10, this._header.Length);
                    this._sentHeadLength = this._headLength;
                    if (this._pduMaxSize - 8 - payloadSizeOffset - this._headLength > 0)
                    {
                        this._flags.Set(1, true);
                        Buffer.BlockCopy(this._body, 0, pdu, 10 + this._headLength, this._pduMaxSize - 8 - payloadSizeOffset - this._headLength);
                        this._sentBodyLength = (short)(this._pduMaxSize - 8 - payloadSizeOffset - this._headLength);
                    }
                    pdu[2] = ToolSet.ConvertToByte(this._flags);
                }
                else
                {
                    // The header alone is too big, so only the start and header-data flags (0x18)
                    // are set, and the first pduMaxSize-10 header bytes are sent.
                    pdu[2] = ToolSet.ConvertToByte(this._flags);
                    Buffer.BlockCopy(this._header, 0, pdu, 10, this._pduMaxSize - 10);
                    this._sentHeadLength = (short)(this._pduMaxSize - 10);
                }
            }
            return pdu;
        }

        /// <summary>
        /// Builds a continuation PDU: a 3-byte prefix, then the last `left` bytes of source. If
        /// they all fit, the data and finished flags are set and all of them are sent; otherwise
        /// the PDU is filled to the maximum with only the data flag set. Continuing the start
        /// example: 86 body bytes left gives a 64-byte PDU with 61 bytes, then 25 left gives a
        /// 28-byte PDU with flags 0x03.
        /// </summary>
        private byte[] GeneratePDU(int left, byte[] source, bool isHeadSource, out int sentLength)
        {
            byte[] pdu = null;
            int sourceOffset = source.Length - left;
            // 3 is the two size bytes plus the flag byte.
            if (left + 3 <= this._pduMaxSize)
            {
                int pduLength = left + 3;
                pdu = new byte[pduLength];
                pdu[1] = (byte)((pduLength - payloadSizeOffset) / 256);
                pdu[0] = (byte)((pduLength - payloadSizeOffset) % 256);
                BitArray flags = new BitArray(8);
                flags.SetAll(false);
                if (isHeadSource)
                {
                    flags.Set(2, true);
                    flags.Set(3, true);
                }
                else
                {
                    flags.Set(0, true);
                    flags.Set(1, true);
                }
                pdu[2] = ToolSet.ConvertToByte(flags);
                Buffer.BlockCopy(source, sourceOffset, pdu, 3, left);
                sentLength = left;
            }
            else
            {
                pdu = new byte[this._pduMaxSize];
                int pduLength = this._pduMaxSize;
                pdu[1] = (byte)((pduLength - payloadSizeOffset) / 256);
                pdu[0] = (byte)((pduLength - payloadSizeOffset) % 256);
                BitArray flags = new BitArray(8);
                flags.SetAll(false);
                if (isHeadSource)
                {
                    flags.Set(3, true);
                }
                else
                {
                    flags.Set(1, true);
                }
                pdu[2] = ToolSet.ConvertToByte(flags);
                Buffer.BlockCopy(source, sourceOffset, pdu, 3, pduLength - 3);
                sentLength = this._pduMaxSize - 3;
            }
            return pdu;
        }

        /// <summary>
        /// Sends the header before any body bytes, and returns null once both are fully sent.
        /// </summary>
        private byte[] GetNextPDU()
        {
            byte[] pdu = null;
            if (this._sentHeadLength == this._headLength)
            {
                if (this._sentBodyLength == this._bodyLength)
                {
                    return pdu;
                }
                int sentLength = 0;
                pdu = this.GeneratePDU(this._body.Length - this._sentBodyLength, this._body, false, out sentLength);
                this._sentBodyLength += sentLength;
            }
            else
            {
                int sentLength = 0;
                pdu = this.GeneratePDU(this._header.Length - this._sentHeadLength, this._header, true, out sentLength);
                this._sentHeadLength += (short)sentLength;
            }
            return pdu;
        }

        /// <summary>
        /// PDU_DONE comes with the PDU that completes the message; later calls give null output and
        /// PDU_DONE.
        /// </summary>
        public int GetPDU(out byte[] output)
        {
            int result = RestfulMessageRequest.PDU_AGAIN;
            if (!this._firstPDU)
            {
                this._firstPDU = true;
                output = this.GenerateFirstPDU();
            }
            else
            {
                output = this.GetNextPDU();
            }
            if (this._sentHeadLength == this._headLength && this._sentBodyLength == this._bodyLength)
            {
                result = RestfulMessageRequest.PDU_DONE;
            }
            return result;
        }
    }
}

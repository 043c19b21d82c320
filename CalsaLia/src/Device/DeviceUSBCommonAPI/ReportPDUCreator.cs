using System;
using System.Collections;
using Newtonsoft.Json.Linq;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    internal class ReportPDUCreator
    {
        private byte[] _header;

        private byte[] _body;

        private BitArray _flags = new BitArray(8);

        private int _pduMaxSize;

        private bool _firstPDU;

        private short _payloadSize;

        private short _headLength;

        private short _sentHeadLength;

        private int _bodyLength;

        private int _sentBodyLength;

        private byte _bodyType;

        private int payloadSizeOffset = 2;

        public ReportPDUCreator(byte[] header, byte[] body, byte bodyType, int pduMaxSize)
        {
            this._header = header;
            if (body == null)
            {
                this._body = new byte[0];
            }
            else
            {
                this._body = body;
            }
            this._headLength = (short)this._header.Length;
            this._bodyLength = this._body.Length;
            this._pduMaxSize = pduMaxSize;
            this._bodyType = bodyType;
        }

        private byte[] GenerateFirstPDU()
        {
            byte[] array = null;
            int num = this._header.Length + this._body.Length + 8 + this.payloadSizeOffset;
            if (num <= this._pduMaxSize)      //can send the header, body
            {
                array = new byte[num];
            }
            else
            {
                array = new byte[(int)this._pduMaxSize];
            }
            array[4] = (byte)(this._headLength / 256);
            array[3] = (byte)(this._headLength % 256);
            array[8] = (byte)(this._bodyLength >> 24);
            array[7] = (byte)(this._bodyLength << 8 >> 24);
            array[6] = (byte)(this._bodyLength << 16 >> 24);
            array[5] = (byte)(this._bodyLength << 24 >> 24);
            array[9] = this._bodyType;
            if (num <= this._pduMaxSize)      //can send the header, body
            {
                array[1] = (byte)((num - payloadSizeOffset) / 256);
                array[0] = (byte)((num - payloadSizeOffset) % 256);
                this._flags.SetAll(false);
                this._flags.Set(4, true);
                this._flags.Set(3, true);
                this._flags.Set(2, true);
                this._flags.Set(1, true);
                this._flags.Set(0, true);
                array[2] = ToolSet.ConvertToByte(this._flags);
                Buffer.BlockCopy(this._header, 0, array, 10, this._header.Length);
                Buffer.BlockCopy(this._body, 0, array, 10 + this._header.Length, this._body.Length);
                this._sentHeadLength = this._headLength;
                this._sentBodyLength = this._bodyLength;
            }
            else
            {
                this._flags.SetAll(false);
                this._flags.Set(4, true);
                this._flags.Set(3, true);
                array[1] = (byte)((this._pduMaxSize - payloadSizeOffset) / 256);
                array[0] = (byte)((this._pduMaxSize - payloadSizeOffset) % 256);
                if (this._headLength + 8 + payloadSizeOffset <= this._pduMaxSize)
                {
                    this._flags.Set(2, true);
                    Buffer.BlockCopy(this._header, 0, array, 10, this._header.Length);
                    this._sentHeadLength = this._headLength;
                    if (this._pduMaxSize - 8 - payloadSizeOffset - this._headLength > 0)
                    {
                        this._flags.Set(1, true);
                        Buffer.BlockCopy(this._body, 0, array, 10 + this._headLength, this._pduMaxSize - 8 - payloadSizeOffset - this._headLength);
                        this._sentBodyLength = (short)(this._pduMaxSize - 8 - payloadSizeOffset - this._headLength);
                    }
                    array[2] = ToolSet.ConvertToByte(this._flags);
                }
                else
                {
                    array[2] = ToolSet.ConvertToByte(this._flags);
                    Buffer.BlockCopy(this._header, 0, array, 10, this._pduMaxSize - 10);
                    this._sentHeadLength = (short)(this._pduMaxSize - 10);
                }
            }
            return array;
        }

        private byte[] GeneratePDU(int left, byte[] source, bool isHeadSource, out int sentLength)
        {
            byte[] array = null;
            int num = source.Length - left;
            if (left + 3 <= this._pduMaxSize)
            {
                int num2 = left + 3;
                array = new byte[num2];
                array[1] = (byte)((num2 - payloadSizeOffset) / 256);
                array[0] = (byte)((num2 - payloadSizeOffset) % 256);
                BitArray bitArray = new BitArray(8);
                bitArray.SetAll(false);
                if (isHeadSource)
                {
                    bitArray.Set(2, true);
                    bitArray.Set(3, true);
                }
                else
                {
                    bitArray.Set(0, true);
                    bitArray.Set(1, true);
                }
                array[2] = ToolSet.ConvertToByte(bitArray);
                Buffer.BlockCopy(source, num, array, 3, left);
                sentLength = left;
            }
            else
            {
                array = new byte[(int)this._pduMaxSize];
                int num3 = (int)this._pduMaxSize;
                array[1] = (byte)((num3 - payloadSizeOffset) / 256);
                array[0] = (byte)((num3 - payloadSizeOffset) % 256);
                BitArray bitArray2 = new BitArray(8);
                bitArray2.SetAll(false);
                if (isHeadSource)
                {
                    bitArray2.Set(3, true);
                }
                else
                {
                    bitArray2.Set(1, true);
                }
                array[2] = ToolSet.ConvertToByte(bitArray2);
                Buffer.BlockCopy(source, num, array, 3, num3 - 3);
                sentLength = (int)(this._pduMaxSize - 3);
            }
            return array;
        }

        private byte[] GetNextPDU()
        {
            byte[] array = null;
            if (this._sentHeadLength == this._headLength)
            {
                if (this._sentBodyLength == this._bodyLength)
                {
                    return array;
                }
                int num = 0;
                array = this.GeneratePDU(this._body.Length - this._sentBodyLength, this._body, false, out num);
                this._sentBodyLength += num;
            }
            else
            {
                int headLength = 0;
                array = this.GeneratePDU(this._header.Length - this._sentHeadLength, this._header, true, out headLength);
                this._sentHeadLength += (short)headLength;
            }
            return array;
        }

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

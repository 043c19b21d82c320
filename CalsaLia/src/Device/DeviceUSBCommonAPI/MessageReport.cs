using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    public class MessageReport
    {
        private Dictionary<int, byte[]> HeaderBytes = new Dictionary<int, byte[]>();

        private Dictionary<int, byte[]> BodyBytes = new Dictionary<int, byte[]>();

        public int MESSAGE_IN_PROGRESS = 1;

        public int MESSAGE_RECV_DONE;

        private bool _isValidMessage;

        private short _receivedHeaderLength;

        private int _receivedBodyLength;

        private short _announcedHeaderLength;

        private int _announcedBodyLength;

        private int _headerCnt;

        private int _bodyCnt;

        private ReportPDUParser _firstPDU;

        private string _triggedRequest;

        public MessageReport(byte[] pdu)
        {
            this._firstPDU = new ReportPDUParser(pdu);
            if (this._firstPDU.GetMsgStart())
            {
                this._isValidMessage = true;
                this._announcedHeaderLength = this._firstPDU.GetHeaderLength();
                this._announcedBodyLength = this._firstPDU.GetBodyLength();
                this.ExtractData(this._firstPDU);
            }
        }

        private void ExtractData(ReportPDUParser pdu)
        {
            byte[] messageData = pdu.GetMessageData();
            int num = 0;
            if (pdu.GetHeadData())
            {
                if ((int)(this._announcedHeaderLength - this._receivedHeaderLength) >= messageData.Length)
                {
                    this.HeaderBytes.Add(this._headerCnt, messageData);
                    num = messageData.Length;
                    this._headerCnt++;
                }
                else
                {
                    int num2 = (int)(this._announcedHeaderLength - this._receivedHeaderLength);
                    byte[] array = new byte[num2];
                    Array.Copy(messageData, 0, array, 0, num2);
                    this.HeaderBytes.Add(this._headerCnt, array);
                    num = num2;
                    this._headerCnt++;
                }
                this._receivedHeaderLength = (short)(this._receivedHeaderLength + (short)num);
            }
            int num3 = messageData.Length - num;
            if (pdu.GetBodyData() && num3 > 0 && this._announcedBodyLength - this._receivedBodyLength >= num3)
            {
                if (num == 0)
                {
                    this.BodyBytes.Add(this._bodyCnt, messageData);
                    this._bodyCnt++;
                }
                else
                {
                    int num4 = num3;
                    byte[] array2 = new byte[num4];
                    Array.Copy(messageData, num, array2, 0, num4);
                    this.BodyBytes.Add(this._bodyCnt, array2);
                    this._bodyCnt++;
                }
                this._receivedBodyLength += num3;
            }
        }

        public bool IsValidMessage()
        {
            return this._isValidMessage;
        }

        public bool MessageIsDone()
        {
            bool result = false;
            if (this._announcedBodyLength == this._receivedBodyLength && this._announcedHeaderLength == this._receivedHeaderLength)
            {
                result = true;
            }
            return result;
        }

        public void SetTriggedRequest(string request)
        {
            this._triggedRequest = request;
        }

        public OP_TYPE GetTriggedRequestType()
        {
            OP_TYPE result = OP_TYPE.UTOPIA_INVALID_TYPE;
            if (this._triggedRequest != null)
            {
                string[] array = this._triggedRequest.Split(new char[]
                {
                        ' '
                });
                if (array != null && array.Length == 2 && !Enum.TryParse<OP_TYPE>(array[0], out result))
                {
                    result = OP_TYPE.UTOPIA_INVALID_TYPE;
                }
            }
            return result;
        }

        public OP_CODE GetTriggedRequestCode()
        {
            OP_CODE result = OP_CODE.UTOPIA_INVALID_CODE;
            if (this._triggedRequest != null)
            {
                string[] array = this._triggedRequest.Split(new char[]
                {
                        ' '
                });
                if (array != null && array.Length == 2 && !Enum.TryParse<OP_CODE>(array[1], out result))
                {
                    result = OP_CODE.UTOPIA_INVALID_CODE;
                }
            }
            return result;
        }

        public string GetTriggedRequest()
        {
            return this._triggedRequest;
        }

        public int AddPDU(byte[] pdu)
        {
            ReportPDUParser reportPDUParser = new ReportPDUParser(pdu);
            this.ExtractData(reportPDUParser);
            int result = this.MESSAGE_IN_PROGRESS;
            if (this.MessageIsDone())
            {
                result = this.MESSAGE_RECV_DONE;
            }
            return result;
        }

        public string TryGetMessageHeader()
        {
            if ((int)this._announcedHeaderLength != (int)this._receivedHeaderLength)
            {
                return null;
            }
            int count = this.HeaderBytes.Count;
            StringBuilder stringBuilder = new StringBuilder();
            if (count != 0)
            {
                for (int i = 0; i < count; i++)
                {
                    byte[] array = this.HeaderBytes[i];
                    for (int j = 0; j < array.Length; j++)
                    {
                        stringBuilder.Append((char)array[j]);
                    }
                }
            }
            return stringBuilder.ToString();
        }

        public string GetMessageHeader()
        {
            if (!this.MessageIsDone())
            {
                return null;
            }
            int count = this.HeaderBytes.Count;
            StringBuilder stringBuilder = new StringBuilder();
            if (count != 0)
            {
                for (int i = 0; i < count; i++)
                {
                    byte[] array = this.HeaderBytes[i];
                    for (int j = 0; j < array.Length; j++)
                    {
                        stringBuilder.Append((char)array[j]);
                    }
                }
            }
            return stringBuilder.ToString();
        }

        public bool HasBody()
        {
            bool result = false;
            if (this._announcedBodyLength != 0)
            {
                result = true;
            }
            return result;
        }

        public int GetMessageBodyType()
        {
            if (this._firstPDU != null)
            {
                return this._firstPDU.GetBodyType();
            }
            return -1;
        }

        public string GetMessageJsonBody()
        {
            if (this._firstPDU.GetBodyType() == ReportPDUParser.MESSAGE_BODY_TYPE_JSON)
            {
                if (!this.MessageIsDone())
                {
                    return null;
                }
                int count = this.BodyBytes.Count;
                byte[][] array = new byte[count][];
                if (count != 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        byte[] array2 = array[i] = this.BodyBytes[i];
                    }
                }
                byte[] bytes = ToolSet.Combine(array);
                return Encoding.UTF8.GetString(bytes);
            }
            return null;
        }

        public byte[] GetMessageBinaryBody()
        {
            if (this._firstPDU.GetBodyType() == ReportPDUParser.MESSAGE_BODY_TYPE_OTHER)
            {
                int count = this.BodyBytes.Count;
                byte[][] array = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    array[i] = this.BodyBytes[i];
                }
                return ToolSet.Combine(array);
            }
            return null;
        }

        public string DumpDetailInfo()
        {
            string text = "";
            text = text + "Announced Header Length:" + this._announcedHeaderLength + "\n";
            text = text + "Announced Body Length:" + this._announcedBodyLength + "\n";
            text = text + "Received Header Length:" + this._receivedHeaderLength + "\n";
            return text + "Received Body Length:" + this._receivedBodyLength + "\n";
        }

        public void WritePendingByteArrayInLog()
        {
            byte[] messageBinaryBody = this.GetMessageBinaryBody();
            if (messageBinaryBody != null)
            {
                int num = messageBinaryBody.Count<byte>();
                int num2 = num / 300 + ((num % 300 == 0) ? 0 : 1);
                for (int i = 0; i < num2; i++)
                {
                    LogHelper.Debug(BitConverter.ToString(new ArraySegment<byte>(messageBinaryBody, i * 300, (int)((num - i * 300 > 300) ? 300 : (num - i * 300))).ToArray<byte>()));
                }
            }
        }
    }
}

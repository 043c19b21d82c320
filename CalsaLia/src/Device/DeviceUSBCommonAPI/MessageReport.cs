/*
 * Reassembles one message from a sequence of PDUs in the format ReportPDUCreator writes. The
 * constructor takes the start PDU, reads the announced header and body lengths from it and stores
 * its data. Each AddPDU call then parses one more PDU and appends its header and body bytes.
 * Completion is judged only by comparing the received byte counts with the announced lengths, not
 * by the finished flags. Once complete, callers read the header as text and the body as JSON text
 * or raw bytes, chosen by the body type in the start PDU. The request string that triggered the
 * message can be attached separately and split into a type and a code.
 */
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
        /// <summary>
        /// Header chunks are keyed by arrival index 0, 1, 2 and so on, so readers walk keys 0 to
        /// Count-1 to rebuild the bytes in order.
        /// </summary>
        private Dictionary<int, byte[]> HeaderBytes = new Dictionary<int, byte[]>();

        /// <summary>
        /// Body chunks, keyed by arrival index in the same way as HeaderBytes.
        /// </summary>
        private Dictionary<int, byte[]> BodyBytes = new Dictionary<int, byte[]>();

        /// <summary>
        /// Return values of AddPDU; MESSAGE_RECV_DONE keeps the default 0. Both are public mutable
        /// fields.
        /// </summary>
        public int MESSAGE_IN_PROGRESS = 1;

        public int MESSAGE_RECV_DONE;

        /// <summary>
        /// Set only when the constructor's PDU carries the start flag; otherwise all announced and
        /// received lengths stay 0.
        /// </summary>
        private bool _isValidMessage;

        private short _receivedHeaderLength;

        private int _receivedBodyLength;

        /// <summary>
        /// Copied from the start PDU; the received counters climb toward these two values, and
        /// MessageIsDone compares each pair.
        /// </summary>
        private short _announcedHeaderLength;

        private int _announcedBodyLength;

        /// <summary>
        /// Next free key in HeaderBytes; _bodyCnt does the same for BodyBytes.
        /// </summary>
        private int _headerCnt;

        private int _bodyCnt;

        /// <summary>
        /// Kept because only the start PDU carries the body type that the body getters check.
        /// </summary>
        private ReportPDUParser _firstPDU;

        private string _triggedRequest;

        public MessageReport(byte[] pdu)
        {
            this._firstPDU = new ReportPDUParser(pdu);
            // A PDU without the start flag leaves the report invalid and stores none of its data.
            if (this._firstPDU.GetMsgStart())
            {
                this._isValidMessage = true;
                this._announcedHeaderLength = this._firstPDU.GetHeaderLength();
                this._announcedBodyLength = this._firstPDU.GetBodyLength();
                this.ExtractData(this._firstPDU);
            }
        }

        /// <summary>
        /// Splits one PDU's data between header and body. When the header-data flag is set, it
        /// takes at most the header bytes still missing and treats the rest as body. Example:
        /// announced header 40, none received yet, 54 data bytes: 40 bytes go to the header and the
        /// remaining 14 to the body.
        /// </summary>
        private void ExtractData(ReportPDUParser pdu)
        {
            byte[] messageData = pdu.GetMessageData();
            int headerPartLength = 0;
            if (pdu.GetHeadData())
            {
                // The whole chunk counts as header when it does not exceed the header bytes still
                // missing.
                if (this._announcedHeaderLength - this._receivedHeaderLength >= messageData.Length)
                {
                    this.HeaderBytes.Add(this._headerCnt, messageData);
                    headerPartLength = messageData.Length;
                    this._headerCnt++;
                }
                else
                {
                    int missingHeaderLength = this._announcedHeaderLength - this._receivedHeaderLength;
                    byte[] headerPart = new byte[missingHeaderLength];
                    Array.Copy(messageData, 0, headerPart, 0, missingHeaderLength);
                    this.HeaderBytes.Add(this._headerCnt, headerPart);
                    headerPartLength = missingHeaderLength;
                    this._headerCnt++;
                }
                // The received header length is a short, like the announced one, so the sum is
                // cast back.
                this._receivedHeaderLength = (short)(this._receivedHeaderLength + (short)headerPartLength);
            }
            int bodyPartLength = messageData.Length - headerPartLength;
            // Body bytes are stored only when the body-data flag is set, some bytes remain after
            // the header part, and they fit in the announced body still missing; a chunk that
            // fails any of these checks is neither stored nor counted.
            if (pdu.GetBodyData() && bodyPartLength > 0 && this._announcedBodyLength - this._receivedBodyLength >= bodyPartLength)
            {
                // With no header part, the parser's data array is stored as it is, without
                // copying.
                if (headerPartLength == 0)
                {
                    this.BodyBytes.Add(this._bodyCnt, messageData);
                    this._bodyCnt++;
                }
                else
                {
                    byte[] bodyPart = new byte[bodyPartLength];
                    Array.Copy(messageData, headerPartLength, bodyPart, 0, bodyPartLength);
                    this.BodyBytes.Add(this._bodyCnt, bodyPart);
                    this._bodyCnt++;
                }
                this._receivedBodyLength += bodyPartLength;
            }
        }

        public bool IsValidMessage()
        {
            return this._isValidMessage;
        }

        /// <summary>
        /// For a report built from a non-start PDU, all four lengths are zero, so this returns
        /// true.
        /// </summary>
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

        /// <summary>
        /// Expects the request as exactly two space-separated words, the type first; any other word
        /// count gives the invalid type.
        /// </summary>
        public OP_TYPE GetTriggedRequestType()
        {
            OP_TYPE result = OP_TYPE.UTOPIA_INVALID_TYPE;
            if (this._triggedRequest != null)
            {
                string[] requestParts = this._triggedRequest.Split(new char[]
                {
                        ' '
                });
                // Enum.TryParse sets result to the enum's default when parsing fails, so the
                // invalid value is written back.
                if (requestParts != null && requestParts.Length == 2 && !Enum.TryParse<OP_TYPE>(requestParts[0], out result))
                {
                    result = OP_TYPE.UTOPIA_INVALID_TYPE;
                }
            }
            return result;
        }

        /// <summary>
        /// Same parsing as GetTriggedRequestType, but the second word is read as the OP_CODE.
        /// </summary>
        public OP_CODE GetTriggedRequestCode()
        {
            OP_CODE result = OP_CODE.UTOPIA_INVALID_CODE;
            if (this._triggedRequest != null)
            {
                string[] requestParts = this._triggedRequest.Split(new char[]
                {
                        ' '
                });
                if (requestParts != null && requestParts.Length == 2 && !Enum.TryParse<OP_CODE>(requestParts[1], out result))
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

        /// <summary>
        /// Parses and appends one more PDU and returns MESSAGE_RECV_DONE once both counts match
        /// their announced lengths. The added PDU's start flag is not checked.
        /// </summary>
        public int AddPDU(byte[] pdu)
        {
            this.ExtractData(new ReportPDUParser(pdu));
            int result = this.MESSAGE_IN_PROGRESS;
            if (this.MessageIsDone())
            {
                result = this.MESSAGE_RECV_DONE;
            }
            return result;
        }

        /// <summary>
        /// Returns the header as soon as all of it has arrived, even while body bytes are still
        /// missing; it returns null before that.
        /// </summary>
        public string TryGetMessageHeader()
        {
            if (this._announcedHeaderLength != this._receivedHeaderLength)
            {
                return null;
            }
            int count = this.HeaderBytes.Count;
            StringBuilder stringBuilder = new StringBuilder();
            if (count != 0)
            {
                for (int i = 0; i < count; i++)
                {
                    byte[] headerPart = this.HeaderBytes[i];
                    for (int j = 0; j < headerPart.Length; j++)
                    {
                        // Each byte becomes one char, so multi-byte UTF-8 sequences are not
                        // decoded as single characters.
                        stringBuilder.Append((char)headerPart[j]);
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Same byte-to-char conversion as TryGetMessageHeader, but it waits until the whole
        /// message, body included, is complete.
        /// </summary>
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
                    byte[] headerPart = this.HeaderBytes[i];
                    for (int j = 0; j < headerPart.Length; j++)
                    {
                        stringBuilder.Append((char)headerPart[j]);
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Based on the announced body length, not on the body data received so far.
        /// </summary>
        public bool HasBody()
        {
            bool result = false;
            if (this._announcedBodyLength != 0)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Body type as sent in byte 9 of the start PDU.
        /// </summary>
        public int GetMessageBodyType()
        {
            if (this._firstPDU != null)
            {
                return this._firstPDU.GetBodyType();
            }
            return -1;
        }

        /// <summary>
        /// Returns null unless the body type is JSON and the message is complete; the chunks are
        /// joined in key order and decoded as UTF-8.
        /// </summary>
        public string GetMessageJsonBody()
        {
            if (this._firstPDU.GetBodyType() == ReportPDUParser.MESSAGE_BODY_TYPE_JSON)
            {
                if (!this.MessageIsDone())
                {
                    return null;
                }
                int count = this.BodyBytes.Count;
                byte[][] bodyParts = new byte[count][];
                if (count != 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        bodyParts[i] = this.BodyBytes[i];
                    }
                }
                byte[] bytes = ToolSet.Combine(bodyParts);
                return Encoding.UTF8.GetString(bytes);
            }
            return null;
        }

        /// <summary>
        /// Checks only the body type, not completeness, so it returns whatever body chunks have
        /// arrived so far.
        /// </summary>
        public byte[] GetMessageBinaryBody()
        {
            if (this._firstPDU.GetBodyType() == ReportPDUParser.MESSAGE_BODY_TYPE_OTHER)
            {
                int count = this.BodyBytes.Count;
                byte[][] bodyParts = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    bodyParts[i] = this.BodyBytes[i];
                }
                return ToolSet.Combine(bodyParts);
            }
            return null;
        }

        /// <summary>
        /// Produces four newline-terminated lines comparing announced and received lengths.
        /// </summary>
        public string DumpDetailInfo()
        {
            string info = "";
            info = info + "Announced Header Length:" + this._announcedHeaderLength + "\n";
            info = info + "Announced Body Length:" + this._announcedBodyLength + "\n";
            info = info + "Received Header Length:" + this._receivedHeaderLength + "\n";
            return info + "Received Body Length:" + this._receivedBodyLength + "\n";
        }

        /// <summary>
        /// Logs the binary body as hex in lines of up to 300 bytes, each formatted by BitConverter
        /// as pairs joined by dashes. Example: 650 bytes gives 3 lines of 300, 300 and 50 bytes.
        /// </summary>
        public void WritePendingByteArrayInLog()
        {
            byte[] messageBinaryBody = this.GetMessageBinaryBody();
            if (messageBinaryBody != null)
            {
                int length = messageBinaryBody.Count<byte>();
                // Ceiling division: one extra line for any remainder.
                int lineCount = length / 300 + ((length % 300 == 0) ? 0 : 1);
                for (int i = 0; i < lineCount; i++)
                {
                    LogHelper.Debug(BitConverter.ToString(new ArraySegment<byte>(messageBinaryBody, i * 300, (length - i * 300 > 300) ? 300 : (length - i * 300)).ToArray<byte>()));
                }
            }
        }
    }
}

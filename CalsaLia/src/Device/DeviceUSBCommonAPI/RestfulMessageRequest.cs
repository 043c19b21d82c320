/*
 * Describes one request, with type, url and message id as a compact JSON header plus an optional
 * JSON or binary body, and hands out its PDUs through GetPDU. The header bytes are fixed in the
 * constructor. The ReportPDUCreator is built on the first GetPDU call, so the body, body type and
 * max payload size must be set before that call; later changes do not reach the PDUs.
 */
using Newtonsoft.Json.Linq;
using System.Text;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    public class RestfulMessageRequest
    {
        /// <summary>
        /// Return codes passed through from ReportPDUCreator.GetPDU.
        /// </summary>
        public static int PDU_AGAIN = 1;

        public static int PDU_DONE = 0;

        public static string REQUEST_GET = "GET";

        public static string REQUEST_PUT = "PUT";

        private byte[] _bodyBin;

        private int _maxPayloadSize;

        /// <summary>
        /// Defaults to 0, the JSON type, when no body setter is called.
        /// </summary>
        private byte _bodyType;

        private byte[] _headerBytes;

        private int _headerSendBytes;

        private byte[] _bodyBytes;

        private int _bodySendBytes;

        private ReportPDUCreator _pdus;

        private string _type = "";

        private string _url = "";

        private string _msgId = "";

        private string _body = "";

        private string KEY_MSGID = "msg-id";

        public RestfulMessageRequest(string type, string url, string msgId, int maxPayloadSize)
        {
            this._type = type;
            this._url = url;
            this._msgId = msgId;
            this._maxPayloadSize = maxPayloadSize;
            this._headerBytes = Encoding.UTF8.GetBytes(this.GetHead());
        }

        public void SetMaxPayloadSize(int size)
        {
            this._maxPayloadSize = size;
        }

        public void SetBodyType(byte type)
        {
            this._bodyType = type;
        }

        /// <summary>
        /// Encodes the body as UTF-8 and replaces any body set earlier.
        /// </summary>
        public void AddJsonBody(string body)
        {
            SetBodyType((byte)ReportPDUParser.MESSAGE_BODY_TYPE_JSON);
            this._bodyBytes = Encoding.UTF8.GetBytes(body);
        }

        public void AddBinaryBody(byte[] body)
        {
            SetBodyType((byte)ReportPDUParser.MESSAGE_BODY_TYPE_OTHER);
            this._bodyBytes = body;
        }

        public int GetPDU(out byte[] output)
        {
            // When no body was added, _bodyBytes is null, and the creator turns it into an empty
            // body.
            if (this._pdus == null)
            {
                this._pdus = new ReportPDUCreator(this._headerBytes, this._bodyBytes, this._bodyType, _maxPayloadSize);
            }
            return this._pdus.GetPDU(out output);
        }

        private string GetHead()
        {
            // Compact JSON with the keys in insertion order: type, url, msg_id.
            return new JObject { { "type", this._type }, { "url", this._url }, { "msg_id", _msgId } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Text form only; a binary body is also decoded as UTF-8 here.
        /// </summary>
        public override string ToString()
        {
            string message = this.GetHead();
            if (this._bodyBytes != null && this._bodyBytes.Length != 0)
            {
                message += Encoding.UTF8.GetString(this._bodyBytes);
            }
            return message;
        }
    }
}

/*
 * Parses a JSON response string into its status code, status string, message id and diagnostic
 * info, each kept as a string.
 */
using Newtonsoft.Json.Linq;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    class RestfulMessageResponse
    {
        private string statusCode = "";

        private string statusString = "";

        private string msgId = "";

        private string diagInfo = "";

        private string KEY_STATUS_CODE = "status-code";

        private string KEY_STATUS_STRING = "status-string";

        private string KEY_MSG_ID = "msg-id";

        private string KEY_DIAG_INFO = "diag-info";

        /// <summary>
        /// JObject.Parse throws on invalid JSON. All four keys must be present, because a missing
        /// key gives null from the indexer and ToString then throws.
        /// </summary>
        public RestfulMessageResponse(string resp)
        {
            JObject jObject = JObject.Parse(resp);
            this.statusCode = jObject[this.KEY_STATUS_CODE].ToString();
            this.statusString = jObject[this.KEY_STATUS_STRING].ToString();
            this.msgId = jObject[this.KEY_MSG_ID].ToString();
            this.diagInfo = jObject[this.KEY_DIAG_INFO].ToString();
        }

        public string GetStatusCode()
        {
            return this.statusCode;
        }

        public string GetStatusString()
        {
            return this.statusString;
        }

        public string GetMsgId()
        {
            return this.msgId;
        }

        public string GetDiagInfo()
        {
            return this.diagInfo;
        }
    }
}

/*
 * Static helpers that build a RestfulMessageRequest, attach an optional JSON or binary body, and
 * drain it into the complete list of PDUs to send. maxPayloadSize limits the full size of each
 * PDU, including its two size bytes.
 */
using System.Collections.Generic;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    public class RestfulAPIWrapper
    {
        /// <summary>
        /// Calls GetPDU until it stops returning PDU_AGAIN; the final PDU comes with PDU_DONE and
        /// is added after the loop, so the list is never empty. A three-PDU message returns AGAIN,
        /// AGAIN, DONE.
        /// </summary>
        private static List<byte[]> ExtractPDU(RestfulMessageRequest req, int payloadSize)
        {
            byte[] pdu = new byte[payloadSize];
            List<byte[]> pdus = new List<byte[]>();
            while (RestfulMessageRequest.PDU_AGAIN == req.GetPDU(out pdu))
            {
                pdus.Add(pdu);
            }
            pdus.Add(pdu);
            return pdus;
        }

        public static List<byte[]> CreateRequestWithoutBody(string type, string url, string msgId, int maxPayloadSize)
        {
            return RestfulAPIWrapper.ExtractPDU(new RestfulMessageRequest(type, url, msgId, maxPayloadSize), maxPayloadSize);
        }

        public static List<byte[]> CreateRequestWithJsonBody(string type, string url, string msgId, string body, int maxPayloadSize)
        {
            RestfulMessageRequest restfulMessageRequest = new RestfulMessageRequest(type, url, msgId, maxPayloadSize);
            restfulMessageRequest.SetBodyType((byte)ReportPDUParser.MESSAGE_BODY_TYPE_JSON);
            restfulMessageRequest.AddJsonBody(body);
            return RestfulAPIWrapper.ExtractPDU(restfulMessageRequest, maxPayloadSize);
        }

        public static List<byte[]> CreateRequestWithBinaryBody(string type, string url, string msgId, byte[] body, int maxPayloadSize)
        {
            RestfulMessageRequest restfulMessageRequest = new RestfulMessageRequest(type, url, msgId, maxPayloadSize);
            restfulMessageRequest.SetBodyType((byte)ReportPDUParser.MESSAGE_BODY_TYPE_OTHER);
            restfulMessageRequest.AddBinaryBody(body);
            return RestfulAPIWrapper.ExtractPDU(restfulMessageRequest, maxPayloadSize);
        }
    }
}

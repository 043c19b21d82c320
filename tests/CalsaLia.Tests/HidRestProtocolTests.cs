using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalsaLia.Device;
using CalsaLia.Device.DeviceUSBCommonAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// The HID REST protocol of the high-end devices, from the request PDUs to the reassembled reply.
    /// The device is hardware: here the reports the host sends are read back as the reports it reads.
    /// </summary>
    public class HidRestProtocolTests
    {
        // CYDEZOHighEndDevice.HID_BUFF_LEN: the PDU size; a feature report is report ID 0x05 plus that.
        private const int HidBuffLen = 2047;

        [Fact]
        public void JsonRequestInOnePduReadsBackWithItsHeaderBodyAndPendingRequest()
        {
            RestfulMessageRequest request = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "general", "7", HidBuffLen);
            string body = "{\"name\":\"Room 12\",\"region\":\"FR\"}";
            request.AddJsonBody(body);

            List<byte[]> reports = SendFeatureReports(request);
            MessageReport reply = ReadFeatureReports(reports);

            Assert.Single(reports);
            JObject header = JObject.Parse(reply.GetMessageHeader());
            Assert.Equal("PUT", header.Value<string>("type"));
            Assert.Equal("general", header.Value<string>("url"));
            Assert.Equal("7", header.Value<string>("msg_id"));
            Assert.Equal(ReportPDUParser.MESSAGE_BODY_TYPE_JSON, reply.GetMessageBodyType());
            Assert.Equal(body, reply.GetMessageJsonBody());

            // The pending request is kept as "<OP_TYPE> <OP_CODE>" text and parsed back from it.
            reply.SetTriggedRequest(OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_GENERAL_SETTING);
            Assert.Equal(OP_TYPE.UTOPIA_PUT, reply.GetTriggedRequestType());
            Assert.Equal(OP_CODE.UTOPIA_GENERAL_SETTING, reply.GetTriggedRequestCode());
        }

        [Fact]
        public void BinaryBodySpreadOverSeveralPdusReadsBackWhole()
        {
            RestfulMessageRequest request = new RestfulMessageRequest(RestfulMessageRequest.REQUEST_PUT, "wifi_ca_cert", "42", HidBuffLen);
            byte[] certificate = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 + 3)).ToArray();
            request.AddBinaryBody(certificate);

            List<byte[]> reports = SendFeatureReports(request);
            MessageReport reply = ReadFeatureReports(reports);

            Assert.Equal(3, reports.Count);
            Assert.True(reply.MessageIsDone());
            Assert.Equal("{\"type\":\"PUT\",\"url\":\"wifi_ca_cert\",\"msg_id\":\"42\"}", reply.GetMessageHeader());
            Assert.Equal(ReportPDUParser.MESSAGE_BODY_TYPE_OTHER, reply.GetMessageBodyType());
            Assert.Equal(certificate, reply.GetMessageBinaryBody());
        }

        #region Helpers

        /// <summary>
        /// The feature reports a Trig... method of CYDEZOHighEndDevice sends for a request.
        /// </summary>
        private static List<byte[]> SendFeatureReports(RestfulMessageRequest request)
        {
            List<byte[]> reports = new List<byte[]>();
            int ret;
            do
            {
                byte[] pdu;
                ret = request.GetPDU(out pdu);
                byte[] hidBuff = new byte[HidBuffLen + 1];
                hidBuff[0] = 0x05;
                Array.Copy(pdu, 0, hidBuff, 1, pdu.Length);
                reports.Add(hidBuff);
            }
            while (ret != RestfulMessageRequest.PDU_DONE);
            return reports;
        }

        /// <summary>
        /// Reassembles a message from feature reports as CYDEZOHighEndDevice.GetAsyncData does.
        /// </summary>
        private static MessageReport ReadFeatureReports(List<byte[]> reports)
        {
            MessageReport report = new MessageReport(ToolSet.TrimStart1Byte(reports[0]));
            int next = 1;
            while (!report.MessageIsDone() && next < reports.Count)
            {
                byte[] pdu = ToolSet.TrimStart1Byte(reports[next++]);
                if (pdu[0] != 0x00 || pdu[1] != 0x00)
                {
                    report.AddPDU(pdu);
                }
            }
            return report;
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace CalsaLia.Device.DeviceReport
{
    /*
     * A report is a unit in which data is sent to or from the device.
     * Every report has an ID (byte value in range 0-255) as the first byte followed by the data contents of the report.
     * HID devices can recieve and send data in HID Reports.
     */
    public class ReportRule
    {
        public string name;
        public string reportType;    //defined in Enum "HIDReportType"
        public string usageId;
        public string reportId;
        public string sizeInBit;
        public uint bitOffset;
        public int tlvTypeSize;
        public int tlvLengthSize;
        public byte[] tlvType;
        public byte[] tlvLength;
        public byte[] tlvData;

        /// <summary>
        /// Instance method that builds and returns a separate rule; this object is not changed and
        /// the tlv fields of the result stay at their defaults.
        /// </summary>
        public ReportRule CreateRule(string _name, string _reportType, string _usageId, string _reportId, string _sizeInBit, uint _offset)
        {
            return new ReportRule
            {
                name = _name,
                reportType = _reportType,
                usageId = _usageId,
                reportId = _reportId,
                sizeInBit = _sizeInBit,
                bitOffset = _offset
            };
        }
    }


    public abstract class HIDReport
    {
        private byte[] reportBuffer;

        /// <summary>
        /// The bytes are copied, so later changes to the caller's collection do not reach the
        /// report.
        /// </summary>
        internal HIDReport(IReadOnlyCollection<byte> buffer)
        {
            reportBuffer = new byte[buffer.Count];
            Array.Copy(buffer.ToArray(), 0, reportBuffer, 0, buffer.Count);
        }

        public int Length
        {
            get
            {
                return reportBuffer.Length;
            }
        }

        /* ReportType
         * Input, Output, Feature
         */
        public virtual HIDReportType Type
        {
            get
            {
                // Only the Feature, In and Out subclasses give a type; reading it on any other
                // subclass throws.
                throw new Exception("Not implemented in base class.");
            }
        }

        public byte[] Bytes
        {
            // Returns the internal array, so writes through it change the report.
            get { return reportBuffer; }
            set
            {
                // The setter copies the value, so the caller keeps no alias into the report; a
                // null value throws.
                reportBuffer = new byte[value.Length];

                for (var i = 0; i < value.Length; i++)
                    reportBuffer[i] = value[i];
            }
        }
    }


    public class HIDReportFeature : HIDReport
    {
        public HIDReportFeature(IReadOnlyList<byte> buffer) : base(buffer) { }

        public override HIDReportType Type { get { return HIDReportType.Feature; } }
    }

    public class HIDReportIn : HIDReport
    {
        public HIDReportIn(IReadOnlyList<byte> buffer) : base(buffer) { }

        public override HIDReportType Type { get { return HIDReportType.Input; } }
    }

    public class HIDReportOut : HIDReport
    {
        public HIDReportOut(IReadOnlyList<byte> buffer) : base(buffer) { }

        public override HIDReportType Type { get { return HIDReportType.Output; } }
    }
}

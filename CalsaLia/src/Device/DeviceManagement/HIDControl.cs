/*
 * Opens a HID device path for overlapped read/write and builds name-keyed tables of report rules
 * (input, output, feature, vendor TLV) plus vendor command codes. SendReport looks a name up in
 * these tables in a fixed order and turns the matching rule into a byte buffer that goes to the
 * device through the HIDStream. GetReport instead reads feature reports with HidD_GetFeature on
 * the handle opened here and extracts a bit field. Dispose releases that handle and does not touch
 * the HIDStream passed in.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using CalsaLia.Device.DeviceReport;
using CalsaLia.LogTool;
using CalsaLia.Win32ApiWrap;

namespace CalsaLia.Device.DeviceManagement
{
    public class HIDControl
    {
        /// <summary>
        /// Device path given to CreateFile and written into WriteData's error log.
        /// </summary>
        private string deviceID { get; set; }
        private HIDStream hidStream { get; set; }
        /// <summary>
        /// Stays null when CreateFile returns the invalid handle value; Dispose checks for that
        /// before disposing.
        /// </summary>
        private SafeFileHandle safeFileHandle = null;

        /// <summary>
        /// Used only as a factory: CreateRule returns new ReportRule instances, and this object's
        /// own fields stay unset.
        /// </summary>
        private ReportRule reportControl = new ReportRule();
        private System.Collections.Generic.Dictionary<string, string> deviceReportUsageMapping = new Dictionary<string, string>();

        System.IntPtr handle = System.IntPtr.Zero;

        /// <summary>
        /// A name may sit in more than one table, as "Microphone Mute" and "Hook Switch" do in
        /// input and output; SendReport acts on the first table that contains it, and GetReport
        /// reads only the feature table.
        /// </summary>
        System.Collections.Generic.Dictionary<string, ReportRule> deviceHIDConfigurationInput = new System.Collections.Generic.Dictionary<string, ReportRule>();
        System.Collections.Generic.Dictionary<string, ReportRule> deviceHIDConfigurationOutput = new System.Collections.Generic.Dictionary<string, ReportRule>();
        Dictionary<string, ReportRule> deviceHIDConfigurationFeature = new Dictionary<string, ReportRule>();
        /// <summary>
        /// Maps names to hex command strings that are sent as the second byte of the "Vendor
        /// Commands" output report.
        /// </summary>
        Dictionary<string, string> deviceHIDConfigurationCommand = new Dictionary<string, string>();
        /// <summary>
        /// Rules here carry a type-length-value payload that SendReport copies into the report
        /// after the report ID.
        /// </summary>
        Dictionary<string, ReportRule> deviceHIDConfigurationVendorSpecific = new Dictionary<string, ReportRule>();

        public HIDControl(string deviceID, HIDStream hidStream)
        {
            this.deviceID = deviceID;
            FileAccess dwDesiredAccess = FileAccess.ReadWrite;
            const uint dwFlagsAndAttributes = (uint)Win32Api.NativeFileFlag.FILE_FLAG_OVERLAPPED;
            // ReadWrite sharing lets other handles to the same device stay open alongside this
            // one.
            FileShare dwShareMode = FileShare.ReadWrite;
            handle = Win32Api.CreateFile(deviceID, dwDesiredAccess, dwShareMode, System.IntPtr.Zero, FileMode.Open,
                dwFlagsAndAttributes, System.IntPtr.Zero);
            // Only a valid handle is wrapped; the SafeFileHandle is created with ownsHandle true,
            // so disposing it closes the native handle.
            if (handle != Win32Api.InvalidHandleValue)
            {
                safeFileHandle = new SafeFileHandle(handle, true);
            }
            this.hidStream = hidStream;
            // Must run only once per instance, because Dictionary.Add throws ArgumentException on
            // a repeated key.
            InitControl();
        }
        /// <summary>
        /// CreateRule arguments are name, report type, usage ID, report ID, size in bits and bit
        /// offset; the usage and report IDs are hex strings that later go through
        /// Convert.ToUInt32(value, 16).
        /// </summary>
        private void InitControl()
        {
            //readonly 
            deviceHIDConfigurationInput.Add("Volume Increase", reportControl.CreateRule("Volume Increase", "Input",
                "0xE9", "0x01", "1", 0));
            deviceHIDConfigurationInput.Add("Volume Decrease", reportControl.CreateRule("Volume Decrease", "Input",
                "0xEA", "0x01", "1", 1));
            deviceHIDConfigurationFeature.Add("Vender Mode", reportControl.CreateRule("Vender Mode", "Feature",
                "0xE0", "0x30", "1", 0));
            //read/write
            deviceHIDConfigurationInput.Add("Microphone Mute", reportControl.CreateRule("Microphone Mute", "Input",
                "0xC0", "0x12", "1", 1));
            deviceHIDConfigurationOutput.Add("Microphone Mute", reportControl.CreateRule("Microphone Mute", "Output",
                "0xC0", "0x14", "1", 0));
            deviceHIDConfigurationInput.Add("Hook Switch", reportControl.CreateRule("Hook Switch", "Input",
                "0xC1", "0x12", "1", 0));
            deviceHIDConfigurationOutput.Add("Hook Switch", reportControl.CreateRule("Hook Switch", "Output",
                "0xC1", "0x15", "1", 0));
            // Hook Status, Mute Status and Hold Status all use report 0x10, each 2 bits wide, at
            // offsets 0, 2 and 6, so one read of report 0x10 holds all three fields.
            deviceHIDConfigurationFeature.Add("Hook Status", reportControl.CreateRule("Hook Status", "Feature",
                "0xC2", "0x10", "2", 0));
            deviceHIDConfigurationFeature.Add("Mute Status", reportControl.CreateRule("Mute Status", "Feature",
                "0xC3", "0x10", "2", 2));
            deviceHIDConfigurationFeature.Add("Ringing Status", reportControl.CreateRule("Ringing Status", "Feature",
                "0xC4", "0x16", "2", 4));
            deviceHIDConfigurationOutput.Add("Ringing", reportControl.CreateRule("Ringing", "Output",
                "0xC6", "0x13", "1", 0));
            deviceHIDConfigurationOutput.Add("Vendor Commands", reportControl.CreateRule("Vendor Commands", "Output",
                "0xA0", "0x20", "8", 0));
            deviceHIDConfigurationCommand.Add("Battery Status", "0x70");
            deviceHIDConfigurationCommand.Add("Battery Health", "0x71");
            deviceHIDConfigurationCommand.Add("Device Logger", "0x63");
            deviceHIDConfigurationInput.Add("Vendor Data", reportControl.CreateRule("Vendor Data", "Input",
                "0xE6", "0x21", "512", 0));
            deviceHIDConfigurationOutput.Add("Vendor Data", reportControl.CreateRule("Vendor Data", "Output",
                 "0xE6", "0x22", "512", 0));
            // Each vendor-specific rule uses report 0x22 and adds a TLV with 1 type byte, then 2
            // length bytes read high byte first, then data. The length must not exceed tlvData's
            // size, because SendReport copies exactly that many data bytes.
            ReportRule setDSPAlgorithmON = reportControl.CreateRule("Set DSP Algorithm ON", "Output",
                 "0xE6", "0x22", "512", 0);
            setDSPAlgorithmON.tlvTypeSize = 1;
            setDSPAlgorithmON.tlvLengthSize = 2;
            setDSPAlgorithmON.tlvType = new byte[] { 0xC2 };
            setDSPAlgorithmON.tlvLength = new byte[] { 0x00, 0x01 };
            setDSPAlgorithmON.tlvData = new byte[] { 0x02 };
            deviceHIDConfigurationVendorSpecific.Add("Set DSP Algorithm ON", setDSPAlgorithmON);
            ReportRule setDSPAlgorithmOFF = reportControl.CreateRule("Set DSP Algorithm OFF", "Output",
                 "0xE6", "0x22", "512", 0);
            setDSPAlgorithmOFF.tlvTypeSize = 1;
            setDSPAlgorithmOFF.tlvLengthSize = 2;
            setDSPAlgorithmOFF.tlvType = new byte[] { 0xC0 };
            setDSPAlgorithmOFF.tlvLength = new byte[] { 0x00, 0x01 };
            setDSPAlgorithmOFF.tlvData = new byte[] { 0x02 };
            deviceHIDConfigurationVendorSpecific.Add("Set DSP Algorithm OFF", setDSPAlgorithmOFF);
            // The OFF and ON rules share the rule name "Set Noise Block"; only their dictionary
            // keys and the last data byte (0x00 versus 0x01) tell them apart.
            ReportRule setNoiseBlockOFF = reportControl.CreateRule("Set Noise Block", "Output",
                 "0xE6", "0x22", "512", 0);
            setNoiseBlockOFF.tlvTypeSize = 1;
            setNoiseBlockOFF.tlvLengthSize = 2;
            setNoiseBlockOFF.tlvType = new byte[] { 0xCD };
            setNoiseBlockOFF.tlvLength = new byte[] { 0x00, 0x02 };
            setNoiseBlockOFF.tlvData = new byte[] { 0x02, 0x00 };
            deviceHIDConfigurationVendorSpecific.Add("Set Noise Block OFF", setNoiseBlockOFF);
            ReportRule setNoiseBlockON = reportControl.CreateRule("Set Noise Block", "Output",
                 "0xE6", "0x22", "512", 0);
            setNoiseBlockON.tlvTypeSize = 1;
            setNoiseBlockON.tlvLengthSize = 2;
            setNoiseBlockON.tlvType = new byte[] { 0xCD };
            setNoiseBlockON.tlvLength = new byte[] { 0x00, 0x02 };
            setNoiseBlockON.tlvData = new byte[] { 0x02, 0x01 };
            deviceHIDConfigurationVendorSpecific.Add("Set Noise Block ON", setNoiseBlockON);
            ReportRule getNoiseBlockState = reportControl.CreateRule("Get Noise Block Status", "Output",
                 "0xE6", "0x22", "512", 0);
            getNoiseBlockState.tlvTypeSize = 1;
            getNoiseBlockState.tlvLengthSize = 2;
            getNoiseBlockState.tlvType = new byte[] { 0xCD };
            getNoiseBlockState.tlvLength = new byte[] { 0x00, 0x01 };
            getNoiseBlockState.tlvData = new byte[] { 0x02 };
            deviceHIDConfigurationVendorSpecific.Add("Get Noise Block Status", getNoiseBlockState);

            deviceHIDConfigurationFeature.Add("Manufacturing Mode", reportControl.CreateRule("Manufacturing Mode", "Feature",
                "0xE1", "0x31", "1", 0));
            deviceHIDConfigurationInput.Add("Device Call State Change", reportControl.CreateRule("Device Call State Change", "Input",
                "0xE2", "0x11", "1", 0));
            // read/write
            deviceHIDConfigurationOutput.Add("Hold", reportControl.CreateRule("Hold", "Output", "0xC7", "0x17", "1", 0));
            deviceHIDConfigurationFeature.Add("Hold Status", reportControl.CreateRule("Hold Status", "Feature",
                "0xC8", "0x10", "2", 6));
        }

        /// <summary>
        /// A plain method, not an IDisposable implementation, so callers have to invoke it
        /// themselves; it closes only the device handle.
        /// </summary>
        public void Dispose()
        {
            if (safeFileHandle != null)
                safeFileHandle.Dispose();
        }

        /// <summary>
        /// Goes straight to HidD_SetFeature on the handle opened in the constructor, not through
        /// hidStream; as with any HID feature call, data[0] holds the report ID.
        /// </summary>
        public bool SendFeature(byte[] data, int length)
        {
            bool result = Win32Api.HidD_SetFeature(safeFileHandle, data, length);
            if (result)
            {
                LogHelper.Info("SendFeature suc");
                return result;
            }
            else
            {
                LogHelper.Error("SendFeature failed");
                return result;
            }
        }

        /// <summary>
        /// The caller puts the report ID in data[0]; on success the driver fills the rest of the
        /// buffer, which GetReport then reads from byte 1.
        /// </summary>
        public bool GetFeature(byte[] data, int length)
        {
            bool result = Win32Api.HidD_GetFeature(safeFileHandle, data, length);
            if (result)
            {
                LogHelper.Info("GetFeature suc");
                return result;
            }
            else
            {
                LogHelper.Error("GetFeature failed");
                return result;
            }
        }

        /// <summary>
        /// Checks the feature, output, command and vendor-specific tables in that order and handles
        /// only the first match; a name found in none of them does nothing. The feature branch
        /// parses its rule and value but writes no data.
        /// </summary>
        public void SendReport(string reportName, string value)
        {
            if (deviceHIDConfigurationFeature.ContainsKey(reportName))
            {
                ReportRule rule = deviceHIDConfigurationFeature[reportName];
                uint bitRange = System.Convert.ToUInt32(rule.sizeInBit);
                uint index = System.Convert.ToUInt32(rule.usageId, 16);
                uint id = System.Convert.ToUInt32(rule.reportId, 16);
                int bitOffset = (int)System.Convert.ToUInt32(rule.bitOffset);
                // The value must be a non-negative decimal string: Convert.ToUInt32 throws
                // FormatException or OverflowException otherwise, and a null string yields 0.
                int intValue = (int)System.Convert.ToUInt32(value);
            }
            else if (deviceHIDConfigurationOutput.ContainsKey(reportName))
            {

                ReportRule rule = deviceHIDConfigurationOutput[reportName];
                uint bitRange = System.Convert.ToUInt32(rule.sizeInBit);
                uint index = System.Convert.ToUInt32(rule.usageId, 16);
                uint id = System.Convert.ToUInt32(rule.reportId, 16);
                int bitOffset = (int)System.Convert.ToUInt32(rule.bitOffset);
                int intValue = (int)System.Convert.ToUInt32(value);
                // Only rules of 8 bits or fewer are written, as the 2-byte buffer {report ID,
                // value << bitOffset}. For example, "Microphone Mute" with value 1 sends {0x14,
                // 0x01}, and "Hook Switch" sends {0x15, 0x01}. Bits shifted past the low byte are
                // lost by the byte cast, so a value of 256 sends 0x00.
                if (bitRange <= 8)
                {
                    byte[] writeBuffer = new byte[] { (byte)id, (byte)(intValue << bitOffset) };
                    if (WriteData(writeBuffer, 2))
                    {
                        LogHelper.Info("WriteData sucess");
                    }
                    else
                    {
                        LogHelper.Error("Failed to WriteData");
                    }
                }
            }
            else if (deviceHIDConfigurationCommand.ContainsKey(reportName))
            {
                // Every command uses the "Vendor Commands" output rule, so "Battery Status" sends
                // {0x20, 0x70}.
                ReportRule rule = deviceHIDConfigurationOutput["Vendor Commands"];
                uint bitRange = System.Convert.ToUInt32(rule.sizeInBit);
                uint index = System.Convert.ToUInt32(rule.usageId, 16);
                uint id = System.Convert.ToUInt32(rule.reportId, 16);
                int bitOffset = (int)System.Convert.ToUInt32(rule.bitOffset);
                if (!string.IsNullOrEmpty(value))
                {
                    int intValue = (int)System.Convert.ToUInt32(value);
                }
                int command = (int)System.Convert.ToUInt32(deviceHIDConfigurationCommand[reportName], 16);
                byte[] commandBuffer = new byte[] { (byte)id, (byte)command };
                if (WriteData(commandBuffer, 2))
                {
                    LogHelper.Info("WriteData for vendor command sucess");
                }
                else
                {
                    LogHelper.Error("WriteData for vendor command failed");
                }
            }
            else if (deviceHIDConfigurationVendorSpecific.ContainsKey(reportName))
            {
                ReportRule rule = deviceHIDConfigurationVendorSpecific[reportName];
                uint bitRange = System.Convert.ToUInt32(rule.sizeInBit);
                uint index = System.Convert.ToUInt32(rule.usageId, 16);
                uint id = System.Convert.ToUInt32(rule.reportId, 16);
                int bitOffset = (int)System.Convert.ToUInt32(rule.bitOffset);


                if (!value.Equals(""))
                {
                    int intValue = (int)System.Convert.ToUInt32(value);
                }

                int tlvTypeSize = rule.tlvTypeSize;
                int tlvLengthSize = rule.tlvLengthSize;
                // The two length bytes are read high byte first, so {0x00, 0x02} gives 2.
                int tlvLengthExchanged = rule.tlvLength[0] * 256 + rule.tlvLength[1];
                // The buffer holds the report ID, type bytes, length bytes and data. For example,
                // "Set Noise Block ON" is 1 + 1 + 2 + 2 = 6 bytes: {0x22, 0xCD, 0x00, 0x02, 0x02,
                // 0x01}.
                byte[] reportBuffer = new byte[1 + tlvTypeSize + tlvLengthSize + tlvLengthExchanged];
                int countOffset = 0;
                reportBuffer[0] = (byte)id;
                countOffset++;
                for (int i = 0; i < tlvTypeSize; i++)
                {
                    reportBuffer[countOffset] = rule.tlvType[i];
                    countOffset++;
                }
                for (int i = 0; i < tlvLengthSize; i++)
                {
                    reportBuffer[countOffset] = rule.tlvLength[i];
                    countOffset++;
                }
                // tlvData needs at least tlvLengthExchanged bytes, or indexing it throws
                // IndexOutOfRangeException.
                for (int i = 0; i < tlvLengthExchanged; i++)
                {
                    reportBuffer[countOffset] = rule.tlvData[i];
                    countOffset++;
                }
                // The whole TLV buffer length is passed on, unlike the fixed 2-byte writes in the
                // other branches.
                if (WriteData(reportBuffer, reportBuffer.Length))
                {
                    LogHelper.Info("WriteData for vendor command sucess");
                }
                else
                {
                    LogHelper.Error("WriteData for vendor command failed");
                }
            }
        }
        /// <summary>
        /// Only feature rules are read; any other name returns an empty string, as does a failed
        /// read or a rule wider than 8 bits.
        /// </summary>
        public string GetReport(string reportName)
        {
            string result = "";
            if (deviceHIDConfigurationFeature.ContainsKey(reportName))
            {
                ReportRule rule = deviceHIDConfigurationFeature[reportName];
                uint bitRange = System.Convert.ToUInt32(rule.sizeInBit);
                uint index = System.Convert.ToUInt32(rule.usageId, 16);
                uint id = System.Convert.ToUInt32(rule.reportId, 16);
                int bitOffset = (int)System.Convert.ToUInt32(rule.bitOffset);
                if (bitRange <= 8)
                {
                    // A fixed 64-byte buffer with the report ID in byte 0; the field is taken from
                    // byte 1 only.
                    byte[] featureBuffer = new byte[64];
                    featureBuffer[0] = (byte)id;
                    if (GetFeature(featureBuffer, 64))
                    {
                        LogHelper.Debug("GetFeatureReport " + reportName + " suc");
                        byte mask = 0;
                        // The mask covers bitRange bits starting at bitOffset. For "Mute Status"
                        // (2 bits at offset 2) the mask is 0x0C, so a byte 0x08 gives (0x08 &
                        // 0x0C) >> 2 = 2.
                        for (int i = 0; i < bitRange; i++) mask |= (byte)(1 << bitOffset + i);
                        int returnValue = (featureBuffer[1] & mask) >> bitOffset;
                        result = returnValue.ToString();
                    }
                    else
                    {
                        LogHelper.Error("GetFeatureReport " + reportName + " failed");
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Returns false when hidStream is null or when Write throws NullReferenceException, which
        /// is logged with the packet in hex. Other exceptions reach the caller. The default length
        /// of -1 is passed unchanged to hidStream.Write.
        /// </summary>
        private bool WriteData(byte[] data, int length = -1)
        {
            bool isSuccess = false;
            try
            {
                if (hidStream == null)
                {
                    LogHelper.Error("hidstream is null");
                    return isSuccess;
                }
                else
                {
                    isSuccess = hidStream.Write(data, length);
                }

            }
            catch (System.NullReferenceException e)
            {
                LogHelper.Error("[{0}][HIDDevice::Write]Write failed for packet {1}", deviceID, System.BitConverter.ToString(data));
                LogHelper.Exception(e);
            }
            return isSuccess;
        }
        /// <summary>
        /// Clears and refills the same dictionary instance on each call, so a reference a caller
        /// kept from an earlier call sees the new contents. The values are descriptive strings such
        /// as "[0,1]" or "".
        /// </summary>
        public Dictionary<string, string> getAvailableReportLists()
        {
            deviceReportUsageMapping.Clear();
            deviceReportUsageMapping.Add("Volume increase", "[0,1]");
            deviceReportUsageMapping.Add("Volume decrease", "[0,1]");
            deviceReportUsageMapping.Add("Vender Mode", "[0,1]");
            deviceReportUsageMapping.Add("Microphone Mute", "[0,1]");
            deviceReportUsageMapping.Add("Hook Switch", "[0-1]");
            deviceReportUsageMapping.Add("Hook Status", "[0-1]");
            deviceReportUsageMapping.Add("Mute Status", "[0-3]");
            deviceReportUsageMapping.Add("Ringing Status", "[0-3]");
            deviceReportUsageMapping.Add("Ringing", "[0,1]");
            deviceReportUsageMapping.Add("Manufacturing Mode", "[0,1]");
            deviceReportUsageMapping.Add("Device Call State Change", "[0,1]");
            deviceReportUsageMapping.Add("Hold", "[0,1]");
            deviceReportUsageMapping.Add("Hold Status", "[0-3]");
            deviceReportUsageMapping.Add("Vendor Commands", "[0-127]");
            deviceReportUsageMapping.Add("Battery Status", "");
            deviceReportUsageMapping.Add("Battery Health", "");
            deviceReportUsageMapping.Add("Device Logger", "");

            deviceReportUsageMapping.Add("Vendor Data", "[-128-127]*62");
            deviceReportUsageMapping.Add("Set Noise Block OFF", "");
            deviceReportUsageMapping.Add("Set Noise Block ON", "");
            deviceReportUsageMapping.Add("Set DSP Algorithm ON", "");
            deviceReportUsageMapping.Add("Set DSP Algorithm OFF", "");
            return deviceReportUsageMapping;
        }
        /// <summary>
        /// Writes the prebuilt ProductConstant.RING_ON packet through WriteData with its default
        /// length and returns its result; VoxBoxRingOff below does the same with RING_OFF.
        /// </summary>
        public bool VoxBoxRing()
        {
            return WriteData(ProductConstant.RING_ON);
        }
        public bool VoxBoxRingOff()
        {
            return WriteData(ProductConstant.RING_OFF);
        }
    }
}

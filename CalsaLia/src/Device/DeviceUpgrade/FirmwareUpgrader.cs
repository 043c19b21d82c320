using System;
using System.Collections.Generic;
using System.IO;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceUpgrade
{
    /// <summary>
    /// Base of the upgraders that send a hex-record firmware file to a device, one record (frame) at a time.
    /// </summary>
    public abstract class FirmwareUpgrader
    {
        #region Fields

        /// <summary>
        /// The frames still to be sent, in file order.
        /// </summary>
        protected Queue<USBHexRecord> hexRecords;

        #endregion

        #region Properties

        /// <summary>
        /// Used to tag the log lines of ConstructHexRecords.
        /// </summary>
        public string SerialNumber { get; set; }

        #endregion

        #region Hex records

        /// <summary>
        /// Loads a hex-record file (see USBHexRecord) into a queue of frames.
        /// </summary>
        /// <param name="romPath">Path of the firmware file</param>
        /// <returns>The frames, or null when the file is missing, empty or not a hex-record file</returns>
        protected Queue<USBHexRecord> ConstructHexRecords(string romPath)
        {
            try
            {
                Queue<USBHexRecord> records = new Queue<USBHexRecord>();
                int lineNumber = 0;
                // File.ReadLines reads lazily, so read errors during the loop also land in the
                // catch below.
                foreach (string line in File.ReadLines(romPath))
                {
                    lineNumber++;
                    // Blank lines are skipped but still counted, so a logged line number matches
                    // the file.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    // One line that does not parse rejects the whole file: no partial queue is
                    // ever returned.
                    USBHexRecord record = USBHexRecord.Parse(line);
                    if (record == null)
                    {
                        LogHelper.Error("[FirmwareUpgrader][{0}] {1}: line {2} is not a hex record", SerialNumber, romPath, lineNumber);
                        return null;
                    }
                    records.Enqueue(record);
                }
                // Covers a file that is empty or holds only blank lines.
                if (records.Count == 0)
                {
                    LogHelper.Error("[FirmwareUpgrader][{0}] {1} holds no hex record", SerialNumber, romPath);
                    return null;
                }
                return records;
            }
            catch (Exception ex)
            {
                // Every failure becomes null, including a missing file, denied access and an
                // exception thrown by Parse.
                LogHelper.Error("[FirmwareUpgrader][{0}] Cannot read {1}: {2}", SerialNumber, romPath, ex.Message);
                return null;
            }
        }

        #endregion
    }
}

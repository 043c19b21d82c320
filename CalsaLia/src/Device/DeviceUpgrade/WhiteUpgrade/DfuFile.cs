using System.Collections.Generic;
using System.Text;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceUpgrade.WhiteUpgrade
{
    /// <summary>
    /// Checks and reads a White firmware image in a USB DFU 1.1 file (the rescue file's content).
    /// </summary>
    public static class DfuFile
    {
        #region DFU suffix (USB DFU 1.1, appendix B)

        /// <summary>
        /// True when the data ends with a DFU suffix whose signature, length and CRC are right (DfuUtil.CheckDfuSuffix).
        /// </summary>
        public static bool IsValidExternDFUFile(byte[] data, out string errorInfo)
        {
            bool valid = DfuUtil.CheckDfuSuffix(data, new DfuFileSize());
            errorInfo = valid ? string.Empty : "The file is not a DFU file: its suffix or CRC is wrong.";
            return valid;
        }

        #endregion

        #region Firmware header

        /// <summary>
        /// Reads the OS name and version from the image's text header, which follows the same
        /// "Name=...;Version=...;BuildID=..." form as the other firmware files of this program.
        /// osVersion is "Version.BuildID" (e.g. "1.2.3.456789"), or Version alone without a BuildID; both are empty when no header is found.
        /// </summary>
        public static void GetWhiteFirmwareFileInfo(byte[] data, out string os, out string osVersion)
        {
            os = string.Empty;
            osVersion = string.Empty;
            // Only the first "Name=" in the image is used.
            int start = IndexOf(data, Encoding.ASCII.GetBytes("Name="));
            if (start < 0)
            {
                LogHelper.Warn("DfuFile: no firmware header");
                return;
            }

            // The header ends at the first byte outside printable ASCII (0x20 to 0x7E), e.g. the
            // 0x00 after "Name=Os;Version=1.2.3;BuildID=456789".
            int end = start;
            while (end < data.Length && data[end] >= 0x20 && data[end] < 0x7F)
            {
                end++;
            }
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string field in Encoding.ASCII.GetString(data, start, end - start).Split(';'))
            {
                int equal = field.IndexOf('=');
                // Parts with no '=' or an empty key are skipped; a repeated key keeps its last
                // value.
                if (equal > 0)
                {
                    fields[field.Substring(0, equal).Trim()] = field.Substring(equal + 1).Trim();
                }
            }

            string version;
            string buildId;
            fields.TryGetValue("Name", out os);
            if (fields.TryGetValue("Version", out version))
            {
                // "Version=1.2.3" and "BuildID=456789" give "1.2.3.456789".
                osVersion = fields.TryGetValue("BuildID", out buildId) ? version + "." + buildId : version;
            }
            // TryGetValue leaves os null when there is no Name field.
            os = os ?? string.Empty;
            LogHelper.Debug("DfuFile: firmware {0} {1}", os, osVersion);
        }

        private static int IndexOf(byte[] data, byte[] pattern)
        {
            // Null data or data shorter than the pattern gives -1 without a loop pass.
            for (int i = 0; data != null && i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion
    }
}

using System.Collections.Generic;
using System.Text.RegularExpressions;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.Device
{
    #region Class VersionUtil
    /// <summary>
    /// Firmware versions and ability levels: dotted numbers ("1.2", "1.2.0.345") compared component by component.
    /// </summary>
    public static class VersionUtil
    {
        /// <summary>
        /// Turns the USB bcdDevice revision, as its 4 hex digits ("0102"), into the dotted form "1.2"
        /// (major byte, minor byte). Any other text is returned as it is.
        /// </summary>
        public static string GetNormalizedVersion(string revision)
        {
            if (string.IsNullOrEmpty(revision))
            {
                return string.Empty;
            }
            // Only exactly four decimal digits are split. Hex digits such as "01A2" fail the
            // pattern and are returned unchanged.
            if (!Regex.IsMatch(revision, "^[0-9]{4}$"))
            {
                return revision;
            }
            // Each half is parsed as decimal, which drops the leading zero: "0102" gives 1 and 2,
            // and "1203" gives 12 and 3.
            int major = int.Parse(revision.Substring(0, 2));
            int minor = int.Parse(revision.Substring(2, 2));
            return major + "." + minor;
        }

        /// <summary>
        /// True when the server's version is newer than the device's. Either may be a raw revision ("0102")
        /// or a dotted version; missing components count as 0, so "1.2" equals "1.2.0".
        /// The comparison is the same for every product.
        /// </summary>
        public static bool IsNewerVersion(ProductType productType, string serverVersion, string deviceVersion)
        {
            // With no server version there is nothing to offer. An empty device version parses to
            // no numbers, so any non-zero server version counts as newer.
            if (string.IsNullOrEmpty(serverVersion))
            {
                return false;
            }
            return CompareVersions(GetNormalizedVersion(serverVersion), GetNormalizedVersion(deviceVersion)) > 0;
        }

        /// <summary>
        /// True when the device's ability level (e.g. "1.3") is at least minLevel; an unknown (empty) level is not.
        /// </summary>
        public static bool CheckVersionAbilityLevel(string abilityLevel, string minLevel)
        {
            if (string.IsNullOrEmpty(abilityLevel))
            {
                return false;
            }
            // Equal levels pass: "1.3" against a minLevel of "1.3.0" compares as 0.
            return CompareVersions(abilityLevel, minLevel) >= 0;
        }

        /// <summary>
        /// True when the device is a high-end device whose ability level is at least minLevel.
        /// </summary>
        public static bool CheckDeviceAbilityLevel(PLCMUSBDFUCompatibleDevice device, string minLevel)
        {
            // Any other device type, or null, gives false.
            CYDEZOHighEndDevice highEndDevice = device as CYDEZOHighEndDevice;
            return highEndDevice != null && CheckVersionAbilityLevel(highEndDevice.AbilityLevel, minLevel);
        }

        #region Helpers

        /// <summary>
        /// Returns the sign of the first component that differs, padding the shorter list with
        /// zeros. "1.10" is newer than "1.9" because 10 &gt; 9.
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            List<int> leftNumbers = ParseVersion(left);
            List<int> rightNumbers = ParseVersion(right);
            for (int i = 0; i < leftNumbers.Count || i < rightNumbers.Count; i++)
            {
                int leftNumber = i < leftNumbers.Count ? leftNumbers[i] : 0;
                int rightNumber = i < rightNumbers.Count ? rightNumbers[i] : 0;
                if (leftNumber != rightNumber)
                {
                    return leftNumber.CompareTo(rightNumber);
                }
            }
            return 0;
        }

        /// <summary>
        /// The numbers of a dotted version; each component counts by its leading digits ("2_rc" is 2, "" is 0).
        /// </summary>
        private static List<int> ParseVersion(string version)
        {
            List<int> numbers = new List<int>();
            if (string.IsNullOrEmpty(version))
            {
                return numbers;
            }
            // Whitespace around the whole text and around each part is ignored. "1..2" gives 1, 0,
            // 2.
            foreach (string part in version.Trim().Split('.'))
            {
                Match m = Regex.Match(part.Trim(), "^[0-9]+");
                int number;
                // A component too large for int fails TryParse and counts as 0, so "99999999999"
                // ranks below "1".
                numbers.Add(m.Success && int.TryParse(m.Value, out number) ? number : 0);
            }
            return numbers;
        }

        #endregion
    }
    #endregion
}

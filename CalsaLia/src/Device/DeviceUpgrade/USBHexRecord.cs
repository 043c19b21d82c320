using System.Globalization;

namespace CalsaLia.Device.DeviceUpgrade
{
    /// <summary>
    /// One record of a hex-record firmware file: a text line of hexadecimal digit pairs, which are the bytes
    /// of one frame as it goes to the device (STX 0x01 ... ETX 0x04, with DLE 0x10 before any data byte
    /// equal to one of them). The first record is the image header.
    /// </summary>
    public class USBHexRecord
    {
        #region Fields

        private readonly byte[] data;

        #endregion

        #region Construction

        private USBHexRecord(byte[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// Parses one line of the file.
        /// </summary>
        /// <returns>The record, or null when the line is not an even number of hexadecimal digits</returns>
        public static USBHexRecord Parse(string line)
        {
            // Trim drops the line ending and surrounding spaces. A blank line or an odd digit
            // count returns null, so callers must skip nulls.
            string hex = line.Trim();
            if (hex.Length == 0 || hex.Length % 2 != 0)
            {
                return null;
            }

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // AllowHexSpecifier accepts bare digits such as "0A"; a space inside a pair fails
                // the whole line. Example: "0110FF04" gives 01 10 FF 04.
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            return new USBHexRecord(bytes);
        }

        #endregion

        #region Data

        /// <summary>
        /// The frame bytes of the record.
        /// </summary>
        public byte[] GetData()
        {
            // The stored array itself is returned, so a caller that changes it changes the record.
            return data;
        }

        #endregion
    }
}

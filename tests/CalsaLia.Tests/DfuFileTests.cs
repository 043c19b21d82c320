/*
 * Checks DfuFile on a rescue image built with a DFU suffix. The file passes IsValidExternDFUFile,
 * and GetWhiteFirmwareFileInfo reads the OS name and version from the Name= and Version= fields
 * inside the image.
 */
using System;
using System.Text;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
using CalsaLia.Device.DeviceUpgrade.WhiteUpgrade;
using Xunit;

namespace CalsaLia.Tests
{
    public class DfuFileTests
    {
        // A DFU 1.1 file: the image, then bcdDevice, idProduct, idVendor, bcdDFU, "UFD", bLength 16 and dwCRC.
        private static byte[] MakeDfuFile(string image)
        {
            byte[] body = Encoding.ASCII.GetBytes(image);
            byte[] file = new byte[body.Length + 16];
            Array.Copy(body, file, body.Length);
            // Little-endian fields: bcdDevice 0x0001, idProduct 0x1234, idVendor 0x095D and bcdDFU
            // 0x0100, then the signature bytes and bLength.
            byte[] suffix = { 0x01, 0x00, 0x34, 0x12, 0x5D, 0x09, 0x00, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 };
            Array.Copy(suffix, 0, file, body.Length, suffix.Length);
            // The CRC covers every byte before its own four.
            BitConverter.GetBytes(DfuUtil.Crc32(file, file.Length - 4)).CopyTo(file, file.Length - 4);
            return file;
        }

        [Fact]
        public void RescueFileIsCheckedByItsDfuSuffixAndReadForItsVersion()
        {
            byte[] file = MakeDfuFile("\u0001\u0002Name=WhiteOS;Version=1.2.3;BuildID=004567\0\0firmware");
            string error;
            Assert.True(DfuFile.IsValidExternDFUFile(file, out error));
            Assert.Equal(string.Empty, error);

            string os, osVersion;
            DfuFile.GetWhiteFirmwareFileInfo(file, out os, out osVersion);
            Assert.Equal("WhiteOS", os);
            // Version 1.2.3 and BuildID 004567 are joined with a dot, and the leading zeros are
            // kept.
            Assert.Equal("1.2.3.004567", osVersion);
        }

        [Fact]
        public void ABrokenDfuFileIsRefusedWithAReason()
        {
            string error;
            // A null file gives false and a non-empty error.
            Assert.False(DfuFile.IsValidExternDFUFile(null, out error));
            Assert.NotEmpty(error);
            // Which suffixes DfuUtil.CheckDfuSuffix refuses is DfuUpgraderTests' part.

            string os, osVersion;
            // This image has a valid suffix but no Version= field, and it gives an empty version.
            DfuFile.GetWhiteFirmwareFileInfo(MakeDfuFile("firmware"), out os, out osVersion);
            Assert.Equal(string.Empty, osVersion);
        }
    }
}

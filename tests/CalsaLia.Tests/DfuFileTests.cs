using System;
using System.Text;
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
            byte[] suffix = { 0x01, 0x00, 0x34, 0x12, 0x5D, 0x09, 0x00, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 };
            Array.Copy(suffix, 0, file, body.Length, suffix.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < file.Length - 4; i++)
            {
                crc ^= file[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            BitConverter.GetBytes(crc).CopyTo(file, file.Length - 4);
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
            Assert.Equal("1.2.3.004567", osVersion);
        }

        [Fact]
        public void ABrokenDfuFileIsRefusedWithAReason()
        {
            string error;
            Assert.False(DfuFile.IsValidExternDFUFile(null, out error));
            Assert.NotEmpty(error);
            Assert.False(DfuFile.IsValidExternDFUFile(new byte[10], out error));

            byte[] badCrc = MakeDfuFile("firmware");
            badCrc[0] ^= 0xFF;
            Assert.False(DfuFile.IsValidExternDFUFile(badCrc, out error));

            byte[] noSignature = MakeDfuFile("firmware");
            noSignature[noSignature.Length - 7] = (byte)'X';
            Assert.False(DfuFile.IsValidExternDFUFile(noSignature, out error));

            string os, osVersion;
            DfuFile.GetWhiteFirmwareFileInfo(MakeDfuFile("firmware"), out os, out osVersion);
            Assert.Equal(string.Empty, osVersion);
        }
    }
}

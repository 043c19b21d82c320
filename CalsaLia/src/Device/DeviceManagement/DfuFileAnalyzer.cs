using System.IO.Compression;
using System.Security.Cryptography;
using CalsaLia.Win32ApiWrap;
using NLog;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceManagement
{
    public class DfuFileSize
    {
        public int total;    //total size of firmware file
        public int prefix;
        public int suffix;
    }

    /// <summary>
    /// The constructor allocates size so a new instance never has it null; every other field starts
    /// at its default.
    /// </summary>
    public class dfu_file
    {
        public string name; //file name
        public byte[] firmware;
        public int lmdfu_address;
        public int prefix_type;
        public int dwCRC;        //checksum value of the crc check
        public int bcdDFU;       //DFU protocol version
        public int idVendor;     //vendor ID
        public int idProduct;
        public int bcdDevice;    //firmware version 
        public DfuFileSize size;

        public dfu_file()
        {
            size = new DfuFileSize();
        }
    }

}

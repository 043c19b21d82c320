/*
 * Plain data holders with public fields and defaults: one for three byte counts, one for a file's
 * path, size, read chunk size, package counts and open stream, and event arguments carrying a
 * percentage.
 */
using System;
using System.IO;

namespace CalsaLia.Device.DeviceUpgrade.StandardUpgrade
{
    public class DfuFileSize
    {
        public long total = 0;
        public int prefix = 0;
        public int suffix = 0;
    }

    public class DfuFileInfo
    {
        public string dfuFilePath = string.Empty;
        public long dfuFileSize = 0;
        /// <summary>
        /// 1024 * 1024 * 50 = 52,428,800 bytes, that is 50 MiB.
        /// </summary>
        public int bytesCountOfSingleRead = 1024 * 1024 * 50;
        public long totalCountOfPackage = 0;
        public int needReadCount = 0;
        public long lastPackageSize = 0;
        public Stream fileStream;
    }

    public class CRCProgressEventArgs : EventArgs
    {
        public int Percentage { get; set; }

        /// <summary>
        /// Percentage is 0 when the constructor is called without an argument.
        /// </summary>
        public CRCProgressEventArgs(int percentage = 0)
        {
            this.Percentage = percentage;
        }
    } 
}

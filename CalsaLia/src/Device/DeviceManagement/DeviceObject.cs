/*
 * Defines the abstract device contract that concrete device types fill in: opening, activating,
 * property access, asynchronous report reads and writes, and stopping reads. It also holds
 * identity data (device ID, serial number, serial plus hardware version), device and product type,
 * mode and an upgrader. Subclasses call OnDataReceived to raise DataReceivedEvent. Equality is
 * loose: two objects match on device ID, on exact serial number, or on serial numbers with
 * trailing NUL characters removed.
 */
using System.Threading.Tasks;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceManagement
{
    public abstract class DeviceObject
    {
        public abstract bool OpenDevice();
        public abstract bool ActiveDevice();
        public abstract void GetProperties();
        public abstract void SetProperty(string propName);

        public abstract Task ReadReport();
        public abstract Task WriteReport();

        public abstract void StopReadingData();
        public DeviceMode DeviceMode { get; internal set; }

        public string DeviceID
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Serial Number + Hardware Version.
        /// E.g.: 123456789A::B-1711
        /// </summary>
        public string SerialNumberWithHW
        {
            get;
            set;
        }

        public event OnDeviceDataReceivedEvent DataReceivedEvent;

        /// <summary>
        /// Starts as DeviceType.INVALID and ProductType below starts as Invalid, so an object
        /// nobody has classified can be told apart.
        /// </summary>
        public DeviceType _deviceType { get; set; } = DeviceType.INVALID;

        public ProductType ProductType { get; set; } = ProductType.Invalid;

        public DfuUpgrader upgrader { get; internal set; }

        protected virtual void OnDataReceived(object sender, HIDDataReceivedEventArgs args)
        {
            if (DataReceivedEvent != null) DataReceivedEvent(sender, args);
        }


        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            DeviceObject de = obj as DeviceObject;
            if (de == null)
                return false;
            // Reference-style string equality, so two objects whose DeviceID are both null also
            // count as equal here, and the same holds for two null serial numbers below.
            if (this.DeviceID == de.DeviceID)
                return true;
            if (this.SerialNumber == de.SerialNumber)
                return true;
            // Trimming trailing NUL characters lets a padded serial such as "ABC\0\0" equal "ABC";
            // both sides must be non-null first, because TrimEnd is called on each.
            if (this.SerialNumber != null && de.SerialNumber != null)
                if (this.SerialNumber.TrimEnd("\0".ToCharArray()) == de.SerialNumber.TrimEnd("\0".ToCharArray()))
                {
                    return true;
                }
            return false;

        }

        public override string ToString()
        {
            return "[DeviceObject] SerialNumber=" + SerialNumber + ", DeviceID=" + DeviceID;
        }

        public override int GetHashCode()
        {
            // Equals matches on the device ID or on the serial number alone, so neither can feed the hash.
            return 17;
        }

    }
}

using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.Device
{
    public static partial class VersionUtil
    {
        /// <summary>
        /// True when the device is a high-end device whose ability level is at least minLevel.
        /// </summary>
        public static bool CheckDeviceAbilityLevel(PLCMUSBDFUCompatibleDevice device, string minLevel)
        {
            CYDEZOHighEndDevice highEndDevice = device as CYDEZOHighEndDevice;
            return highEndDevice != null && CheckVersionAbilityLevel(highEndDevice.AbilityLevel, minLevel);
        }
    }
}

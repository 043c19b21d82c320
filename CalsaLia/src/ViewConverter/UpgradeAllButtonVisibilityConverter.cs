/*
 * Shows the upgrade-all button only when more than one device is counted and a device has newer
 * server firmware it can take. Index 0 is the device collection and index 1 the device count.
 * Devices are checked in order, and the loop stops at the first one that decides the result. In
 * every other case the button is Hidden rather than Collapsed, so it keeps its layout space.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.LogTool;

namespace CalsaLia.ViewConverter
{
    public class UpgradeAllButtonVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            var deviceList = value[0] as ReadOnlyObservableCollection<object>;
            // The count must be a boxed int, or the cast throws. A collection of any type other
            // than ReadOnlyObservableCollection<object> becomes null and gives Hidden.
            var deviceSum = (int)value[1];

            var result = Visibility.Hidden;

            if (deviceList != null && deviceSum > 1)
            {
                // Every item must be a PLCMUSBDevice, or the cast throws.
                foreach (PLCMUSBDevice device in deviceList)
                {
                    // A Utopia, White or DFU-mode device met before any eligible device hides the
                    // button and ends the loop. For example, [eligible, Utopia] gives Visible,
                    // while [Utopia, eligible] gives Hidden.
                    if (device.ProductType == ProductType.Utopia || device.ProductType == ProductType.UtopiaDFU || device.ProductType == ProductType.White || device.ProductType == ProductType.WhiteDFU)
                    {
                        result = Visibility.Hidden;
                        break;
                    }

                    // A device is eligible when server ROM info exists and reports a newer
                    // version, the device can upgrade, and its stage is not downloading, upgrading
                    // or done.
                    if (device.upgrader.RomInfoFromServer != null && device.upgrader.RomInfoFromServer.isNewerVersion && device.CanUpgrade && (device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.DownloadInProgress && device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeInProgress && device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeDone))
                    {
                            result = Visibility.Visible;
                            break;
                    }
                }
            }

            return result;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}

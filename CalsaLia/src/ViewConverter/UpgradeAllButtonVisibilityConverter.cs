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
            var deviceSum = (int)value[1];

            var result = Visibility.Hidden;

            if (deviceList != null && deviceSum > 1)
            {
                foreach (PLCMUSBDevice pLCMUSBDevice in deviceList)
                {
                    if (pLCMUSBDevice.ProductType == ProductType.Utopia || pLCMUSBDevice.ProductType == ProductType.UtopiaDFU || pLCMUSBDevice.ProductType == ProductType.White || pLCMUSBDevice.ProductType == ProductType.WhiteDFU)
                    {
                        result = Visibility.Hidden;
                        break;
                    }

                    if (pLCMUSBDevice.upgrader.RomInfoFromServer != null && pLCMUSBDevice.upgrader.RomInfoFromServer.isNewerVersion && pLCMUSBDevice.CanUpgrade && (pLCMUSBDevice.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.DownloadInProgress && pLCMUSBDevice.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeInProgress && pLCMUSBDevice.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeDone))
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

/*
 * Maps a firmware-upgrade state to a bool. The result is false only for UpgradeInProgress or
 * Detach, and only when no converter parameter is given; with any parameter it stays true. The
 * value must be a boxed FirmwareUpgradeState, and ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using CalsaLia.Device.DeviceUpgrade;

namespace CalsaLia.ViewConverter
{
    public class UpgradeStateToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            FirmwareUpgradeState stage = (FirmwareUpgradeState)value;

            // Default set to true
            bool result = true;

            if (parameter != null)
            {
                string param = parameter.ToString();
            }
            else
            {
                // For example, Idle or DownloadInProgress gives true here and Detach gives false.
                if (stage == FirmwareUpgradeState.UpgradeInProgress || stage == FirmwareUpgradeState.Detach)
                    result = false;
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}

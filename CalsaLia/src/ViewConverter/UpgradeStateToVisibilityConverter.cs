/*
 * Maps a firmware-upgrade state to a Visibility for the UI element named by the converter
 * parameter. A null value gives Collapsed, and an unset value or one of another type is treated as
 * Idle. Each parameter string selects which states show its element. Unknown strings and
 * non-matching states stay Collapsed, so the element takes no layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CalsaLia.Device.DeviceUpgrade;

namespace CalsaLia.ViewConverter
{
    public class UpgradeStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // The parameter must be non-null, since it is read before the value check. Every
            // parameter containing "Remote" logs each conversion.
            if (parameter.ToString().Contains("Remote"))
                CalsaLia.LogTool.LogHelper.Debug("Remote visibility changed, value is {0}", value == null ? "NULL" : value.ToString());
            Visibility result = Visibility.Collapsed;
            if (value == null)
            {
                return result;
            }

            FirmwareUpgradeState stage = FirmwareUpgradeState.Idle;
            if (value != null && value != DependencyProperty.UnsetValue && value is FirmwareUpgradeState)
            {
                stage = (FirmwareUpgradeState)value;
            }

            switch (parameter.ToString())
            {
                // The done text shows only for UpgradeDone, not for DownloadDone.
                case "UpdateDoneTxt":
                    if (stage == FirmwareUpgradeState.UpgradeDone)
                        result = Visibility.Visible;
                    break;
                // These four parameters share one rule: they are visible while downloading,
                // upgrading or detached.
                case "ProgressBar":
                case "UpgradeProcessTip":
                case "RemoteProgress":
                case "RemoteProgressTip":
                    if (stage == FirmwareUpgradeState.UpgradeInProgress || stage == FirmwareUpgradeState.DownloadInProgress || stage == FirmwareUpgradeState.Detach)
                    {
                        result = Visibility.Visible;
                    }
                    break;
                // The failure tip covers six states, for example DetachTimeout or DeviceInCall,
                // but not DownloadCancel.
                case "UpdateFailedTip":
                    if (stage == FirmwareUpgradeState.DownloadError || stage == FirmwareUpgradeState.UpgradeError || stage == FirmwareUpgradeState.CheckingError || stage == FirmwareUpgradeState.DeviceNotBack
                     || stage == FirmwareUpgradeState.DetachTimeout || stage == FirmwareUpgradeState.DeviceInCall)
                        result = Visibility.Visible;
                    break;
                // LocalDfu works the other way round: it is visible in every state except the
                // eight listed. Idle, DownloadDone, DownloadError and UpgradeDone show it, as does
                // an unset value treated as Idle.
                case "LocalDfu":
                    if (stage != FirmwareUpgradeState.UpgradeError && stage != FirmwareUpgradeState.UpgradeInProgress
                    && stage != FirmwareUpgradeState.CheckingError && stage != FirmwareUpgradeState.DeviceNotBack
                    && stage != FirmwareUpgradeState.DetachTimeout && stage != FirmwareUpgradeState.DeviceInCall
                    && stage != FirmwareUpgradeState.DownloadInProgress && stage != FirmwareUpgradeState.Detach)
                        result = Visibility.Visible;
                    break;
                default:
                    break;
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}

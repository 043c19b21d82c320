/*
 * Decides whether an update button is enabled from the local and remote firmware-upgrade states
 * and, depending on the parameter, further binding values. Index 0 is the local state and index 1
 * the remote state. The remote state falls back to Idle when it is null, unset or not a
 * FirmwareUpgradeState. "DeviceUpdate" also reads a product type and a can-upgrade flag at indices
 * 2 and 3, while "RemoteUpdate" reads a remote controller active status at index 2. The result
 * starts true and only the checks turn it off, so a null value array gives true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CalsaLia.Device;
using CalsaLia.Device.DeviceUpgrade;

namespace CalsaLia.ViewConverter
{
    public class UpdateStageToUpdateButtonEnableConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, Object parameter, CultureInfo culture)
        {
            bool result = true;
            if (value != null)
            {
                // The local state is cast without any check, so index 0 must always hold a
                // FirmwareUpgradeState.
                FirmwareUpgradeState systemUpgradeState = (FirmwareUpgradeState)value[0];
                FirmwareUpgradeState remoteUpgradeState = FirmwareUpgradeState.Idle;
                if (value[1] != null && value[1] != DependencyProperty.UnsetValue && value[1] is FirmwareUpgradeState)
                {
                    remoteUpgradeState = (FirmwareUpgradeState)value[1];
                }

                // The parameter must be non-null here, and any string other than the two cases
                // leaves the result true.
                switch (parameter.ToString())
                {
                    case "DeviceUpdate":
                        ProductType productType = (ProductType)value[2];
                        bool canUpgrade;
                        // A null flag counts as false. DependencyProperty.UnsetValue is not null,
                        // though, so it would throw on the bool cast.
                        if (value[3] != null)
                            canUpgrade = (bool)value[3];
                        else
                            canUpgrade = false;

                        // 远端升级中 不能再升级
                        if (remoteUpgradeState == FirmwareUpgradeState.DownloadInProgress || remoteUpgradeState == FirmwareUpgradeState.DownloadDone || remoteUpgradeState == FirmwareUpgradeState.UpgradeInProgress)
                        {
                            result = false;
                            break;
                        }
                        // 本端升级中或等待detach 不能再升级
                        if (systemUpgradeState == FirmwareUpgradeState.UpgradeInProgress || systemUpgradeState == FirmwareUpgradeState.Detach)
                        {
                            result = false;
                            break;
                        }
                        // Only when neither side is busy does the device's own flag decide. For
                        // example, local Idle, remote Idle and flag true give enabled, while local
                        // Detach gives disabled whatever the flag.
                        result = canUpgrade;
                        break;
                    case "RemoteUpdate":
                        // When index 2 is null or unset, every check is skipped and the button
                        // stays enabled.
                        if (value[2] != null && value[2] != DependencyProperty.UnsetValue)
                        {
                            // The status's default, zero-valued member disables the button before
                            // the upgrade states are looked at.
                            if ((RemoteControllerActiveStatus)value[2] == default(RemoteControllerActiveStatus))
                            {
                                result = false;
                                break;
                            }
                            // 本端升级中 不能再升级
                            if (systemUpgradeState == FirmwareUpgradeState.DownloadInProgress || systemUpgradeState == FirmwareUpgradeState.DownloadDone || systemUpgradeState == FirmwareUpgradeState.UpgradeInProgress || systemUpgradeState == FirmwareUpgradeState.Detach)
                            {
                                result = false;
                                break;
                            }
                            // 远端升级中 不能再升级
                            if (remoteUpgradeState == FirmwareUpgradeState.UpgradeInProgress)
                            {
                                result = false;
                                break;
                            }
                        }
                        break;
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

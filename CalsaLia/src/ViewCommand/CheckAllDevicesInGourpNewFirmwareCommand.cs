/*
 * Refreshes firmware-update status for a group of devices passed as the command parameter. Each
 * device whose upgrader stage is not DownloadInProgress, DownloadCancel, DownloadDone or
 * UpgradeInProgress is asked to check for new firmware. Utopia devices then also have their remote
 * controller status refreshed through the device's remote upgrader. A parameter that is not an
 * enumerable of objects does nothing, and CanExecute always returns true.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using CalsaLia.Device;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.LogTool;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    class CheckAllDevicesInGourpNewFirmwareCommand : ICommand
    {
        public void Execute(object parameter)
        {
            CalsaLia.LogTool.LogHelper.DebugMethodEnter();

            var devices = parameter as IEnumerable<Object>;
            if (devices != null)
            {
                // The foreach casts every element to PLCMUSBDevice, so an element of any other
                // type throws InvalidCastException and stops the loop.
                foreach (PLCMUSBDevice device in devices)
                {                   
                    CalsaLia.LogTool.LogHelper.Debug("CheckAllDevicesInGourpNewFirmwareCommand:: get one device, status:{0}", device.upgrader.CurrentUpgradeStage);
                    // The stage is logged before this test, so skipped devices still appear in the
                    // debug log.
                    if (device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.DownloadInProgress && 
                        device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.DownloadCancel &&
                        device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.DownloadDone &&
                        device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeInProgress)
                    {
                        device.CheckIfHasNewFirmware();
                        // The cast to CYDEZOUtopia relies on a Utopia product type always being
                        // carried by that class, otherwise it throws.
                        if (device.ProductType == ProductType.Utopia)
                        {
                            ((CYDEZOUtopia)device).RemoteUpgrader.UpdateRemoteControllerStatus();
                        }
                    }
                }
            }

            CalsaLia.LogTool.LogHelper.DebugMethodExit();
        }

        public bool CanExecute(object parameter)
        {
            return true;
            
        }

        public event EventHandler CanExecuteChanged;
    }
}

/*
 * Starts firmware upgrades for each device in a list passed as the parameter, skipping devices
 * that are busy or lack a newer server version.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.LogTool;

namespace CalsaLia.ViewCommand
{
	class UpgradeAllDevicesInGroupCommand : ICommand
	{
		public void Execute(object parameter)
		{
			IEnumerable<object> deviceList = parameter as IEnumerable<object>;
			if(deviceList != null)
			{
				// The foreach casts every element to PLCMUSBDevice, so one element of another type
				// throws, and the devices after it are not checked.
				foreach(PLCMUSBDevice device in deviceList)
				{
					// All four tests must pass: not downloading, not upgrading, server info
					// present, and a newer version. A null RomInfoFromServer is caught before
					// isNewerVersion is read.
					if (device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.DownloadInProgress
						&& device.upgrader.CurrentUpgradeStage != FirmwareUpgradeState.UpgradeInProgress
						&& device.upgrader.RomInfoFromServer != null
						&& device.upgrader.RomInfoFromServer.isNewerVersion)
					{
						device.TrigUpgrade();
					}
				}
			}
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event EventHandler CanExecuteChanged;
	}
}

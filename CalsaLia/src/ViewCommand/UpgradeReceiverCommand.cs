/*
 * Holds three device commands, and CancelDownloadFirmwareCommand stops a download that is in
 * progress. UpgradeRemoteControllerCommand and UpgradeUSBHIDDeviceCommand share one pattern for
 * password-protected devices: Execute subscribes a handler to the device's async input reports and
 * asks for the password setting. On the UTOPIA_ENABLE_PASSWORD reply, the handler unsubscribes and
 * shows a sign-in dialog on a new task when a password is enabled. It then either starts the
 * update or broadcasts a cancel message through the MvvmLight Messenger.
 */
using System;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.LogTool;
using CalsaLia.ViewModel;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;

namespace CalsaLia.ViewCommand
{
	class CancelDownloadFirmwareCommand : ICommand
	{
		public void Execute(object parameter)
		{
			PLCMUSBDevice device = parameter as PLCMUSBDevice;
			if(device != null && device.upgrader.CurrentUpgradeStage == FirmwareUpgradeState.DownloadInProgress)
			{
				device.CancelDownloadFirmware();
			}
		}

		public bool CanExecute(object parameter)
		{
			// The button asks once, before any download, and CanExecuteChanged is never raised: Execute checks the state.
			return parameter is PLCMUSBDevice;
		}

		public event EventHandler CanExecuteChanged;
	}

	class UpgradeRemoteControllerCommand : ICommand
	{
		public void Execute(object parameter)
		{
			var curDevice = parameter as CYDEZOUtopia;
			if (curDevice != null)
			{
				// Removing before adding keeps exactly one subscription of this handler, even if
				// Execute runs twice on the same command object.
				curDevice.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
				curDevice.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;
				curDevice.TrigGetEnablePasswordSetting();
			}
		}

		private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
		{
			// Other reports are ignored and leave the handler subscribed until the password reply
			// arrives.
			if(args.OpCode == OP_CODE.UTOPIA_ENABLE_PASSWORD)
			{
				args.Device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
				JObject node = JObject.Parse(args.ReportBody);
				var enable_password = node.Value<string>("enable_password");
				// A missing or empty enable_password counts as enabled, so sign-in is required by
				// default; bool.Parse accepts only true or false, ignoring case, and throws
				// otherwise.
				bool passwordEnabled = true;
				if (!string.IsNullOrEmpty(enable_password))
				{
					passwordEnabled = bool.Parse(enable_password);
				}
				if (passwordEnabled)
				{
					// The dialog runs on a started Task so this event handler returns without
					// waiting on the user.
					new Task(() =>
					{
						bool? result = CommonUtils.ShowSignInDialog((CYDEZOUtopia)args.Device);
						// Both false and null from the dialog count as not signed in.
						if (result == true)
						{
							((CYDEZOUtopia)args.Device).TriggerRemoteControllerUpdate();
						}
						else
						{
							// Listeners receive the device serial number as content with the
							// notification CancelSignInRemote; the USB upgrade path sends
							// CancelSignIn instead.
							Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<string>(args.Device.SerialNumber, "CancelSignInRemote"));
						}
					}).Start();
				}
				else
				{
					((CYDEZOUtopia)args.Device).TriggerRemoteControllerUpdate();
				}
			}
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event EventHandler CanExecuteChanged;


	}

	class UpgradeUSBHIDDeviceCommand : ICommand
	{
		public void Execute(object parameter)
		{
			PLCMUSBDevice device = parameter as PLCMUSBDevice;
			if (device == null)
			{
				return;
			}

			// A second Execute during a download or upgrade is only logged.
			if (device.upgrader.CurrentUpgradeStage == FirmwareUpgradeState.DownloadInProgress
				|| device.upgrader.CurrentUpgradeStage == FirmwareUpgradeState.UpgradeInProgress)
			{
				LogHelper.Debug("Already in upgrade, {0}", device.upgrader.CurrentUpgradeStage);
				return;
			}

			if (parameter is CYDEZOHighEndDevice)
			{
				CYDEZOHighEndDevice highendDevice = (CYDEZOHighEndDevice)parameter;
				if (highendDevice.ProductType == ProductType.Utopia)
				{
					if (highendDevice.DeviceInfo != null)
					{
						JObject node = JObject.Parse(highendDevice.DeviceInfo);
						// A Utopia device whose emmc_lifetime equals one of these two strings gets
						// a support popup, and no upgrade starts.
						if (node.Value<string>("emmc_lifetime") == "0X90" || node.Value<string>("emmc_lifetime") == "0X100")
						{
							CommonUtils.ShowPopupWindow(null, Properties.Resources.LABEL_TIP_SUPPORT, false);
							return;
						}
					}
				}

			}

			if (device != null
				&& (device.ProductType == ProductType.Utopia || device.ProductType == ProductType.UtopiaDFU || device.ProductType == ProductType.White || device.ProductType == ProductType.WhiteDFU))
			{
				// Devices with IsDeviceMustUpgradeFirst set skip the password check and go
				// straight to TrigUpgrade below, as do all other product types.
				if (!device.IsDeviceMustUpgradeFirst)
				{
					device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
					device.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;
					((CYDEZOHighEndDevice)device).TrigGetEnablePasswordSetting();
					return;
				}
			}

			device.TrigUpgrade();
		}

		private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
		{
			if (args.OpCode == OP_CODE.UTOPIA_ENABLE_PASSWORD)
			{
				// Follows the same flow as the remote controller handler, except that success
				// calls TrigUpgrade and a cancel sends CancelSignIn.
				args.Device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
				JObject node = JObject.Parse(args.ReportBody);
				var enable_password = node.Value<string>("enable_password");
				bool passwordEnabled = true;
				if (!string.IsNullOrEmpty(enable_password))
				{
					passwordEnabled = bool.Parse(enable_password);
				}
				if (passwordEnabled)
				{
					new Task(() =>
					{
						// tricky: need upgrade
						bool? result = CommonUtils.ShowSignInDialog((CYDEZOHighEndDevice)args.Device);
						if (result == true)
						{
							args.Device.TrigUpgrade();
						}
						else
						{
							Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<string>(args.Device.SerialNumber, "CancelSignIn"));
						}
					}).Start();
				}
				else
                {
                    args.Device.TrigUpgrade();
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

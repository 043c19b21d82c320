/*
 * Models the Slash product on top of the DFU-capable base. It sets its product type at
 * construction and caches the firmware string read from the HID interface each time a USB
 * interface is attached. It points firmware checks at a configured image URL and removes a "-DFU"
 * suffix from the product name when a DFU interface is paired.
 */
using System;
using System.Management;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;

namespace CalsaLia.Device.DeviceManagement
{
	public class CYDEZOSlash : PLCMUSBDFUCompatibleDevice
	{
		private string romURL = AppConfig.SLASH_IMAGE_CONFIG_URL;
		public String FirmwareVersion = "";

        public CYDEZOSlash(ManagementBaseObject mgmtObj) : base(mgmtObj)
        {
            ProductType = ProductType.Slash;
        }



		/// <summary>
		/// Reads string descriptor index 3 from the paired HID interface; returns "" while no HID
		/// interface is paired.
		/// </summary>
		public string GetFWVersion()
		{
			string fw = "";
			if (_usbHIDDevice != null)
			{
				fw = _usbHIDDevice.GetIndexedString(3);
			}
			return fw;
		}


		public override bool SetUSBDevice(USBDevice usbDevice)
		{
			bool ret = base.SetUSBDevice(usbDevice);
			string fw = GetFWVersion();
			// An empty read keeps the FirmwareVersion cached from an earlier interface, so a DFU
			// arrival does not blank it.
			if (!fw.Equals(""))
			{
				FirmwareVersion = fw;
			}
			return ret;

		}

		public override string GetRomURL()
		{

			return romURL;
		}

		public override void CheckIfHasNewFirmware()
		{
			// With no upgrader assigned, the check is skipped silently.
			if (upgrader != null)
			{
				upgrader.CheckNewFirmwareFromServerN(ProductType.Slash, GetRomURL(), SerialNumber, Revision, false);
			}
		}

		protected override bool SetUSBDFUDevice(USBDFUDevice usbDFUDevice)
		{
			bool ret = base.SetUSBDFUDevice(usbDFUDevice);
			// Runs after the base has copied the DFU product name. Example: "X-DFU" has length 5,
			// Substring(0, 1) gives "X".
			if (ProductName.EndsWith("-DFU"))
			{
				ProductName = ProductName.Substring(0, ProductName.Length - 4);
			}
			return ret;
		}

	}
}

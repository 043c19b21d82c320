/*
 * Stands in for USB devices that cannot be handled: OpenDevice always returns false and every
 * other override is empty, so such a device never opens.
 */
using System;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceManagement
{
    public class USBNotSupportDevice : USBDevice, IDisposable
    {
        public void Dispose()
        {
        }
        protected override void PopulateBasicInfo()
        {
        }
        protected override void PopulateCaps()
        {
        }
        protected override void FillHIDReport()
        {
        }
        public override bool OpenDevice()
        {
            return false;
        }
        public override void GetProperties()
        {
        }

        public override void StopReadingData()
        {
        }
    }
}

/*
 * DFU device variant that only sets its device type to USBDFURT and inherits all opening and
 * descriptor logic.
 */
namespace CalsaLia.Device.DeviceManagement
{
    public class USBDFURTDevice : USBDFUDevice
    {
        #region Construction & Finalization
        public USBDFURTDevice()
        {
            _deviceType = DeviceType.USBDFURT;
        }

        #endregion
    }
}

/*
 * Implements the DeviceObject contract for Bluetooth devices by throwing NotSupportedException
 * from every device operation, so opening, activating, property access, report reads and writes,
 * and stopping reads all fail at once. Only data-received dispatch works, and it passes through to
 * the base class.
 */
using System;

namespace CalsaLia.Device.DeviceManagement
{
    public class BluetoothDevice : DeviceObject
    {
        public override bool ActiveDevice()
        {
            throw new NotSupportedException("Bluetooth devices are not supported.");
        }

        public override void GetProperties()
        {
            throw new NotSupportedException("Bluetooth devices are not supported.");
        }

        public override bool OpenDevice()
        {
            throw new NotSupportedException("Bluetooth devices are not supported.");
        }

        public override System.Threading.Tasks.Task ReadReport()
        {
            throw new NotSupportedException("Bluetooth devices are not supported.");
        }

        public override void SetProperty(string propName)
        {
            throw new NotSupportedException("Bluetooth devices are not supported.");
        }

        public override void StopReadingData()
        {
            throw new NotSupportedException("Bluetooth devices are not supported.");
        }

        public override System.Threading.Tasks.Task WriteReport()
        {
            throw new NotSupportedException("Bluetooth devices are not supported.");
        }

        /// <summary>
        /// Adds nothing of its own: it forwards to DeviceObject.OnDataReceived, which raises
        /// DataReceivedEvent only when a handler is attached.
        /// </summary>
        protected override void OnDataReceived(object sender, DeviceEventArgs.HIDDataReceivedEventArgs args)
        {
            base.OnDataReceived(sender, args);
        }
    }
}

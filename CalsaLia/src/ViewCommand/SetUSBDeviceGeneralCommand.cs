/*
 * Forwards two values from a bound parameter array to the device's general-settings update. The
 * device given to the constructor must really be a CYDEZOUtopia, or Execute throws an
 * InvalidCastException.
 */
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using System;
using System.Windows.Input;
using Newtonsoft.Json;
using System.Dynamic;


namespace CalsaLia.ViewCommand
{
    public class SetUSBDeviceGeneralCommand : ICommand
    {
        private PLCMUSBDevice m_Device;

        public SetUSBDeviceGeneralCommand(PLCMUSBDevice Device)
        {
            m_Device = Device;
        }

        #region ICommand Members
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The array needs at least two elements. Each is converted with ToString, so a null
            // element throws a NullReferenceException.
            object[] values = (object[])parameter;

            CYDEZOUtopia Device = (CYDEZOUtopia)m_Device;

            Device.TrigPutGeneralSettings(
                    values[0].ToString(), 
                    values[1].ToString(),
                    "",
                    "",
                    true,
                    0);
        }

        #endregion

    }
}

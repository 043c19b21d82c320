/*
 * Builds a one-field JSON body from the mode and sends it to the high-end device.
 */
using System;
using System.Dynamic;
using System.Windows.Input;
using Newtonsoft.Json;
using CalsaLia.Device.DeviceManagement;

namespace CalsaLia.ViewCommand
{
    // Sets the camera's conversation view mode (0 off, 1 on).
    // Parameter: object[] { CYDEZOHighEndDevice device, int mode (or bool) }.
    public class SetConversationViewCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            // The parameter must be an object[] of at least two items; otherwise the cast or the
            // index below throws.
            object[] param = (object[])parameter;
            if (param[0] == null)
            {
                return;
            }

            dynamic expObj = new ExpandoObject();
            // Convert.ToInt32 maps true to 1 and false to 0, so a bool and an int both work; for
            // example, mode 1 gives {"conversation_view_mode":1}.
            expObj.conversation_view_mode = Convert.ToInt32(param[1]);

            CYDEZOHighEndDevice deviceHighend = (CYDEZOHighEndDevice)param[0];
            deviceHighend.TrigPutConversationView(JsonConvert.SerializeObject(expObj));
        }
    }
}

using System;
using System.Windows.Input;
using System.Windows.Controls;
using CalsaLia.Device.DeviceManagement;
using System.Threading.Tasks;
using CalsaLia.ViewModel;

namespace CalsaLia.ViewCommand
{
    public class PutGeneralSettingCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Parameter can be five kind of general settings  or six general settings which the last one is show restart dialog status
        /// </summary>
        /// <param name="parameter"></param>
        public async void Execute(object parameter)
        {
            // Layout: [0] device, [1] simple sign-in, [2] term mode, [3] language, [4] brightness
            // (all strings), [5] whiteboard autoconnection bool, optional [6] bool for the restart
            // dialog.
            object[] param = (object[])parameter;
            CYDEZOHighEndDevice highendDevice = (CYDEZOHighEndDevice)param[0];

            string simpleSignInStatus = (string)param[1];
            string termmode = (string)param[2];
            string language = (string)param[3];
            string brightness = (string)param[4];
            bool setWhiteboardAutoconnection = (bool)param[5];
            // The argument order differs from the array order: brightness is passed before
            // language.
            highendDevice.TrigPutGeneralSettings(simpleSignInStatus, termmode, brightness, language, setWhiteboardAutoconnection);

            // if has the last element represents showRestartStatus and it's value if true
            if (param.Length == 7 && (bool)param[6] == true)
            {
                // The restart dialog appears about 200 ms after the settings are sent. Execute
                // returns to its caller at the await.
                await Task.Delay(200).ContinueWith(_ =>
                {
                    CommonUtils.ShowRestartDialog(() => {
                        return true;
                    });
                });
            }
        }
    }
}

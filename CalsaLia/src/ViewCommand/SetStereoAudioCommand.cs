/*
 * Sends the stereo-audio on/off flag in parameter [1] to the CYDEZOWhite device in parameter [0].
 * The command always reports itself as executable.
 */
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Device.HIDLibrary;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class SetStereoAudioCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            object[] param = (object[])parameter;
            CYDEZOWhite white = (CYDEZOWhite)param[0];
            white.TrigPutStereoAudio((bool)param[1]);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}

using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel;
using CalsaLia.View;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
	public class StartAudioTestCommand : ICommand
	{
		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			return true;
		}

        public void Execute(object parameter)
        {
            CYDEZOHighEndDevice device = (CYDEZOHighEndDevice)parameter;
            device.TrigAudioDiagStart(350);
            CommonUtils.ShowProcessingDialog(ProcessingDialogType.AudioDiagnosticRecording);
        }
    }
}

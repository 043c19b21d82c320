/*
 * Runs an audio diagnostic on a high-end device in two steps. It starts a recording and shows a
 * processing dialog, then asks for a save path. If a path comes back, it shows a packaging dialog
 * whose work is SaveRecording. SaveRecording builds a ReplyToast for the audio diagnostic file
 * reply before asking the device to send the record.
 */
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Properties;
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

        /// <summary>
        /// The parameter must be a CYDEZOHighEndDevice; the direct cast throws for any other type.
        /// </summary>
        public void Execute(object parameter)
        {
            CYDEZOHighEndDevice device = (CYDEZOHighEndDevice)parameter;
            device.TrigAudioDiagStart(350);
            CommonUtils.ShowProcessingDialog(ProcessingDialogType.AudioDiagnosticRecording);

            // The recording has ended: the device packs it and sends it to the file the user picks.
            string saveFilePath = ReplyToast.AskSaveFilePath(device.Name);
            // A null path skips packaging and saving entirely.
            if (saveFilePath != null)
            {
                CommonUtils.ShowProcessingDialog(ProcessingDialogType.AudioDiagnosticPackaging, () => SaveRecording(device, saveFilePath));
            }
        }

        public void SaveRecording(CYDEZOHighEndDevice device, string saveFilePath)
        {
            new ReplyToast(device, OP_TYPE.UTOPIA_GET, OP_CODE.UTOPIA_AUDIO_DIAG_FILE, saveFilePath,
                Resources.LABEL_TIP_SAVELOG_SUCCEED, Resources.LABEL_TIP_SAVELOG_FAILED);
            device.TrigGetAudioDiagnosticRecord();
        }
    }
}

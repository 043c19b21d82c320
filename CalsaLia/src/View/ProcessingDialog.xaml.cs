using System.Windows;
using CommonServiceLocator;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.View
{
    /// <summary>
    /// Modal "processing" dialog for a job that the current device runs; it closes when the device answers the job
    /// or when the user stops it.
    /// </summary>
    public partial class ProcessingDialog : Window
    {
        #region Fields

        private CYDEZOHighEndDevice _device;
        private ProcessingDialogType _type;

        #endregion

        #region Constructor

        public ProcessingDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show

        /// <param name="start">Sends the job's request once the dialog listens for its reply (optional).</param>
        public static void ShowProcessingDialog(ProcessingDialogType type, System.Action start = null)
        {
            ProcessingDialog dialog = new ProcessingDialog();
            dialog._type = type;
            dialog.Owner = Application.Current.MainWindow;
            // Null when the target device is of another type; no reply is then listened for.
            dialog._device = ServiceLocator.Current.GetInstance<UtopiaViewModel>().TargetDevice as CYDEZOHighEndDevice;

            switch (type)
            {
                case ProcessingDialogType.AudioDiagnosticRecording:
                    dialog.Title = Properties.Resources.LABEL_DIALOG_AUDIODIAGNOSTICS;
                    dialog.tbContent.Text = Properties.Resources.LABEL_TIP_RECORDING;
                    break;
                case ProcessingDialogType.AudioDiagnosticPackaging:
                    dialog.Title = Properties.Resources.LABEL_DIALOG_AUDIODIAGNOSTICS;
                    dialog.tbContent.Text = Properties.Resources.LABEL_TIP_AUDIOTEST_PACKAGING + "\n" + Properties.Resources.LABEL_TIP_AUDIOTEST_PACKAGING_TIP;
                    break;
            }

            if (dialog._device != null)
            {
                // Subscribed before start runs, so a reply that comes at once is not missed.
                dialog._device.OnCYDEZODeviceAsyncInputReport += dialog.Device_OnCYDEZODeviceAsyncInputReport;
            }
            start?.Invoke();
            Application.Current.MainWindow.Opacity = 0.8;
            // Blocks until the dialog closes; only then is the handler removed.
            dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1.0;
            if (dialog._device != null)
            {
                dialog._device.OnCYDEZODeviceAsyncInputReport -= dialog.Device_OnCYDEZODeviceAsyncInputReport;
            }
        }

        #endregion

        #region Handlers

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            // Only a recording can be stopped; the button does nothing while packaging.
            if (_type == ProcessingDialogType.AudioDiagnosticRecording)
            {
                _device?.TrigAudioDiagStop();
            }
        }

        /// <summary>
        /// The recording ends with the device's answer to the start (or stop) request, on the report thread.
        /// The packed recording is being saved from the moment its reply starts to come, and is saved when it has come.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            bool packaging = _type == ProcessingDialogType.AudioDiagnosticPackaging;
            // Replies to other requests pass through untouched.
            bool ours = packaging ? args.OpCode == OP_CODE.UTOPIA_AUDIO_DIAG_FILE
                : args.OpCode == OP_CODE.UTOPIA_AUDIO_DIAG_START || args.OpCode == OP_CODE.UTOPIA_AUDIO_DIAG_STOP;
            if (!ours)
            {
                return;
            }

            // The saving tip replaces the packaging text; any other reply to the file request
            // closes the dialog.
            if (packaging && args.DataType == OP_NOTIFY_DATA_TYPE.UTOPIA_NOTIFY_DATA_RESPONSE_COMMING)
            {
                // Reports come on the report thread, so the UI is touched through the dispatcher.
                Dispatcher.BeginInvoke(new System.Action(() => tbContent.Text = Properties.Resources.LABEL_TIP_AUDIOTEST_SAVING));
            }
            else
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // A start and a stop reply can each queue a close; only a dialog still shown
                    // is closed.
                    if (IsVisible)
                    {
                        Close();
                    }
                }));
            }
        }

        #endregion
    }
}

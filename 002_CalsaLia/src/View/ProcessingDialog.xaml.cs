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

        #endregion

        #region Constructor

        public ProcessingDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show

        public static void ShowProcessingDialog(ProcessingDialogType type)
        {
            ProcessingDialog dialog = new ProcessingDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog._device = ServiceLocator.Current.GetInstance<UtopiaViewModel>().TargetDevice as CYDEZOHighEndDevice;

            switch (type)
            {
                case ProcessingDialogType.AudioDiagnosticRecording:
                    dialog.Title = Properties.Resources.LABEL_DIALOG_AUDIODIAGNOSTICS;
                    dialog.tbContent.Text = Properties.Resources.LABEL_TIP_RECORDING;
                    break;
            }

            if (dialog._device != null)
            {
                dialog._device.OnCYDEZODeviceAsyncInputReport += dialog.Device_OnCYDEZODeviceAsyncInputReport;
            }
            Application.Current.MainWindow.Opacity = 0.8;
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
            _device?.TrigAudioDiagStop();
        }

        /// <summary>
        /// The recording ends with the device's answer to the start (or stop) request, on the report thread.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            if (args.OpCode == OP_CODE.UTOPIA_AUDIO_DIAG_START || args.OpCode == OP_CODE.UTOPIA_AUDIO_DIAG_STOP)
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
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

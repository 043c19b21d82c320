/*
 * Sends an audio-settings change to a CYDEZOUtopia device and reacts to the device's asynchronous
 * reply. Execute attaches the instance's handler to the device's input-report event. It then picks
 * the newer or the V1 put call from the optional product type and the device's ability level. The
 * handler ignores unrelated reports and detaches itself. After a successful put it asks the user
 * to confirm a restart; a confirmed restart re-attaches the handler so the restart reply is also
 * seen, while a declined restart or a failed restart broadcasts a "ResetBass" notification through
 * the MVVM Light messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.Properties;
using CalsaLia.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalsaLia.ViewCommand
{
    public class SetAudioSettingsCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            // Expected layout: [0] device, [1] pickup flag, [2] fence value, [3] AEC flag, [4]
            // bass boost flag, and an optional [5] product type. [2] is a string in the
            // AcousticFence branch and a bool otherwise.
            object[] param = (object[])parameter;
            CYDEZOUtopia utopia = (CYDEZOUtopia)param[0];
            bool audioPickup = (bool)param[1];
            bool aec = (bool)param[3];
            bool bassBoost = (bool)param[4];
            string proType = string.Empty;
            if (param.Length == 6)
            {
                proType = (string)param[5];
            }
            // Attached before the put is sent so the reply report reaches the handler; each
            // Execute adds one subscription, which the handler removes on the first matching
            // report.
            utopia.OnCYDEZODeviceAsyncInputReport += new OnPLCMUSBDeviceAsyncDataEvent(Utopia_OnCYDEZODeviceAsyncInputReport);
            // For example, product type AcousticFence on a device reporting ability level 1.0 or
            // 0.9 still takes the V1 call, so param[2] must be a bool there.
            if (proType == "AcousticFence" && utopia.AbilityLevel != "1.0" && utopia.AbilityLevel != "0.9")
            {
                string audio_fence = (string)param[2];
                utopia.TrigPutAudioSetting(audioPickup, audio_fence, aec, bassBoost);
            }
            else
            {
                bool noiseFence = (bool)param[2];
                utopia.TrigPutAudioSettingV1(audioPickup, noiseFence, aec, bassBoost);
            }
            
        }

        private void Utopia_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            // Passes only audio-setting put replies and system-restart replies; any other report
            // leaves the subscription in place.
            if (!(args.OpCode == OP_CODE.UTOPIA_AUDIO_SETTING && args.OpType == OP_TYPE.UTOPIA_PUT) && args.OpCode != OP_CODE.UTOPIA_SYSTEM_RESTART)
            {
                return;
            }
            CYDEZOUtopia utopia = (CYDEZOUtopia)args.Device;
            utopia.OnCYDEZODeviceAsyncInputReport -= new OnPLCMUSBDeviceAsyncDataEvent(Utopia_OnCYDEZODeviceAsyncInputReport);
            JObject headerRes = JObject.Parse(args.ReportHeader);
            // Success is read from the status_code field of the JSON report header, compared as
            // the string "200".
            bool success = headerRes.Value<string>("status_code") == "200";
            if (args.OpCode == OP_CODE.UTOPIA_AUDIO_SETTING && args.OpType == OP_TYPE.UTOPIA_PUT)
            {
                if (success)
                {
                    // A failed put shows no dialog and sends no reset message.
                    bool? restartConfirmed = CommonUtils.ShowConfimDialog(ConfirmDialogType.NEED_REBOOT_CONFIRM, Resources.LABEL_TIP_RESTART_BASS_BOOST);
                    if (restartConfirmed == true)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate ()
                        {
                            // Re-attached on the dispatcher before the restart is triggered, so
                            // the restart reply comes back to this handler.
                            utopia.OnCYDEZODeviceAsyncInputReport += new OnPLCMUSBDeviceAsyncDataEvent(Utopia_OnCYDEZODeviceAsyncInputReport);
                            utopia.TrigSystemRestart();
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate ()
                        {
                            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("ResetBass"));
                        });
                    }
                }
            }
            else if (args.OpCode == OP_CODE.UTOPIA_SYSTEM_RESTART)
            {
                // Only a failed restart resets the bass control; a successful restart sends no
                // message.
                if (!success)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate ()
                    {
                        Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("ResetBass"));
                    });
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}

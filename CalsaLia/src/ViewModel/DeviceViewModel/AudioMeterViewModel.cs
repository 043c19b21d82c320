/*
 * Drives a live microphone level meter for a connected USB device by finding that device's Windows
 * capture endpoint through NAudio and running a WASAPI capture on it. SetDevice tears down any
 * earlier capture and endpoint and then looks up the new one; page-change messages start capture
 * on entering the AudioMeter page and stop it on leaving. While capture runs, each DataAvailable
 * callback reads the endpoint's peak values and publishes them in decibels to LeftChannelMeter and
 * RightChannelMeter on the UI thread. A device miscellaneous report, requested when the AudioTest
 * page opens, sets the microphone-enabled flag that the meter page checks. Known audio result
 * codes set IsMicBusy and zero the meters.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Command;

using CalsaLia.View;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.EnvironmentManagement;
using CalsaLia.LogTool;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Utils;
using NAudio.Wave;
using System.Management;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    public class AudioMeterViewModel : BaseViewModel
    {
        /// <summary>
        /// Endpoint whose controller device id contains the target's ParentIdPrefix; it is null
        /// until found, and after SetDevice or a failed StartRecording.
        /// </summary>
        private MMDevice m_AudioDevice;  // NAudio Audio Device Object
        private WasapiCapture m_Capture; // NAudio wave capture object

        /// <summary>
        /// Set when a running capture is stopped only so it can be restarted;
        /// CaptureRecordingStopped clears it and calls StartRecording again.
        /// </summary>
        private bool _waitingRecordingStopped;
        /// <summary>
        /// Set from the last successful miscellaneous GET reply; false until such a reply arrives.
        /// </summary>
        private bool _microphoneEnable;
        /// <summary>
        /// Time of the last meter debug log, so CaptureOnDataAvailable logs at most once every five
        /// seconds.
        /// </summary>
        private DateTime _lastLoggedAudioMeterTime;

        public AudioMeterViewModel()
        {
            // Unregistering first keeps the handler from being registered twice for this instance.
            MessengerInstance.Unregister<CurrentUIViewChangedMessage>(this, this.OnCurrentUIViewChanged);
            MessengerInstance.Register<CurrentUIViewChangedMessage>(this, this.OnCurrentUIViewChanged);
        }

        public override void SetDevice(USBDevice device)
        {
            base.SetDevice(device);
        }
        public override void SetDevice(PLCMUSBDevice device)
        {
            base.SetDevice(device);
            // Detaching before attaching means repeated SetDevice calls on the same device leave
            // only one handler.
            device.OnCYDEZODeviceAsyncInputReport -= Device_OnCYDEZODeviceAsyncInputReport;
            device.OnCYDEZODeviceAsyncInputReport += Device_OnCYDEZODeviceAsyncInputReport;

            // The capture is released before its endpoint, and its handlers are detached first, so
            // the old objects raise no more meter updates.
            if (null != m_Capture)
            {
                m_Capture.DataAvailable -= CaptureOnDataAvailable;
                m_Capture.RecordingStopped -= CaptureRecordingStopped;
                m_Capture.Dispose();
                m_Capture = null;
            }

            if (null != m_AudioDevice)
            {
                m_AudioDevice.Dispose();
                m_AudioDevice = null;
            }

            InitAudioDeviceObject();
        }

        /// <summary>
        /// Only miscellaneous reports are handled; any other op code is ignored.
        /// </summary>
        private void Device_OnCYDEZODeviceAsyncInputReport(object sender, PLCMUSBDeviceAsyncEventArgs args)
        {
            switch (args.OpCode)
            {
                case OP_CODE.WHITE_MISCELLANEOUS:
                    {
                        // The header is JSON whose status_code is compared as the string "200";
                        // only a successful GET reply updates the flag, so SET replies or errors
                        // leave it as it was.
                        JObject reportStatus = JObject.Parse(args.ReportHeader);
                        string statusCode = reportStatus.Value<string>("status_code");
                        if ((statusCode == "200") && (args.OpType == OP_TYPE.UTOPIA_GET))
                        {
                            JObject report = JObject.Parse(args.ReportBody);
                            _microphoneEnable = report.Value<Boolean>("microphone_enable");
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        private void InitAudioDeviceObject()
        {
            // Dispatcher.Invoke runs the lookup synchronously on the UI thread; when
            // StartAudioMeterTest calls this from inside its own Invoke, the delegate runs
            // directly on that thread.
            LogHelper.DebugMethodEnter();
            Application.Current.Dispatcher.Invoke((Action)delegate
           {
               try
               {
                   //this method is running in UI thread
                   string devSerial = (TargetDevice as CYDEZOHighEndDevice).ParentIdPrefix;

                   // Without a prefix there is nothing to match endpoint ids against, so no
                   // endpoint is picked.
                   if (string.IsNullOrEmpty(devSerial))
                   {
                       LogHelper.Error("Get White Micphone ParentIdPrefix failed");
                       return;
                   }
                   //This call will list all the audio devices and will trigger microphone permission if required
                   MMDeviceEnumerator devEnum = new MMDeviceEnumerator();
                   // Only active capture endpoints are listed; the enumerator is disposed right
                   // after, while the returned devices are kept.
                   MMDevice[] audioDevices = devEnum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToArray();
                   devEnum.Dispose();
                   if (null == audioDevices || audioDevices.Count() == 0)
                   {
                       LogHelper.Error("EnumerateAudioEndPoints failed");
                   }

                   // Finding the target audio device by fingerprint
                   foreach (MMDevice tempAudioDevice in audioDevices)
                   {
                       tempAudioDevice.GetPropertyInformation();       //According to NAudio, should call this before get a property
                       string tempAudioDeviceId = (string)tempAudioDevice.Properties[PropertyKeys.PKEY_Device_ControllerDeviceId].Value;
                       LogHelper.Debug("InitAudioDeviceObject:: enum audio device id:{0}", string.IsNullOrEmpty(tempAudioDeviceId) ? "NULL" : tempAudioDeviceId);
                       // Case-insensitive substring match; for example, a prefix "abc" matches an
                       // id containing "...ABC...". Endpoints that do not match are disposed, and
                       // the matching one is kept along with a new capture on it.
                       if (!string.IsNullOrEmpty(tempAudioDeviceId) && tempAudioDeviceId.ToLower().Contains(devSerial.ToLower()))
                       {
                           m_AudioDevice = tempAudioDevice;
                           m_Capture = new WasapiCapture(m_AudioDevice);
                       }
                       else
                       {
                           tempAudioDevice.Dispose();
                       }
                   }
               }
               catch (Exception ex)
               {
                   // On any failure both objects are disposed and cleared, so the next
                   // StartAudioMeterTest tries the lookup again.
                   LogHelper.Exception(ex);
                   if (null != m_Capture)
                       m_Capture.Dispose();
                   if (null != m_AudioDevice)
                       m_AudioDevice.Dispose();
                   m_AudioDevice = null;
                   m_Capture = null;
               }
           }
            );
            LogHelper.DebugMethodExit();
        }

        private void StartAudioMeterTest()
        {
            LogHelper.DebugMethodEnter();
            // Each start clears the busy flag; only the catch below or a failure in StartRecording
            // sets it again.
            IsMicBusy = false;
            try
            {
                Application.Current.Dispatcher.Invoke((Action)delegate
                    {
                        //this method is running in UI thread
                        if (null == m_AudioDevice)
                            InitAudioDeviceObject();

                        // The endpoint can still be null after the lookup, for example when the
                        // device is unplugged; then nothing is started.
                        if (null != m_AudioDevice)                                      //Check for hot pluggin device
                        {
                            if (null == m_Capture)
                                m_Capture = new WasapiCapture(m_AudioDevice);
                            else if (CaptureState.Stopped != m_Capture.CaptureState)    //if m_Capture is not in Init or Stopped state
                            {
                                // WasapiCapture stops asynchronously, so the StartRecording just
                                // below finds the capture not yet Stopped and returns. The restart
                                // then happens in CaptureRecordingStopped, which sees this flag.
                                _waitingRecordingStopped = true;
                                m_Capture.StopRecording();
                            }
                            StartRecording();
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
                LogHelper.Debug(ex.HResult.ToString());
                const int AUDCLNT_E_RESOURCES_INVALIDATED = unchecked((int)0x88890004); // -2004287484
                // This result code shows the endpoint is no longer usable; the UI is told the mic
                // is busy and both meters drop to 0.
                if (ex.HResult == AUDCLNT_E_RESOURCES_INVALIDATED)
                {
                    IsMicBusy = true;
                    LeftChannelMeter = 0;
                    RightChannelMeter = 0;
                }
            }
            LogHelper.DebugMethodExit();
        }

        private void StartRecording()
        {
            try
            {
                // Recording can only begin from the Stopped state; in any other state this returns
                // and relies on the RecordingStopped restart.
                if (null == m_Capture ||                        //Check for hot pluggin device
                    CaptureState.Stopped != m_Capture.CaptureState)
                {
                    LogHelper.Error("Capture not ready, m_Capture is {0}, CaptureState is {1}", m_Capture == null ? "NULL" : "Not Null", m_Capture == null ? "NULL" : m_Capture.CaptureState.ToString());
                    return;
                }
                // The format is rebuilt from the endpoint's own rate, bit depth and channels,
                // keeping float or PCM; for example a 48000 Hz two-channel float mix format
                // becomes CreateIeeeFloatWaveFormat(48000, 2).
                int sampleRate = m_Capture.WaveFormat.SampleRate;
                int bitsPerSample = m_Capture.WaveFormat.BitsPerSample;
                int channels = m_Capture.WaveFormat.Channels;
                m_Capture.ShareMode = AudioClientShareMode.Shared;
                // create WasapiIn audio capturing
                if (m_Capture.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
                {
                    m_Capture.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
                }
                else
                {
                    m_Capture.WaveFormat = new WaveFormat(sampleRate, bitsPerSample, channels);
                }

                // Detaching before attaching keeps one handler each when the same capture is
                // started many times.
                m_Capture.RecordingStopped -= CaptureRecordingStopped;
                m_Capture.RecordingStopped += CaptureRecordingStopped;
                m_Capture.DataAvailable -= CaptureOnDataAvailable;
                m_Capture.DataAvailable += CaptureOnDataAvailable;
                // Resetting the log time makes the first meter log appear about five seconds after
                // recording starts.
                _lastLoggedAudioMeterTime = DateTime.Now;
                m_Capture.StartRecording();

            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
                LogHelper.Error(ex.HResult.ToString());

                const int AUDCLNT_E_DEVICE_IN_USE = unchecked((int)0x8889000A); // -2004287478 //The audio device is already in use
                const int COR_E_INVALIDOPERATION = unchecked((int)0x80131509); // -2146233079 //The operation is not valid in the current state
                // Device-in-use and invalid-operation results mark the mic busy and zero the
                // meters before the capture is stopped.
                if (ex.HResult == AUDCLNT_E_DEVICE_IN_USE || ex.HResult == COR_E_INVALIDOPERATION)
                {
                    IsMicBusy = true;
                    LeftChannelMeter = 0;
                    RightChannelMeter = 0;
                    m_Capture.StopRecording();
                }

                //m_Capture may throw above important exception, this will impact UI reaction logic,fix this by return to initial state
                m_Capture.Dispose();
                // Both objects are always released here, so the next start enumerates endpoints
                // again and builds a new capture.
                m_Capture = null;
                m_AudioDevice.Dispose();
                m_AudioDevice = null;
            }
        }

        /// <summary>
        /// Only stops recording; the capture and endpoint are kept, so the next start can reuse
        /// them once the state is Stopped.
        /// </summary>
        private void StopAudioMeterTest()       //Its UI caller is in UI thread
        {
            Application.Current.Dispatcher.Invoke((Action)delegate
            {
                LogHelper.DebugMethodEnter();
                if (null != m_Capture)
                {
                    m_Capture.StopRecording();
                }
                LogHelper.DebugMethodExit();
            });
        }

        private void OnCurrentUIViewChanged(CurrentUIViewChangedMessage msg)
        {
            // Opening AudioTest asks a CYDEZOWhite target for its miscellaneous settings; the
            // reply arrives later through Device_OnCYDEZODeviceAsyncInputReport and sets
            // _microphoneEnable.
            if (msg.CurrentPage == PageType.AudioTest)
            {
                CYDEZOWhite white = TargetDevice as CYDEZOWhite;
                if (null != white)
                    white.TrigGetMiscellaneous(0);
            }
            if (msg.CurrentPage == PageType.AudioMeter)
            {
                // When the last report said the microphone is disabled, both meters are preset to
                // -40 before capture is started.
                if(!_microphoneEnable)
                {
                    LeftChannelMeter = -40;
                    RightChannelMeter = -40;
                }
                StartAudioMeterTest();
            }
            else if (msg.PreviousPage == PageType.AudioMeter)
            {
                StopAudioMeterTest();
            }
        }
        private void CaptureOnDataAvailable(object sender, WaveInEventArgs waveInEventArgs)
        {
            // DataAvailable is raised off the UI thread, so the bound meter properties are set
            // through the dispatcher.
            Application.Current.Dispatcher.Invoke((Action)(() =>
           {

               // Levels come from the endpoint's peak meter, not from the captured buffer;
               // LinearToDecibels gives 20·log10 of the peak, for example 0.1 becomes -20.
               float leftMeter = m_AudioDevice.AudioMeterInformation.PeakValues[0];
               LeftChannelMeter = Decibels.LinearToDecibels(leftMeter);

               // A mono microphone has one channel: both meters show it.
               float rightMeter = m_AudioDevice.AudioMeterInformation.PeakValues.Count > 1 ? m_AudioDevice.AudioMeterInformation.PeakValues[1] : leftMeter;
               RightChannelMeter = Decibels.LinearToDecibels(rightMeter);

               // Logs only when more than five seconds have passed since the last meter log.
               if (DateTime.Now.Subtract(_lastLoggedAudioMeterTime).TotalSeconds > 5)
               {
                   LogHelper.Debug("CaptureOnDataAvailable:: Audio meters {0}, {1}, origin meter {2},{3}", this.LeftChannelMeter, this.RightChannelMeter, leftMeter, rightMeter);
                   _lastLoggedAudioMeterTime = DateTime.Now;
               }
           }
            ));

        }

        private void CaptureRecordingStopped(object sender, NAudio.Wave.StoppedEventArgs e)
        {
            // Any stop, including a normal stop from StopAudioMeterTest, lands here; a
            // resources-invalidated error marks the mic busy and zeroes the meters.
            if (e.Exception != null)
            {
                LogHelper.Exception(e.Exception);
                LogHelper.Debug(e.Exception.HResult.ToString());
                const int AUDCLNT_E_RESOURCES_INVALIDATED = unchecked((int)0x88890004); // -2004287484
                if (e.Exception.HResult == AUDCLNT_E_RESOURCES_INVALIDATED)
                {
                    IsMicBusy = true;
                    LeftChannelMeter = 0;
                    RightChannelMeter = 0;
                }
            }

            // A restart happens only when StartAudioMeterTest asked for it by stopping a running
            // capture.
            if (_waitingRecordingStopped)
            {
                _waitingRecordingStopped = false;
                StartRecording();
            }
        }

        #region Get the signal peakmeter value for UI component

        /// <summary>
        /// Turns a 16-bit sample magnitude into an inverted 0..1 UI value by mapping its
        /// attenuation in dB onto a piecewise-linear scale.
        /// </summary>
        private float GetdBFromMeters(float meter)
        {
            float gain, dB;

            // 32767 is the largest 16-bit sample, so full scale gives vol 1.
            float vol = meter / 32767.0f;

            // The lower bound gives at most 140 dB, which the clamp below cuts to 120.
            if (vol < 0.0000001f) vol = 0.0000001f; // -140dB;

            // dB here is attenuation below full scale and is positive; vol 1 gives 0, vol 0.1
            // gives 20.
            dB = -20.0f * (float)Math.Log10(vol);
            if (dB >= 120.0f) dB = 120.0f;
            if (dB < 0.0f) dB = 0.0f;

            // Segment ends are 6, 12, 18, 24, 30, 42, 60, 96 and 120 dB, with gains 0.164, 0.307,
            // 0.43, 0.52, 0.6, 0.73, 0.85, 0.95 and 1.0; for example 20 dB gives 0.43 + 0.09·(2/6)
            // = 0.46.
            if (dB <= 6.0f)
                gain = (0.164f * (dB / 6.0f));
            else if (dB <= 12.0f)
                gain = (0.164f + 0.143f * ((dB - 6.0f) / 6.0f));
            else if (dB <= 18.0f)
                gain = (0.307f + 0.122999996f * ((dB - 12.0f) / 6.0f));
            else if (dB <= 24.0f)
                gain = (0.43f + 0.089999974f * ((dB - 18.0f) / 6.0f));
            else if (dB <= 30.0f)
                gain = (0.52f + 0.08000004f * ((dB - 24.0f) / 6.0f));
            else if (dB <= 42.0f)
                gain = (0.600f + 0.130f * ((dB - 30.0f) / 12.0f));
            else if (dB <= 60.0f)
                gain = (0.730f + 0.120000005f * ((dB - 42.0f) / 18.0f));
            else if (dB <= 96.0f)
                gain = (0.85f + 0.099999964f * ((dB - 60.0f) / 36.0f));
            else
                gain = (0.95f + 0.050000012f * ((dB - 96.0f) / 24.0f));

            if (gain > 1.0f) gain = 1.0f;
            if (gain < 0.0f) gain = 0.0f;

            // invert for UI presentation
            gain = (1.0f - gain);
            // After inversion full scale returns 1, 20 dB returns 0.54, and silence returns 0.
            return gain;
        }
        #endregion

        #region Feature UI control binding properties
        /////////////////////////////////////////////////////////////////////
        // UI Propertys field 
        /// ///////////////////////////////////////////////////////////////////
        private double _leftChannelMeter;
        /// <summary>
        /// Bound meter level in decibels, or 0 or -40 in the busy and disabled cases above; Set
        /// raises change notification for the UI.
        /// </summary>
        public double LeftChannelMeter
        {
            get
            {
                return _leftChannelMeter;
            }
            set
            {
                Set(ref _leftChannelMeter, value);
                RaisePropertyChanged(() => LeftChannelMeter);
            }
        }

        private double _rightChannelMeter;
        public double RightChannelMeter
        {
            get
            {
                return _rightChannelMeter;
            }
            set
            {
                Set(ref _rightChannelMeter, value);
                RaisePropertyChanged(() => RightChannelMeter);
            }
        }

        private bool _isMicBusy;
        /// <summary>
        /// Bound flag that is true after a busy or invalidated audio result code, and cleared at
        /// the start of each StartAudioMeterTest.
        /// </summary>
        public bool IsMicBusy
        {
            get
            {
                return _isMicBusy;
            }
            set
            {
                Set(ref _isMicBusy, value);
                RaisePropertyChanged(() => IsMicBusy);
            }
        }
        #endregion
    }
}

/*
 * Runs a camera settings page. When the UI switches to the camera page, it looks for the
 * DirectShow video input whose device path contains the target device's parent-ID prefix, shows
 * that input and opens an IAMCameraControl on it. Leaving the page turns rendering off. The pan,
 * tilt and zoom commands share the cc field: each reads the control's range and current value and
 * writes a new value kept within that range. The preset and extension-feature commands cast
 * TargetDevice to CYDEZOWhite or CYDEZOHighEndDevice and call its trigger methods.
 * SetDevice(PLCMUSBDevice) fills the combo-box option lists, and ComboBoxDataItem pairs each
 * display label with the string value a selection carries.
 */
namespace CalsaLia.ViewModel.DeviceViewModel
{
    using DirectShowLib;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using CalsaLia.Device;
    using CalsaLia.Device.DeviceManagement;
    using CalsaLia.LogTool;
    using CalsaLia.ViewCommand;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using WPFMediaKit.DirectShow.Controls;


    /// <summary>
    /// View model for the camera page. It listens for CurrentUIViewChangedMessage to start and stop
    /// the preview, and holds bindable state for presets, tracking, framing and the extension
    /// features.
    /// </summary>
    public class UtopiaCameraControlViewModel : BaseViewModel
    {
        private bool _enableRendering;
        /// <summary>
        /// Taken from device._usbDFURTDevice in SetDevice(PLCMUSBDevice). It stays empty until then
        /// and becomes null when that member is null.
        /// </summary>
        private string DeviceID = string.Empty;
        /// <summary>
        /// Camera control for the current source filter, opened by GetCameraControl in ShowVideo
        /// and shared by every pan, tilt and zoom command. Those commands return at once while it
        /// is null. ShowVideo releases the old COM object before replacing it; StopVideo leaves it
        /// in place.
        /// </summary>
        private IAMCameraControl cc;

        /// <summary>
        /// Video input chosen by ShowVideo; null when no device path matched or after StopVideo
        /// cleared it.
        /// </summary>
        private DsDevice cameraSource;

        /// <summary>
        /// Image shown over the preview area; SetNoStreamingImage sets it to noStreamingImg.
        /// </summary>
        private BitmapImage cameraSourceMask;

        /// <summary>
        /// Visible while no camera source is matched, so the no-signal mask shows; Collapsed once a
        /// source is found.
        /// </summary>
        private System.Windows.Visibility cameraSourceMaskVisibility;

        /// <summary>
        /// Lock object held while SetNoStreamingImage assigns CameraSourceMask.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Relative URI to the image used as CameraSourceMask when no video input matches the
        /// target device.
        /// </summary>
        private BitmapImage noStreamingImg = new BitmapImage(new Uri(@"/Resources/Image/camera/no_signal@2x.png", UriKind.Relative));

        /// <summary>
        /// Set true by ShowVideo only after a source has been matched and its control opened, and
        /// set false by StopVideo.
        /// </summary>
        public bool EnableRendering
        {
            get
            {
                return _enableRendering;
            }
            set
            {
                Set<bool>("EnableRendering", ref _enableRendering, value);
                RaisePropertyChanged(() => EnableRendering);
            }
        }

        /// <summary>
        /// Set both by ShowVideo's device matching and by StopVideo, which clears it;
        /// GetCameraControl reads its moniker and name.
        /// </summary>
        public DsDevice CameraSource
        {
            get
            {
                return cameraSource;
            }
            set
            {
                Set<DsDevice>("CameraSource", ref cameraSource, value);
                RaisePropertyChanged(() => CameraSource);
            }
        }

        public BitmapImage CameraSourceMask
        {
            get
            {
                return cameraSourceMask;
            }
            set
            {
                Set<BitmapImage>("CameraSourceMask", ref cameraSourceMask, value);
                RaisePropertyChanged(() => CameraSourceMask);
            }
        }

        public System.Windows.Visibility CameraSourceMaskVisibility
        {
            get
            {
                return cameraSourceMaskVisibility;
            }
            set
            {
                Set<System.Windows.Visibility>("CameraSourceMaskVisibility", ref cameraSourceMaskVisibility, value);
                RaisePropertyChanged(() => CameraSourceMaskVisibility);
            }
        }
        /// <summary>
        /// The value -1 means no preset is selected. OnCurrentUIViewChanged resets it to -1 each
        /// time the camera page opens.
        /// </summary>
        private int _currentSelectedPresetIndex = -1;
        public int CurrentSelectedPresetIndex
        {
            get
            {
                return _currentSelectedPresetIndex;
            }
            set
            {
                Set<int>("CurrentSelectedPresetIndex", ref _currentSelectedPresetIndex, value);
                RaisePropertyChanged(() => CurrentSelectedPresetIndex);
                // Clearing the selection broadcasts a PresetSeleted change, with old value true
                // and new value false, through the messenger. The PresetSeleted property itself is
                // not modified.
                if (this._currentSelectedPresetIndex == -1)
                {
                    this.RaisePropertyChanged(() => PresetSeleted, true, false, true);
                }
            }
        }

        public bool PresetSeleted { get; set; }
        public ICommand SetCameraCommand { get; set; }

        public ICommand SelectPresetCommand { get; set; }

        public ICommand SavePresetCommand { get; set; }

        public ICommand SelectPresetToShowCommand { get; set; }

        public ICommand ControlZoomInCommand { get; set; }

        public ICommand ControlZoomOutCommand { get; set; }

        public ICommand ControlPanLeftCommand { get; set; }

        public ICommand ControlPanRightCommand { get; set; }

        public ICommand ControlPanUpCommand { get; set; }

        public ICommand ControlPanDownCommand { get; set; }

        /// <summary>
        /// Registers for page-change messages and builds the preset and extension commands here.
        /// The property-page, pan, tilt and zoom commands are built by InitCameraControlCommand.
        /// </summary>
        public UtopiaCameraControlViewModel()
        {
            MessengerInstance.Register<CurrentUIViewChangedMessage>(this, OnCurrentUIViewChanged);

            // The parameter is the preset number as text, so "2" selects index 2. int.Parse throws
            // on null or non-numeric text.
            SelectPresetCommand = new RelayCommand<string>(presetSerial =>
            {
                CurrentSelectedPresetIndex = int.Parse(presetSerial);
            });

            // Index 0 saves the home preset and 1 to 4 save the numbered presets; any other index
            // does nothing. Each case casts TargetDevice to the class whose trigger method it
            // calls.
            SavePresetCommand = new RelayCommand<int>((index) =>
            {
                switch (index)
                {
                    case 0:
                        ((CYDEZOWhite)TargetDevice).TrigSavePresetHome();
                        break;
                    case 1:
                        ((CYDEZOHighEndDevice)TargetDevice).TrigSavePreset1();
                        break;
                    case 2:
                        ((CYDEZOHighEndDevice)TargetDevice).TrigSavePreset2();
                        break;
                    case 3:
                        ((CYDEZOWhite)TargetDevice).TrigSavePreset3();
                        break;
                    case 4:
                        ((CYDEZOWhite)TargetDevice).TrigSavePreset4();
                        break;

                }
            });

            // Restores the preset stored under the same index by SavePresetCommand, using the same
            // case-for-case mapping: 0 is home and 1 to 4 are numbered presets.
            SelectPresetToShowCommand = new RelayCommand<int>((index) =>
            {
                switch (index)
                {
                    case 0:
                        ((CYDEZOWhite)TargetDevice).TrigRestorePresetHome();
                        break;
                    case 1:
                        ((CYDEZOHighEndDevice)TargetDevice).TrigRestorePreset1();
                        break;
                    case 2:
                        ((CYDEZOHighEndDevice)TargetDevice).TrigRestorePreset2();
                        break;
                    case 3:
                        ((CYDEZOWhite)TargetDevice).TrigRestorePreset3();
                        break;
                    case 4:
                        ((CYDEZOWhite)TargetDevice).TrigRestorePreset4();
                        break;
                }
            });

            // The three toggle setters below only store their values. The device receives all
            // three together, in one call, when this command runs.
            SetWhiteCameraExtentionFeature = new RelayCommand(() =>
            {
                ((CYDEZOWhite)TargetDevice).TrigSetExtensionFeatures(SkinEnhancementEnable, WideDynamicRangeEnable, ParticipantCountEnable);
            });
            this.InitCameraControlCommand();

        }

        /// <summary>
        /// Only the PLCMUSBDevice overload builds the option lists; this overload just defers to
        /// the base class.
        /// </summary>
        public override void SetDevice(USBDevice device)
        {
            base.SetDevice(device);
        }

        public override void SetDevice(PLCMUSBDevice device)
        {
            base.SetDevice(device);
            // The null-conditional access makes DeviceID null when the device has no
            // _usbDFURTDevice.
            DeviceID = device._usbDFURTDevice?.DeviceID;

            // Each item pairs a label with the value the selection carries; for example, "2x"
            // carries "2". All lists are rebuilt on every call.
            TrackingFrameOptions = new List<ComboBoxDataItem>
            {
                new ComboBoxDataItem("2x","2"),
                new ComboBoxDataItem("3x","3"),
                new ComboBoxDataItem("4x","4")
            };

            TrackingModeOptions = new List<ComboBoxDataItem>
            {
                new ComboBoxDataItem(Properties.Resources.LABEL_FRAME_SPEAKER,"speaker"),
                new ComboBoxDataItem(Properties.Resources.LABEL_FRAME_GROUP,"group"),
                new ComboBoxDataItem(Properties.Resources.LABEL_OFF,"off"),
            };

            TrackingSpeedOptions = new List<ComboBoxDataItem>
            {
                new ComboBoxDataItem(Properties.Resources.LABEL_TRACKING_SLOW,"Slow"),
                new ComboBoxDataItem(Properties.Resources.LABEL_TRACKING_NORMAL,"Normal"),
                new ComboBoxDataItem(Properties.Resources.LABEL_TRACKING_FAST,"Fast"),
            };

            FramingSizeOptions = new List<ComboBoxDataItem>
            {
                new ComboBoxDataItem(Properties.Resources.LABEL_FRAMING_WIDE,"Wide"),
                new ComboBoxDataItem(Properties.Resources.LABEL_FRAMING_MEDIUM,"Medium"),
                new ComboBoxDataItem(Properties.Resources.LABEL_FRAMING_TIGHT,"Tight"),
            };

            // Auto pan carries "1" and cut carries "0".
            CameraMovementOptions = new List<ComboBoxDataItem>
            {
                new ComboBoxDataItem(Properties.Resources.MENU_ITEM_CAMERA_MOVMENT_AUTO_PAN,"1"),
                new ComboBoxDataItem(Properties.Resources.MENU_ITEM_CAMERA_MOVMENT_CUT,"0"),
            };
            // The option lists are plain auto-properties that raise no notification of their own,
            // so all five changes are announced here once every list has been replaced.
            RaisePropertyChanged(() => TrackingSpeedOptions);
            RaisePropertyChanged(() => TrackingFrameOptions);
            RaisePropertyChanged(() => TrackingModeOptions);
            RaisePropertyChanged(() => FramingSizeOptions);
            RaisePropertyChanged(() => CameraMovementOptions);
        }
        
        private string GetUid(string devicePath)
        {
            string[] pathParts = devicePath.Split(new char[]
            {
                '#'
            });
            string result;
            if (pathParts == null || pathParts.Length < 3)
            {
                result = string.Empty;
            }
            else
            {
                string[] instanceIdParts = pathParts[2].Split(new char[]
                {
                    '&'
                });
                if (instanceIdParts == null || instanceIdParts.Length < 3)
                {
                    result = string.Empty;
                }
                else
                {
                    result = instanceIdParts[1];
                }
            }
            return result;
        }

        /// <summary>
        /// Starts the preview on the camera page and stops it on every other page. The camera case
        /// returns early so StopVideo is skipped. The Lab and CameraTracking cases, and any page
        /// not listed, fall through to StopVideo.
        /// </summary>
        private void OnCurrentUIViewChanged(CurrentUIViewChangedMessage msg)
        {
            switch (msg.CurrentPage)
            {
                case PageType.Camera:
                    {
                        // Resets the preset selection, which also broadcasts the PresetSeleted
                        // change, before querying the device.
                        CurrentSelectedPresetIndex = -1;
                        // White devices are asked for their extension features. Every other
                        // product type is asked for its camera tracking settings through a cast to
                        // CYDEZOHighEndDevice.
                        if (TargetDevice.ProductType == ProductType.White)
                        {
                            ((CYDEZOWhite)TargetDevice).TrigGetExtensionFeatures();
                        }
                        else
                        {
                            ((CYDEZOHighEndDevice)TargetDevice).TrigGetCameraTracking();
                        }
                        ShowVideo();
                    }
                    return;
                case PageType.Lab:
                    ((CYDEZOHighEndDevice)TargetDevice).TrigGetCameraTracking();
                    break;
                case PageType.CameraTracking:
                    // IsMZVisible is true only for Utopia and White products and false for all
                    // others.
                    if (TargetDevice.ProductType == ProductType.Utopia || TargetDevice.ProductType == ProductType.White)
                    {
                        IsMZVisible = true;
                    }
                    else
                    {
                        IsMZVisible = false;
                    }
                    break;
            }
            // StopVideo runs inside try/catch so a failure is logged rather than propagated out of
            // the message handler.
            try
            {
                StopVideo();
            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
            }
        }

        /// <summary>
        /// Matches a video input device to the target device and opens its camera control. If
        /// nothing matches, it shows the no-signal mask instead.
        /// </summary>
        private void ShowVideo()
        {
            // The device list is reset and then read again. Each device path is logged so that
            // matching against ParentIdPrefix can be traced.
            MultimediaUtil.VideoInputDevices = null;
            var sources = MultimediaUtil.VideoInputDevices;

            foreach (var s in sources)
            {
                LogHelper.Debug(s.DevicePath);
            }

            // Matching is a case-insensitive substring test of each device path against
            // ParentIdPrefix. FirstOrDefault yields null when nothing matches. With no prefix,
            // CameraSource keeps whatever value it already had.
            if (TargetDevice != null && ((CYDEZOHighEndDevice)TargetDevice).ParentIdPrefix != null)
            {
                var ParentIdPrefix = ((CYDEZOHighEndDevice)TargetDevice).ParentIdPrefix.ToLower();
                if (!string.IsNullOrEmpty(ParentIdPrefix))
                {
                    CameraSource = sources.FirstOrDefault(c => c.DevicePath.ToLower().Contains(ParentIdPrefix));
                }
            }
             // Whether a source was matched decides between opening the camera control and showing
             // the mask.
             if (CameraSource != null)
            {
                CameraSourceMaskVisibility = System.Windows.Visibility.Collapsed;
                // Releases the previous control before opening a new one, so cc holds a reference
                // to only one source filter at a time.
                if (cc != null)
                {
                    Marshal.ReleaseComObject(cc);
                }
                cc = GetCameraControl();
                // Rendering is switched on only after cc has been replaced.
                EnableRendering = true;
            }
            else
            {
                CameraSourceMaskVisibility = System.Windows.Visibility.Visible;
                SetNoStreamingImage();
            }
        }

        /// <summary>
        /// Turns rendering off and clears the source. cc is not released here; it is only replaced
        /// on the next ShowVideo.
        /// </summary>
        private void StopVideo()
        {
               EnableRendering = false;
               CameraSource = null;
        }

        private void InitCameraControlCommand()
        {
            // Opens the capture element's own property page; a null element is ignored.
            SetCameraCommand = new RelayCommand<VideoCaptureElement>((cameraCaptureElement) =>
            {
                if (cameraCaptureElement != null)
                {
                    cameraCaptureElement?.ShowPropertyPage();

                    LogHelper.Debug("System UVC Panel show");
                }
            });
            // Zoom in raises the zoom value by one step, capped at the device maximum. The step is
            // the one the driver reports, except on CYDEZOWhite devices, where it is computed from
            // the current zoom.
            ControlZoomInCommand = new RelayCommand(() =>
            {
                try
                {
                    if (cc == null)
                    {
                        return;
                    }
                    int min = 0;
                    int max = 0;
                    int step = 0;
                    int defaultValue = 0;
                    CameraControlFlags flag;
                    cc.GetRange(CameraControlProperty.Zoom, out min, out max, out step, out defaultValue, out flag);
                    int val = 0;
                    cc.Get(CameraControlProperty.Zoom, out val, out flag);
                    if (TargetDevice as CYDEZOWhite != null)
                    {
                        // The step is round(9.6 - 0.09 x zoom), so it shrinks as the camera zooms
                        // in. At zoom 0 the step is 10, at 10 it is 9 (8.7 rounded), at 20 it is
                        // 8, at 50 it is 5 and at 100 it is 1. Near 110 it reaches 0. AwayFromZero
                        // only matters at exact halves.
                        step = (int)Math.Round((-0.09 * val + 9.6), MidpointRounding.AwayFromZero);
                    }
                    LogHelper.Debug("Zoom step is {0}", step);
                    // Caps at the maximum: from 95 with max 100 and step 10, the value becomes
                    // 100.
                    val = Math.Min(val + step, max);
                    // Set returns an HRESULT that is only logged, so a failing call does not throw
                    // here.
                    int result = cc.Set(CameraControlProperty.Zoom, val, CameraControlFlags.Manual);
                    LogHelper.Debug("ZoomIn range: {0}-{1}, zoom to value: {2}, result: {3}", min, max, val, result);
                }
                catch (Exception ex)
                {
                    LogHelper.Exception(ex);
                }

            });

            // Zoom out uses the same step rule as zoom in, but subtracts the step and stops at the
            // range minimum.
            ControlZoomOutCommand = new RelayCommand(() =>
            {
                try
                {
                    if (cc == null)
                    {
                        return;
                    }
                    int min = 0;
                    int max = 0;
                    int step = 0;
                    int defaultValue = 0;
                    CameraControlFlags flag;
                    cc.GetRange(CameraControlProperty.Zoom, out min, out max, out step, out defaultValue, out flag);
                    int val = 0;
                    cc.Get(CameraControlProperty.Zoom, out val, out flag);
                    if (TargetDevice as CYDEZOWhite != null)
                    {
                        step = (int)Math.Round((-0.09 * val + 9.6), MidpointRounding.AwayFromZero);
                    }
                    LogHelper.Debug("Zoom step is {0}", step);
                    // Stops at the minimum: from 3 with min 0 and step 5, the value becomes 0.
                    val = Math.Max(val - step, min);
                    int result = cc.Set(CameraControlProperty.Zoom, val, CameraControlFlags.Manual);
                    LogHelper.Debug("ZoomOut range: {0}-{1}, zoom to value: {2}, result: {3}", min, max, val, result);

                }
                catch (Exception ex)
                {
                    LogHelper.Exception(ex);
                }
            });

            // Pan left takes its step from the Pan range. On CYDEZOWhite devices that step is
            // replaced by the zoom-based formula, so panning moves by less when zoomed in.
            ControlPanLeftCommand = new RelayCommand(() =>
            {
                try
                {
                    if (cc == null)
                    {
                        return;
                    }
                    int min = 0;
                    int max = 0;
                    int step = 0;
                    int defaultValue = 0;
                    CameraControlFlags flag;
                    cc.GetRange(CameraControlProperty.Pan, out min, out max, out step, out defaultValue, out flag);
                    int val = 0;
                    // Reads the zoom rather than the pan, because the White step formula depends
                    // on the zoom level. The pan value replaces val further down.
                    cc.Get(CameraControlProperty.Zoom, out val, out flag);
                    if (TargetDevice as CYDEZOWhite != null)
                    {
                        step = (int)Math.Round((-0.09 * val + 9.6), MidpointRounding.AwayFromZero);
                    }
                    LogHelper.Debug("Pan step is {0}", step);
                    // Reads the Pan range again for min and max before the current pan value
                    // replaces val; the step chosen above is kept.
                    cc.GetRange(CameraControlProperty.Pan, out min, out max, out int panStep, out defaultValue, out flag);
                    cc.Get(CameraControlProperty.Pan, out val, out flag);
                    LogHelper.Debug("PanLeft current value: {0}", val);
                    // Stops at the Pan minimum: from -2 with min -10 and step 9, the value becomes
                    // -10.
                    val = Math.Max(val - step, min);
                    // Writes the pan in manual mode. The result code is only logged.
                    int result = cc.Set(CameraControlProperty.Pan, val, CameraControlFlags.Manual);

                    LogHelper.Debug("PanLeft range: {0}-{1}, step: {2}, zoom to value: {3}, result: {4}", min, max, step, val, result);

                }
                catch (Exception ex)
                {
                    LogHelper.Exception(ex);
                }
            });

            // Pan right works like pan left but adds the step and stops at the Pan maximum.
            ControlPanRightCommand = new RelayCommand(() =>
            {
                try
                {
                    if (cc == null)
                    {
                        return;
                    }
                    int min = 0;
                    int max = 0;
                    int step = 0;
                    int defaultValue = 0;
                    CameraControlFlags flag;
                    cc.GetRange(CameraControlProperty.Pan, out min, out max, out step, out defaultValue, out flag);
                    int val = 0;
                    cc.Get(CameraControlProperty.Zoom, out val, out flag);
                    if (TargetDevice as CYDEZOWhite != null)
                    {
                        step = (int)Math.Round((-0.09 * val + 9.6), MidpointRounding.AwayFromZero);
                    }
                    LogHelper.Debug("Pan step is {0}", step);
                    cc.GetRange(CameraControlProperty.Pan, out min, out max, out int panStep, out defaultValue, out flag);
                    cc.Get(CameraControlProperty.Pan, out val, out flag);
                    LogHelper.Debug("PanRight current value: {0}", val);
                    // Caps at the maximum: from 5 with max 10 and step 8, the value becomes 10.
                    val = Math.Min(val + step, max);
                    int result = cc.Set(CameraControlProperty.Pan, val, CameraControlFlags.Manual);
                    LogHelper.Debug("PanRight: {0}-{1}, step: {2}, zoom to value: {3}, result: {4}", min, max, step, val, result);
                }
                catch (Exception ex)
                {
                    LogHelper.Exception(ex);
                }
            });

            // Up raises the Tilt value by the step, capped at the Tilt maximum. The step comes
            // from the Tilt range or, on CYDEZOWhite devices, from the zoom-based formula.
            ControlPanUpCommand = new RelayCommand(() =>
            {
                try
                {
                    if (cc == null)
                    {
                        return;
                    }
                    int min = 0;
                    int max = 0;
                    int step = 0;
                    int defaultValue = 0;
                    CameraControlFlags flag;
                    cc.GetRange(CameraControlProperty.Tilt, out min, out max, out step, out defaultValue, out flag);
                    int val = 0;
                    // As with pan, the zoom is read only to feed the White step formula before the
                    // tilt value replaces val.
                    cc.Get(CameraControlProperty.Zoom, out val, out flag);
                    if (TargetDevice as CYDEZOWhite != null)
                    {
                        step = (int)Math.Round((-0.09 * val + 9.6), MidpointRounding.AwayFromZero);
                    }
                    LogHelper.Debug("Tilt step is {0}", step);
                    // Reads the Tilt range again for min and max before the current tilt value is
                    // read.
                    cc.GetRange(CameraControlProperty.Tilt, out min, out max, out int tiltStep, out defaultValue, out flag);
                    cc.Get(CameraControlProperty.Tilt, out val, out flag);
                    LogHelper.Debug("PanUp current value: {0}", val);
                    val = Math.Min(val + step, max);
                    int result = cc.Set(CameraControlProperty.Tilt, val, CameraControlFlags.Manual);
                    LogHelper.Debug("PanUp range: {0}-{1}, step: {2}, zoom to value: {3}, result: {4}", min, max, step, val, result);
                }
                catch (Exception ex)
                {
                    LogHelper.Exception(ex);
                }
            });

            // Down lowers the Tilt value by the same step and stops at the Tilt minimum, e.g. from
            // 4 with min 0 and step 6 the value becomes 0.
            ControlPanDownCommand = new RelayCommand(() =>
            {
                try
                {
                    if (cc == null)
                    {
                        return;
                    }
                    int min = 0;
                    int max = 0;
                    int step = 0;
                    int defaultValue = 0;
                    CameraControlFlags flag;
                    cc.GetRange(CameraControlProperty.Tilt, out min, out max, out step, out defaultValue, out flag);
                    int val = 0;
                    cc.Get(CameraControlProperty.Zoom, out val, out flag);
                    if (TargetDevice as CYDEZOWhite != null)
                    {
                        step = (int)Math.Round((-0.09 * val + 9.6), MidpointRounding.AwayFromZero);
                    }
                    LogHelper.Debug("Tilt step is {0}", step);
                    cc.GetRange(CameraControlProperty.Tilt, out min, out max, out int tiltStep, out defaultValue, out flag);
                    cc.Get(CameraControlProperty.Tilt, out val, out flag);
                    LogHelper.Debug("PanDown current value: {0}", val);
                    val = Math.Max(val - step, min);
                    int result = cc.Set(CameraControlProperty.Tilt, val, CameraControlFlags.Manual);
                    LogHelper.Debug("PanDown range: {0}-{1}, step: {2}, zoom to value: {3}, result: {4}", min, max, step, val, result);
                }
                catch (Exception ex)
                {
                    LogHelper.Exception(ex);
                }
            });
        }

        /// <summary>
        /// Builds a filter graph, adds the source filter for CameraSource's moniker, and queries
        /// that filter for IAMCameraControl. It returns null when there is no source, the graph
        /// cannot be created, or the filter does not expose the interface. ShowVideo releases the
        /// returned object before opening the next one.
        /// </summary>
        public IAMCameraControl GetCameraControl()
        {
            IAMCameraControl CameraControl = null;
            if (CameraSource != null)
            {
                IFilterGraph2 graph = new FilterGraph() as IFilterGraph2;
                if (graph != null)
                {
                    graph.AddSourceFilterForMoniker(CameraSource.Mon, null, CameraSource.Name, out IBaseFilter base_filter);
                    CameraControl = base_filter as IAMCameraControl;
                    // The source filter is kept through CameraControl; the graph only served to create it.
                    Marshal.ReleaseComObject(graph);
                }
            }
            return CameraControl;
        }

        /// <summary>
        /// Shows the no-signal image as the mask; any exception is logged, not thrown.
        /// </summary>
        private void SetNoStreamingImage()
        {
            LogHelper.Debug("Set preview to no streaming image");

            try
            {
                lock (locker)
                {
                    CameraSourceMask = noStreamingImg;
                }
            }
            catch (Exception exp)
            {
                LogHelper.Exception(exp);
            }

        }

        /// <summary>
        /// Encodes the bitmap as BMP into memory and decodes it into a BitmapImage. With OnLoad
        /// caching, EndInit reads the whole stream, so the stream can be disposed afterwards.
        /// Freeze makes the image usable from other threads.
        /// </summary>
        private BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                // Rewinds the stream so decoding starts from the first byte written by Save.
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                bitmapimage.Freeze();
                return bitmapimage;
            }
        }

        /// <summary>
        /// The three extension toggles are read together by SetWhiteCameraExtentionFeature.
        /// </summary>
        private bool _skinEnhancementEnable;

        public bool SkinEnhancementEnable
        {
            get
            {
                return _skinEnhancementEnable;
            }
            set
            {
                Set<bool>("SkinEnhancementEnable", ref _skinEnhancementEnable, value);
                RaisePropertyChanged(() => SkinEnhancementEnable);
            }
        }

        private bool _wideDynamicRangeEnable;

        public bool WideDynamicRangeEnable
        {
            get
            {
                return _wideDynamicRangeEnable;
            }
            set
            {
                Set<bool>("WideDynamicRangeEnable", ref _wideDynamicRangeEnable, value);
                RaisePropertyChanged(() => WideDynamicRangeEnable);
            }
        }


        private bool _participantCountEnable;


        public bool ParticipantCountEnable
        {
            get
            {
                return _participantCountEnable;
            }
            set
            {
                Set<bool>("ParticipantCountEnable", ref _participantCountEnable, value);
                RaisePropertyChanged(() => ParticipantCountEnable);
            }
        }

        private ComboBoxDataItem _cameraMovement;
        public ComboBoxDataItem CameraMovement
        {
            get
            {
                return _cameraMovement;
            }
            set
            {
                Set<ComboBoxDataItem>("CameraMovement", ref _cameraMovement, value);
                RaisePropertyChanged(() => CameraMovement);
            }
        }


        private string _currentTrackingModeStr = string.Empty;


        public string CurrentTrackingModeStr
        {
            get
            {
                return _currentTrackingModeStr;
            }
            set
            {
                Set<string>("CurrentTrackingModeStr", ref _currentTrackingModeStr, value);
                RaisePropertyChanged(() => CurrentTrackingModeStr);
            }
        }

        private ComboBoxDataItem _trackingMode;

        public ComboBoxDataItem TrackingMode
        {
            get
            {
                return _trackingMode;
            }
            set
            {
                Set<ComboBoxDataItem>("TrackingMode", ref _trackingMode, value);
                RaisePropertyChanged(() => TrackingMode);
                // CurrentTrackingModeStr mirrors the selected item's data value, such as
                // "speaker"; a null selection sets it to null.
                CurrentTrackingModeStr = value?.DataItem;
                LogHelper.Debug("Set CurrentTrackingModeStr to {0}", value?.DataItem);
            }
        }
        public List<ComboBoxDataItem> TrackingFrameOptions { get; set; }

        private ComboBoxDataItem _trackingFrame;
        public ComboBoxDataItem TrackingFrame
        {
            get
            {
                return _trackingFrame;
            }
            set
            {
                Set<ComboBoxDataItem>("TrackingFrame", ref _trackingFrame, value);
                RaisePropertyChanged(() => TrackingFrame);
            }
        }

        public List<ComboBoxDataItem> TrackingModeOptions { get; set; }

        private ComboBoxDataItem _trackingSpeed;

        public ComboBoxDataItem TrackingSpeed
        {
            get
            {
                return _trackingSpeed;
            }
            set
            {
                Set<ComboBoxDataItem>("TrackingSpeed", ref _trackingSpeed, value);

                RaisePropertyChanged(() => TrackingSpeed);
            }
        }

        public List<ComboBoxDataItem> TrackingSpeedOptions { get; set; }
        private ComboBoxDataItem _framingSize;

        public ComboBoxDataItem FramingSize
        {
            get
            {
                return _framingSize;
            }
            set
            {
                Set<ComboBoxDataItem>("FramingSize", ref _framingSize, value);
                RaisePropertyChanged(() => FramingSize);
            }
        }

        private bool _conversationView;

        /// <summary>
        /// Stored as a bool but exposed as an int. Setting 1 stores true and any other value stores
        /// false, and the getter returns 1 or 0, so setting 2 reads back as 0.
        /// </summary>
        public int ConversationView
        {
            get
            {
                if (!_conversationView)
                {
                    return 0;
                }

                return 1;
            }
            set
            {
                Set<bool>("ConversationView", ref _conversationView, value == 1);
                RaisePropertyChanged(() => ConversationView);
            }
        }

        /// <summary>
        /// Set by OnCurrentUIViewChanged when the camera-tracking page opens.
        /// </summary>
        private bool _isMZVisible = false;
        public bool IsMZVisible { get => _isMZVisible;
            set
            {
                Set<bool>("IsMZVisible", ref _isMZVisible, value);
                RaisePropertyChanged(() => IsMZVisible);
            }
        }

        private bool _presenterMode;

        public bool PresenterMode
        {
            get
            {
                return _presenterMode;
            }
            set
            {
                Set<bool>("PresenterMode", ref _presenterMode, value);
                RaisePropertyChanged(() => PresenterMode);
            }
        }

        public List<ComboBoxDataItem> FramingSizeOptions { get; set; }
        public List<ComboBoxDataItem> CameraMovementOptions { get; set; }

        public ICommand SetWhiteCameraExtentionFeature { get; set; }

        /// <summary>
        /// Each read returns the command held by the CompanionCommandManager instance; this view
        /// model keeps no copy. The two commands below work the same way.
        /// </summary>
        public ICommand SetAutoTracking
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetCameraAutoTrackingCommnad;
            }
        }

        public ICommand GetAutoTracking { get; set; }

        public ICommand SetConversationViewCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetConversationViewCommand;
            }
        }

        public ICommand SetPresenterModeCommand
        {
            get
            {
                return CompanionCommandManager.GetInstance().SetPresenterModeCommand;
            }
        }
    }

    /// <summary>
    /// Combo-box entry that pairs the label shown to the user with the string value the view model
    /// reads from a selection. Both properties raise change notifications.
    /// </summary>
    public class ComboBoxDataItem : ObservableObject
    {
        public ComboBoxDataItem(string displayName, string dataString)
        {
            DisplayItemName = displayName;
            DataItem = dataString;
        }

        private string _displayItemName = string.Empty;

        public string DisplayItemName
        {
            get
            {
                return _displayItemName;
            }
            set
            {
                Set<string>("DisplayItemName", ref _displayItemName, value);
                RaisePropertyChanged(() => DisplayItemName);
            }
        }
        private string _dataItem = string.Empty;

        public string DataItem
        {
            get
            {
                return _dataItem;
            }
            set
            {
                Set<string>("DataItem", ref _dataItem, value);
                RaisePropertyChanged(() => DataItem);
            }
        }
    }

}

/*
 * Turns a bound parameter array of camera settings into three JSON bodies (camera tracking,
 * maximum zoom and smooth transition) and sends them in that order to the device held in element
 * 0. It then sends a fourth body that sets conversation view mode to 0, except when speaker
 * tracking runs at zoom level "4".
 */
using System;
using System.Windows.Input;
using System.Dynamic;
using Newtonsoft.Json;
using System.Windows;
using CalsaLia.Pair;
using CalsaLia.Device.DeviceManagement;


namespace CalsaLia.ViewCommand
{
    public class SetCameraTrackingCommand : ICommand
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

            // The cast assumes an object array; elements 1, 2, 3, 5 and 6 are read as strings.
            object[] paraObjs = (object[])parameter;
            if (paraObjs[0] == null)
            {
                return;
            }


            string groupFraming = paraObjs[1] as string;
            string trackingSpeed = paraObjs[2] as string;
            string framingSize = paraObjs[3] as string;
            string zoomLevel = paraObjs[5] as string;
            string smoothTransitionMode = paraObjs[6] as string;

            dynamic expObjCameraTrack = new ExpandoObject();
            dynamic expObjZoom = new ExpandoObject();
            dynamic expObjSmthTrans = new ExpandoObject();

            // The match is case-insensitive, so "Speaker" also enables talker tracking.
            bool trackSpk = (groupFraming.ToLower() == "speaker");

            // With "off", only group_framing=false is set, so the zoom and smooth-transition
            // bodies serialize as empty objects but are still sent.
            if (groupFraming.ToLower() == "off")
            {
                expObjCameraTrack.group_framing = false;
            }
            else
            {
                expObjCameraTrack.group_framing = true;
                expObjCameraTrack.talker_tracking = trackSpk;
                expObjCameraTrack.tracking_speed = trackingSpeed;
                expObjCameraTrack.framing_size = framingSize;
                expObjZoom.zoom_level = zoomLevel;
                expObjSmthTrans.smooth_transition_mode = smoothTransitionMode;
            }

            CYDEZOHighEndDevice deviceHighend = (CYDEZOHighEndDevice)paraObjs[0];

            deviceHighend.TrigPutCameraTracking(JsonConvert.SerializeObject(expObjCameraTrack));

            deviceHighend.TrigPutMaximumZoom(JsonConvert.SerializeObject(expObjZoom));

            deviceHighend.TrigPutSmoothTransition(JsonConvert.SerializeObject(expObjSmthTrans));

            // For example, "speaker" with zoom "4" skips this, while "all" with "4" or "speaker"
            // with "2" sends it.
            if(!trackSpk || zoomLevel != "4")
            {
            dynamic expObj = new ExpandoObject();
            expObj.conversation_view_mode = 0;

            deviceHighend.TrigPutConversationView(JsonConvert.SerializeObject(expObj));
            }

        }
    }
}

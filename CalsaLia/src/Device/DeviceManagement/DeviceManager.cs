using System.Collections.Generic;
using System.Threading.Tasks;
using CalsaLia.Device.DeviceEventArgs;

namespace CalsaLia.Device.DeviceManagement
{
    /// <summary>
    /// One shared instance per closed type T; the new() constraint lets it be built without
    /// arguments, and each DeviceManager&lt;X&gt; keeps its own static.
    /// </summary>
    public abstract class DeviceManager<T> where T : class, new()
    {
        // ReSharper disable once StaticMemberInGenericType
        private static T instance = new T();

        protected List<DeviceObject> DeviceCollection = new List<DeviceObject>();

        //use to monitor the status of upgraded device
        protected List<DeviceObject> DeviceRuntimeDFUList = new List<DeviceObject>();

        protected List<PLCMUSBDevice> DeviceCollectionComp = new List<PLCMUSBDevice>();

        /// <summary>
        ///Search Dratavia HID Devices which are connected on to the computer
        ///Return the List<DeviceObject>
        /// </summary>
        public abstract List<DeviceObject> SearchDrataviaDevice();
        /// <summary>
        ///Search Dratavia HID Devices which are connected on to the computer
        /// </summary>
        public abstract void SearchDrataviaDeviceAsync();
        /// <summary>
        ///Search Dratavia HID Devices which are connected on to the computer
        ///Return the Task List<DeviceObject>
        /// </summary>
        public abstract Task<System.Collections.Generic.List<DeviceObject>> SearchDrataviaDeviceTask();
        /// <summary>
        ///Start Device plug/unpluged detection.
        /// </summary>
        public abstract void StartDetectionAsync();

        /// <summary>
        /// The instance is created during static initialization, so this never returns null and
        /// never builds a second one.
        /// </summary>
        public static T GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Hands out the live list itself; callers that add or remove entries change the manager's
        /// collection.
        /// </summary>
        public List<PLCMUSBDevice> GetAllDevices()
        {
            return DeviceCollectionComp;
        }


        public event OnDeviceChangedEvent DeviceArrivalEvent;
        public event OnDeviceChangedEvent DeviceRemovalEvent;
        public event OnAccessDeniedEvent AccessDeniedEvent;
        public event OnDeviceChangedEvent DeviceEnumedEvent;

        protected virtual void OnDeviceEnumedFromReg(object sender, DeviceChangeEventArgs args)
        {
            // The null check avoids invoking an event that has no subscribers, which would throw.
            if (DeviceEnumedEvent != null) DeviceEnumedEvent(sender, args);
        }

        protected virtual void OnDeviceArrival(object sender, DeviceChangeEventArgs args)
        {
            if (DeviceArrivalEvent != null) DeviceArrivalEvent(sender, args);
        }

        protected virtual void OnDeviceRemoval(object sender, DeviceChangeEventArgs args)
        {
            if (DeviceRemovalEvent != null) DeviceRemovalEvent(sender, args);
        }

        protected virtual void OnAccessDenied()
        {
            if (AccessDeniedEvent != null) AccessDeniedEvent();
        }
    }
}

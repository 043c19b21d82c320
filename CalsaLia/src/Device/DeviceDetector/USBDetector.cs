/*
 * Finds the WMI Win32_PnPEntity objects whose DeviceID contains VID_095D and reports each one
 * through DeviceEnumedEvent, one event per entity per search, plus a single event with a null
 * MgmtObj when a search finds none. Searches come from the manager's timer, which skips a tick
 * while another search holds searchLock, or on demand, which waits for that lock; every search
 * bumps HeartBeatCount. StartWatching adds two WMI event watchers that raise DeviceArrivalEvent
 * and DeviceRemovalEvent. WMI access-denied errors are logged and raised through
 * AccessDenidelEvent, and other exceptions, including those thrown by handlers, are logged instead
 * of thrown.
 */
using System;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.Device.DeviceDetector
{
    /// <summary>
    /// Finds the Dratavia USB entities through WMI (Win32_PnPEntity) and reports them to the device manager.
    /// </summary>
    public class USBDetector
    {
        #region Fields

        /// <summary>
        /// In WQL LIKE, % matches any run of characters, so any entity with the vendor ID anywhere
        /// in its DeviceID matches.
        /// </summary>
        private const string DrataviaEntityCondition = "DeviceID LIKE '%VID_095D%'";
        private const string EntityQuery = "SELECT * FROM Win32_PnPEntity WHERE " + DrataviaEntityCondition;
        /// <summary>
        /// StartWatcher fills {0} with the WMI event class; WITHIN 2 lets WMI poll every 2 s, so an
        /// arrival or removal can be reported up to about that long after it happens.
        /// </summary>
        private const string EntityEventQuery = "SELECT * FROM {0} WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance." + DrataviaEntityCondition;

        private static readonly USBDetector instance = new USBDetector();

        /// <summary>
        /// searchLock keeps the timer and on-demand searches from running at the same time;
        /// watcherLock guards only the creation of the watchers.
        /// </summary>
        private readonly object searchLock = new object();
        private readonly object watcherLock = new object();
        private ManagementEventWatcher arrivalWatcher;
        private ManagementEventWatcher removalWatcher;
        /// <summary>
        /// Changed only through Interlocked.Increment; the property reads it without a lock.
        /// </summary>
        private int heartBeatCount;

        #endregion

        #region Events

        public event OnDeviceChangedEvent DeviceArrivalEvent;
        public event OnDeviceChangedEvent DeviceRemovalEvent;
        public event OnDeviceChangedEvent DeviceEnumedEvent;
        public event OnAccessDeniedEvent AccessDenidelEvent;

        #endregion

        #region Construction

        private USBDetector()
        {
        }

        public static USBDetector GetInstance()
        {
            return instance;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Number of searches done so far; the device manager retires devices that missed the last ones.
        /// </summary>
        public int HeartBeatCount
        {
            get { return heartBeatCount; }
        }

        #endregion

        #region Search

        /// <summary>
        /// The search of the 1 s timer. A tick is skipped while the previous search still runs.
        /// </summary>
        public void SearchConnectedDevicesByTimer()
        {
            // TryEnter with no timeout returns false at once, so if a search takes 1.5 s, the 1 s
            // tick that falls inside it is dropped, not queued.
            if (!Monitor.TryEnter(searchLock))
            {
                return;
            }
            try
            {
                SearchAndNotify();
            }
            finally
            {
                Monitor.Exit(searchLock);
            }
        }

        /// <summary>
        /// One search at once (start-up, WM_DEVICECHANGE), raising the same events as the timer.
        /// </summary>
        public Task SearchConnectedDevicesAsync()
        {
            // Unlike the timer path this waits for the lock, so an on-demand search behind a
            // running one still runs afterwards.
            return Task.Run(() =>
            {
                lock (searchLock)
                {
                    SearchAndNotify();
                }
            });
        }

        public Task<ManagementObjectCollection> SearchConnectedDevicesTask()
        {
            return Task.Run(() => SearchConnectedDevices());
        }

        /// <summary>
        /// The Dratavia entities present now. WMI runs the query when the collection is enumerated.
        /// </summary>
        public ManagementObjectCollection SearchConnectedDevices()
        {
            return new ManagementObjectSearcher(EntityQuery).Get();
        }

        private void SearchAndNotify()
        {
            // Counted before the query, so a search that fails still counts as a heartbeat.
            Interlocked.Increment(ref heartBeatCount);
            int found = 0;
            try
            {
                using (ManagementObjectCollection entities = SearchConnectedDevices())
                {
                    foreach (ManagementBaseObject entity in entities)
                    {
                        found++;
                        // A handler that throws is caught inside RaiseEnumed, so the remaining
                        // entities are still reported.
                        RaiseEnumed(entity);
                    }
                }
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
            {
                // The when filter takes only WMI's AccessDenied status; other ManagementExceptions
                // fall through to the general catch.
                LogHelper.Error("[USBDetector] WMI denied the query: {0}", ex.Message);
                AccessDenidelEvent?.Invoke();
            }
            catch (UnauthorizedAccessException ex)
            {
                LogHelper.Error("[USBDetector] WMI denied the query: {0}", ex.Message);
                AccessDenidelEvent?.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
            }

            // With nothing found, the manager still needs a tick to retire unplugged devices.
            if (found == 0)
            {
                // found stays 0 after a failed query too, so a failed search also ends with this
                // null event.
                RaiseEnumed(null);
            }
        }

        private void RaiseEnumed(ManagementBaseObject entity)
        {
            try
            {
                // Handlers run synchronously on the thread doing the search, while searchLock is
                // held.
                DeviceEnumedEvent?.Invoke(this, new USBChangeEventArgs { MgmtObj = entity });
            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
            }
        }

        #endregion

        #region PnP arrival and removal

        /// <summary>
        /// Starts the WMI watchers that raise DeviceArrivalEvent and DeviceRemovalEvent.
        /// </summary>
        internal void StartWatching()
        {
            lock (watcherLock)
            {
                // A non-null arrivalWatcher makes repeat calls return early; if creating it threw,
                // it stays null and a later call tries again.
                if (arrivalWatcher != null)
                {
                    return;
                }
                try
                {
                    // The lambdas read the event field each time WMI fires, so handlers added
                    // after StartWatching still receive events.
                    arrivalWatcher = StartWatcher("__InstanceCreationEvent", (s, e) => RaiseChange(DeviceArrivalEvent, e));
                    removalWatcher = StartWatcher("__InstanceDeletionEvent", (s, e) => RaiseChange(DeviceRemovalEvent, e));
                }
                catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
                {
                    LogHelper.Error("[USBDetector] WMI denied the event query: {0}", ex.Message);
                    AccessDenidelEvent?.Invoke();
                }
                catch (Exception ex)
                {
                    LogHelper.Exception(ex);
                }
            }
        }

        private static ManagementEventWatcher StartWatcher(string eventClass, EventArrivedEventHandler handler)
        {
            // For "__InstanceCreationEvent" the query becomes SELECT * FROM
            // __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND
            // TargetInstance.DeviceID LIKE '%VID_095D%'.
            ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery(string.Format(EntityEventQuery, eventClass)));
            watcher.EventArrived += handler;
            watcher.Start();
            return watcher;
        }

        private void RaiseChange(OnDeviceChangedEvent handler, EventArrivedEventArgs e)
        {
            try
            {
                // TargetInstance is the entity that was created or deleted; if it is not a
                // ManagementBaseObject, the handler receives a null MgmtObj.
                ManagementBaseObject entity = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                // The event class name tells an arrival from a removal in the log.
                LogHelper.Debug("[USBDetector] {0}: {1}", e.NewEvent.ClassPath.ClassName, entity?["DeviceID"]);
                handler?.Invoke(this, new USBChangeEventArgs { MgmtObj = entity });
            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
            }
        }

        #endregion
    }
}

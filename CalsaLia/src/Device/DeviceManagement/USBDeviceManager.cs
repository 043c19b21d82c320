/*
 * Tracks this vendor's USB products through WMI detection and runs their firmware checks and
 * upgrades. The constructor subscribes to the detector's events and starts a one-second timer that
 * asks the detector to search again. Enumeration events reach OnDeviceEnumedFromReg under
 * deviceCollectionLock. It first drops devices whose heartbeat count has fallen behind, then
 * parses the WMI object. VoxBox interfaces are kept as plain devices in DeviceCollection, and
 * other products are grouped into PLCMUSBDevice composites in DeviceCollectionComp, with arrival
 * and removal raised through the base class. Upgrades go through a per-device DfuUpgrader, or for
 * a VoxBox through a VoxBoxUpgrader registered by serial number, and their state events are
 * re-raised as OnDeviceUpgradeStateChange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Management;
using System.Text.RegularExpressions;
using CalsaLia.Device.DeviceUpgrade;
using CalsaLia.image;
using CalsaLia.LogTool;
using CalsaLia.Util;
using GalaSoft.MvvmLight.Messaging;

using CalsaLia.Device.DeviceDetector;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceUpgrade.StandardUpgrade;
using CalsaLia.Device.DeviceUpgrade.VoxBoxUpgrade;
using Newtonsoft.Json;

namespace CalsaLia.Device.DeviceManagement
{
    /// <summary>
    /// Keeps two lists from the base class: DeviceCollection holds single USB interfaces (VoxBox
    /// and VoxBoxDFU), and DeviceCollectionComp holds composite products that gather several
    /// interfaces. Most paths that change them hold deviceCollectionLock.
    /// </summary>
    public class USBDeviceManager : DeviceManager<USBDeviceManager>
    {
        /// <summary>
        /// Raised with this manager as sender for firmware-check progress, whether it comes from a
        /// DfuUpgrader or from the synchronous CheckIfHasNewFirmware overload.
        /// </summary>
        public event OnCheckingNewFirmwareChangeEvent OnCheckingFirmwareStateChange = null;
        /// <summary>
        /// The single upgrade-state event for every product. Both the DfuUpgrader path and the
        /// VoxBox path report ProductType.SlashDFU, except the VoxBox start failure, which reports
        /// VoxBox.
        /// </summary>
        public event OnFirmwareStateChangeEvent OnDeviceUpgradeStateChange = null;
        /// <summary>
        /// Forwarded from each composite's OnDFUInterfaceChange by Dev_OnDFUInterfaceChange. A
        /// missing subscriber is only logged.
        /// </summary>
        public event OnDFUInterfaceEvent OnDFUInterfaceChangedEvent;
        private object dfuCollectionLock = new object();
        /// <summary>
        /// Replaced by a new 1000 ms instance in RegularlyCheckDeviceStatus. The instance made here
        /// is never started.
        /// </summary>
        private Timer checkNewDeviceTimer = new Timer();
        private readonly object deviceCollectionLock = new object();
        /// <summary>
        /// Holds the last UpgradeInProgress percentage that was logged, so repeated equal values
        /// are not logged again. It is one field for the whole manager, not one per device.
        /// </summary>
        private int currentPercentage = -1;
        // The running VoxBox upgrades, by serial number
        private readonly Dictionary<string, VoxBoxUpgrader> voxBoxUpgraders = new Dictionary<string, VoxBoxUpgrader>();
        // Output report length of the VoxBox (report ID and 63 data bytes)
        private const int VoxBoxOutputBufferSize = 64;

        /// <summary>
        /// The detector is a process-wide instance, so these handlers receive events for every USB
        /// change it reports. The DeviceArrivalEvent handler is the empty override below, so
        /// arrivals are handled through enumeration.
        /// </summary>
        public USBDeviceManager()
        {
            var detector = USBDetector.GetInstance();
            detector.DeviceArrivalEvent += OnDeviceArrival;
            detector.DeviceRemovalEvent += OnDeviceRemoval;
            detector.AccessDenidelEvent += OnAccessDenied;
            detector.DeviceEnumedEvent += OnDeviceEnumedFromReg;
            // Started last, after the handlers are attached, so results of the first timed search
            // already reach this manager.
            RegularlyCheckDeviceStatus();
        }


        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so each search runs off the
        /// UI thread. A search that takes longer than a second can overlap the next tick.
        /// </summary>
        private void RegularlyCheckDeviceStatus()
        {
            checkNewDeviceTimer = new Timer(1000);
            // AutoReset true makes the timer fire every second instead of once. Setting Enabled
            // and calling Start both start it, so the second call has no further effect.
            checkNewDeviceTimer.AutoReset = true;
            checkNewDeviceTimer.Elapsed += (sender, e) => { USBDetector.GetInstance().SearchConnectedDevicesByTimer(); };
            checkNewDeviceTimer.Enabled = true;
            checkNewDeviceTimer.Start();
        }
        /// <summary>
        /// Parses each WMI result with ParseMgmtobjToUSBDevice and keeps a device only when every
        /// filter passes: the vendor id, a supported PID, a usage-page entry for its product type,
        /// a valid device type and a successful open. The method returns the live DeviceCollection
        /// list itself, not a copy.
        /// </summary>
        public override async Task<List<DeviceObject>> SearchDrataviaDeviceTask()
        {
            using (ManagementObjectCollection searcherRes = await USBDetector.GetInstance().SearchConnectedDevicesTask())
            {
                foreach (ManagementObject mgmtObj in searcherRes)
                {
                    USBDevice device = this.ParseMgmtobjToUSBDevice(mgmtObj);
                    // Vid is parsed from the HardwareID only on ParseMgmtobjToUSBDevice's full
                    // path. The early placeholder returns never set Vid.
                    if (device.Vid != CYDEZODeviceFactory.DEV_CYDEZO_VID)
                    {
                        continue;
                    }

                    // Set before the dictionary checks below, because SupportedUsagePageDict is
                    // keyed by product type and not by PID.
                    device.ProductType = ParseProductTypeFromPid(device.Pid);
                    if (ProductConstant.SupportedPidDict.ContainsValue(device.Pid) == false) continue;
                    if (ProductConstant.SupportedUsagePageDict.ContainsKey(device.ProductType) == false) continue;
                    if (device._deviceType == DeviceType.INVALID) continue;
                    // The device is opened before it is added, so every device this path adds is
                    // already open. Contains relies on the device type's equality, which decides
                    // whether a repeated search adds a duplicate.
                    if (device.OpenDevice() == false) continue;
                    if (this.DeviceCollection.Contains(device) == false)
                        this.DeviceCollection.Add(device);
                }
            }
            return DeviceCollection;
        }

        /// <summary>
        /// Returns the first WMI object whose parsed DeviceID equals deviceId. Parsing rewrites IDs
        /// into the "\\?\...#{guid}" path form, so the argument must be in that form to match. The
        /// result is null when nothing matches.
        /// </summary>
        private async Task<ManagementObject> SearchDrataviaDeviceByDeviceIdTask(string deviceId)
        {
            using (ManagementObjectCollection searcherRes = await USBDetector.GetInstance().SearchConnectedDevicesTask())
            {
                foreach (ManagementObject mgmtObj in searcherRes)
                {
                    if (this.ParseMgmtobjToUSBDevice(mgmtObj).DeviceID == deviceId)
                        return mgmtObj;
                }
            }
            return null;
        }

        // trigger search device when find a new device
        public async override void SearchDrataviaDeviceAsync()
        {
            await USBDetector.GetInstance().SearchConnectedDevicesAsync();
        }

        // start the unify device detection when app start
        public async override void StartDetectionAsync()
        {
            await UnifyDetector.GetInstance().StartDetection();
        }

        /// <summary>
        /// Removes composites and plain USB devices whose heartbeat count is more than two counts
        /// behind the detector's. Example: with a detector count of 10, a heartbeat of 7 is removed
        /// (7+2=9&lt;10), while 8 stays (8+2=10 is not less than 10).
        /// </summary>
        private void RemoveStaleDevice(USBChangeEventArgs usbArgs)
        {
            try
            {
                // Counts forward, so after RemoveAt the i-- keeps the next product from being
                // skipped.
                for (int i = 0; i < DeviceCollectionComp.Count; i++)
                {
                    var product = DeviceCollectionComp[i];
                    var currentHb = USBDetector.GetInstance().HeartBeatCount;
                    // CanRemove can keep a product regardless of its heartbeat.
                    if (product.CanRemove() && (product.HeartBeatCount + 2) < currentHb)  // 2s 
                    {
                        DeviceCollectionComp.RemoveAt(i);
                        i--;
                        // The same usbArgs object is reused for each removal and later for arrival
                        // in the caller, so CYDEZODevice is overwritten each time.
                        usbArgs.CYDEZODevice = product;
                        // Calls the base removal (listener notification), not this class's
                        // OnDeviceRemoval override, which handles raw WMI removal.
                        base.OnDeviceRemoval(this, usbArgs);
                    }

                    // Runs for every product in the loop, including one just removed, so each
                    // product can also drop its own stale interfaces.
                    product.RemoveStaleInterface();
                }

                // The plain USB devices (VoxBox) that detection no longer sees
                for (int i = DeviceCollection.Count - 1; i >= 0; i--)
                {
                    USBDevice usbDevice = DeviceCollection[i] as USBDevice;
                    // The "as" filter skips entries that are not USBDevice. The heartbeat rule is
                    // the same two-count margin as above.
                    if (usbDevice != null && (usbDevice.HeartBeat + 2) < USBDetector.GetInstance().HeartBeatCount)
                    {
                        DeviceCollection.RemoveAt(i);
                        usbDevice.StopReadingData();
                        // Only normal-mode VoxBox removals are raised. A VoxBoxDFU entry is
                        // dropped without notice, matching KeepVoxBox, which never announced it.
                        if (usbDevice.ProductType == ProductType.VoxBox)
                            base.OnDeviceRemoval(this, new DeviceChangeEventArgs { USBDevice = usbDevice });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this scan for the current event. It is logged, not rethrown,
                // so the enumeration event continues in the caller.
                LogHelper.Exception(ex);
            }
        }

        /// <summary>
        /// Handles one enumerated WMI interface. It first prunes stale devices, then takes one of
        /// four routes: refresh the DFU interfaces of White composites, keep a VoxBox, refresh a
        /// composite that already owns the interface, or open the interface and attach it to an
        /// existing or new composite.
        /// </summary>
        protected override void OnDeviceEnumedFromReg(object sender, DeviceChangeEventArgs args)
        {
            // The same lock that KeepVoxBox takes again. Monitor locks are reentrant, so the
            // nested lock on the same thread does not block.
            lock (deviceCollectionLock)
            {
                USBChangeEventArgs usbArgs = args as USBChangeEventArgs;
                // Non-USB events return before stale removal, so only USB enumeration drives the
                // heartbeat pruning.
                if (usbArgs == null) return;
                // Runs on every USB enumeration event, even when the WMI object below turns out to
                // be null or from another vendor.
                this.RemoveStaleDevice(usbArgs);

                ManagementBaseObject mgmtObj = usbArgs.MgmtObj;
                if (mgmtObj == null) return;

                if (!CYDEZODeviceFactory.IsCYDEZODevice(mgmtObj)) return;

                USBDevice device = CYDEZODeviceFactory.GetUSBDevice(mgmtObj);

                // A null from the factory is treated as a possible DFU interface of a White or
                // WhiteDFU composite. When the composite's stored DFU interface ID matches, its
                // heartbeats are refreshed so RemoveStaleDevice keeps it.
                if (device == null)
                {
                    foreach (var devComp in this.DeviceCollectionComp)
                    {
                        if (devComp.ProductType == ProductType.White || devComp.ProductType == ProductType.WhiteDFU)
                        {
                            bool interfaceSeen = false;
                            var deviceID = usbArgs.MgmtObj["DeviceID"].ToString().ToLower();

                            if (devComp._usbDFURTDevice != null)
                            {
                                if (devComp._usbDFURTDevice.DeviceID.Replace("#", "\\").ToLower().Contains(deviceID))
                                {
                                    // The interface takes the composite's previous count. The
                                    // composite itself is then moved to the detector's current
                                    // count below.
                                    devComp._usbDFURTDevice.HeartBeat = devComp.HeartBeatCount;
                                    interfaceSeen = true;
                                }
                            }
                            if (devComp._usbDFUDevice != null)
                            {
                                if (devComp._usbDFUDevice.DeviceID.Replace("#", "\\").ToLower().Contains(deviceID))
                                {
                                    devComp._usbDFUDevice.HeartBeat = devComp.HeartBeatCount;
                                    interfaceSeen = true;
                                }
                            }

                            if (interfaceSeen)
                                devComp.HeartBeatCount = USBDetector.GetInstance().HeartBeatCount;
                        }
                    }
                    return;
                }
                // The PID must be one of the supported dictionary's values. The keys are not
                // consulted here.
                if (!ProductConstant.SupportedPidDict.ContainsValue(device.Pid)) return;

                // VoxBox interfaces in either mode go to KeepVoxBox before the composite logic.
                // The cast requires the factory to return a USBHIDDevice for these PIDs.
                if (device.ProductType == ProductType.VoxBox || device.ProductType == ProductType.VoxBoxDFU)
                {
                    KeepVoxBox((USBHIDDevice)device);
                    return;
                }

                //2017/05/02 发现White出现在Slash节点（MI0-4)，并且interface的属性显示PID为Slash的（12289）现象
                //解决，在属性不匹配时，丢弃掉，等待host reset后，White节点出现
                if (Convert.ToInt32(USBProductId.Utopia) == device.Pid && device._deviceType == DeviceType.Noraml && device.UsagePage != 0xFFA0)
                {
                    return;
                }
                if (Convert.ToInt32(USBProductId.White) == device.Pid && device._deviceType == DeviceType.Noraml && device.UsagePage != 0xFFA0)
                {
                    return;
                }

                // First pass: MgmtNotifyAdd returning DEV_ADD means a composite already owns this
                // interface. Only its heartbeat is refreshed, and nothing is opened or raised.
                bool addNewProduct = true;
                foreach (var product in this.DeviceCollectionComp)
                {
                    if (product.MgmtNotifyAdd(device) == PLCMUSBDevice.Action.DEV_ADD)
                    {
                        addNewProduct = false;
                        //这里做添加而不是直接赋值是因为防止消息比枚举跑的更快
                        product.HeartBeatCount = USBDetector.GetInstance().HeartBeatCount;
                        break;
                    }
                }

                if (addNewProduct == true)
                {
                    // A new interface is opened before any composite takes it. On failure it is
                    // only logged, and a later enumeration event can retry.
                    if (device.OpenDevice() == false)
                    {
                        LogHelper.Debug("Failed to open device:" + device.ToString());
                        return;
                    }
                    PLCMUSBDevice devCYDEZO = null;
                    bool deviceExist = false;
                    // Second pass: FunctionNotifyAdd returning DEV_ADD means an existing composite
                    // accepts the interface as another function. DEV_STOP abandons the interface
                    // entirely, and it is already open at this point.
                    foreach (var product in this.DeviceCollectionComp)
                    {
                        PLCMUSBDevice.Action action = product.FunctionNotifyAdd(device);
                        if (action == PLCMUSBDevice.Action.DEV_ADD)
                        {
                            devCYDEZO = product;
                            deviceExist = true;
                            break;
                        }
                        else if (action == PLCMUSBDevice.Action.DEV_STOP)
                        {
                            return;
                        }
                    }
                    if (devCYDEZO == null)
                    {
                        // No composite claimed the interface, so the factory builds a new one from
                        // the WMI object. A null result drops the interface without raising
                        // anything.
                        devCYDEZO = CYDEZODeviceFactory.GetCYDEZODevice(mgmtObj);
                    }

                    if (devCYDEZO != null)
                    {
                        devCYDEZO.HeartBeatCount = USBDetector.GetInstance().HeartBeatCount;
                        // Removing before adding leaves exactly one subscription, even when an
                        // existing composite passes through here for each of its interfaces.
                        devCYDEZO.OnDFUInterfaceChange -= Dev_OnDFUInterfaceChange;
                        devCYDEZO.OnDFUInterfaceChange += Dev_OnDFUInterfaceChange;
                        // Called for both existing and new composites, so an existing one also
                        // receives the newly opened interface.
                        devCYDEZO.SetUSBDevice(device);
                        if (deviceExist == false)
                        {
                            this.DeviceCollectionComp.Add(devCYDEZO);
                            // CYDEZODevice is set before the base arrival, so listeners receive
                            // the composite and not only the raw WMI object. Arrival is raised
                            // only for composites created here.
                            usbArgs.CYDEZODevice = devCYDEZO;
                            LogHelper.Debug("dev.SN:{0}", devCYDEZO.SerialNumber);
                            base.OnDeviceArrival(this, usbArgs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A VoxBox is a plain USBHIDDevice, kept in DeviceCollection where its upgrade finds it by serial number:
        /// its interface on the product's usage page is marked as seen when already kept, else opened, kept and,
        /// in normal mode, raised to the device list (the DFU-mode interface serves only the running upgrade).
        /// RemoveStaleDevice drops it once detection no longer sees it.
        /// </summary>
        private void KeepVoxBox(USBHIDDevice device)
        {
            // The dictionary indexer needs an entry for the device's product type, VoxBoxDFU
            // included. Interfaces on any other usage page return without effect.
            if (device.UsagePage != ProductConstant.SupportedUsagePageDict[device.ProductType]) return;
            // Reentrant when called from OnDeviceEnumedFromReg, which already holds this lock.
            lock (deviceCollectionLock)
            {
                // Matched by the full DeviceID, so the same interface seen again refreshes the
                // kept entry instead of being opened twice.
                USBDevice kept = DeviceCollection.Find(p => p.DeviceID == device.DeviceID) as USBDevice;
                if (kept != null)
                {
                    // Moves the kept device up to the detector's current count, so
                    // RemoveStaleDevice's two-count margin starts again.
                    kept.HeartBeat = USBDetector.GetInstance().HeartBeatCount;
                    return;
                }
                if (device.OpenDevice() == false)
                {
                    LogHelper.Debug("Failed to open device:" + device.ToString());
                    return;
                }
                // Set before the device is added. Otherwise the next stale pass could compare an
                // unset heartbeat and drop it at once.
                device.HeartBeat = USBDetector.GetInstance().HeartBeatCount;
                // The replies of a running upgrade, also from the interface the VoxBox re-enumerates in DFU mode
                device.OnDfuInputReport += UpgradeDevice_OnHIDInputReport;
                // The name the device list and the page show, as a PLCMUSBDevice takes its ProductName
                device.Name = device.ProductName;
                DeviceCollection.Add(device);
                LogHelper.Debug("dev.SN:{0}", device.SerialNumber);
                // A VoxBoxDFU interface is kept for its input reports but never raised.
                // RemoveStaleDevice likewise drops it without a removal event.
                if (device.ProductType == ProductType.VoxBox)
                    base.OnDeviceArrival(this, new DeviceChangeEventArgs { USBDevice = device });
            }
        }

        /// <summary>
        /// The plain USB devices kept in normal mode (VoxBox), which GetAllDevices does not hold.
        /// </summary>
        public List<DeviceObject> GetUSBDevices()
        {
            // FindAll returns a new list, so callers can enumerate it while detection changes
            // DeviceCollection. VoxBoxDFU entries are excluded.
            return DeviceCollection.FindAll(p => p.ProductType == ProductType.VoxBox);
        }

        /// <summary>
        /// The cast requires the sender to be a PLCMUSBDevice. Only composites subscribe this
        /// handler.
        /// </summary>
        private void Dev_OnDFUInterfaceChange(object sender, DFUInterfaceEventArgs args)
        {
            PLCMUSBDevice device = (PLCMUSBDevice)sender;
            if (OnDFUInterfaceChangedEvent != null)
            {
                OnDFUInterfaceChangedEvent(device, args);
            }
            else
            {
                LogHelper.Debug("USBDeviceManager::OnDFUInterfaceChangedEvent is null");
            }
        }

        /// <summary>
        /// Intentionally empty: composites and VoxBox devices are announced from the enumeration
        /// path, which has the parsed interface and heartbeat.
        /// </summary>
        protected override void OnDeviceArrival(object sender, DeviceChangeEventArgs args)
        {
        }

        /// <summary>
        /// Lets the first composite that reports DEV_ADD from MgmtNotifyRemove handle the vanished
        /// interface. Nothing is removed from the collections here, because removal from the lists
        /// happens through the heartbeat check in RemoveStaleDevice.
        /// </summary>
        protected override void OnDeviceRemoval(object sender, DeviceChangeEventArgs args)
        {
            lock (deviceCollectionLock)
            {
                USBChangeEventArgs usbArgs = args as USBChangeEventArgs;
                if (usbArgs == null) return;
                // Parsing a null WMI object yields a placeholder device, whose Vid is never set,
                // so the vendor check below decides whether to go on.
                USBDevice removedDevice = ParseMgmtobjToUSBDevice(usbArgs.MgmtObj);
                if (removedDevice.Vid != CYDEZODeviceFactory.DEV_CYDEZO_VID) return;
                foreach (var product in this.DeviceCollectionComp)
                {
                    // This check depends only on the WMI object, so it has the same result for
                    // every product in the loop.
                    if (!CYDEZODeviceFactory.IsCYDEZODevice(usbArgs.MgmtObj)) continue;

                    if (product.MgmtNotifyRemove(removedDevice) == PLCMUSBDevice.Action.DEV_ADD)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only defers to the base handling, which is wired to the detector's AccessDenidelEvent in
        /// the constructor.
        /// </summary>
        protected override void OnAccessDenied()
        {
            base.OnAccessDenied();
        }
        /// <summary>
        /// Converts WMI info to USBDevice object. Unrecognized devices are returned as USBNotSupportDevice.
        /// </summary>
        /// <param name="mgmtObj"></param>
        /// <returns></returns>
        private USBDevice ParseMgmtobjToUSBDevice(ManagementBaseObject mgmtObj)
        {
            USBDevice usbDevice = null;
            var deviceID = "";
            if (mgmtObj == null)
            {
                usbDevice = new USBNotSupportDevice();
                // Placeholder ID so callers comparing or logging DeviceID do not meet null.
                usbDevice.DeviceID = "mgmtObj is null, no deviceID available";
                return usbDevice;
            }
            deviceID = mgmtObj["DeviceID"].ToString();
            if (!deviceID.ToLower().Contains("vid_095d"))
            {
                usbDevice = new USBNotSupportDevice();
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_SLASH_DFU.ToString("B");
                usbDevice.DeviceID = deviceID;
                return usbDevice;
            }

            var description = mgmtObj["Description"].ToString();
            // Rejects a node only when the ID has no "hid" and the description has none of the
            // three markers. HID IDs pass this test but are rejected by the next check.
            if (!deviceID.ToLower().Contains("hid") &&
                !description.ToLower().Contains("dfu") &&
                !description.ToLower().Contains("dbg") &&
                !description.ToLower().Contains("winusb device"))
            {
                usbDevice = new USBNotSupportDevice();
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_SLASH_DFU.ToString("B");
                usbDevice.DeviceID = deviceID;
                return usbDevice;
            }
            if (deviceID.ToLower().Contains("hid"))
            {
                usbDevice = new USBNotSupportDevice();
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_SLASH_DFU.ToString("B");
                usbDevice.DeviceID = deviceID;
                return usbDevice;
            }
            int vid = -1;
            int pid = -1;
            string revision = string.Empty;
            int usagePage = -1;

            // WMI returns HardwareID as a string array. Only its first entry is matched for VID,
            // PID and revision, and First() throws if the array is empty.
            object hwid = mgmtObj.GetPropertyValue("HardwareID");
            if (hwid != null && hwid.GetType().IsArray)
            {
                string[] arrayHWIDs = ((Array)hwid).Cast<object>().Select(x => x.ToString()).ToArray();

                string regIdPattern;

                if (deviceID.ToUpper().Contains("HID"))
                {
                    regIdPattern = @"HID\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})&REV_([\s\S]{4})";
                }
                else
                {
                    regIdPattern = @"USB\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})&REV_([\s\S]{4})";
                }

                // Example: "USB\VID_ABCD&PID_1234&REV_0100" gives vid 0xABCD = 43981, pid 0x1234 =
                // 4660 and revision "0100". A failed match leaves all three at -1 and "".
                Match m = Regex.Match(arrayHWIDs.First().ToUpper(), regIdPattern);
                if (m.Success)
                {
                    vid = Int32.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                    pid = Int32.Parse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);
                    revision = m.Groups[3].Value;
                }

                // The usage page is looked up only after the VID parsed. The first entry like
                // "HID_DEVICE_UP:FFA0_U:0001" gives 0xFFA0 = 65440, and otherwise it stays -1.
                if (vid != -1)
                {
                    foreach (var item in arrayHWIDs)
                    {
                        Match usagePageMatch = Regex.Match(item.ToUpper(), @"HID_DEVICE_UP:([0-9A-Z]{4})_U:[0-9A-Z]{4}");
                        if (usagePageMatch.Success)
                        {
                            usagePage = Int32.Parse(usagePageMatch.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                            break;
                        }
                    }
                }
            }
            // Normal-mode products get a HID device in Noraml mode with their own interface GUID.
            // DFU PIDs get the matching DFU mode, and the serial number is taken from the instance
            // part of the WMI ID.
            if (pid == (int)USBProductId.Slash)
            {
                usbDevice = new USBHIDDevice(DeviceMode.Noraml);
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_SLASH.ToString("B");
                usbDevice.DeviceID = deviceID;
            }
            else if (pid == (int)USBProductId.Utopia)
            {
                usbDevice = new USBHIDDevice(DeviceMode.Noraml);
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_UTOPIA.ToString("B");
                usbDevice.DeviceID = deviceID;
            }
            else if (pid == (int)USBProductId.White)
            {
                usbDevice = new USBHIDDevice(DeviceMode.Noraml);
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_WHITE.ToString("B");
                usbDevice.DeviceID = deviceID;
            }
            else if (pid == (int)USBProductId.SlashDFU)
            {
                usbDevice = new USBHIDDevice(DeviceMode.SlashDFU);
                string serialNumber = "";
                // The serial is digits with up to two dots. Example: instance "1.2.3" gives
                // "1.2.3", while "AB12" still matches but captures "", because \d* may match
                // nothing.
                Match m = Regex.Match(deviceID.ToUpper(), @"^USB\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})\\(\d*\.?\d*\.?\d*)");
                if (m.Success)
                {
                    serialNumber = m.Groups[3].Value;
                }
                // The SlashDFU path uses the Slash interface GUID, not
                // GUID_DEVINTERFACE_SLASH_DFU.
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_SLASH.ToString("B");
                usbDevice.DeviceID = deviceID;
                usbDevice.SerialNumber = serialNumber;
            }
            else if (pid == (int)USBProductId.WhiteDFU)
            {
                usbDevice = new USBHIDDevice(DeviceMode.WhiteDFU);
                string serialNumber = "";
                Match m = Regex.Match(deviceID.ToUpper(), @"^USB\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})\\(\d*\.?\d*\.?\d*)");
                if (m.Success)
                {
                    serialNumber = m.Groups[3].Value;
                }
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_WHITE.ToString("B");
                usbDevice.DeviceID = deviceID;
                usbDevice.SerialNumber = serialNumber;
            }
            else if (pid == (int)USBProductId.UtopiaDFU)
            {
                usbDevice = new USBHIDDevice(DeviceMode.UtopiaDFU);
                string serialNumber = "";
                // Unlike the other DFU patterns, this one accepts letters. Example: instance
                // "AB12.CD" gives the serial "AB12.CD".
                Match m = Regex.Match(deviceID.ToUpper(), @"^USB\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})\\([0-9A-Z]*\.*[0-9A-Z]*)");
                if (m.Success)
                {
                    serialNumber = m.Groups[3].Value;
                }
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_UTOPIA.ToString("B");
                usbDevice.DeviceID = deviceID;
                usbDevice.SerialNumber = serialNumber;
            }
            else
            {
                // Unknown PIDs, including a failed HardwareID parse that left pid at -1, become
                // unsupported placeholders. The shared steps below still fill in their remaining
                // properties.
                usbDevice = new USBNotSupportDevice();
                deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_SLASH_DFU.ToString("B");
                usbDevice.DeviceID = deviceID;
            }

            //goes there after convert to not support device if the device already added
            foreach (USBDevice devItem in this.DeviceCollection)
            {
                if (CYDEZODeviceFactory.IsSameDevice(usbDevice.DeviceID, devItem.DeviceID))
                {
                    usbDevice = new USBNotSupportDevice();
                    deviceID = @"\\?\" + deviceID.ToLower().Replace(@"\", @"#") + @"#" + HIDConstants.GUID_DEVINTERFACE_SLASH_DFU.ToString("B");
                    usbDevice.DeviceID = deviceID;
                    return usbDevice;
                }
            }
            //Add generic USBDevice properties
            usbDevice.Vid = vid;
            usbDevice.Pid = pid;
            usbDevice.Revision = revision;
            usbDevice.UsagePage = usagePage;

            // Add USBDevice object specific properties
            var propertyEnumerator = mgmtObj.Properties.GetEnumerator();
            if (propertyEnumerator != null)
            {
                // The dictionaries are created only when an enumerator exists, and they hold every
                // WMI property and system property by name.
                usbDevice.Properties = new Dictionary<string, object>();
                while (propertyEnumerator.MoveNext())
                {
                    string valueName = propertyEnumerator.Current.Name;
                    object value = propertyEnumerator.Current.Value;
                    usbDevice.Properties.Add(valueName, value);
                }
            }

            // Add USBDevice object specific properties
            var systemPropertyEnumerator = mgmtObj.SystemProperties.GetEnumerator();
            if (systemPropertyEnumerator != null)
            {
                usbDevice.SysProperties = new Dictionary<string, object>();
                while (systemPropertyEnumerator.MoveNext())
                {
                    string valueName = systemPropertyEnumerator.Current.Name;
                    object value = systemPropertyEnumerator.Current.Value;
                    usbDevice.SysProperties.Add(valueName, value);
                }
            }
            // Name falls back to "" so later use as a display name does not meet null. The other
            // string properties may stay null.
            usbDevice.Name = mgmtObj["Name"]?.ToString() ?? "";
            usbDevice.Caption = mgmtObj["Caption"]?.ToString();
            usbDevice.Description = mgmtObj["Description"]?.ToString();
            usbDevice.Manufacturer = mgmtObj["Manufacturer"]?.ToString();
            usbDevice.PNPDeviceID = mgmtObj["PNPDeviceID"]?.ToString();
            usbDevice.ClassGUID = mgmtObj["ClassGUID"]?.ToString();

            return usbDevice;
        }

        /// <summary>
        /// Each PID maps to one product type, and any other value yields Invalid.
        /// SearchDrataviaDeviceTask relies on this before its usage-page check.
        /// </summary>
        private ProductType ParseProductTypeFromPid(int pid)
        {
            if (pid == (int)USBProductId.VoxBox)
                return ProductType.VoxBox;
            if (pid == (int)USBProductId.VoxDFU)
                return ProductType.VoxBoxDFU;
            if (pid == (int)USBProductId.Slash)
                return ProductType.Slash;
            if (pid == (int)USBProductId.SlashDFU)
                return ProductType.SlashDFU;
            if (pid == (int)USBProductId.White)
                return ProductType.White;
            if (pid == (int)USBProductId.WhiteDFU)
                return ProductType.WhiteDFU;
            if (pid == (int)USBProductId.VVX)
                return ProductType.VVX;
            if (pid == (int)USBProductId.Utopia)
                return ProductType.Utopia;
            if (pid == (int)USBProductId.UtopiaDFU)
                return ProductType.UtopiaDFU;
            return ProductType.Invalid;
        }

        /// <summary>
        /// Looks up the upgrader by serial number under the dictionary's own lock. A null device or
        /// serial, or no registered upgrade, returns null.
        /// </summary>
        private FirmwareUpgrader GetVoxboxUpgrader(DeviceObject deviceObject)
        {
            VoxBoxUpgrader upgrader = null;
            if (deviceObject?.SerialNumber != null)
            {
                lock (voxBoxUpgraders)
                {
                    voxBoxUpgraders.TryGetValue(deviceObject.SerialNumber, out upgrader);
                }
            }
            return upgrader;
        }

        /// <summary>
        /// Detaches from the upgrader's events first. The map entry is removed only if it still
        /// holds this same instance, so a newer upgrader registered later for the serial is not
        /// dropped.
        /// </summary>
        private void ReleaseVoxboxUpgrader(VoxBoxUpgrader upgrader)
        {
            upgrader.OnUpgradeStateChange -= VoxboxDfuHelper_OnStateChange;
            lock (voxBoxUpgraders)
            {
                if (voxBoxUpgraders.TryGetValue(upgrader.SerialNumber, out VoxBoxUpgrader running) && running == upgrader)
                {
                    voxBoxUpgraders.Remove(upgrader.SerialNumber);
                }
            }
        }

        /// <summary>
        /// Lazily creates one DfuUpgrader per device and stores it on the device. Clearing
        /// device.upgrader after a failure makes the next call build a fresh one. The cast requires
        /// a USBDevice.
        /// </summary>
        private DfuUpgrader GetUpgrader(DeviceObject device)
        {
            if (device == null) return null;

            if (device.upgrader == null)
            {
                device.upgrader = new DfuUpgrader((USBDevice)device);
                // The upgrader was just created, so the removal has no effect. The addition leaves
                // one subscription per event.
                device.upgrader.OnUpgradeStateChange -= DfuUpgrader_OnUpgradeStateChange;
                device.upgrader.OnUpgradeStateChange += DfuUpgrader_OnUpgradeStateChange;

                device.upgrader.OnCheckingFirmwareStateChange -= Upgrader_OnCheckingFirmwareStateChange;
                device.upgrader.OnCheckingFirmwareStateChange += Upgrader_OnCheckingFirmwareStateChange;
            }
            return device.upgrader;
        }

        private void Upgrader_OnCheckingFirmwareStateChange(object sender, FirmwareCheckingEventArgs args)
        {
            // Re-raised with a new args object and this manager as sender, so listeners see one
            // source for every device.
            OnCheckingFirmwareStateChange?.Invoke(this, new FirmwareCheckingEventArgs(args.SerialNumber, args.upgradeState, args.ServerRomInfo, args.Percentage));
        }

        public async Task CheckIfHasNewFirmware(DeviceObject device, Boolean silentMode = false)
        {

            // The device must be non-null, since GetUpgrader returns null for it and the await
            // would then fail. The upgrader keeps the server info used later by
            // UpgradeVoxBoxFromServer.
            await GetUpgrader(device).CheckNewFirmwareFromServer(device, silentMode);
        }

        public void CancelDownload(DeviceObject device)
        {
            // Does nothing when no upgrader has been created for the device.
            device.upgrader?.CancelDownloadByResume();
        }


        public async Task<Boolean> UpgradeDevice(DeviceObject device)
        {
            return await UpgradeDeviceLogic(device);
        }



        /// <summary>
        /// Downloads the VoxBox image that the check found and flashes it through a VoxBoxUpgrader.
        /// </summary>
        private async Task<Boolean> UpgradeVoxBoxFromServer(USBDevice device)
        {
            bool started = false;
            // At most one VoxBox upgrade runs per serial number. A second request returns false
            // without changing the running one.
            if (GetVoxboxUpgrader(device) != null)
            {
                LogHelper.Warn("[{0}][UsbManager.UpgradeVoxBoxFromServer] An upgrade is already running", device.SerialNumber);
                return false;
            }
            DfuUpgrader dfuUpgrader = GetUpgrader(device);
            byte[] image = await dfuUpgrader.DownloadFirmwareImage(dfuUpgrader.RomInfoFromServer);
            if (image != null)
            {
                // The file lives only for the length of UpgradeVoxBox, because the finally deletes
                // it as soon as the call returns or throws.
                string romPath = Path.GetTempFileName();
                try
                {
                    File.WriteAllBytes(romPath, image);
                    started = UpgradeVoxBox(device, romPath);
                }
                catch (IOException ex)
                {
                    LogHelper.Exception(ex);
                }
                finally
                {
                    File.Delete(romPath);
                }
            }
            if (!started)
            {
                LogHelper.Error("[{0}][UsbManager.UpgradeVoxBoxFromServer] The VoxBox upgrade did not start", device.SerialNumber);
                // Clearing the upgrader forces the next check or upgrade to build a new
                // DfuUpgrader.
                device.upgrader = null;
                OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.UpgradeError, 0, 0, 0, ProductType.VoxBox));
            }
            return started;
        }

        /// <summary>
        /// Reads the image's version through a new VoxBoxUpgrader. Only when the first tuple item
        /// is true does it register the upgrader by serial, wire its state and the device's DFU
        /// input reports, and start flashing. It returns that tuple item.
        /// </summary>
        private bool UpgradeVoxBox(DeviceObject device, string romPathOrUrl)
        {
            USBHIDDevice voxBoxDevice = device as USBHIDDevice;
            var upgrader = new VoxBoxUpgrader(voxBoxDevice.SerialNumber);
            // Packets from the upgrader are sized to the VoxBox output report length before
            // anything is checked or sent.
            upgrader.SetOutputBufferSize(VoxBoxOutputBufferSize);
            var checkRes = upgrader.GetFirmwareVersion(romPathOrUrl);
            // Check the image is valid for upgrade (version bigger than device's)
            if (checkRes.Item1)
            {
                lock (voxBoxUpgraders)
                {
                    // The indexer overwrites any entry for this serial. ReleaseVoxboxUpgrader's
                    // identity check then keeps the newest instance.
                    voxBoxUpgraders[upgrader.SerialNumber] = upgrader;
                }
                // Each pair of removal and addition leaves one subscription, even if the same
                // device or upgrader passes through here again.
                upgrader.OnUpgradeStateChange -= VoxboxDfuHelper_OnStateChange;
                voxBoxDevice.OnDfuInputReport -= UpgradeDevice_OnHIDInputReport;
                upgrader.OnUpgradeStateChange += VoxboxDfuHelper_OnStateChange;
                voxBoxDevice.OnDfuInputReport += UpgradeDevice_OnHIDInputReport;
                upgrader.StartFirmwareUpgrade(romPathOrUrl);
            }
            return checkRes.Item1;
        }


        /// <summary>
        /// Routes a normal-mode VoxBox to its own download and flash path. Every other product goes
        /// through its DfuUpgrader. A false result clears the upgrader and raises UpgradeError for
        /// the serial.
        /// </summary>
        private async Task<Boolean> UpgradeDeviceLogic(DeviceObject device, bool isFromDfu = false)
        {
            if (device == null)
            {
                LogHelper.Info("[{0}][UsbManager.UpgradeDevice]Device is not available. Ignoring upgrade request.");
                return false; // We do not want to proceed un-null device
            }
            USBDevice upgradeDevice = device as USBDevice;
            if (upgradeDevice.ProductType == ProductType.VoxBox)
            {
                return await UpgradeVoxBoxFromServer(upgradeDevice);
            }
            // isFromDfu is passed to DfuUpgrader.UpgradeDevice, and the public entry points pass
            // false.
            var downloadSucceed = await GetUpgrader(upgradeDevice).UpgradeDevice(isFromDfu);
            if (!downloadSucceed)
            {
                LogHelper.Error("[UsbManager.UpgradeDeviceLogic] Check serverRomInfo is null");
                upgradeDevice.upgrader = null;
                OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(upgradeDevice.SerialNumber, FirmwareUpgradeState.UpgradeError, 0, 0, 0, ProductType.SlashDFU));
            }
            return downloadSucceed;
        }

        /// <summary>
        /// Maps each DfuUpgrader state to OnDeviceUpgradeStateChange for the same serial with
        /// ProductType.SlashDFU. Events whose serial has no entry in DeviceCollection are dropped.
        /// The newest entry wins when several share a serial.
        /// </summary>
        private void DfuUpgrader_OnUpgradeStateChange(object sender, FirmwareUpgradeEventArgs args)
        {
            if (sender == null) return;

            USBHIDDevice device = DeviceCollection.FindLast(p => p.SerialNumber == args.SerialNumber) as USBHIDDevice;

            if (device == null)
            {
                return;
            }

            // Failure and end states clear device.upgrader, so the next GetUpgrader builds a new
            // one. CertificateValidateFalied and UpgradeDone are reported without clearing it.
            switch (args.Type)
            {
                case FirmwareUpgradeState.DownloadInProgress:
                    LogHelper.Info("USBDeviceManager.DownloadInProgress" + args.Percentage);
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DownloadInProgress, args.TotalBytes, args.ReceivedBytes, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.DownloadDone:
                    LogHelper.Info("USBDeviceManager.download done");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DownloadDone, args.TotalBytes, args.ReceivedBytes, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.DownloadError:
                    LogHelper.Info("USBDeviceManager.download error");
                    // Error and timeout report zero byte counts, while progress, done and cancel
                    // pass the upgrader's counts through.
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DownloadError, 0, 0, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    break;
                case FirmwareUpgradeState.DownloadCancel:
                    LogHelper.Info("USBDeviceManager.download cancel");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DownloadCancel, args.TotalBytes, args.ReceivedBytes, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    break;
                case FirmwareUpgradeState.DownloadTimeout:
                    LogHelper.Info("USBDeviceManager.download timeout");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DownloadTimeout, 0, 0, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    break;
                case FirmwareUpgradeState.CrcValidateSucceed:
                    LogHelper.Info("USBDeviceManager.CrcValidateSucceed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.CrcValidateSucceed, 0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.CrcValidateFailed:
                    LogHelper.Info("USBDeviceManager.CrcValidateFailed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.CrcValidateFailed, 0, 0, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    break;
                case FirmwareUpgradeState.MD5ValidateFailed:
                    LogHelper.Info("USBDeviceManager.MD5ValidateFailed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.MD5ValidateFailed, 0, 0, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    break;
                case FirmwareUpgradeState.MD5ValidateSucceed:
                    LogHelper.Info("USBDeviceManager.MD5ValidateSucceed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.MD5ValidateSucceed, 0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.CertificateValidateFalied:
                    LogHelper.Info("USBDeviceManager.CertificateValidateFalied");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.CertificateValidateFalied, 0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.CertificateValidateSucceed:
                    LogHelper.Info("USBDeviceManager.CertificateValidateSucceed");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.CertificateValidateSucceed, 0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.Detach:
                    // Detach is only logged. The outcome arrives later as DeviceNotBack or
                    // DetachTimeout.
                    LogHelper.Info("USBDeviceManager.Detached, start timer to check if it is reboot but not remove");
                    break;
                case FirmwareUpgradeState.DeviceNotBack:
                    // A device that did not return is dropped from DeviceCollection before
                    // listeners hear of it, so lookups by serial stop finding it.
                    if (DeviceCollection.Contains(device))
                        DeviceCollection.Remove(device);
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DeviceNotBack, 0, 0, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    LogHelper.Info("USBDeviceManager.DetachTimeout");
                    break;
                case FirmwareUpgradeState.DetachTimeout:
                    if (DeviceCollection.Contains(device))
                        DeviceCollection.Remove(device);
                    // A detach timeout is reported to listeners as DeviceNotBack, so both cases
                    // look the same to them.
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DeviceNotBack, 0, 0, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    LogHelper.Info("USBDeviceManager.DetachTimeout");
                    break;
                case FirmwareUpgradeState.UpgradeInProgress:
                    // Logs only when the percentage changes. Example: 10, 10, 11 logs 10 and 11,
                    // yet the event below is raised all three times.
                    if (currentPercentage != args.Percentage)
                    {
                        currentPercentage = args.Percentage;
                        LogHelper.Info("USBDeviceManager.UpgradeInProgress : " + args.Percentage);
                    }
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.UpgradeInProgress, 0, 0, args.Percentage, ProductType.SlashDFU));
                    break;
                case FirmwareUpgradeState.UpgradeError:
                    LogHelper.Info("USBDeviceManager.upgrade error");
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.UpgradeError, 0, 0, args.Percentage, ProductType.SlashDFU));
                    device.upgrader = null;
                    break;
                case FirmwareUpgradeState.UpgradeDone:
                    LogHelper.Info("USBDeviceManager.DfuUpgrader UpgradeDone");
                    // The percentage is forced to 100, whatever the upgrader sent.
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.UpgradeDone, 0, 0, 100, ProductType.SlashDFU));

                    break;
                case FirmwareUpgradeState.DeviceNotFound:
                    LogHelper.Info("USBDeviceManager.device is not found");
                    if (DeviceCollection.Contains(device))
                        DeviceCollection.Remove(device);
                    OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(device.SerialNumber, FirmwareUpgradeState.DeviceNotFound, 0, 0, 0, ProductType.SlashDFU));
                    device.upgrader = null;
                    break;
                default:
                    // device cannot be null here because of the early return above, so the
                    // null-conditional only guards the log call.
                    LogHelper.Error("[{0}][UsbManager.OnUpgraderStateChange]UnHandled Firmware Event", device?.SerialNumber);
                    break;
            }
        }




        /// <summary>
        /// Feeds every DFU input report from a VoxBox device to the upgrader registered for that
        /// device's serial. Reports arriving while no upgrade is registered are ignored.
        /// </summary>
        private void UpgradeDevice_OnHIDInputReport(object sender, HIDDataReceivedEventArgs args)
        {

            VoxBoxUpgrader upgraderObj = GetVoxboxUpgrader(args?.device) as VoxBoxUpgrader;
            upgraderObj?.HandleInputReport(args?.DataBytes);
        }

        /// <summary>
        /// Carries out the VoxBoxUpgrader's requests on the device kept in DeviceCollection. It
        /// writes packets, turns progress into UpgradeInProgress and maps the end states. After
        /// FlashingDone or Error the upgrader is released, even when the device was not found.
        /// </summary>
        private void VoxboxDfuHelper_OnStateChange(object sender, VoxBoxFirmwareUpgradeEventArgs args)
        {

            if (sender == null) return;

            USBHIDDevice voxBoxDevice = DeviceCollection.FindLast(p => p.SerialNumber == args.SerialNumber) as USBHIDDevice;

            if (voxBoxDevice != null)
            {
                VoxBoxUpgrader upgraderObj = GetVoxboxUpgrader(voxBoxDevice) as VoxBoxUpgrader;

                switch (args.Type)
                {
                    case VoxBoxUpgradeEvent.WaitingForDfu:
                        LogHelper.Info("[{0}][UsbManager.OnUpgraderStateChange] State changed to {1}", voxBoxDevice.SerialNumber, args.Type);
                        // Waiting for the device to enter DFU mode is reported to listeners as
                        // Initial.
                        OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(voxBoxDevice.SerialNumber, FirmwareUpgradeState.Initial, 0, 0, 0, ProductType.SlashDFU));
                        LogHelper.Info("[{0}][UsbManager.OnUpgraderStateChange] WaitingForDfu");
                        break;
                    case VoxBoxUpgradeEvent.SendPacket:
                        // A failed write is reported back to the upgrader so it can abort. The
                        // in-progress event below is still raised, with 0 percent.
                        if (!voxBoxDevice.WriteData(args.Data))
                        {
                            LogHelper.Info("[{0}][UsbManager.OnUpgraderStateChange] Write failed. Aborting flashing", upgraderObj?.SerialNumber);
                            upgraderObj?.WriteFailed();
                        }
                        OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(voxBoxDevice.SerialNumber, FirmwareUpgradeState.UpgradeInProgress, 0, 0, 0, ProductType.SlashDFU));
                        // The packet bytes are logged as UTF-8 text.
                        LogHelper.Info("[UsbManager.OnUpgraderStateChange] write data[{0}]\r\n", Encoding.UTF8.GetString(args.Data));
                        break;
                    case VoxBoxUpgradeEvent.ProgressUpdate:
                        // The cast requires ProgressUpdate to arrive as
                        // FirmwareUpgradeProgressEventArgs. The value is also stored on the device
                        // for later reads.
                        voxBoxDevice.UpgradePecentage = ((FirmwareUpgradeProgressEventArgs)args).Percent;
                        LogHelper.Info("[{0}][UsbManager.OnUpgraderStateChange] UpgradePecentage is {1}", voxBoxDevice.SerialNumber, voxBoxDevice.UpgradePecentage);
                        OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(voxBoxDevice.SerialNumber, FirmwareUpgradeState.UpgradeInProgress, 0, 0, voxBoxDevice.UpgradePecentage, ProductType.SlashDFU));
                        break;
                    case VoxBoxUpgradeEvent.FlashingDone:
                        LogHelper.Info("[{0}][UsbManager.OnUpgraderStateChange] State changed to {1}", voxBoxDevice.SerialNumber, args.Type);
                        OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(voxBoxDevice.SerialNumber, FirmwareUpgradeState.UpgradeDone, 0, 0, 100, ProductType.SlashDFU));
                        break;
                    case VoxBoxUpgradeEvent.Error:
                        if (upgraderObj != null)
                        {
                            LogHelper.Error("[{0}][UsbManager.OnUpgraderStateChange]Flashing aborted. Reason = {1}", voxBoxDevice.SerialNumber, upgraderObj?.AbortReason);
                        }
                        else
                        {
                            LogHelper.Error("[{0}][UsbManager.OnUpgraderStateChange]Flashing aborted", voxBoxDevice?.SerialNumber);
                        }
                        OnDeviceUpgradeStateChange?.Invoke(this, new FirmwareUpgradeEventArgs(voxBoxDevice?.SerialNumber, FirmwareUpgradeState.UpgradeError, 0, 0, 0, ProductType.SlashDFU));
                        break;
                    default:
                        LogHelper.Error("[{0}][UsbManager.OnUpgraderStateChange]UnHandled Firmware Event", voxBoxDevice?.SerialNumber);
                        break;
                }
            }
            else
            {
                LogHelper.Error("[{0}][UsbManager.OnUpgraderStateChange] upgraderObj is null.");
            }

            // Release runs after the switch, so the end states above are raised before the serial
            // is freed for a new upgrade.
            if (args.Type == VoxBoxUpgradeEvent.FlashingDone || args.Type == VoxBoxUpgradeEvent.Error)
            {
                ReleaseVoxboxUpgrader((VoxBoxUpgrader)sender);
            }
        }



        /// <summary>
        /// Blocks the calling thread until the DfuUpgrader's upgrade finishes and returns its
        /// result. A null device returns false. Task.Result wraps any failure in an
        /// AggregateException.
        /// </summary>
        public Boolean UpgradeDeviceSync(DeviceObject device, string romPathOrUrl, string md5)
        {
            if (device == null)
            {
                LogHelper.Info("[{0}][UsbManager.UpgradeDevice]Device is not available. Ignoring upgrade request.");
                return false; // We do not want to proceed un-null device
            }
            USBDevice upgradeDevice = device as USBDevice;
            // Waited for on the thread pool: the download completes through the caller's context, which waits here
            return Task.Run(() => GetUpgrader(upgradeDevice).UpgradeDevice(false)).Result;
        }
        public void SetServerRoomInfo(string imageOnServerVersion, string serverUrl, Boolean bNewVersion, string md5OnServer)
        {
            ServerRomInfo info = new ServerRomInfo();
            info.version = imageOnServerVersion;
            info.URL = serverUrl;
            info.isNewerVersion = bNewVersion;
            info.md5 = md5OnServer;
        }

        /// <summary>
        /// Synchronous search that attaches supported interfaces to existing or new composites in
        /// DeviceCollectionComp. Unlike the enumeration handler, it raises no arrival event, does
        /// not subscribe to DFU interface changes and does not route VoxBox interfaces. It returns
        /// DeviceCollection.
        /// </summary>
        public override List<DeviceObject> SearchDrataviaDevice()
        {
            using (ManagementObjectCollection searcherRes = USBDetector.GetInstance().SearchConnectedDevices())
            {
                foreach (ManagementObject mgmtObj in searcherRes)
                {
                    if (!CYDEZODeviceFactory.IsCYDEZODevice(mgmtObj)) continue;

                    USBDevice device = CYDEZODeviceFactory.GetUSBDevice(mgmtObj);
                    if (device == null) continue;
                    if (!ProductConstant.SupportedPidDict.ContainsValue(device.Pid)) continue;

                    // Only the Utopia usage-page rule is applied here. The White check of the
                    // enumeration handler is not.
                    if (Convert.ToInt32(USBProductId.Utopia) == device.Pid &&
                        device._deviceType == DeviceType.Noraml &&
                        device.UsagePage != 0xFFA0)
                    {
                        continue;
                    }

                    bool addNewProduct = true;
                    foreach (var product in this.DeviceCollectionComp)
                    {
                        if (product.MgmtNotifyAdd(device) == PLCMUSBDevice.Action.DEV_ADD)
                        {
                            //这里做添加而不是直接赋值是因为防止同一设备建立多次progess
                            product.HeartBeatCount = USBDetector.GetInstance().HeartBeatCount;
                            addNewProduct = false;
                            break;
                        }
                    }

                    if (addNewProduct == true)
                    {
                        // Interfaces that fail to open are skipped without logging. Any
                        // FunctionNotifyAdd result other than DEV_ADD, including DEV_STOP, falls
                        // through to the factory.
                        if (device.OpenDevice() == true)
                        {
                            PLCMUSBDevice devCYDEZO = null;
                            bool deviceExist = false;
                            foreach (var product in this.DeviceCollectionComp)
                            {
                                if (product.FunctionNotifyAdd(device) == PLCMUSBDevice.Action.DEV_ADD)
                                {
                                    devCYDEZO = product;
                                    deviceExist = true;
                                    break;
                                }
                            }
                            if (devCYDEZO == null)
                            {
                                devCYDEZO = CYDEZODeviceFactory.GetCYDEZODevice(mgmtObj);
                            }
                            if (devCYDEZO != null)
                            {
                                devCYDEZO.SetUSBDevice(device);
                                // The heartbeat is set for existing and new composites alike, so
                                // RemoveStaleDevice does not drop them on its next pass.
                                devCYDEZO.HeartBeatCount = USBDetector.GetInstance().HeartBeatCount;
                                if (deviceExist == false)
                                    this.DeviceCollectionComp.Add(devCYDEZO);
                            }
                        }
                    }
                }
            }
            return DeviceCollection;
        }

        /// <summary>
        /// Downloads the server's JSON version info from romUrl, or from the configured default
        /// when it is empty. The version is compared with the device's Revision. CheckedDone is
        /// raised with 100, or CheckingError with 0 on any exception, and the info is returned
        /// either way.
        /// </summary>
        public ServerRomInfo CheckIfHasNewFirmware(DeviceObject deviceObject, string romUrl)
        {
            ServerRomInfo info = new ServerRomInfo();

            if (string.IsNullOrEmpty(romUrl))
            {
                // An empty or null URL falls back to the configured image URL before the download.
                romUrl = AppConfig.SLASH_IMAGE_CONFIG_URL;
            }

            WebClient client = new WebClient();
            try
            {
                info = JsonConvert.DeserializeObject<ServerRomInfo>(client.DownloadString(new Uri(romUrl)));
                // The as cast yields null for a device that is not a USBHIDDevice. The resulting
                // exception is caught below and reported as CheckingError.
                string deviceHWversion = (deviceObject as USBHIDDevice).Revision;
                // isNewerVersion is only ever set to true here. Otherwise it keeps the
                // deserialized value.
                if (VersionUtil.IsNewerVersion(deviceObject.ProductType, info.version, deviceHWversion))
                    info.isNewerVersion = true;
                if (OnCheckingFirmwareStateChange != null)
                    OnCheckingFirmwareStateChange(this, new FirmwareCheckingEventArgs(deviceObject.SerialNumber, FirmwareUpgradeState.CheckedDone, info, 100));
            }
            catch (WebException wex)
            {
                LogHelper.Debug("[USBDeviceManager.DfuUpgrader-CheckNewFirmwareFromServer]" + wex.Message);
                // On failure the listeners receive whatever info holds, which is the fresh default
                // unless deserialization had already replaced it.
                OnCheckingFirmwareStateChange?.Invoke(this, new FirmwareCheckingEventArgs(deviceObject.SerialNumber, FirmwareUpgradeState.CheckingError, info, 0));
            }
            catch (ArgumentNullException ex)
            {
                LogHelper.Debug("[USBDeviceManager.DfuUpgrader-CheckNewFirmwareFromServer]" + ex.Message);
                OnCheckingFirmwareStateChange?.Invoke(this, new FirmwareCheckingEventArgs(deviceObject.SerialNumber, FirmwareUpgradeState.CheckingError, info, 0));
            }
            catch (Exception ex)
            {
                LogHelper.Debug("[USBDeviceManager.DfuUpgrader-CheckNewFirmwareFromServer]" + ex.Message);
                OnCheckingFirmwareStateChange?.Invoke(this, new FirmwareCheckingEventArgs(deviceObject.SerialNumber, FirmwareUpgradeState.CheckingError, info, 0));
            }
            finally
            {
                // The finally disposes the WebClient on success and on every caught failure alike.
                client.Dispose();
            }

            return info;
        }
    }


}

namespace CalsaLia.Device.DeviceManagement
{
    using System.Linq;
    using System.Management;

    using CalsaLia.Device.DeviceUpgrade;

    /*==========================================
     * Utopia: the high-end video bar. Besides the requests of every
     * high-end device it upgrades the firmware of its remote controller.
    =========================================*/
    public class CYDEZOUtopia : CYDEZOHighEndDevice
    {
        public CYDEZOUtopia(ManagementBaseObject mgmtObj) : base(mgmtObj)
        {
            RemoteUpgrader = new RemoteControllerUpgrader(this);
        }

        #region "Property, Get/Set"
        /// <summary>
        /// The firmware state and the status of the remote controller.
        /// </summary>
        public RemoteControllerUpgrader RemoteUpgrader { get; private set; }
        #endregion

        public override string GetRomURL()
        {
            return AppConfig.UTOPIA_IMAGE_CONFIG_URL;
        }

        /// <summary>
        /// Starts the remote controller's firmware upgrade: download, then PUT "remote_control_upgrade".
        /// </summary>
        public void TriggerRemoteControllerUpdate()
        {
            RemoteUpgrader.StartUpgrade();
        }

        /// <summary>
        /// Sends the remote controller's image to the device; false when the device did not take every PDU,
        /// that is when no request is left pending for the reply.
        /// </summary>
        internal bool PutRemoteControllerFirmware(byte[] image)
        {
            // This must match the form of the PendingRequest values, type and code joined by one
            // space, or no request is ever counted.
            string request = OP_TYPE.UTOPIA_PUT + " " + OP_CODE.UTOPIA_REMOTE_CONTROL_UPDATE;
            int pendingBefore = CountPendingRequests(request);
            TrigPutRemoteControllerFW(image);
            // Comparing with the count taken before sending, rather than testing for any match,
            // keeps an older identical request that is still pending from counting as success.
            return CountPendingRequests(request) > pendingBefore;
        }

        private int CountPendingRequests(string request)
        {
            // The values are enumerated under the same lock so they cannot change mid-count.
            lock (PendingRequestLock)
            {
                return PendingRequest.Values.Count(r => r == request);
            }
        }
    }
}

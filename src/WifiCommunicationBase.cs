using FtdiCommunication.FirmwareStorageBinary;
using FtdiCommunication.Properties;
using Helpers;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VisuPressBaseComponentsNS;

namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        #region Global public static members for WIFI CardioControl

        /// <summary>
        /// Base start value that START_WIFIMASTER scales for a WiFi master.
        /// </summary>
        public static int START_MASTER = 0;

        /// <summary>
        /// Scaled from the base start value. RECONNECT_CLIENTS on the next line reads its own field
        /// during static initialisation, so it is 0; WIFI_SPECIFIC_TIMEOUTS gives this key the wait
        /// before a paused handshake round starts over.
        /// </summary>
        public static int START_WIFIMASTER = 4 * START_MASTER;
        public static int RECONNECT_CLIENTS = 4 * RECONNECT_CLIENTS;
        /// <summary>
        /// Address 0: the master, which controls the session (UpdateOperation shows address 0 as
        /// the master device).
        /// </summary>
        public static ushort ADDR_SESSION_CTRL = 0x0000;
        public static ushort ADDR_MASTER = ADDR_SESSION_CTRL;
        public static ushort MASTER_COUNT = 1;

        /// <summary>
        /// Its length (13) also sets the fixed SSID payload length in SetSSID, so changing this
        /// text changes what the device receives.
        /// </summary>
        public static string UNINITIALIZED_SSID = "CardioControl";

        #region Additional Gets and Sets
        public static ushort CMD_GETCHANNEL = 0x3000;
        public static ushort CMD_SETCHANNEL = 0x3001;
        public static ushort CMD_GETSSID = 0x3002;
        public static ushort CMD_SETSSID = 0x3003;

        public static ushort CMD_STARTPAIRING = 0x3004;
        public static ushort CMD_STOPPAIRING = 0x3005;
        public static ushort CMD_DELETEPAIRING = 0x3006;
        public static ushort CMD_GETPAIRINGTIMEOUT = 0x3007;
        public static ushort CMD_SETPAIRINGTIMEOUT = 0x3008;
        public static ushort CMD_GETSESSION = 0x3009;
        public static ushort CMD_SETSESSION = 0x300a;
        #endregion Additional Gets and Sets

        #region Additional Gets and Sets
        public static ushort CMD_GETCLIENTSETCFG = 0x3010;             //not used
        public static ushort CMD_SAVECLIENTSETCFG = 0x3011;            //not used
        public static ushort CMD_ACTIVATECLIENTSETCFG = 0x3012;        //not used
        public static ushort CMD_GETLISTOFCLIENTSETCFGS = 0x3013;      //not used
        public static ushort CMD_DELETECLIENTSETCFG = 0x3014;          //not used
        public static ushort CMD_GETACTIVECLIENTSETCFG = 0x3015;       //not used

        public static ushort CMD_STARTPAIRINGEX = 0x3016;
        #endregion Additional Gets and Sets

        public static Dictionary<int, string> WIFI_SPECIFIC_CMD_DESCRIPTIONS { get; } = new Dictionary<int, string>
        {
            { 0x3000, "CH_GET" },
            { 0x3001, "CH_SET" },
            { 0x3002, "SSID_GET" },
            { 0x3003, "SSID_SET" },
            { 0x3004, "PAIRING_START" },
            { 0x3005, "PAIRING_STOP" },
            { 0x3006, "PAIRING_DELETE" },
            { 0x3007, "PAIRING_TIMEOUT_GET" },
            { 0x3008, "PAIRING_TIMEOUT_SET" },
            { 0x3009, "SESSION_GET" },
            { 0x300a, "SESSION_SET" }
        };

        /// <summary>
        /// Merged into the shared TIMEOUTS table by every constructor call, overriding base entries
        /// with the same command code.
        /// </summary>
        public static Dictionary<int, int> WIFI_SPECIFIC_TIMEOUTS = new Dictionary<int, int>
        {
            { 0x3000, 200},   // CMD_GETCHANNEL
            { 0x3001, 200},   // CMD_SETCHANNEL
            { 0x3002, 200},   // CMD_GETSSID
            { 0x3003, 200},   // CMD_SETSSID
            { 0x3004, 200},   // CMD_STARTPAIRING
            { 0x3005, 200},   // CMD_STOPPAIRING
            { 0x3006, 200},   // CMD_DELETEPAIRING
            { 0x3007, 200},   // CMD_GETPAIRINGTIMEOUT
            { 0x3008, 200},   // CMD_SETPAIRINGTIMEOUT
            { 0x3009, 200},   // CMD_GETSESSION
            { 0x300a, 200},   // CMD_SETSESSION
            { RECONNECT_CLIENTS, 1000},
        };
        #endregion Global public static members for WIFI CardioControl

        #region Timeouts
        public override int TimeOutStreamingKeepAliveSignalInMs { get; set; }
        public override int TimeOutStreamingLiveDataInMs { get; set; }
        public override int TimeOutStreamingRecordDataInMs { get; set; }
        public override int TimeOutTransferFirmwareUpdateInMs { get; set; }
        #endregion Timeouts

        #region Private Members
        private FTDI_USBDeviceInfo _currentUSBDevice = null;
        private int _numberOfMasters = (int)MASTER_COUNT;

        private string _currentSSID = "";
        private ushort _currentChannel = 0;
        private Dictionary<ushort, byte[]> _masterPropertyDictionary = null;

        private bool _deviceVerificationFlag = false;
        #endregion Private Members

        #region Additions for handshake-operation thread pull
        private volatile int _numberOfSemaphoreAccesses = 0;
        #endregion Additions for handshake-operation thread pull

        protected ManualResetEvent SignalEvent_HandshakeOperationPaused = new ManualResetEvent(false);
        private bool _HandshakeOperationPaused = false;

        protected ManualResetEvent SignalEvent_DevicePairingFinished = new ManualResetEvent(false);
        private bool[] _devPairingStateArr = new bool[0];

        #region Public Constructor / Destructor
        public WifiCommunicationBase(ConnectionManagerFtdiBase connManager)
            : base(connManager)
        {
            #region Static instantiations according to wifi instrument
            // use all the base device items
            // and add/update the specific settings:
            foreach (KeyValuePair<int, int> kvp in WIFI_SPECIFIC_TIMEOUTS)
            {
                // Runs on every construction and changes the static tables for all instances; the
                // update-or-add form makes repeated construction harmless.
                if (TIMEOUTS.ContainsKey(kvp.Key))
                {
                    TIMEOUTS[kvp.Key] = kvp.Value;
                }
                else
                {
                    TIMEOUTS.Add(kvp.Key, kvp.Value);
                }
            }
            foreach (KeyValuePair<int, string> kvp in WIFI_SPECIFIC_CMD_DESCRIPTIONS)
            {
                if (CMD_DESCRIPTIONS.ContainsKey(kvp.Key))
                {
                    CMD_DESCRIPTIONS[kvp.Key] = kvp.Value;
                }
                else
                {
                    CMD_DESCRIPTIONS.Add(kvp.Key, kvp.Value);
                }
            }
            #endregion Static instantiations according to wifi instrument

            _currentUSBDevice = null;
            _numberOfMasters = (int)MASTER_COUNT;
            _masterPropertyDictionary = null;

            _deviceVerificationFlag = false;

            // One pairing flag per connection, all false at start; IsClientPairing returns false
            // for any index beyond this length.
            int n = (int)ConnectionManager.ConnectionCount;
            _devPairingStateArr = new bool[n];
            for (int i = 0; i < n; i++)
            {
                _devPairingStateArr[i] = false;
            }

            #region Settings
            TimeOutStreamingKeepAliveSignalInMs = Settings.Default.Wifi_TimeOutStreamingKeepAliveSignalInMs;
            TimeOutStreamingLiveDataInMs = Settings.Default.Wifi_TimeOutStreamingLiveDataInMs;
            TimeOutStreamingRecordDataInMs = Settings.Default.Wifi_TimeOutStreamingRecordDataInMs;
            TimeOutTransferFirmwareUpdateInMs = Settings.Default.Wifi_TimeOutTransferFirmwareUpdateInMs;
            #endregion Settings
        }

        ~WifiCommunicationBase()
        {
        }
        #endregion Public Constructor / Destructor

        internal override int MASTERID
        {
            get
            {
                // The first master element on the screen is the master ID; -1 means no screen
                // control or no master element.
                if (ConnectionScreenCtrl != null)
                {
                    List<int> masterElementIds = ConnectionScreenCtrl.GetMasterElementIds();
                    if (masterElementIds.Count >= 1)
                    {
                        return masterElementIds[0];
                    }
                }
                return -1;
            }
        }

        #region CurrentUSBDevice
        public override bool IsUSBDeviceSet(int nConnectionIndex = 0)
        {
            // Caveat! Currently, only one device supported and wifi uses additional Address concatenation
            return (CurrentUSBDevice != null);
        }

        public override FTDI_USBDeviceInfo GetUSBDevice(
            int nUsbMasterDeviceIndex = 0)
        {
            return _currentUSBDevice;
        }

        public override int MasterDeviceCount
        {
            get
            {
                return _numberOfMasters;
            }
            protected set
            {
                _numberOfMasters = value;
            }
        }

        public FTDI_USBDeviceInfo CurrentUSBDevice
        {
            get
            {
                // Always resolves to the single stored device; GetUSBDevice ignores the index.
                return GetUSBDevice((int)ADDR_MASTER);
            }
            set
            {
                _currentUSBDevice = value;
            }
        }

        public bool IsCurrentUSBDeviceSet
        {
            get
            {
                return IsUSBDeviceSet((int)ADDR_MASTER);
            }
        }

        public bool IsCurrentUSBDeviceBlocked
        {
            get
            {
                return (CurrentUSBDevice != null) ? CurrentUSBDevice.IsInUse : false;
            }
        }

        public string CurrentSSID
        {
            get
            {
                return _currentSSID;
            }
        }

        public ushort CurrentChannel
        {
            get
            {
                return _currentChannel;
            }
        }

        public Dictionary<ushort, byte[]> MasterPropertyDictionary
        {
            get
            {
                return _masterPropertyDictionary;
            }
            protected set
            {
                _masterPropertyDictionary = value;
            }
        }
        #endregion CurrentUSBDevice

        public override async Task<bool> HandleUsbDeviceRemoved(string pnpDeviceId)
        {
            bool bRet = false;

            if (pnpDeviceId == null)
                return false;

            // The master's single stored device sits at index ADDR_MASTER, as for CurrentUSBDevice.
            int nDevIndex = (int)ADDR_MASTER;
            FTDI_USBDeviceInfo device = GetUSBDevice(nDevIndex);

            if (device != null)
            {
                bRet = true;
                // Only a connection that was opened earlier is probed again; otherwise the device
                // counts as removed at once.
                if (ConnectionManager.CurrentUSBMasterInfo != null &&
                    ConnectionManager.CurrentUSBMasterInfo.LocationID == device.LocationID)
                {
                    // Only the part before the first '&' of both IDs is compared,
                    // case-insensitively, so IDs that differ only in later segments count as the
                    // same device.
                    if ((device.PnPDeviceId != null) &&
                        (0 == string.Compare(
                                pnpDeviceId.Split(new string[] { "&" }, StringSplitOptions.RemoveEmptyEntries)[0],
                                device.PnPDeviceId.Split(new string[] { "&" }, StringSplitOptions.RemoveEmptyEntries)[0],
                                true)))
                    {
                        // No master properties mean no handshake has read them yet, so no probe
                        // is sent and the device is reported removed.
                        if (MasterPropertyDictionary != null)
                        {
                            Logging.OutputDebug("Checking if device is still connected: " + pnpDeviceId);
                            string tmpPnpDeviceId = device.PnPDeviceId;

                            // A firmware version read back from ADDR_MASTER means the adapter still
                            // answers and removal is rejected (false).
                            if (await GetDeviceProperty(device.PnPDeviceId, ADDR_MASTER, VisuPress.CoreTypes.BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE) != null)
                            {
                                Logging.OutputDebug("Device is still connected");
                                bRet = false;
                            }
                        }
                        else
                        {
                            Logging.OutputDebug("SetUSBDevice not executed yet!");
                        }
                    }
                }
            }
            else
            {
                Logging.OutputDebug("No device stored which could be disconnected?!");
            }

            return bRet;
        }

        public bool RetryUsbDeviceVerification
        {
            get
            {
                return _deviceVerificationFlag;
            }
        }

        #region User Found and Control Panel Confirm Updates
        /// <summary>
        /// [Async Method] Find and handshake a master-device. The device can be filtered according to their description string
        /// or final device string.
        /// </summary>
        /// <param name="strIncludeFilter">
        /// String used to filter device-description. Use null to not filter.
        /// </param>
        /// <param name="arrExcludeDevIdsFilter">
        /// Array of device-description strings which should not be connected to. Use null to not filter.
        /// </param>
        /// <returns>A task returning the number of connected I-ports or -1 if an error occurred or
        /// it could not be determined.</returns>
        public override async Task<int> HandleMasterHandshake(string strIncludeFilter = null,
            string[] arrExcludeDevIdsFilter = null)
        {
            int nRetVal = -1;

            // Marks verification as running; it is cleared at the end even after an exception,
            // because the catch does not rethrow.
            _deviceVerificationFlag = true; // lock via flag...
            Logging.OutputDebug("Est. End-Rep connection...");

            string tmpDeviceId = null;
            FTDI_USBDeviceInfo device = null;

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource())
                {
                    CancellationToken cancelToken = cts.Token;

                    using (CancellationTokenSource waitTimeoutTokenSource = new CancellationTokenSource())
                    {
                        CancellationToken waitTimeoutToken = waitTimeoutTokenSource.Token;

                        // waitTimeoutToken is cancelled only after a success or inside the loop,
                        // so this wait runs until at least one master is found.
                        List<FTDI_USBDeviceInfo> masterDevVec = await WaitForConnectedMaster(
                            strIncludeFilter, arrExcludeDevIdsFilter, waitTimeoutToken);

                        if (masterDevVec.Count == 0)
                        {
                            Logging.OutputDebug("Did not find a master device!");
                        }
                        else
                        {
                            Logging.OutputDebug(masterDevVec.Count + " master device detected");

                            foreach (FTDI_USBDeviceInfo masterDev in masterDevVec)
                            {
                                tmpDeviceId = masterDev.PnPDeviceId;
                                device = masterDev;
                                if (device != null)
                                {

                                    Logging.OutputDebug("Master detected, checking the version (pnpDeviceId: "
                                        + tmpDeviceId + ")");
                                    // The master's port is opened before its first command.
                                    await ConnectionManager.ConnectSharedDevice(tmpDeviceId);
                                    (int, Dictionary<ushort, byte[]>) handshakeResult =
                                        await SendHandshake(cancelToken, tmpDeviceId, (long)FirmwareSpecs.RETRYCOUNT);

                                    // cancelToken is cancelled only after the loop, so this branch
                                    // is not reached inside it by this method.
                                    if (cancelToken.IsCancellationRequested)
                                    {
                                        Logging.OutputDebug("Cancelled THandshake due one task succeed!: " + tmpDeviceId);
                                        waitTimeoutTokenSource.Cancel();
                                        break;
                                    }
                                    else
                                    {
                                        int nDevIndex = handshakeResult.Item1;
                                        MasterPropertyDictionary = handshakeResult.Item2;
                                        if (nDevIndex >= 0)
                                        {
                                            if (MasterPropertyDictionary != null)
                                            {
                                                Logging.OutputDebug("Compatibility with master: "
                                                    + (nDevIndex >= 0) + "(pnpDeviceId: "
                                                    + tmpDeviceId + ")");
                                                CurrentUSBDevice = device;
                                                // The SSID is read as ASCII with trailing and
                                                // leading NULs removed; a reply without a
                                                // CMD_GETSSID entry throws and ends up in the catch
                                                // with -1.
                                                _currentSSID = ASCIIEncoding.ASCII.GetString(
                                                    MasterPropertyDictionary[CMD_GETSSID]).Trim((Char)0);
                                                _currentChannel = await GetChannel(device.PnPDeviceId);
                                                if (nDevIndex >= 0)
                                                {
                                                    nRetVal = nDevIndex;
                                                    waitTimeoutTokenSource.Cancel();
                                                    break;
                                                }

                                                if (nRetVal == -1)
                                                {
                                                    SetUSBDevice(null, 0);
                                                }
                                            }
                                            else
                                            {
                                                // Masters that return no properties are asked for
                                                // their firmware version up to three times; version
                                                // 4 is accepted as an older firmware and taken as
                                                // the connected master.
                                                int nCheckGetVersion = 3;

                                                //send CMD_GETVERSION to master devices (in case they are from an older FW that does not support CMD_HANDSHAKE properly) and check FW version to know the reason 
                                                for (int i = 0; i < nCheckGetVersion; i++)
                                                {
                                                    if ((await GetMasterFwVersion(masterDev.PnPDeviceId)).Item1 == 4)
                                                    {
                                                        await SetUSBDevice(masterDev, 0);
                                                        MasterPropertyDictionary = new Dictionary<ushort, byte[]>();
                                                        nRetVal = masterDevVec.IndexOf(device);
                                                        waitTimeoutTokenSource.Cancel();
                                                        break;
                                                    }
                                                }
                                            }
                                            Logging.OutputDebug("End-Rep not compatible...");
                                        }
                                        else
                                        {
                                            Logging.OutputDebug("Cmd_getversion failed, see win log...");
                                        }
                                        // Next one in list...
                                    }
                                }
                            }
                        }
                    }
                    cts.Cancel();
                }
            }
            catch (Exception e)
            {
                Logging.OutputError("Cancelled", e);
                if (e.InnerException != null)
                {
                    Logging.OutputError("Inner exception: " + e.InnerException.Message, e.InnerException);
                }
                nRetVal = -1;
            }

            // On any failure the stored device is cleared, so IsCurrentUSBDeviceSet is false
            // afterwards.
            if (nRetVal == -1)
            {
                SetUSBDevice(null, 0);
            }
            // The result reaches the connection view and, as a handshake state, the master callback.
            await NotifyForNewHandshakeInfo(DeviceType.Master, MASTERID, "", "", nRetVal >= 0, nRetVal >= 0);
            Logging.OutputDebug("End-Rep() check complete -> connected (" + nRetVal + ") USB devices");

            _deviceVerificationFlag = false; // un-lock via flag...
            Logging.OutputDebug("End-Rep() unlocked!");
            return nRetVal;
        }

        /// <summary>
        /// Reads the master's properties (up to retryCount tries) and checks its compatibility; the
        /// SSID is added under CMD_GETSSID. Gives the master's index 0 with its properties, 0 with
        /// null when it answers with properties that cannot be read, and -1 when it does not answer
        /// or is not compatible.
        /// </summary>
        private async Task<(int, Dictionary<ushort, byte[]>)> SendHandshake(CancellationToken cancelToken, string pnpDeviceId, long retryCount)
        {
            for (long i = 0; i < retryCount; i++)
            {
                cancelToken.ThrowIfCancellationRequested();
                Dictionary<ushort, byte[]> masterProperties = await GetDeviceProperties(pnpDeviceId, ADDR_MASTER);
                if (masterProperties == null || masterProperties.Count == 0)
                    continue;

                CheckMasterCompatibility(pnpDeviceId, MASTERID, ref masterProperties, out bool isReadable, out bool isCompatible);
                if (!isReadable)
                    return (0, null);
                if (!isCompatible)
                    return (-1, masterProperties);

                string ssid = await GetSSID(pnpDeviceId);
                if (ssid != null)
                    masterProperties[CMD_GETSSID] = ASCIIEncoding.ASCII.GetBytes(ssid);
                return (0, masterProperties);
            }
            return (-1, null);
        }

        /// <summary>
        /// Major and minor number of the master's firmware (the comm-module version property), or
        /// (-1, -1) when it cannot be read.
        /// </summary>
        private async Task<(int, int)> GetMasterFwVersion(string pnpDeviceId)
        {
            byte[] fwVersion = await GetDeviceProperty(pnpDeviceId, ADDR_MASTER, VisuPress.CoreTypes.BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE);
            Version parsedVersion;
            if (fwVersion != null && Version.TryParse(ByteArrayToString(fwVersion, true), out parsedVersion))
                return (parsedVersion.Major, parsedVersion.Minor);
            return (-1, -1);
        }

        protected int NumberOfCurrentlyBusyDevices
        {
            get
            {
                return _numberOfSemaphoreAccesses;
            }
            set
            {
                _numberOfSemaphoreAccesses = value;
            }
        }

        /// <summary>
        /// Pauses the device handshake. Certain methods in the communication are accessible via semaphore and problems
        /// widthin the communication processes may occur when multiple methods access the communication concurrently.
        /// </summary>
        /// <remarks>Consider either to call this method in pair with an additional call or refrain the call at all,
        /// since the method uses a toggle-flag.</remarks>
        /// <param name="isBusy">True if communication in a os busy state, false otherwise.</param>
        /// <param name="timeoutTimeForHandshakeOperationIsPausedInMs">Time in which another call to this method will performed.</param>
        /// <returns>Current busy-state of the communication library.</returns>
        public bool SetHandshakeOperationsPauseState(bool isBusy, int timeoutTimeForHandshakeOperationIsPausedInMs = 1000)
        {
            // Acts as a toggle: only a change from not paused to busy counts up and waits, and
            // only a change back counts down; repeated calls with the same state do nothing. The
            // wait blocks the calling thread for up to the timeout unless the event is set.
            if (!_HandshakeOperationPaused & isBusy)
            {
                _HandshakeOperationPaused = true;
                NumberOfCurrentlyBusyDevices++;

                EventHandling.WaitForEvent(
                    SignalEvent_HandshakeOperationPaused,
                    TimeSpan.FromMilliseconds(timeoutTimeForHandshakeOperationIsPausedInMs));
            }
            else if (_HandshakeOperationPaused & !isBusy)
            {
                _HandshakeOperationPaused = false;

                // The counter never goes below zero.
                if (NumberOfCurrentlyBusyDevices > 0)
                {
                    NumberOfCurrentlyBusyDevices--;
                }
                else
                {
                    NumberOfCurrentlyBusyDevices = 0;
                }
            }

            return NumberOfCurrentlyBusyDevices > 0;
        }

        /// <summary>
        /// Gets the busy-state of the communication library.
        /// </summary>
        /// <remarks>Consider either to call this method in pair with an additional call or refrain the call at all,
        /// since the method uses a toggle-flag.</remarks>
        /// <param name="externalSetStateOnly">Reports if the communication library is currently pausing in order to set handshake-operations behaviour.</param>
        /// <returns>Busy-state of the communication library. True if library is busy, false otherwise.</returns>
        public bool GetHandshakeOperationsPauseState(bool externalSetStateOnly = true)
        {
            if (externalSetStateOnly)
            {
                return _HandshakeOperationPaused;
            }
            else
            {
                return NumberOfCurrentlyBusyDevices > 0;
            }
        }

        public bool IsClientPairing(ushort clientAddr)
        {
            int clientIdx = ClientIndexFromAddress(clientAddr);

            if (clientIdx < 0)
                return false;

            // Guards against client indexes beyond the flag array built from the connection count
            // at construction.
            if (clientIdx >= _devPairingStateArr.Length)
                return false;

            return _devPairingStateArr[clientIdx];
        }

        /// <summary> Records the pairing state that IsClientPairing reads for a client address. </summary>
        private void SetClientPairing(ushort clientAddr, bool isPairing)
        {
            int clientIdx = ClientIndexFromAddress(clientAddr);
            if (clientIdx >= 0 && clientIdx < _devPairingStateArr.Length)
                _devPairingStateArr[clientIdx] = isPairing;
        }
        
        public override async Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int nUsbMasterDeviceIndex)
        {
            if (device != null)
            {
                // Properties are loaded before the device is published, so readers of
                // CurrentUSBDevice see a loaded device.
                MasterPropertyDictionary = await GetDeviceProperties(device.PnPDeviceId, ADDR_MASTER);
            }
            CurrentUSBDevice = device;
            return true;
        }
        #endregion  User Found and Control Panel Confirm Updates

        #region Client / Sensor Update


        #region Client Pairing
        public async Task<bool> PairClient(int clientIdx, ushort clientAddr)
        {
            bool bRet = false;

            var mainDev = GetUSBDevice((int)ADDR_MASTER);
            string tmpDeviceId = mainDev == null ? "mainDev is null" : mainDev.PnPDeviceId;
            FTDI_USBDeviceInfo target = GetUSBDevice(clientIdx);

            _deviceVerificationFlag = true; // lock via flag...
            Logging.OutputDebug("Client connection check in progress...");

            try
            {

                if (target != null)
                {
                    // Throws if mainDev is null; the catch logs it and false is returned.
                    bRet = await StartPairing(mainDev.PnPDeviceId, clientAddr);
                }
                else
                {
                    Logging.OutputDebug("No target device connection to peer client devices");
                }
            }
            catch (Exception e)
            {
                Logging.OutputError("Failed to receive client info ... cont' loopcheck!", e);
                if (e.InnerException != null)
                {
                    Logging.OutputError("Failed to receive client info ... Inner exceptioncheck: " + e.InnerException.Message, e.InnerException);
                }
            }

            Logging.OutputDebug("Finish connection of client and sum check sum check OK: " + bRet);

            _deviceVerificationFlag = false; // un-lock via flag...

            Logging.OutputDebug("Client connection check finished!");
            return bRet;
        }

        public async Task<PhysicalAddress> PairClientEx(int clientIdx, ushort clientAddr)
        {
            PhysicalAddress bRet = null;
            var mainDev = GetUSBDevice((int)ADDR_MASTER);
            string tmpDeviceId = mainDev == null ? "mainDev is null" : mainDev.PnPDeviceId;
            FTDI_USBDeviceInfo target = GetUSBDevice(clientIdx);

            _deviceVerificationFlag = true; // lock via flag...
            Logging.OutputDebug("Client connection check in progress...");

            try
            {
                if (target != null)
                {
                    PhysicalAddress physicalAddr = await StartPairingEx(mainDev.PnPDeviceId, clientAddr);

                    // A failed pairing (PhysicalAddress.None) returns null.
                    if (!PhysicalAddress.None.Equals(physicalAddr))
                    {
                        bRet = physicalAddr;
                    }
                }
                else
                {
                    Logging.OutputDebug("No target device connection to peer client devices");
                }
            }
            catch (Exception e)
            {
                Logging.OutputError("Failed to receive client info ... cont' loopcheckEx!", e);
                if (e.InnerException != null)
                {
                    Logging.OutputError("Failed to receive client info ... Inner exceptioncheckEx: " + e.InnerException.Message, e.InnerException);
                }
            }

            Logging.OutputDebug("Finish connection of client and sum check sum check OK!");

            _deviceVerificationFlag = false; // un-lock via flag...

            Logging.OutputDebug("Client connection checkEx finished!");
            return bRet;
        }
        #endregion Client Pairing
        
        public async Task<bool> HandleClientPairing(string displayElementName, bool isActive, bool isBlinking)
        {
            bool bDevUsbRetState = false;

            // No Pairing HW LED response
            if (isActive)
            {
                // Both paths use the client address of the display name's client index.
                bDevUsbRetState = await StartPairing(
                    ClientAddressFromIndex(GetClientIndexByDisplayName(displayElementName)));
            }
            else
            {
                // Enable pairing command if not active
                if (
                     !DevicePairingsScreenCtrl.IsUsePairedDeviceEnabled &&
                     !DevicePairingsScreenCtrl.IsDevicePairingButtonStopped)
                {
                    bDevUsbRetState = true; // we just stop it via HW button here
                }
                else
                {
                    bDevUsbRetState = await AbortPairing(
                        ClientAddressFromIndex(GetClientIndexByDisplayName(displayElementName)));
                    if (bDevUsbRetState)
                    {
                        DevicePairingsScreenCtrl.IsUsePairedDeviceEnabled = true;
                        // Set to true and then false, so the stopped state is signalled once
                        // before being reset.
                        DevicePairingsScreenCtrl.IsDevicePairingButtonStopped = true;
                        DevicePairingsScreenCtrl.IsDevicePairingButtonStopped = false;
                    }
                }
            }

            // Confirm setting after HW change
            if (bDevUsbRetState)
            {
                if (ConnectionScreenCtrl != null)
                {
                    if (isActive)
                        ConnectionScreenCtrl.ActivateClient(displayElementName);
                    else
                        ConnectionScreenCtrl.DeactivateClient(displayElementName);
                    ConnectionScreenCtrl.StopClientBlink(displayElementName);
                }
            }
            else
            {
                Logging.OutputDebug("Current pairing-setting could not be handled.");
            }

            return bDevUsbRetState;
        }
        #endregion  Client / Sensor Update

        #region Wifi specific
        // -----------------------------------------------------------------
        // -----------------------------------------------------------------
        // WIFI-Commands
        // CORE PRIVATE METHODS CALLING THE COMMANDS AND RETURNING TASKS !!!
        // -----------------------------------------------------------------
        // -----------------------------------------------------------------





        /// <summary>
        /// Checks device compatibility for I&M3. Legacy handshake method (does not report all connected nodes to I&M3)
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="masterId"></param>
        /// <param name="masterProperties"></param>
        /// <param name="isReadable">True if on this position an I- is.</param>
        /// <returns>Compatibilty flag.</returns>
        protected abstract bool CheckMasterCompatibility(string pnpDeviceId, int masterId,
            ref Dictionary<ushort, byte[]> masterProperties, out bool isReadable, out bool isCompatible);


        /*
        * GetKnownDevices:
        * - Receiver Address (LSB)
        * - Receiver Address (MSB)
        * - CMD_HANDSHAKE (LSB)
        * - CMD_HANDSHAKE (MSB)
        */
        public override async Task<List<ushort>> GetKnownDevices(string pnpDeviceId)
        {
            List<ushort> pKnowDevices = null;

            var masterDev = GetUSBDevice((int)ADDR_MASTER);
            string tmpDeviceId = masterDev == null ? "masterDev is null" : masterDev.PnPDeviceId;

            // Reads the paired (known) clients from the master.
            pKnowDevices = await GetKnownClients(tmpDeviceId);

            // Returns null both on failure and when no paired clients were reported.
            return pKnowDevices.Count > 0 ? pKnowDevices : null;
        }








        #endregion
    }
}

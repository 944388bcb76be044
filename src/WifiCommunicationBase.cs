using FtdiCommunication.FirmwareStorageBinary;
using FtdiCommunication.Properties;
using Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VisuPressBaseComponentsNS;

namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        #region Global public static members for WIFI CardioControl

        /// <summary>
        /// Scaled from the base start value; RECONNECT_CLIENTS on the next line reads its own field
        /// during static initialisation, so it gets its default value of 0 times 4 rather than the
        /// base value.
        /// </summary>
        public static int START_WIFIMASTER = 4 * START_MASTER;
        public static int RECONNECT_CLIENTS = 4 * RECONNECT_CLIENTS;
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
            int n = ConnectionManager.ConnectionCount;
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

            int nDevIndex = ConnectionManager.GetConnectionIndexFromDevId(pnpDeviceId);
            FTDI_USBDeviceInfo device = GetUSBDevice(nDevIndex);

            if (device != null)
            {
                bRet = true;
                // Only a connection that was opened earlier is probed again; otherwise the device
                // counts as removed at once.
                if (ConnectionManager.GetWasPreviousConnectionOpened(device.USBLocationId))
                {
                    // Only the part before the first '&' of both IDs is compared,
                    // case-insensitively, so IDs that differ only in later segments count as the
                    // same device.
                    if ((device.PnpDeviceID != null) &&
                        (0 == string.Compare(
                                pnpDeviceId.Split(new string[] { "&" }, StringSplitOptions.RemoveEmptyEntries)[0],
                                device.PnpDeviceID.Split(new string[] { "&" }, StringSplitOptions.RemoveEmptyEntries)[0],
                                true)))
                    {
                        // A default Version means no handshake has set it yet, so no probe is sent
                        // and the device is reported removed.
                        if (Version != new Version())
                        {
                            Logging.OutputDebug("Checking if device is still connected: " + pnpDeviceId);
                            Version tmpVersion = Version;
                            string tmpPnpDeviceId = device.PnpDeviceID;

                            FTDI_COMMAND_PARAM paramGetAddress = new FTDI_COMMAND_PARAM(WifiCommunicationBase.ADDR_MASTER);
                            FTDI_COMMAND_PARAM paramGetVersion = new FTDI_COMMAND_PARAM(CMD_GETVERSION);

                            List<FTDI_COMMAND_PARAM> parms = new List<FTDI_COMMAND_PARAM>
                            {
                                paramGetAddress,
                                paramGetVersion
                            };

                            // The timeout is doubled for this probe; a reply from ADDR_MASTER
                            // means the adapter still answers and removal is rejected (false).
                            if (await SendCommand(
                                (int)BluetoothCmd.HANDSHAKE,
                                parms,
                                (int)VisualStatesCmd.GotData,
                                (int)VisualStatesCmd.GotNothing,
                                FirmwareSpecs.RETRYCOUNTONHANDSHAKE,
                                GetTimeOutInMs(CMD_GETVERSION) * 2,
                                FUNCTIONNAMESTRING(GetCurrentMethod(), (int)BluetoothCmd.HANDSHAKE),
                                device.PnpDeviceID))
                            {
                                ushort retAddr = CommunicationResult.Parameter[0].ReadUIntFromBuffer();
                                ushort devType = CommunicationResult.Parameter[1].ReadUIntFromBuffer();
                                ushort devVersion = devType < APPDEVICETYPE.Length ? CommunicationResult.Parameter[2].ReadUIntFromBuffer() : (ushort)0;

                                int nCurrDevId = ConnectionManager.GetConnectionIndexFromDevId(device.PnpDeviceID);
                                if (retAddr == ADDR_MASTER)
                                {
                                    Logging.OutputDebug("Device is still connected");
                                    bRet = false;
                                }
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
                            waitTimeoutToken, strIncludeFilter, arrExcludeDevIdsFilter);

                        if (masterDevVec.Count == 0)
                        {
                            Logging.OutputDebug("Did not find a master device!");
                        }
                        else
                        {
                            Logging.OutputDebug(masterDevVec.Count + " master device detected");

                            foreach (FTDI_USBDeviceInfo masterDev in masterDevVec)
                            {
                                tmpDeviceId = masterDev.PnpDeviceID;
                                device = masterDev;
                                if (device != null)
                                {

                                    Logging.OutputDebug("Master detected, checking the version (pnpDeviceId: "
                                        + tmpDeviceId + ")");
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
                                                    if ((await GetMasterFwVersion(masterDev.PnpDeviceID)).Item1 == 4)
                                                    {
                                                        SetUSBDevice(masterDev, 0);
                                                        MasterCompatibilityCheckResult = new Dictionary<ushort, byte[]> { { CMD_HANDSHAKE, this.HwCompatibilityResultForOldApplication.HANDSHAKE_UNKNOWN } };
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
            Logging.OutputDebug("End-Rep() check complete -> connected (" + nRetVal + ") USB devices");

            _deviceVerificationFlag = false; // un-lock via flag...
            Logging.OutputDebug("End-Rep() unlocked!");
            return nRetVal;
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
        
        public override async Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int nUsbMasterDeviceIndex)
        {
            if (device != null)
            {
                // Properties are loaded before the device is published, so readers of
                // CurrentUSBDevice see a loaded device.
                await device.LoadDevicePropertiesAsync();
            }
            CurrentUSBDevice = device;
            return true;
        }
        #endregion  User Found and Control Panel Confirm Updates

        /// <summary>
        /// Search for master device connected to the system
        /// </summary>
        /// <param name="cancelToken"></param>
        /// <param name="strIncludeFilterForDevDescription"></param>
        /// <param name="arrExcludeDevIdsFilter"></param>
        /// <returns></returns>
        protected async Task<List<FTDI_USBDeviceInfo>> WaitForConnectedMaster(
            CancellationToken cancelToken,
            string strIncludeFilterForDevDescription = null, string[] arrExcludeDevIdsFilter = null)
        {
            List<FTDI_USBDeviceInfo> masterDevVec = new List<FTDI_USBDeviceInfo>();
            Logging.OutputDebug("Start searching for master devices... Track ID: " + cancelToken.GetHashCode().ToString());
            // Polls every 200 ms until a master is found, the adapter disappears after a change,
            // or the token is cancelled; exceptions are logged and the loop goes on.
            while (true)
            {
                // Cancel request set?
                if (cancelToken.IsCancellationRequested)
                {
                    Logging.OutputDebug("Successfully cancelled: " + cancelToken.GetHashCode().ToString());
                    return masterDevVec;
                }

                try
                {
                    // No, obviously not, repeat Check...
                    if (masterDevVec.Count == 0)
                    {
                        if (IsTypeMaster(strIncludeFilterForDevDescription, arrExcludeDevIdsFilter))
                        {
                            for (int i = 0; i < ConnectionCount; i++)
                            {
                                FTDI_USBDeviceInfo masterDev = GetUSBDevice(GetMasterParentIndexByAddr(ADDR_MASTER));
                                if (masterDev != null && masterDev.PnpDeviceID != null)
                                {
                                    ushort parentPort = masterDev.ParentPortNo;
                                    if (IsCorrectParentPort(parentPort, i))
                                    {
                                        string name = GetClientPairingElementNameForPortNo(parentPort);
                                        
                                        // pairing successfully terminated?
                                        if (!IsClientPairing((ushort)i))
                                            continue;
                                        
                                        // Reset device
#pragma warning disable CS4014 // No wait needed
                                        MainWindow.CurrentUiDisp.InvokeAsync(
                                            async () =>
                                            {
                                                await ConnectionManager.CloseConnTargets(masterDev.PnpDeviceID);
                                            });
#pragma warning restore CS4014 // No wait needed

                                        // Closing runs on the UI thread without waiting; this wait
                                        // for the USB reset event is what orders the close before
                                        // the reopen.
                                        await ConnectionManager.WaitForUsbResetEvent(masterDev.PnpDeviceID);
                                        
                                        // Blocking trigger...
                                        bool bDevChanged = await await MainWindow.CurrentUiDisp.InvokeAsync(
                                            async () =>
                                            {
                                                await ConnectionManager.OpenConnTargets(masterDev.PnpDeviceID);
                                                return await ConnectionManager.DeviceTriggerChangedAsync(LASTUSBDEVICES);
                                            });

                                        if (bDevChanged)
                                        {
                                            masterDev = GetUSBDevice(GetMasterParentIndexByAddr(ADDR_MASTER));
                                            if (
                                                (masterDev != null) &&
                                                masterDev.PnpDeviceID != null
                                                )
                                            {
                                                masterDevVec.Add(masterDev);
                                            }
                                            else
                                            {
                                                Logging.OutputDebug("Adapter not found");
                                                return masterDevVec;
                                            }

                                            string strNotify =
                                                await GetDeviceTypeString(masterDev.PnpDeviceID);

                                            // The message box is shown without waiting, so the
                                            // search returns without waiting for the user.
                                            MainWindow.CurrentUiDisp.InvokeAsync(
                                                async () =>
                                                {
                                                if (MainWindow.CurrentWindow != null)
                                                {
                                                    await
                                                        MainWindow.CurrentWindow.VisuPressMsgBox.Show(
                                                            "Adapter detected",
                                                            strNotify,
                                                            MessageType.OK);
                                                }
                                            });
                                        }

                                        Logging.OutputDebug("Usb-dev. change: triggered");
                                    }
                                }
                            }
                        }
                    }

                    if (masterDevVec.Count > 0)
                    {
                        return masterDevVec;
                    }
                }
                catch (Exception e)
                {
                    Logging.OutputError("Failed to receive Master device ... cont' loop!", e);
                    if (e.InnerException != null)
                    {
                        Logging.OutputError("Failed to receive Master device ...Inner exception: " + e.InnerException.Message, e.InnerException);
                    }
                }
                await Task.Delay(200);
            }

        }

        #region Client / Sensor Update


        #region Client Pairing
        public async Task<bool> PairClient(int clientIdx, ushort clientAddr)
        {
            bool bRet = false;

            var mainDev = GetUSBDevice(GetMasterParentIndexByAddr(ADDR_MASTER));
            string tmpDeviceId = mainDev == null ? "mainDev is null" : mainDev.PnpDeviceID;
            FTDI_USBDeviceInfo target = GetUSBDevice(clientIdx);

            _deviceVerificationFlag = true; // lock via flag...
            Logging.OutputDebug("Client connection check in progress...");

            try
            {

                if (target != null)
                {
                    FTDI_COMMAND_PARAM paramStartPairing = new FTDI_COMMAND_PARAM(clientAddr);
                    List<FTDI_COMMAND_PARAM> parms = new List<FTDI_COMMAND_PARAM>
                    {
                        paramStartPairing
                    };
                    // Throws if mainDev is null; the catch logs it and false is returned.
                    bRet =
                        await SendCommand(
                            (int)BluetoothCmd.STARTPAIRING,
                            parms,
                            (int)VisualStatesCmd.GotData,
                            (int)VisualStatesCmd.GotNothing,
                            RETRYCOUNT,
                            WifiCommunicationBase.GetCmdTimeOutInMs(WifiCommunicationBase.CMD_STARTPAIRING),
                            FUNCTIONNAMESTRING(GetCurrentMethod(), (int)BluetoothCmd.STARTPAIRING),
                            mainDev.PnpDeviceID);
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
            var mainDev = GetUSBDevice(GetMasterParentIndexByAddr(ADDR_MASTER));
            string tmpDeviceId = mainDev == null ? "mainDev is null" : mainDev.PnpDeviceID;
            FTDI_USBDeviceInfo target = GetUSBDevice(clientIdx);

            _deviceVerificationFlag = true; // lock via flag...
            Logging.OutputDebug("Client connection check in progress...");

            try
            {
                if (target != null)
                {
                    FTDI_COMMAND_PARAM paramStartPairing = new FTDI_COMMAND_PARAM(clientAddr);
                    List<FTDI_COMMAND_PARAM> parms = new List<FTDI_COMMAND_PARAM>
                    {
                        paramStartPairing
                    };
                    bool bRetInt =
                        await SendCommand(
                            (int)BluetoothCmd.STARTPAIRING_EX,
                            parms,
                            (int)VisualStatesCmd.GotData,
                            (int)VisualStatesCmd.GotNothing,
                            RETRYCOUNT,
                            WifiCommunicationBase.GetCmdTimeOutInMs(WifiCommunicationBase.CMD_STARTPAIRINGEX),
                            FUNCTIONNAMESTRING(GetCurrentMethod(), (int)BluetoothCmd.STARTPAIRING_EX),
                            mainDev.PnpDeviceID);

                    if (bRetInt)
                    {
                        try
                        {
                            // The 6-byte hardware address is in the second reply parameter; a
                            // short or missing reply is logged and null is returned.
                            byte[] physicalAddr = CommunicationResult.Parameter[1].ReadUByteFromBuffer(6);
                            bRet = new PhysicalAddress(physicalAddr);
                        }
                        catch (Exception e) 
                        {
                            Logging.OutputError(e.Message, e);
                        }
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
                // Both paths pass a command and LED-function byte pair with the address parsed
                // from the display name.
                bDevUsbRetState = await CommunicationOperations.PairClient(
                    new byte[] { TranslationOf.Devices.Received.Instrument.Command.SET, userData.SetDevicesData.LEDFunctions.PairingHw },
                    translateDeviceAddressFromName(displayElementName));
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
                    bDevUsbRetState = await CommunicationOperations.PairClient(
                        new byte[] { TranslationOf.Devices.Received.Instrument.Command.CLEAR, userData.SetDevicesData.LEDFunctions.PairingHw },
                        translateDeviceAddressFromName(displayElementName));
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
                if (MatchFrontendInstrument(displayElementName) != null)
                {
                    MatchFrontendInstrument(displayElementName).SetSensorQualityState(isActive ? VisualState.Ok : VisualState.NotAvailable);
                    MatchFrontendInstrument(displayElementName).SetBlinkState(false);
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

            var masterDev = GetUSBDevice(GetMasterParentIndexByAddr(ADDR_MASTER));
            string tmpDeviceId = masterDev == null ? "masterDev is null" : masterDev.PnpDeviceID;

            FTDI_COMMAND_PARAM paramGetAddress = new FTDI_COMMAND_PARAM(ADDR_MASTER);
            FTDI_COMMAND_PARAM parmGetKownDev = new FTDI_COMMAND_PARAM(CMD_GETLISTOFPAIREDCLIENTS);

            List<FTDI_COMMAND_PARAM> parms = new List<FTDI_COMMAND_PARAM>
            {
                paramGetAddress,
                parmGetKownDev
            };

            bool bRet =
                await SendCommand(
                    (int)BluetoothCmd.HANDSHAKE,
                    parms,
                    (int)VisualStatesCmd.GotData,
                    (int)VisualStatesCmd.GotNothing,
                    RETRYCOUNTONHANDSHAKE,
                    WifiCommunicationBase.GetCmdTimeOutInMs(WifiCommunicationBase.CMD_HANDSHAKE),
                    FUNCTIONNAMESTRING(GetCurrentMethod(), (int)BluetoothCmd.HANDSHAKE),
                    tmpDeviceId);

            if (bRet)
            {
                ushort masterId = CommunicationResult.Parameter[0].ReadUIntFromBuffer();
                ushort nDeviceType = CommunicationResult.Parameter[1].ReadUIntFromBuffer();
                ushort mainVersion = CommunicationResult.Parameter[2].ReadUIntFromBuffer();
                ushort subVersion =
                    nDeviceType == 0xFF
                    ? CommunicationResult.Parameter[3].ReadUIntFromBuffer() : (ushort)0;
                ushort cmd_index =
                        (ushort)(nDeviceType == 0xFF ? 4 : 3);
                if (this.ProvidedDeviceType == MASTER && CommunicationResult.Parameter.Count > cmd_index + 2)
                {
                    if (CommunicationResult.Parameter[cmd_index].ReadUIntFromBuffer() == CMD_GETLISTOFPAIREDCLIENTS)
                    {
                        if (MasterCompatibilityCheckResult == null)
                        {
                            MasterCompatibilityCheckResult = new Dictionary<ushort, byte[]>();
                            MasterCompatibilityCheckResult.Add(CMD_GETLISTOFPAIREDCLIENTS,
                                CommunicationResult.Parameter[cmd_index + 2]);
                        }

                        // Same layout as the connected list: byte 1 of the buffer is the count,
                        // and addresses follow at cmd_index+4 in steps of two parameters.
                        ushort nDevAmount = CommunicationResult.Parameter[cmd_index + 2].Length > 1 ? CommunicationResult.Parameter[cmd_index + 2][1] : (ushort)0;
                        if (nDevAmount > 0)
                        {
                            pKnowDevices = new List<ushort>();
                            for (int i = 0; i < nDevAmount; i++)
                            {
                                var clientAddress = ((int)cmd_index + 4 + i * 2 < CommunicationResult.Parameter.Count)
                                      ? CommunicationResult.Parameter[(int)cmd_index + 4 + i * 2].ReadUIntFromBuffer() : (ushort)0;
                                if (clientAddress != 0)
                                {
                                    pKnowDevices.Add(clientAddress);
                                }
                            }
                        }
                    }
                }
            }
            // Returns null both on failure and when no paired clients were reported.
            return bRet ? pKnowDevices : null;
        }








        #endregion
    }
}

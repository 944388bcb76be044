/*
 * Holds the shared state and helpers that USB-master communication classes build on: protocol
 * command and event codes with name tables, timeout defaults, per-connection status arrays, and
 * retry loops that bring a client or sensor to a ready state. The constructor sizes every
 * per-connection array from ConnectionManager.ConnectionCount, so one index names the same
 * connection slot in every array. Derived classes supply device access through the abstract
 * members. The TryConnect methods call CheckClientCompatibility or CheckSensorCompatibility and
 * store the outcome in the slot. They report progress on the connection screen through
 * ShowDescription and cancel the shared CancelOperationTokenSource when they fail.
 */
#pragma warning disable CA1031
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using VisuPress.CoreTypes;
using VisuPress.Logging;
using static VisuPress.CoreTypes.BaseConstants;
using CoreTypes = VisuPress.CoreTypes;

namespace FtdiCommunication
{
    /// <summary>
    /// Base class for communication.
    /// </summary>
    public abstract partial class CommunicationBase
    {
        /// <summary>
        /// Backing counter for MessageId. It starts at 0x0000 and only ever moves forward through
        /// the getter.
        /// </summary>
        private volatile ushort _nMessageId = 0x0000;
        protected ushort MessageId
        {
            // Post-increment read: the first call returns 0x0000, the next 0x0001, and so on.
            // After 0xFFFF the ushort wraps back to 0 in an unchecked context, which is the C#
            // default.
            get { var nMsgId = _nMessageId; _nMessageId++; return nMsgId; }
        }

        /// <summary>
        /// Supported protocol version "major".
        /// </summary>
        public static ushort PROTOCOLVERSION_MAJOR = 0;

        /// <summary>
        /// Supported protocol version "minor".
        /// </summary>
        public static ushort PROTOCOLVERSION_MINOR = 0;
        /// <summary>
        /// Command code used in replies that report an error. The three ERRORCODE_ values below are
        /// byte-sized codes belonging to that reply.
        /// </summary>
        public static ushort CMD_ERRORCODE = 0xFFFF;
        public static byte ERRORCODE_NOCLIENTCONNECTED = 1;
        public static byte ERRORCODE_NOSENSORCONNECTED = 2;
        public static byte ERRORCODE_SENSORCHANGED = 3;
        /// <summary>
        /// Indicates that a streaming has started.
        /// </summary>
        public static int STREAM_STARTED = 0;
        /// <summary>
        /// Indicates that a streaming has stopped.
        /// </summary>
        public static int STREAM_STOPPED = 1;
        /// <summary>
        /// Streaming of live data is in progress (no file storage on client side is allowed).
        /// </summary>
        public static int STREAM_LIVE_DATA = 2;
        /// <summary>
        /// Streaming of logging data is in progress (file storage on client side is allowed).
        /// </summary>
        public static int STREAM_RECORD_DATA = 3;
        /// <summary>
        /// Highest of the stream-state keys 0 to 3 used in TIMEOUTS, so keys up to this value are
        /// stream states rather than command codes. It copies STREAM_RECORD_DATA once, when the
        /// type is initialized.
        /// </summary>
        public static int LAST_CUSTOM_TIMEOUT_KEY = STREAM_RECORD_DATA;

        /// <summary>
        /// Command codes are mutable statics, but the description and timeout dictionaries below
        /// read them once at type initialization. Reassigning a code later does not change those
        /// dictionary keys.
        /// </summary>
        public static ushort CMD_GETCONNECTEDCLIENTS = 0x0205;
        public static ushort CMD_GETKNOWNCLIENTS = 0x0206;
        public static ushort CMD_GETDEVICEPROPERTY = 0x020A;
        public static ushort CMD_SETDEVICEPROPERTY = 0x020C;
        public static ushort CMD_POLLDATA = 0x023D;
        public static ushort CMD_STARTSTREAMDATA = 0x0242;
        public static ushort CMD_STOPSTREAMDATA = 0x0244;
        public static ushort CMD_STARTRECORDDATA = 0x0246;
        public static ushort CMD_STOPRECORDDATA = 0x0248;
        public static ushort CMD_GETRECORDINFO = 0x024A;
        public static ushort CMD_GETRECORDDATA = 0x024C;
        public static ushort CMD_STOPGETRECORDDATA = 0x024E;
        public static ushort CMD_DELETERECORDDATA = 0x0252;
        public static ushort CMD_POLLDATACALIBRATION = 0x025C;
        public static ushort CMD_FACTORYRESET = 0x0A12;
        public static ushort CMD_STARTSTREAMDATACALIBRATION = 0x0A0E;
        public static ushort CMD_SAVECONFIG = 0x0220;
        public static ushort CMD_SETGAINMODE = 0x0222;
        public static ushort CMD_GETGAINMODE = 0x0224;
        public static ushort CMD_SETTARAINFO = 0x0226;
        public static ushort CMD_GETTARAINFO = 0x0228;
        public static ushort CMD_SETADCTHRESHOLD = 0x022A;
        public static ushort CMD_GETADCTHRESHOLD = 0x022C;
        public static ushort CMD_GETSYSTIME = 0x022E;
        public static ushort CMD_SETSYSTIME = 0x0230;
        public static ushort CMD_GETUREF = 0x0232;
        public static ushort CMD_SETUREF = 0x0234;
        public static ushort CMD_GETSCANCYCLE = 0x0236;
        public static ushort CMD_SETSCANCYCLE = 0x0238;
        public static ushort CMD_GETFLASHSTORAGESTATUS = 0x0290;
        public static ushort CMD_GETSENSORPROPERTY = 0x0292;
        public static ushort CMD_SETSENSORPROPERTY = 0x0294;
        public static ushort CMD_GETADCCONVDELAY = 0x0296;
        public static ushort CMD_SETADCCONVDELAY = 0x0298;
        /// <summary>
        /// Has a code of its own: every code is a key in the description table.
        /// </summary>
        public static ushort CMD_SAVESENSORCONFIG = 0x023A;
        public static ushort CMD_GETCALIBRATIONMODE = 0x09A8;
        public static ushort CMD_SETCALIBRATIONMODE = 0x09AA;
        public static ushort CMD_GETSDLOGFLAG = 0x001E;
        public static ushort CMD_SETSDLOGFLAG = 0x000A;
        public static ushort CMD_BEGINUPDATETRANSFER = 0x00DC;
        public static ushort CMD_GETUPDATETRANSFERDATA = 0x00DE;
        public static ushort CMD_ENDUPDATETRANSFER = 0x00E0;
        public static ushort CMD_BEGINFILEDOWNLOAD = 0x0F06;
        public static ushort CMD_GETDOWNLOADTRANSFERDATA = 0x0F08;
        public static ushort CMD_ENDFILEDOWNLOAD = 0x0F0A;
        public static ushort CMD_DELETEFILE = 0x0F0C;
        public static ushort CMD_GETNROFFILES = 0x0F0E;
        public static ushort CMD_GETFILENAMEBYINDEX = 0x0F10;
        public static ushort CMD_GETNROFDIRECTORIES = 0x0F12;
        public static ushort CMD_GETDIRNAMEBYINDEX = 0x0F14;
        public static ushort CMD_SUBSCRIBEEVENTS = 0x00B2;
        public static ushort CMD_UNSUBSCRIBEEVENTS = 0x00B4;
        public static ushort CMD_GETEVENS = 0x00B6;

        /// <summary>
        /// Maps each command code to its constant name. Dictionary initializers throw on a
        /// duplicate key, so two equal command codes would make the type initializer fail on first
        /// use of the class.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly Dictionary<int, string> _sDicCommandDescriptions = new Dictionary<int, string>()
        {
            {CMD_GETCONNECTEDCLIENTS, "CMD_GETCONNECTEDCLIENTS"},
            {CMD_GETKNOWNCLIENTS, "CMD_GETKNOWNCLIENTS"},
            {CMD_GETDEVICEPROPERTY, "CMD_GETDEVICEPROPERTY"},
            {CMD_SETDEVICEPROPERTY, "CMD_SETDEVICEPROPERTY"},
            {CMD_POLLDATA, "CMD_POLLDATA"},
            {CMD_STARTSTREAMDATA, "CMD_STARTSTREAMDATA"},
            {CMD_STOPSTREAMDATA, "CMD_STOPSTREAMDATA"},
            {CMD_STARTRECORDDATA, "CMD_STARTRECORDDATA"},
            {CMD_STOPRECORDDATA, "CMD_STOPRECORDDATA"},
            {CMD_GETRECORDINFO, "CMD_GETRECORDINFO"},
            {CMD_GETRECORDDATA, "CMD_GETRECORDDATA"},
            {CMD_STOPGETRECORDDATA, "CMD_STOPGETRECORDDATA"},
            {CMD_DELETERECORDDATA, "CMD_DELETERECORDDATA"},
            {CMD_POLLDATACALIBRATION, "CMD_POLLDATACALIBRATION"},
            {CMD_FACTORYRESET, "CMD_FACTORYRESET"},
            {CMD_STARTSTREAMDATACALIBRATION, "CMD_STARTSTREAMDATACALIBRATION"},
            {CMD_SAVECONFIG, "CMD_SAVECONFIG"},
            {CMD_SETGAINMODE, "CMD_SETGAINMODE"},
            {CMD_GETGAINMODE, "CMD_GETGAINMODE"},
            {CMD_SETTARAINFO, "CMD_SETTARAINFO"},
            {CMD_GETTARAINFO, "CMD_GETTARAINFO"},
            {CMD_SETADCTHRESHOLD, "CMD_SETADCTHRESHOLD"},
            {CMD_GETADCTHRESHOLD, "CMD_GETADCTHRESHOLD"},
            {CMD_GETSYSTIME, "CMD_GETSYSTIME"},
            {CMD_SETSYSTIME, "CMD_SETSYSTIME"},
            {CMD_GETUREF, "CMD_GETUREF"},
            {CMD_SETUREF, "CMD_SETUREF"},
            {CMD_GETSCANCYCLE, "CMD_GETSCANCYCLE"},
            {CMD_SETSCANCYCLE, "CMD_SETSCANCYCLE"},
            {CMD_GETFLASHSTORAGESTATUS, "CMD_GETFLASHSTORAGESTATUS"},
            {CMD_GETSENSORPROPERTY, "CMD_GETSENSORPROPERTY"},
            {CMD_SETSENSORPROPERTY, "CMD_SETSENSORPROPERTY"},
            {CMD_GETADCCONVDELAY, "CMD_GETADCCONVDELAY"},
            {CMD_SETADCCONVDELAY, "CMD_SETADCCONVDELAY"},
            {CMD_SAVESENSORCONFIG, "CMD_SAVESENSORCONFIG"},
            {CMD_GETCALIBRATIONMODE, "CMD_GETCALIBRATIONMODE"},
            {CMD_SETCALIBRATIONMODE, "CMD_SETCALIBRATIONMODE"},
            {CMD_GETSDLOGFLAG, "CMD_GETSDLOGFLAG"},
            {CMD_SETSDLOGFLAG, "CMD_SETSDLOGFLAG"},
            {CMD_BEGINUPDATETRANSFER, "CMD_BEGINUPDATETRANSFER"},
            {CMD_GETUPDATETRANSFERDATA, "CMD_GETUPDATETRANSFERDATA"},
            {CMD_ENDUPDATETRANSFER, "CMD_ENDUPDATETRANSFER"},
            {CMD_BEGINFILEDOWNLOAD, "CMD_BEGINFILEDOWNLOAD"},
            {CMD_GETDOWNLOADTRANSFERDATA, "CMD_GETDOWNLOADTRANSFERDATA"},
            {CMD_ENDFILEDOWNLOAD, "CMD_ENDFILEDOWNLOAD"},
            {CMD_DELETEFILE, "CMD_DELETEFILE"},
            {CMD_GETNROFFILES, "CMD_GETNROFFILES"},
            {CMD_GETFILENAMEBYINDEX, "CMD_GETFILENAMEBYINDEX"},
            {CMD_GETNROFDIRECTORIES, "CMD_GETNROFDIRECTORIES"},
            {CMD_GETDIRNAMEBYINDEX, "CMD_GETDIRNAMEBYINDEX"},
            {CMD_SUBSCRIBEEVENTS, "CMD_SUBSCRIBEEVENTS"},
            {CMD_UNSUBSCRIBEEVENTS, "CMD_UNSUBSCRIBEEVENTS"},
            {CMD_GETEVENS, "CMD_GETEVENS"},
        };
        /// <summary>
        /// Command descriptions dictionary.
        /// </summary>
        public static Dictionary<int, string> CMD_DESCRIPTIONS
        {
            get { return CMD_NAMES; }
        }
        /// <summary>
        /// Public mutable table that mixes key kinds: CMD_POLLDATA is a command code, while
        /// STREAM_STARTED to STREAM_RECORD_DATA are the stream-state keys 0 to 3. All keys must
        /// stay distinct, or type initialization throws.
        /// </summary>
        public static Dictionary<int, int> TIMEOUTS = new Dictionary<int, int>
        {
            { CMD_POLLDATA, 100 },
            { 48, 1000 },
            { 64, 500 },
            { STREAM_STARTED, 5000 },
            { STREAM_STOPPED, 500 },
            { STREAM_LIVE_DATA, 1000 },
            { STREAM_RECORD_DATA, 5000 }
        };

        /// <summary>
        /// Event codes sent by devices. Only these six appear in the event description table;
        /// EVT_TRANSACTIONSTART, MASTERHANDSHAKE_EVENT and CMD_SETENABLED do not.
        /// </summary>
        public static ushort EVT_CLIENTCONNECTED = 0x0101;
        public static ushort EVT_CLIENTDISCONNECTED = 0x0103;
        public static ushort EVT_SENSORCONNECTED = 0x0105;
        public static ushort EVT_SENSORDISCONNECTED = 0x0107;
        public static ushort EVT_HEARTBEAT = 0x010B;
        public static ushort EVT_HARDWARELOGMSG = 0x0109;
        /// <summary>
        /// Internal event code of a transaction that starts; no device sends it.
        /// </summary>
        public static ushort EVT_TRANSACTIONSTART = 0x0E06;
        /// <summary>
        /// Status word (first two reply bytes, low byte first) of a master reply that carries data.
        /// </summary>
        public static ushort MASTERHANDSHAKE_EVENT = 0x0E07;
        /// <summary>
        /// Sets the active state of a device (SetActive).
        /// </summary>
        public static ushort CMD_SETENABLED = 0x00CB;

        /// <summary>
        /// Address of the USB master (the gateway, address 0) and the byte offset of the 2-byte
        /// address in the request and reply header (after the 2-byte token).
        /// </summary>
        public const ushort MASTERUSB_ADDR_REQUEST = 0;
        /// <summary>
        /// Requests and replies carry the address at the same offset, so both constants are 2.
        /// </summary>
        public const int MASTERUSB_ADDR_REQUEST_POS = 2;
        public const int MASTERUSB_ADDR_RETURN_POS = 2;
        /// <summary>
        /// Index of the first reply byte after the 2-byte status word.
        /// </summary>
        public const int POS_UINT16_VALUE = sizeof(ushort);
        /// <summary>
        /// Non-zero error codes of a command result (0 = success).
        /// </summary>
        public const int ERROR_TASK_ST_TIMEOUT = 1;
        public const int USER_ABORT_OPERATION = 2;
        public const int DATA_TRANSMISSION_CANCELED = 3;
        public const int DATA_TRANSMISSION_FAILED = 4;


        /// <summary>
        /// Maps each device event code to its constant name. It is filled once at type
        /// initialization from the EVT_ values above.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly Dictionary<int, string> _sDicEventDescriptions = new Dictionary<int, string>()
        {
            { EVT_CLIENTCONNECTED, "EVT_CLIENTCONNECTED" },
            { EVT_CLIENTDISCONNECTED, "EVT_CLIENTDISCONNECTED" },
            { EVT_SENSORCONNECTED, "EVT_SENSORCONNECTED" },
            { EVT_SENSORDISCONNECTED, "EVT_SENSORDISCONNECTED" },
            { EVT_HEARTBEAT, "EVT_HEARTBEAT" },
            { EVT_HARDWARELOGMSG, "EVT_HARDWARELOGMSG" },
        };
        /// <summary>
        /// Event desriptions dictionary.
        /// </summary>
        public static Dictionary<int, string> EVT_DESCRIPTIONS
        {
            get { return EVT_NAMES; }
        }

        /// <summary>
        /// Identifier of the USB master this instance serves, supplied by the derived class.
        /// </summary>
        internal abstract int MASTERID { get; }

        #region Abstract Interface

        /// <summary>
        /// All four timeouts are assigned from application settings in the base constructor. The
        /// derived setters therefore run before any derived constructor body has executed.
        /// </summary>
        public abstract int TimeOutStreamingKeepAliveSignalInMs { get; set; }
        public abstract int TimeOutStreamingLiveDataInMs { get; set; }
        public abstract int TimeOutStreamingRecordDataInMs { get; set; }
        public abstract int TimeOutTransferFirmwareUpdateInMs { get; set; }

        /// <summary>
        /// Device access is defined by the derived class. The base class only calls GetUSBDevice,
        /// GetDeviceProperties and the compatibility checks from its retry loops.
        /// </summary>
        public abstract bool IsUSBDeviceSet(int sensorConnectionIndex);

        public abstract int MasterDeviceCount { get; protected set; }
        public abstract FTDI_USBDeviceInfo GetUSBDevice(int nUsbMasterDeviceIndex);
        public abstract Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int nUsbMasterDeviceIndex);

        public abstract Task<bool> HandleUsbDeviceRemoved(string pnpDeviceId);

        public abstract Task<List<ushort>> GetConnectedDevices(string pnpDeviceId);
        public abstract Task<List<ushort>> GetKnownDevices(string pnpDeviceId);
        /// <summary>
        /// Called by both TryConnect methods when they stop because of cancellation.
        /// </summary>
        protected abstract void ResetDeviceSetInfos();

        public abstract Task<bool> StopCurrentCommunication(FTDI_USBDeviceInfo usbMasterDeviceInformation = null);
        public abstract Task<bool> StopCurrentRecordings(FTDI_USBDeviceInfo usbMasterDeviceInformation = null);

        /// <summary>
        /// The dictionary is passed by ref and receives the properties that were read. The
        /// TryConnect methods act only on the return value and isCompatible, and ignore isReadable.
        /// </summary>
        protected abstract bool CheckClientCompatibility(string pnpDeviceId, ushort devAddr, ref Dictionary<ushort, byte[]> clientProperties, out bool isReadable, out bool isCompatible);
        protected abstract bool CheckSensorCompatibility(string pnpDeviceId, ushort devAddr, ref Dictionary<ushort, byte[]> sensorProperties, out bool isReadable, out bool isCompatible);

        public abstract bool CheckSensorCalibrationDataValidity(ref Dictionary<ushort, byte[]> sensorProperties);

        protected abstract Task HandshakeInfoHandler(DeviceType devType, int masterId, string clientKey, string sensorKey, bool bIsConnected, bool bIsCompatible);
     
        public abstract void InitDeviceConnectionTopology(bool resetDescription = true);
        public abstract void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl);
        public abstract Task<bool> HandleClientSensorHandshake();

        /// <summary>
        /// Takes an optional include filter string and an optional array of device ids to exclude.
        /// </summary>
        public abstract Task<int> HandleMasterHandshake(string strIncludeFilter = null, string[] arrExcludeDevIdsFilter = null);

        #endregion Abstract Interface

        #region Internal

        /// <summary>
        /// Cancelation token source - when communication has to be stopped.
        /// </summary>
        public CancellationTokenSource CancelOperationTokenSource { get; set; } = new CancellationTokenSource();

        /// <summary>
        /// The constructor assigns this field directly, so an override of the ConnectionManager
        /// setter is not run during construction.
        /// </summary>
        private ConnectionManagerFtdiBase _connectionManager = null;
        public virtual ConnectionManagerFtdiBase ConnectionManager
        {
            get { return _connectionManager; }
            set { _connectionManager = value; }
        }

        /// <summary>
        /// This and the index and key helpers below forward to ConnectionManager and need it to be
        /// set.
        /// </summary>
        protected uint ConnectionCount
        {
            get { return ConnectionManager.ConnectionCount; }
        }

        protected ushort ClientAddressFromIndex(int clientIndex)
        {
            return ConnectionManager.ClientAddressFromIndex(clientIndex);
        }

        protected int ClientIndexFromAddress(ushort clientAddress)
        {
            return ConnectionManager.ClientIndexFromAddress(clientAddress);
        }

        /// <summary>
        /// Takes a client index and returns the key of the master for that slot, as
        /// ConnectionManager defines it.
        /// </summary>
        protected string MasterKeyFromIndex(int clientIndex)
        {
            return ConnectionManager.MasterKeyFromIndex(clientIndex);
        }

        protected string ClientKeyFromIndex(int clientIndex)
        {
            return ConnectionManager.ClientKeyFromIndex(clientIndex);
        }

        protected string SensorKeyFromIndex(int clientIndex)
        {
            return ConnectionManager.SensorKeyFromIndex(clientIndex);
        }

        #endregion Internal

        /// <summary>
        /// Sizes every per-connection array from the manager's count, so every slot index is valid
        /// in all of them. The manager must therefore be non-null. Resources are initialized first,
        /// because later screen text depends on them.
        /// </summary>
        public CommunicationBase(ConnectionManagerFtdiBase connectionManager)
        {
            _connectionManager = connectionManager;

            InitResourceManager();
            // ConnectionCount is a uint; the cast to int gives the array length used by every loop
            // over slots.
            int connCount = (int)ConnectionManager.ConnectionCount;
            PluggedSensors = new bool[connCount];
            ReadyClients = new bool[connCount];
            _readySensors = new bool[connCount];
            CompatibleClients = new bool[connCount];
            _compatibleSensors = new bool[connCount];
            FoundClients = new bool[connCount];
            FoundSensorSerials = new string[connCount];
            SignalEvents_StreamStarted = new ManualResetEvent[connCount];
            SignalEvents_StreamTerminated = new ManualResetEvent[connCount];
            ClientProtocolSupported = new bool[connCount];
            SensorProtocolSupported = new bool[connCount];
            ClientPropertyDictionaries = new Dictionary<ushort, byte[]>[connCount];
            SensorPropertyDictionaries = new Dictionary<ushort, byte[]>[connCount];
            // Sets each slot to not ready, not compatible and not found, with an empty property
            // dictionary. The ProtocolSupported arrays are left at the default false from array
            // creation.
            for (int i = 0; i < connCount; i++)
            {
                PluggedSensors[i] = false;
                ReadyClients[i] = false;
                ReadySensors[i] = false;
                CompatibleClients[i] = false;
                CompatibleSensors[i] = false;
                FoundClients[i] = false;
                FoundSensorSerials[i] = null;
                // Both stream signals start unsignalled, with one event per connection slot.
                SignalEvents_StreamStarted[i] = new ManualResetEvent(false);
                SignalEvents_StreamTerminated[i] = new ManualResetEvent(false);
                ClientPropertyDictionaries[i] = new Dictionary<ushort, byte[]>();
                SensorPropertyDictionaries[i] = new Dictionary<ushort, byte[]>();
            }

            // These are virtual calls from the constructor, so the derived overrides receive the
            // configured values.
            TimeOutStreamingKeepAliveSignalInMs = Properties.Settings.Default.TimeOutStreamingKeepAliveSignalInMs;
            TimeOutStreamingLiveDataInMs = Properties.Settings.Default.TimeOutStreamingLiveDataInMs;
            TimeOutStreamingRecordDataInMs = Properties.Settings.Default.TimeOutStreamingRecordDataInMs;
            TimeOutTransferFirmwareUpdateInMs = Properties.Settings.Default.TimeOutTransferFirmwareUpdateInMs;
        }

        /// <summary>
        /// Runs on the finalizer thread and calls the virtual RemoveEventHandler, which is empty
        /// here. Only an override does any work.
        /// </summary>
        ~CommunicationBase()    // finalizer
        {
            RemoveEventHandler();
        }

        /// <summary>
        /// Clears the sensor side of every slot. PluggedSensors and SensorProtocolSupported are not
        /// touched. Each dictionary is replaced with a new one, so a reference taken earlier keeps
        /// its old contents.
        /// </summary>
        protected void ResetReadySensorState()
        {
            for (var i = 0; i < ReadySensors.Length; i++)
            {
                ReadySensors[i] = false;
                CompatibleSensors[i] = false;
                FoundSensorSerials[i] = null;
                SensorPropertyDictionaries[i] = new Dictionary<ushort, byte[]>();
            }
        }
        /// <summary>
        /// Clears the client side of every slot. ClientProtocolSupported is not touched.
        /// Dictionaries are replaced rather than cleared, as in ResetReadySensorState.
        /// </summary>
        protected void ResetReadyClientState()
        {
            for (var i = 0; i < ReadyClients.Length; i++)
            {
                ReadyClients[i] = false;
                CompatibleClients[i] = false;
                FoundClients[i] = false;
                ClientPropertyDictionaries[i] = new Dictionary<ushort, byte[]>();
            }
        }

        /// <summary>
        /// Checks client compatibility, retrying up to 10 times at 10 ms intervals. The result and
        /// the display name belong to the slot clientAdress maps to.
        /// </summary>
        public virtual async Task<bool> TryConnectCompatibleClient(string pnpDeviceId, ushort clientAdress, CancellationToken cancelToken)
        {
            // Every slot array below is indexed by the slot mapped from the client address.
            int nClientIndex = ClientIndexFromAddress(clientAdress);
            string strClientDisplayName = ClientKeyFromIndex(nClientIndex);
            bool bResult = false;
            // If the resource string is missing, GetResourceString returns an empty string and the
            // formatted text is empty as well.
            ShowDescription(string.Format(GetResourceString("str_waitingforclientconn"), strClientDisplayName));
            // Task.Run with an async lambda unwraps the inner task, so this await completes only
            // after the whole retry loop has finished.
            await Task.Run(async () =>
            {
                // At most 10 attempts with a 10 ms pause after each failure, so about 100 ms of
                // sleeping in the worst case.
                const int nMaxRetrys = 10;
                int nRetryCnt = 0;
                // Stops early once the slot is ready or either cancellation source is signalled; a
                // client already marked ready skips all checks.
                while (nRetryCnt < nMaxRetrys && !ReadyClients[nClientIndex] && !cancelToken.IsCancellationRequested && !CancelOperationTokenSource.IsCancellationRequested)
                {
                    Logger.LogDebug("CheckClientCompatibility in try " + (nRetryCnt + 1) + " of " + nMaxRetrys);
                    // The properties are read fresh on every attempt and stored in the slot only
                    // when the check succeeds.
                    Dictionary<ushort, byte[]> clientProperties = await GetDeviceProperties(pnpDeviceId, clientAdress);
                    bResult = CheckClientCompatibility(pnpDeviceId, clientAdress, ref clientProperties, out bool bIsReadable, out bool bClientIsCompatible);
                    // The attempt counts only when the check both succeeds and reports
                    // compatibility; a readable but incompatible client is retried.
                    if (bResult && bClientIsCompatible)
                    {
                        Logger.LogDebug("CheckClientCompatibility success!");
                        ClientPropertyDictionaries[nClientIndex] = clientProperties;
                        ReadyClients[nClientIndex] = bResult;
                        CompatibleClients[nClientIndex] = bClientIsCompatible;
                        // The client's slot index is also used as the USB master device index
                        // here.
                        HandleClientConnectionMessage(true, GetUSBDevice(ClientIndexFromAddress(clientAdress)), bClientIsCompatible);
                        break;
                    }
                    nRetryCnt++;
                    Logger.LogDebug("CheckClientCompatibility failed!");
                    // Blocks a thread-pool thread, not the caller, because the loop runs inside
                    // Task.Run.
                    Thread.Sleep(10);
                }
            });
            // The outcome is judged by the slot's ready flag, not by bResult. A client already
            // ready at entry therefore returns true at once.
            if (!ReadyClients[nClientIndex])
            {
                if (cancelToken.IsCancellationRequested || CancelOperationTokenSource.IsCancellationRequested)
                {
                    Logger.LogDebug("prcConnectClientTask cancelled 3");
                    // Cancels the shared source in both failure branches. A cancelled source
                    // cannot be reset, so every later TryConnect call leaves its loop at once
                    // until a new source is assigned through the setter.
                    CancelOperationTokenSource.Cancel();
                    ShowDescription(string.Format(GetResourceString("str_clientconn_cancelled"), strClientDisplayName), Icons.GetRedBrush());
                    // Only the cancellation branch resets the device set information. The plain
                    // failure branch keeps it and reports not connected instead.
                    ResetDeviceSetInfos();
                    return false;
                }
                else
                {
                    Logger.LogDebug("prcConnectClientTask failed!");
                    CancelOperationTokenSource.Cancel();
                    ShowDescription(string.Format(GetResourceString("str_clientconn_failed"), strClientDisplayName), Icons.GetRedBrush());
                    HandleClientConnectionMessage(false, GetUSBDevice(ClientIndexFromAddress(clientAdress)));
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Brings the sensor behind clientAdress into its slot with up to 20 attempts. On success
        /// it stores the sensor properties and sets the ready and compatible flags. On failure it
        /// cancels the shared source and reports on the connection screen, as
        /// TryConnectCompatibleClient does.
        /// </summary>
        public virtual async Task<bool> TryConnectCompatibleSensor(string pnpDeviceId, ushort clientAdress, CancellationToken cancelToken)
        {
            int nClientIndex = ClientIndexFromAddress(clientAdress);
            string strClientKey = ClientKeyFromIndex(nClientIndex);
            string strSensorKey = SensorKeyFromIndex(nClientIndex);

            bool bResult = false;
            ShowDescription(string.Format(GetResourceString("str_waitingforsensorconn"), strSensorKey));
            // The lambda is synchronous, so Task.Run simply offloads the loop, including its
            // Thread.Sleep pauses, to the thread pool.
            await Task.Run(() =>
            {
                // 20 attempts with a 20 ms pause after each failure, so about 400 ms of sleeping
                // when every attempt fails.
                const int nMaxRetrys = 20;
                int nRetryCnt = 0;
                while (nRetryCnt < nMaxRetrys && !ReadySensors[nClientIndex] && !cancelToken.IsCancellationRequested && !CancelOperationTokenSource.IsCancellationRequested)
                {
                    Logger.LogDebug("CheckSensorCompatibility in try " + (nRetryCnt + 1) + " of " + nMaxRetrys);
                    // A fresh dictionary on each attempt keeps properties from a failed attempt
                    // out of the stored result.
                    Dictionary<ushort, byte[]> sensorProperties = new Dictionary<ushort, byte[]>();
                    bResult = CheckSensorCompatibility(pnpDeviceId, clientAdress, ref sensorProperties, out bool bIsReadable, out bool bSensorIsCompatible);

                    // A hardware version above 0x00FF triggers extra reads before the properties
                    // are accepted. A read without PROP_SENSOR_HWVERSION takes no extra reads.
                    if (bResult && sensorProperties.TryGetValue(CoreTypes.BaseConstants.PROP_SENSOR_HWVERSION, out byte[] hwVersion) && ConvertBytesTo<ushort>(hwVersion, 0) > 0x00FF && bSensorIsCompatible)
                    {
                        // nMaxRetrys / 5 gives 4 re-reads, with a 50 ms pause after each one that
                        // does not confirm. That is at most 200 ms of extra sleeping.
                        for (int i = 0; i < nMaxRetrys / 5; i++)
                        {
                            // Emptied before each re-read. After this loop, sensorProperties holds
                            // whatever the last re-read put there, while bResult and
                            // bSensorIsCompatible still come from the first read.
                            sensorProperties.Clear();
                            CheckSensorCompatibility(pnpDeviceId, clientAdress, ref sensorProperties, out bool bIsReadable2, out bool bSensorIsCompatible2);
                            // A failed re-read leaves the key out and counts as not confirmed.
                            if (sensorProperties.TryGetValue(CoreTypes.BaseConstants.PROP_SENSOR_HWVERSION, out byte[] hwVersion2) && ConvertBytesTo<ushort>(hwVersion2, 0) > 0x00FF && bSensorIsCompatible2)
                            {
                                break;
                            }
                            Thread.Sleep(50);
                        }
                    }

                    // The decision to accept uses the first read's result. The re-reads above
                    // affect only which properties are stored.
                    if (bResult && bSensorIsCompatible)
                    {
                        Logger.LogDebug("CheckClientCompatibility success!");

                        SensorPropertyDictionaries[nClientIndex] = sensorProperties;
                        ReadySensors[nClientIndex] = bResult;
                        CompatibleSensors[nClientIndex] = bSensorIsCompatible;

                        // The slot index is also used as the USB master device index, as in the
                        // client method.
                        HandleSensorConnectionMessage(true, GetUSBDevice(nClientIndex), bSensorIsCompatible);

                        break;
                    }
                    nRetryCnt++;
                    Logger.LogDebug("CheckSensorCompatibility failed!");
                    Thread.Sleep(20);
                }
            });
            // Failure is decided by both bResult and the slot's ready flag.
            if (!bResult || !ReadySensors[nClientIndex])
            {
                if (cancelToken.IsCancellationRequested || CancelOperationTokenSource.IsCancellationRequested)
                {
                    Logger.LogDebug("prcConnectClientTask cancelled 4");
                    // As in the client method, this cancels the shared source for every later call
                    // until it is replaced.
                    CancelOperationTokenSource.Cancel();
                    ShowDescription(string.Format(GetResourceString("str_sensorconn_cancelled"), strSensorKey), Icons.GetRedBrush());
                    ResetDeviceSetInfos();
                    return false;
                }
                else
                {
                    Logger.LogDebug("prcConnectClientTask failed!");
                    CancelOperationTokenSource.Cancel();
                    ShowDescription(string.Format(GetResourceString("str_sensorconn_failed"), strSensorKey), Icons.GetRedBrush());
                    HandleSensorConnectionMessage(false, GetUSBDevice(nClientIndex));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A hook for derived classes to detach event handlers. The finalizer calls it.
        /// </summary>
        public virtual void RemoveEventHandler()
        {
        }

        /// <summary>
        /// Logs the outcome of a client connection attempt behind the given USB master.
        /// </summary>
        protected void HandleClientConnectionMessage(bool bIsConnected, FTDI_USBDeviceInfo usbDevice, bool bIsCompatible = false)
        {
            // A null device logs an empty serial number, because ?. yields null and string
            // concatenation treats null as empty. Example: "Client on USB master X connected,
            // compatible: True!".
            Logger.LogInfo("Client on USB master " + usbDevice?.SerialNumber + (bIsConnected ? " connected, compatible: " + bIsCompatible : " not connected") + "!");
        }

        /// <summary>
        /// Logs the outcome of a sensor connection attempt behind the given USB master.
        /// </summary>
        protected void HandleSensorConnectionMessage(bool bIsConnected, FTDI_USBDeviceInfo usbDevice, bool bIsCompatible = false)
        {
            // Builds the same message as the client version, with "Sensor" in place of "Client".
            Logger.LogInfo("Sensor on USB master " + usbDevice?.SerialNumber + (bIsConnected ? " connected, compatible: " + bIsCompatible : " not connected") + "!");
        }

        /// <summary>
        /// These get-only arrays are created once in the constructor. Their elements are changed in
        /// place and never replaced.
        /// </summary>
        public bool[] ReadyClients { get; }
        public bool[] CompatibleClients { get; }
        public bool[] PluggedSensors { get; }

        /// <summary>
        /// volatile covers only the array reference, not reads or writes of its elements. The empty
        /// initial array is replaced by the constructor.
        /// </summary>
        private volatile bool[] _readySensors = new bool[0];
        public bool[] ReadySensors
        {
            get { return _readySensors; }
        }

        /// <summary>
        /// Starts as null and is replaced by a sized array in the constructor. volatile again
        /// covers only the reference.
        /// </summary>
        private volatile bool[] _compatibleSensors = null;
        public bool[] CompatibleSensors
        {
            get { return _compatibleSensors; }
        }
        /// <summary>
        /// Cleared per slot by the constructor and by ResetReadyClientState.
        /// </summary>
        internal bool[] FoundClients { get; }

        /// <summary>
        /// Holds a serial per slot, or null when none has been found. ResetReadySensorState clears
        /// it.
        /// </summary>
        protected string[] FoundSensorSerials { get; set; }

        /// <summary>
        /// One event per slot. They are created unsignalled in the constructor and never replaced
        /// here.
        /// </summary>
        public ManualResetEvent[] SignalEvents_StreamStarted { get; }
        public ManualResetEvent[] SignalEvents_StreamTerminated { get; }

        /// <summary>
        /// Per connection: the client or sensor was readable (speaks the protocol), whether or not
        /// it is compatible.
        /// </summary>
        public bool[] ClientProtocolSupported { get; }
        public bool[] SensorProtocolSupported { get; }

        /// <summary>
        /// Entries are replaced, not mutated, by the TryConnect methods and the reset helpers. A
        /// caller holding an old dictionary does not see later reads.
        /// </summary>
        public Dictionary<ushort, byte[]>[] ClientPropertyDictionaries { get; protected set; }
        public Dictionary<ushort, byte[]>[] SensorPropertyDictionaries { get; protected set; }
        /// <summary>
        /// Needs ConnectionManager to be non-null.
        /// </summary>
        internal bool IsNotifyNewHandshakeStateSubscribed
        {
            get { return ConnectionManager.IsNotifyNewHandshakeStateSubscribed; }
        }
        /// <summary>
        /// Does nothing when no manager is set.
        /// </summary>
        internal virtual async Task NotifyForNewHandshakeState(int deviceId, DeviceType devType, HandshakeState handshakeState)
        {
            if (ConnectionManager != null)
            {
                await ConnectionManager.NotifyForNewHandshakeState(deviceId, devType, handshakeState);
            }
        }

        #region Handshake and state callback
        /// <summary>
        /// Returns the element name at that index from the connection screen. It returns an empty
        /// string when there is no screen control or the index is not below the name count.
        /// </summary>
        internal string CLIENTKEY(int clientIndex)
        {
            if (ConnectionScreenCtrl != null)
            {
                var elemNames = ConnectionScreenCtrl.GetClientElementNames();

                if (elemNames.Count > 0 && clientIndex < elemNames.Count)
                {
                    return elemNames[clientIndex];
                }
            }
            return "";
        }

        /// <summary>
        /// Works like CLIENTKEY, but reads from the screen's sensor element names.
        /// </summary>
        internal string SENSORKEY(int sensorIndex)
        {
            if (ConnectionScreenCtrl != null)
            {
                var elemNames = ConnectionScreenCtrl.GetSensorElementNames();

                if (elemNames.Count > 0 && sensorIndex < elemNames.Count)
                {
                    return elemNames[sensorIndex];
                }
            }
            return "";
        }

        /// <summary>
        /// Counts positions from the end of the name list. For ["A", "B", "C"], A gives 2, B gives
        /// 1 and C gives 0. The first match wins, and -1 means there is no screen control, no list
        /// or no match.
        /// </summary>
        protected int CLIENTIDX(string clientKey)
        {
            if (ConnectionScreenCtrl != null)
            {
                var elemNames = ConnectionScreenCtrl.GetClientElementNames();

                if (elemNames == null)
                    return -1;

                // Decremented before each comparison, so the first element maps to Count - 1 and
                // the last maps to 0.
                int reverseCounter = elemNames.Count;
                foreach (var element in elemNames)
                {
                    reverseCounter--;
                    if (clientKey == element)
                    {
                        return reverseCounter;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Uses the same reversed counting as CLIENTIDX, but over the sensor element names.
        /// </summary>
        protected int SENSORIDX(string sensorKey)
        {
            if (ConnectionScreenCtrl != null)
            {
                var elemNames = ConnectionScreenCtrl.GetSensorElementNames();

                if (elemNames == null)
                    return -1;

                int reverseCounter = elemNames.Count;
                foreach (var element in elemNames)
                {
                    reverseCounter--;
                    if (sensorKey == element)
                    {
                        return reverseCounter;
                    }
                }
            }
            return -1;
        }



        #endregion Handshake and state callback
        #region UI - Connection screen

        /// <summary>
        /// Stays null until it is assigned. Screen helpers such as ShowDescription, CLIENTKEY and
        /// SENSORKEY then do nothing or return empty text.
        /// </summary>
        internal ConnectionScreenCtrl ConnectionScreenCtrl { get; set; } = null;
        /// <summary>
        /// The resource manager!
        /// </summary>
        protected ResourceManager ResourceManager { get { return _resourceManager; } }
        /// <summary>
        /// Created at most once, by InitResourceManager. It stays null if the type lookup fails.
        /// </summary>
        private ResourceManager _resourceManager = null;

        /// <summary>
        /// Looks up a type by its full name at runtime. If the lookup returns null, only a warning
        /// is logged, and each later GetResourceString call tries again.
        /// </summary>
        private void InitResourceManager()
        {
            if (ResourceManager == null)
            {
                var executingType = Type.GetType("FtdiCommunication.Properties.ConnectionScreenCtrl");
                if (executingType == null)
                {
                    Logger.LogWarn("Page specific RessourceLoader would not be initialized! Maybe IVisuPressTranslation is not implemented (page name is not equal translation resource file) or TranslationResourceName is set with wrong name?");
                }
                else
                    _resourceManager = new ResourceManager(executingType);
            }
        }
        /// <summary>
        /// Never returns null. A missing manager, a missing key or an exception each give an empty
        /// string, and each case is logged.
        /// </summary>
        protected string GetResourceString(string resId)
        {
            // Stays empty when GetString throws, because the assignment below never completes in
            // that case.
            var result = "";
            try
            {
                InitResourceManager();

                if (ResourceManager == null)
                {
                    Logger.LogError("Page specific RessourceLoader is not initialized!");
                    return "";
                }

                // ResourceManager.GetString returns null for an unknown id, which is handled next.
                result = ResourceManager.GetString(resId);

                if (result == null)
                {
                    Logger.LogError(string.Format("String with id='{0}' not found in resource file", resId));
                    return "";
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Page specific RessourceLoader is not initialized! Maybe there is no page specific resource file or IVisuPressTranslation is not used correctly? ", ex);
            }

            return result;
        }

        /// <summary>
        /// Does nothing when there is no screen control or no WPF application or dispatcher.
        /// </summary>
        public void ShowDescription(string newDescription, System.Windows.Media.Brush newDescriptionColor = null)
        {
            if (ConnectionScreenCtrl != null)
            {
                // Dispatcher.Invoke is synchronous, so the caller waits until the UI thread has
                // applied both properties at Render priority.
                System.Windows.Application.Current?.Dispatcher?.Invoke(delegate
                {
                    // Without a colour the text is shown in the screen's default black.
                    ConnectionScreenCtrl.Description = newDescription;
                    ConnectionScreenCtrl.DescriptionColor = newDescriptionColor ?? System.Windows.Media.Brushes.Black;
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
        }
        /// <summary>
        /// A plain flag with no side effects in this class.
        /// </summary>
        private bool _bShowConnectionViewForRecordDownload = false;
        public bool ShowConnectionViewForRecordDownload
        {
            get { return _bShowConnectionViewForRecordDownload; }
            set { _bShowConnectionViewForRecordDownload = value; }
        }
        #endregion UI - Connection screen
        /// <summary>
        /// Needs ConnectionManager to be non-null.
        /// </summary>
        internal bool IsNotifyNewHandshakeInfoSubscribed
        {
            get { return ConnectionManager.IsNotifyNewHandshakeInfoSubscribed; }
        }
        /// <summary>
        /// Forwards to the manager without a null check, unlike NotifyForNewHandshakeState.
        /// </summary>
        protected virtual async Task NotifyForNewHandshakeInfo(DeviceType devType, int masterId, string clientKey, string sensorKey, bool bIsConnected, bool bIsCompatible)
        {
            await ConnectionManager.NotifyForNewHandshakeInfo(devType, masterId, clientKey, sensorKey, bIsConnected, bIsCompatible);
        }

        /// <summary>
        /// The two default event arrays are static readonly and are handed out by reference through
        /// the properties below. Writing to an element changes it for every instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly ushort[] _sArrDefaultMasterHandshakeEvents;

        /// <summary>
        /// Default Masterhandshake events handled by the internal communication handling when starting.
        /// The initial handshake can not handle unknown events and must be aware of possible events. 
        /// </summary>
        public static ushort[] ARR_DEFAULT_MASTERHANDSHAKE_EVENTS
        {
            get { return _sArrDefaultMasterHandshakeEvents; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly ushort[] _sArrDefaultClientHandshakeEvents;

        /// <summary>
        /// Default Clienthandshake events handled by the internal communication handling when starting.
        /// </summary>
        public static ushort[] ARR_DEFAULT_CLIENTHANDSHAKE_EVENTS
        {
            get { return _sArrDefaultClientHandshakeEvents; }
        }

        /// <summary>
        /// A per-instance map keyed by ushort. Nothing else in this class reads or writes it.
        /// </summary>
        internal Dictionary<ushort, bool> DevicesSupportingDefaultHandshakeEvents = new Dictionary<ushort, bool>();

        /// <summary>
        /// Parses the four identifiers through the overload below, which may be overridden. Success
        /// also requires the hardware version key to be present.
        /// </summary>
        public virtual bool GetSensorIdentifiersFromSensorProperties(
            ref Dictionary<ushort, byte[]> sensorProperties,
            out ushort sensorTypeId,
            out ushort sensorSubTypeId,
            out ushort sensorVariantId,
            out ushort sensorCellCount,
            out string sensorHWdVersion)
        {
            bool bResult = GetSensorIdentifiersFromSensorProperties(ref sensorProperties, out sensorTypeId, out sensorSubTypeId, out sensorVariantId, out sensorCellCount);
            bool bHWResult = false;

            sensorHWdVersion = "";
            byte[] baPropValue = new byte[0];
            // When the key is missing, TryGetValue sets baPropValue to null, but sensorHWdVersion
            // stays empty.
            if (sensorProperties.TryGetValue(CoreTypes.BaseConstants.PROP_SENSOR_HWVERSION, out baPropValue))
            {
                sensorHWdVersion = ByteArrayToString(baPropValue, true);
                bHWResult = true;
            }

            // Returns false if any of the four identifiers is missing or malformed, even when a
            // hardware version was found.
            return bResult && bHWResult;
        }

        /// <summary>
        /// Reads four identifiers, each accepted only when its value is exactly 2 bytes. Missing or
        /// malformed entries leave the fallback value in place and do not count toward the result.
        /// </summary>
        public virtual bool GetSensorIdentifiersFromSensorProperties(
            ref Dictionary<ushort, byte[]> sensorProperties,
            out ushort sensorTypeId,
            out ushort sensorSubTypeId,
            out ushort sensorVariantId,
            out ushort sensorCellCount)
        {
            int result = 0;

            sensorTypeId = 0;
            byte[] baPropValue = new byte[0];
            if (sensorProperties.TryGetValue(CoreTypes.BaseConstants.PROP_SENSOR_TYPE, out baPropValue))
            {
                if (baPropValue.Length == 2)
                {
                    // Reads the value as a short and casts it to ushort, which keeps the bit
                    // pattern; a value read as -1 becomes 65535.
                    sensorTypeId = (ushort)ConvertBytesTo<short>(baPropValue, 0);
                    result++;
                }
            }
            // Fallback used when the model property is missing or not 2 bytes long.
            sensorVariantId = 45;
            byte[] baPropValue2 = new byte[0];
            if (sensorProperties.TryGetValue(CoreTypes.BaseConstants.PROP_SENSOR_MODEL, out baPropValue2))
            {
                if (baPropValue2.Length == 2)
                {
                    sensorVariantId = (ushort)ConvertBytesTo<short>(baPropValue2, 0);
                    result++;
                }
            }

            // Fallback used when the subtype property is missing or not 2 bytes long.
            sensorSubTypeId = 2;
            byte[] baPropValue3 = new byte[0];
            if (sensorProperties.TryGetValue(CoreTypes.BaseConstants.PROP_SENSOR_SUBTYPE, out baPropValue3))
            {
                if (baPropValue3.Length == 2)
                {
                    sensorSubTypeId = (ushort)ConvertBytesTo<short>(baPropValue3, 0);
                    result++;
                }
            }

            // Unlike the other three fields, the cell count is read directly as a ushort.
            sensorCellCount = 0;
            byte[] baPropValue4 = new byte[0];
            if (sensorProperties.TryGetValue(CoreTypes.BaseConstants.PROP_SENSOR_NUMOFCELLS, out baPropValue4))
            {
                if (baPropValue4.Length == 2)
                {
                    sensorCellCount = ConvertBytesTo<ushort>(baPropValue4, 0);
                    result++;
                }
            }

            // True only when all four properties were found with length 2. A 3-byte type value,
            // for example, leaves sensorTypeId at 0 and result at 3, so the method returns false.
            return result == 4;
        }

        /// <summary>
        /// Returns the mirrored position of the matching client key. With 3 slots, a match at
        /// CLIENTKEY(0) returns 2 and a match at CLIENTKEY(2) returns 0. It returns -1 when no key
        /// matches.
        /// </summary>
        protected int GetClientIndexByDisplayName(string clientKey)
        {
            int nMaxCl = ReadyClients.Length;
            int clUsedIdx = 0;// used to get the right client ready flag used in sensor modules
            // The length comes from ReadyClients, but the names come from the screen. Indexes
            // beyond the screen's list give an empty key, so they never match a non-empty
            // clientKey.
            for (var nClientIndex = nMaxCl - 1; nClientIndex >= 0; nClientIndex--)
            {
                if (clientKey == CLIENTKEY(nClientIndex))
                {
                    // clUsedIdx equals nMaxCl - 1 - nClientIndex. This is the same end-based
                    // numbering that CLIENTIDX produces.
                    return clUsedIdx;
                }
                clUsedIdx++;
            }
            return -1;
        }
        #region SyncTime



        #endregion SyncTime

        #region  Uref

        #endregion Uref

        #region AdcConvDelay

        #endregion AdcConvDelay

        #region ScanCycle

        #endregion ScanCycle

        #region FlashStorageStatus
        #endregion FlashStorageStatus
    }
}

/*
 * Keeps one shared manager per device-set type that controls a fixed number of matrix sensor
 * client connections behind a single USB master, with per-connection state held in arrays sized by
 * the connection count. The constructor builds the communication object, sizes every array and
 * creates an empty device set, and GetInstance hands out the single instance. Incoming samples are
 * stored per connection and passed to subscribers on the WPF dispatcher. Pause and stop operations
 * first gate the listener flags and then send one wire command per client, stopping at the first
 * failure. A finally block always calls ClearAfterDataCommunication, which resumes a paused
 * listener and leaves a stopped one stopped. Client indexes map to bus addresses through the
 * device set, or through index + 1 when there is none.
 */
using FtdiCommunication.MatrixSensor.IMU;
using FtdiCommunication.MatrixSensor.Pressure;
using Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// This class allows control of MatrixSensor devices
    /// </summary>
    /// <typeparam name="TMatrixDeviceSetInfo">Type of the MatrixDeviceSetInfo</typeparam>
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx, IConnectionSession<TMatrixDeviceSetInfo>
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region singleton
        /// <summary>
        /// The singleton instance.
        /// </summary>
        private static volatile MatrixConnectionManager<TMatrixDeviceSetInfo> p_instance = null;
        /// <summary>
        /// Lock to ensure thread safety
        /// </summary>
        private static object p_lockThis = new object();

        /// <summary>
        /// Latest pressure frame for each connection index, or null before the first sample.
        /// SetNewPressureData replaces the whole array reference. volatile applies to that
        /// reference only, so other threads see the newest array, but not single element writes.
        /// </summary>
        private volatile float[][] MatrixPressureSensorData;
        /// <summary>
        /// Latest IMU sample for each connection index, or null before the first one. SetNewIMUData
        /// replaces it as a whole.
        /// </summary>
        private volatile MatrixIMUData[] MatrixIMUSensorData;
        /// <summary>
        /// Per-connection update-mode flag. The constructor sets every slot to false and registers
        /// the array in ConnectionManagerArrays.
        /// </summary>
        private bool[] p_bClientIsInUpdateMode;
        /// <summary>
        /// The recording and download fields from here to p_nDownloadConnectionIndex get their
        /// start values in the constructor. Only the folder, prefix and multi-file flag are read
        /// from the application settings; the rest start as null.
        /// </summary>
        private DateTime? p_DateTimeStartRecording;
        private string[] p_strRecordingFileName;
        private DeviceFileInfo p_RecordingDeviceFileInfo;
        private string p_strRecordingFolder;
        private string p_strRecordingFilePrefix;
        private bool p_bUseMultiFileRecording;
        private int[] p_nMatrixHWRevision;
        private int[] p_nMatrixHWRevisionMinor;
        private string[] p_strFileCreationDate;
        private SortedDictionary<DateTime, float[]>[] p_pressure_DataBuffer;
        private Dictionary<ushort, byte[]>[] p_dictRecordFileParts;
        private float[][] p_dData_Pressure;
        private Dictionary<string, string>[] p_hmHeaderVariables;
        private SortedDictionary<DateTime, MatrixIMUData>[] p_imu_DataBuffer;
        private FinishedDownloadRecordData p_FinishedDownloadRecordData;
        private NotifyProgressFileTransferData p_ProgressFileTransferData;
        /// <summary>
        /// Starts at -1, which is below every valid array index.
        /// </summary>
        private int p_nDownloadConnectionIndex;
        /// <summary>
        /// Created empty in the constructor.
        /// </summary>
        protected List<SessionInfo<TMatrixDeviceSetInfo>> SessionContainer;

        /// <summary>
        /// Initializes a new instance of the <see cref="MatrixConnectionManager"/> class.
        /// </summary>
        /// <param name="nConnectionCount">The n connection count.</param>
        public MatrixConnectionManager(uint nConnectionCount) : base(nConnectionCount)
        {
            // These resets run before the arrays are built below. The two hardware revision fields
            // set to null here are replaced by zero-filled arrays a few lines further down.
            p_bClientIsInUpdateMode = null;
            p_DateTimeStartRecording = null;
            p_strRecordingFileName = null;
            p_RecordingDeviceFileInfo = null;
            // Read once at construction, so later changes to the settings do not reach an instance
            // that already exists.
            p_strRecordingFolder = Properties.Settings.Default.InternalRecordFolderPath;
            p_strRecordingFilePrefix = Properties.Settings.Default.InternalRecordFileNamePrefix;
            p_bUseMultiFileRecording = Properties.Settings.Default.UseMultiFileRecording;
            p_nMatrixHWRevision = null;
            p_nMatrixHWRevisionMinor = null;
            p_strFileCreationDate = null;
            p_pressure_DataBuffer = null;
            p_dictRecordFileParts = null;
            p_dData_Pressure = null;
            p_hmHeaderVariables = null;
            p_imu_DataBuffer = null;
            p_FinishedDownloadRecordData = null;
            p_ProgressFileTransferData = null;
            p_nDownloadConnectionIndex = -1;
            SessionContainer = new List<SessionInfo<TMatrixDeviceSetInfo>>();

            // The communication object gets this manager and is stored in base.Communication.
            // WifiCommunication casts it back, so every wire command in this class goes through
            // it. It has to exist before any pause, stop or compatibility call.
            base.Communication = new MatrixWifiCommunication<TMatrixDeviceSetInfo>(this);
            // One revision entry per connection, each starting at 0.
            p_nMatrixHWRevisionMinor = Helpers.ArrayHelper.CreateAndInitArray<int>((int)ConnectionCount, 0);
            p_nMatrixHWRevision = Helpers.ArrayHelper.CreateAndInitArray<int>((int)ConnectionCount, 0);
            // Jagged arrays: the outer array has ConnectionCount slots, and each slot stays null
            // until a frame arrives.
            MatrixPressureSensorData = new float[(int)ConnectionCount][];
            MatrixIMUSensorData = new MatrixIMUData[(int)ConnectionCount];
            // Every connection starts as PRESSURE, so NotifyForNewLiveData sends its buffers to
            // the pressure handler until the type for that slot is changed.
            CurrentLiveDataTypeFromClient = Helpers.ArrayHelper.CreateAndInitArray<LiveDataType>((int)ConnectionCount, LiveDataType.PRESSURE);

            // New arrays already hold default values; the loop below still writes each start value
            // explicitly.
            DataStreamingStarted = new bool[(int)ConnectionCount];
            ShallStopListeningDataFromClient = new bool[(int)ConnectionCount];
            ExpectedOverallRecordDataByteLength = new long[(int)ConnectionCount];
            ReadCountRecordDataByteLength = new long[(int)ConnectionCount];
            ExpectedRecordData = new byte[(int)ConnectionCount][];
            CurrentRecordTimestamp = new string[(int)ConnectionCount];
            ExpectedFileParts = new List<KeyValuePair<uint, ushort>>[(int)ConnectionCount];
            FlashStorageStatesOfClients = new FlashStorageStatus[(int)ConnectionCount];

            p_bClientIsInUpdateMode = new bool[(int)ConnectionCount];
            clientRecordingActive = new bool[(int)ConnectionCount];
            m_clientScanFrequenciesInHz = new int[(int)ConnectionCount];
            m_clientScanCycleTimesMs = new int[(int)ConnectionCount];

            // These eight arrays are registered in ConnectionManagerArrays. ExpectedRecordData,
            // the sensor data arrays, clientRecordingActive and the scan frequency and cycle time
            // arrays are not added.
            ConnectionManagerArrays.Add(DataStreamingStarted);
            ConnectionManagerArrays.Add(ShallStopListeningDataFromClient);
            ConnectionManagerArrays.Add(ExpectedOverallRecordDataByteLength);
            ConnectionManagerArrays.Add(ReadCountRecordDataByteLength);
            ConnectionManagerArrays.Add(CurrentRecordTimestamp);
            ConnectionManagerArrays.Add(ExpectedFileParts);
            ConnectionManagerArrays.Add(FlashStorageStatesOfClients);
            ConnectionManagerArrays.Add(p_bClientIsInUpdateMode);

            // Runs once per connection slot, from 0 to ConnectionCount - 1, and writes the start
            // value of every per-client array.
            for (int loopIndex = 0; loopIndex < (int)ConnectionCount; loopIndex++)
            {
                MatrixPressureSensorData[loopIndex] = null;
                MatrixIMUSensorData[loopIndex] = null;
                DataStreamingStarted[loopIndex] = false;
                ShallStopListeningDataFromClient[loopIndex] = false;
                ExpectedOverallRecordDataByteLength[loopIndex] = 0;
                ReadCountRecordDataByteLength[loopIndex] = 0;
                ExpectedRecordData[loopIndex] = null;
                CurrentRecordTimestamp[loopIndex] = null;
                ExpectedFileParts[loopIndex] = null;
                FlashStorageStatesOfClients[loopIndex] = FlashStorageStatus.UNKNOWN;
                p_bClientIsInUpdateMode[loopIndex] = false;
            }

            Version = 2.0;

            // The device set is created before any connect call and receives the same connection
            // count as the arrays. HasCurrentConnectedDeviceSet is therefore true right after
            // construction.
            this.CurrentConnectedDeviceSet = new TMatrixDeviceSetInfo();
            this.CurrentConnectedDeviceSet.Init(this.ConnectionCount);
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <param name="nConnectionCount">The n connection count.</param>
        /// <returns>The singleton instance.</returns>
        public static MatrixConnectionManager<TMatrixDeviceSetInfo> GetInstance(uint nConnectionCount)
        {
            // This check runs without the lock, so calls after creation return at once. Because
            // p_instance is volatile, a thread that sees a non-null reference sees the finished
            // instance.
            if (p_instance == null)
            {
                lock (p_lockThis)
                {
                    // The null check is repeated inside the lock, so two threads that both saw a
                    // null instance build only one manager. The instance is never rebuilt, so a
                    // later call with a different nConnectionCount still gets the first instance
                    // and its original array sizes.
                    if (p_instance == null)
                        p_instance = new MatrixConnectionManager<TMatrixDeviceSetInfo>(nConnectionCount);
                }
            }
            return p_instance;
        }
        #endregion singleton

        #region communication system related

        /// <summary>
        /// Maps the base class flag CommunicationIsBigEndian onto the byte-order enum used by the
        /// data transfer layer.
        /// </summary>
        public override VisuPress.DataTransfer.Endianess CommunicationEndianess
        {
            get
            {
                if (CommunicationIsBigEndian)
                {
                    return VisuPress.DataTransfer.Endianess.BIG_ENDIAN;
                }
                else
                {
                    return VisuPress.DataTransfer.Endianess.LITTLE_ENDIAN;
                }
            }
        }

        /// <summary>
        /// Sets the supported firmware versions for this device.
        /// </summary>
        public override void SetSupportedFirmwareVersions()
        {
            // the communication firmware version is transfered in a short register
            // versions are HEXADECIMAL e.g. version = 1.3, but register value = 0x130

            // firmware versions for the master
            // initial release MUSS IMMER erste FW version sein
            if ((this.SupportedFW_Master_Comm == null) || (this.SupportedFW_Master_Comm.Count == 0))
            {
                // Each list is filled only when it is null or empty, so lists set earlier are kept
                // unchanged. Entries run from the initial release to the newest version, as the
                // inline comments mark.
                this.SupportedFW_Master_Comm = new List<string>() { "2.0.0", // initial release
                                                                    "2.1.0",
                                                                    "2.1.1",
                                                                    "2.2.0",
                                                                    "2.2.1",
                                                                    "2.2.2",
                                                                    "2.2.3",
                                                                    "2.2.4",
                                                                    "3.0.0"}; // newest FW
            }

            // hardware versions for the clients
            // initial release MUSS IMMER erste FW version sein
            if ((SupportedHW_Client == null) || (SupportedHW_Client.Count == 0))
            {
                SupportedHW_Client = new List<string>() { "1.3", // initial release
                                                          "1.3.1" }; // newest HW
            }

            // firmware versions for the clients
            // initial release MUSS IMMER erste FW version sein
            // communication
            if ((SupportedFW_Client_Comm == null) || (SupportedFW_Client_Comm.Count == 0))
            {
                SupportedFW_Client_Comm = new List<string>() { "1.3.0", // initial release
                                                               "1.4.0",
                                                               "1.5.0",
                                                               "1.6.0",
                                                               "1.7.0",
                                                               "1.7.1",
                                                               "1.7.2",
                                                               "1.7.3",
                                                               "1.7.4"}; // newest FW
            }

            // uC
            if ((SupportedFW_Client_uC == null) || (SupportedFW_Client_uC.Count == 0))
            {
                SupportedFW_Client_uC = new List<string>() { "2.0.0", // initial release
                                                             "2.1.0",
                                                             "2.1.1", // needed for few released devices
                                                             "2.2.0", // needed for few released devices
                                                             "2.3.0",
                                                             "2.3.1",
                                                             "2.3.2",
                                                             "2.4.0",
                                                             "2.5.0",
                                                             "2.6.0"}; // newest uC FW
            }

            // The MAJOR lists hold prefixes, each given with and without a leading "v". For
            // example, the version string "2.2.4" starts with "2.", and "v3.0.0" starts with
            // "v3.".
            if ((this.SupportedFW_Master_Comm_MAJOR == null) || (this.SupportedFW_Master_Comm_MAJOR.Count == 0))
            {
                this.SupportedFW_Master_Comm_MAJOR = new List<string>() { "v2.", "2.", // all supported FW versions
                                                                          "v3.", "3."};
            }
            if ((this.SupportedHW_Client_MAJOR == null) || (this.SupportedHW_Client_MAJOR.Count == 0))
            {
                this.SupportedHW_Client_MAJOR = new List<string>() { "v1.", "1.", // all supported HW versions
                                                                     "v2.", "2." };
            }
            if ((this.SupportedFW_Client_Comm_MAJOR == null) || (this.SupportedFW_Client_Comm_MAJOR.Count == 0))
            {
                this.SupportedFW_Client_Comm_MAJOR = new List<string>() { "v1.", "1.", // all supported communication FW versions
                                                                          "v2.", "2." };
            }
            if ((this.SupportedFW_Client_uC_MAJOR == null) || (this.SupportedFW_Client_uC_MAJOR.Count == 0))
            {
                this.SupportedFW_Client_uC_MAJOR = new List<string>() { "v2.", "2.", // all supported uC FW versions
                                                                        "v3.", "3.",
                                                                        "v220.", "220.",
                                                                        "v221.", "221."};
            }
        }

        /// <summary>
        /// Sets the USB master
        /// </summary>
        /// <param name="device">USB device.</param>
        /// <returns>True, when USB device is established</returns>
        public async Task<bool> SetCurrentUSBMaster(FTDI_USBDeviceInfo device)
        {
            // Only the property is stored here; the port is opened by the master handshake.
            this.CurrentUSBMasterInfo = device;

            // Task.FromResult gives an already finished task, so this method completes
            // synchronously. It returns true exactly when a non-null device was stored.
            return await Task.FromResult(this.CurrentUSBMasterInfo != null);
        }

        /// <summary>
        /// Returns false when device is null. When a device set exists, only its PnPDeviceId is
        /// updated.
        /// </summary>
        public override async Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int nUsbMasterDeviceIndex = 0)
        {
            bool bRes = false;

            if (device != null)
            {
                if (CurrentConnectedDeviceSet != null)
                {
                    // When a device set exists, the adapter is passed on to it.
                    // CurrentUSBMasterInfo is then left unchanged.
                    CurrentConnectedDeviceSet.PnPDeviceId = device.PnPDeviceId;
                    bRes = true;
                }
                else
                {
                    // When there is no device set, the device replaces CurrentUSBMasterInfo only
                    // if a master info is already stored. If none is stored, nothing changes and
                    // the result is false.
                    if (CurrentUSBMasterInfo != null)
                    {
                        CurrentUSBMasterInfo = device;
                        bRes = true;
                    }
                }
            }
            return await Task.FromResult(bRes).ConfigureAwait(false);
        }

        /// <summary>
        /// This and the next two overrides read state straight from WifiCommunication, the cast of
        /// the communication object built in the constructor.
        /// </summary>
        public override bool IsUSBDeviceSet(int nUsbMasterDeviceIndex = 0)
        {
            return WifiCommunication.IsCurrentUSBDeviceSet;
        }

        public override bool IsUSBDeviceBlocked(int nUsbMasterDeviceIndex = 0)
        {
            return WifiCommunication.IsCurrentUSBDeviceBlocked;
        }

        public override FTDI_USBDeviceInfo GetUSBDevice(int nUsbMasterDeviceIndex = 0)
        {
            return WifiCommunication.CurrentUSBDevice;
        }

        /// <summary>
        /// Returns false when Communication is not an IMatrixWifiCommunication, because the cast in
        /// WifiCommunication then yields null.
        /// </summary>
        public bool IsCurrentUSBMasterSet
        {
            get
            {
                if (this.WifiCommunication == null)
                    return false;
                else
                    return this.WifiCommunication.IsCurrentUSBDeviceSet;
            }
        }

        public bool IsCurrentUSBMasterBlocked
        {
            get
            {
                if (this.WifiCommunication == null)
                    return false;
                else
                    return this.WifiCommunication.IsCurrentUSBDeviceBlocked;
            }
        }

        /// <summary>
        /// Explicit implementation for IMasterConnection. The getter passes the base value through,
        /// so it returns null when the base value is null. The setter raises PropertyChanged under
        /// the name "CurrentUSBMasterInfo" so bindings on the interface refresh.
        /// </summary>
        FTDI_USBDeviceInfo IMasterConnection.CurrentUSBMasterInfo
        {
            get
            {
                if (base.CurrentUSBMasterInfo != null)
                {
                    return base.CurrentUSBMasterInfo;
                }
                else
                    return null;
            }
            set
            {
                base.CurrentUSBMasterInfo = value;
                NotifyPropertyChanged("CurrentUSBMasterInfo");
            }
        }

        /// <summary>
        /// The as cast returns null instead of throwing when Communication is a different type.
        /// </summary>
        private IMatrixWifiCommunication WifiCommunication
        {
            get
            {
                return Communication as IMatrixWifiCommunication;
            }
        }
        #endregion

        private MatrixDeviceSetInfo p_CurrentConnectedDeviceSet;
        /// <summary>
        /// The setter is internal and raises PropertyChanged. The constructor and
        /// ResetDeviceSetInfos assign a new instance through it.
        /// </summary>
        public MatrixDeviceSetInfo CurrentConnectedDeviceSet
        {
            get { return p_CurrentConnectedDeviceSet; }
            internal set
            {
                p_CurrentConnectedDeviceSet = value;
                NotifyPropertyChanged("CurrentConnectedDeviceSet");
            }
        }

        public override bool HasCurrentConnectedDeviceSet
        {
            get
            {
                if (CurrentConnectedDeviceSet == null)
                {
                    return false;
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// Swaps in a fresh device set with the same connection count, then resets the base
        /// connection state info. Anything still holding the old set keeps the old object.
        /// </summary>
        public override void ResetDeviceSetInfos()
        {
            this.CurrentConnectedDeviceSet = new TMatrixDeviceSetInfo();
            this.CurrentConnectedDeviceSet.Init(this.ConnectionCount);
            ResetConnectionStateInfos();
        }

        /// <summary>
        /// Looks only at connections that are valid and currently reading. It returns true at the
        /// first one whose interruption type is not NotDisturbed. Example: connection 0 is reading
        /// but its sensor data is undefined, and connection 1 is reading and interrupted.
        /// Connection 0 is skipped and the result is true.
        /// </summary>
        public override bool IsAtLeastOneConnectionDisturbed
        {
            get
            {
                for (int i = 0; i < ConnectionCount; i++)
                {
                    if (IsValidConnectionIndex(i))
                    {
                        if (IsReading(i))
                        {
                            if (HasCurrentConnectedDeviceSet)
                            {
                                if (CurrentConnectedDeviceSet.IsSensorDataDefined(i))
                                {

                                }
                                else
                                {
                                    // Skips connections with no defined sensor data. Connections
                                    // with defined sensor data, or all reading connections when
                                    // there is no device set, go on to the interruption check.
                                    continue;
                                }
                            }

                            if (CurrentCommunicationInterruptionType[i] != CommunicationInterruptionType.NotDisturbed)
                                return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The base notification runs on the UI dispatcher at Send priority, and only when someone
        /// is subscribed and a WPF Application exists. Otherwise the disturbance is not reported by
        /// this override.
        /// </summary>
        protected override async Task NotifyForDisturbedCommunication(int nConnectionIndex, CommunicationInterruptionType eInterruptionType)
        {
            if (IsNotifyDisturbedCommunicationSubscribed)
            {
                if (Application.Current != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => base.NotifyForDisturbedCommunication(nConnectionIndex, eInterruptionType), DispatcherPriority.Send);
                }
            }
        }
        /// <summary>
        /// Raised on the UI thread with the connection index, the frame, its length and its
        /// timestamp.
        /// </summary>
        public event NotifyNewPressureData OnNewPressureData;

        public bool IsNotifyForNewPressureDataSubscribed
        {
            get
            {
                return OnNewPressureData != null;
            }
        }

        /// <summary>
        /// Raises OnNewPressureData on the dispatcher and passes buffer.Length as the value count,
        /// so buffer must not be null. Nothing happens when there are no subscribers or no
        /// Application.
        /// </summary>
        private async Task NotifyForNewPressureData(int nSensorConnectionIndex, float[] buffer, DateTime timeStamp)
        {
            if (IsNotifyForNewPressureDataSubscribed)
            {
                try
                {
                    if (Application.Current != null && Application.Current.Dispatcher != null)
                    {
                        // Application.Current can be null here in some test cases
                        await Application.Current.Dispatcher.InvokeAsync(() => OnNewPressureData?.Invoke(nSensorConnectionIndex, buffer, buffer.Length, timeStamp), DispatcherPriority.Send);
                    }
                }
                catch (Exception excep)
                {
                    // If raising the event fails, that connection is reported and stopped, and
                    // listeners are told its stream ended unsuccessfully. The exception is not
                    // passed on to the caller.
                    NotifyConnectionInfo(nSensorConnectionIndex, SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + "based on " + excep);

                    StopListeningDataFromClient(nSensorConnectionIndex);

                    await NotifyForEndStreamLiveData(nSensorConnectionIndex, false);
                }
            }
        }

        /// <summary>
        /// Returns null for an invalid index, or for a valid one before its first frame arrives.
        /// </summary>
        private float[] GetNewPressureData(int nConnectionIndex)
        {
            if (!IsValidConnectionIndex(nConnectionIndex))
                return null;
            return MatrixPressureSensorData[nConnectionIndex];
        }

        /// <summary>
        /// The given array is stored as is and also handed to subscribers, so the stored frame and
        /// the event argument are the same object. The dispatcher call is queued and not awaited:
        /// the method returns true right away and subscribers are told later. For an invalid index
        /// nothing is stored and the result is false.
        /// </summary>
        private bool SetNewPressureData(int nSensorConnectionIndex, float[] newRawSensorValues, DateTime timeStamp)
        {
            if (IsValidConnectionIndex(nSensorConnectionIndex))
            {
                MatrixPressureSensorData[nSensorConnectionIndex] = newRawSensorValues;
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // Application.Current can be null here in some test cases
                    Application.Current?.Dispatcher?.InvokeAsync(() => NotifyForNewPressureData(nSensorConnectionIndex, newRawSensorValues, timeStamp), DispatcherPriority.Send);
                }
                // Returns true even when no Application exists and no notification was queued.
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Occurs when [on new IMU data].
        /// </summary>
        public event NotifyNewIMUData OnNewIMUData;

        /// <summary>
        /// Gets a value indicating whether [is notify for new IMU data subscribed].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is notify for new IMU data subscribed]; otherwise, <c>false</c>.
        /// </value>
        public bool IsNotifyForNewIMUDataSubscribed
        {
            get
            {
                return OnNewIMUData != null;
            }
        }

        /// <summary>
        /// Notifies for new IMU data.
        /// </summary>
        /// <param name="nSensorConnectionIndex">Index of the sensor connection.</param>
        /// <param name="newValues">The new values.</param>
        /// <param name="timeStamp">The time stamp.</param>
        private async Task NotifyForNewIMUData(int nSensorConnectionIndex, MatrixIMUData newValues, DateTime timeStamp)
        {
            // Same pattern as the pressure notification: raised on the UI thread at Send priority,
            // and only with subscribers and an Application.
            if (IsNotifyForNewIMUDataSubscribed)
            {
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // Application.Current can be null here in some test cases
                    await Application.Current.Dispatcher.InvokeAsync(() => OnNewIMUData?.Invoke(nSensorConnectionIndex, newValues, timeStamp), DispatcherPriority.Send);
                }
            }
        }

        /// <summary>
        /// Gets the new IMU data.
        /// </summary>
        /// <param name="nConnectionIndex">Index of the connection.</param>
        /// <returns>The IMU data.</returns>
        private MatrixIMUData GetNewIMUData(int nConnectionIndex)
        {
            // Returns null for an invalid index, or before the first IMU sample for that slot.
            if (!IsValidConnectionIndex(nConnectionIndex))
                return null;
            return MatrixIMUSensorData[nConnectionIndex];
        }

        /// <summary>
        /// Sets the new IMU data.
        /// </summary>
        /// <param name="nSensorConnectionIndex">Index of the sensor connection.</param>
        /// <param name="newIMUValues">The new values.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <returns></returns>
        private bool SetNewIMUData(int nSensorConnectionIndex, MatrixIMUData newIMUValues, DateTime timeStamp)
        {
            // Stores the sample and queues the notification without awaiting it. Returns false for
            // an invalid index and stores nothing in that case.
            if (IsValidConnectionIndex(nSensorConnectionIndex))
            {
                MatrixIMUSensorData[nSensorConnectionIndex] = newIMUValues;
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // Application.Current can be null here in some test cases
                    Application.Current?.Dispatcher?.InvokeAsync(() => NotifyForNewIMUData(nSensorConnectionIndex, newIMUValues, timeStamp), DispatcherPriority.Send);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The index is used on CurrentLiveDataTypeFromClient without a range check. An index
        /// outside 0..ConnectionCount-1 throws IndexOutOfRangeException before any handler runs.
        /// </summary>
        protected override async Task NotifyForNewLiveData(int nConnectionIndex, byte[] buffer)
        {
            switch (CurrentLiveDataTypeFromClient[nConnectionIndex])
            {
                case LiveDataType.PRESSURE:
                    await HandleNewLiveSensorValueResult(nConnectionIndex, buffer).ConfigureAwait(false);
                    break;
                default:
                    await NotifyForNewOtherLiveData(nConnectionIndex, buffer).ConfigureAwait(false);
                    break;
            }
        }

        private async Task NotifyForNewOtherLiveData(int nConnectionIndex, byte[] buffer)
        {
            bool bStop = false;

            if (IsValidConnectionIndex(nConnectionIndex))
            {
            }

            await Task.Yield();
        }

        /// <summary>
        /// True only when every slot from 0 to ConnectionCount - 1 has a compatible client and
        /// sensor. With a connection count of 0 the loop does not run and the result is true.
        /// </summary>
        public override bool AreAllCompatibleClientsAndSensorsConnected
        {
            get
            {
                for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                {
                    if (!IsCompatibleClientAndSensorConnected(clientIdx))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True as soon as one slot has a compatible client and sensor. With a connection count of
        /// 0 the result is false.
        /// </summary>
        public override bool IsAtLeastOneDeviceConnected
        {
            get
            {
                for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                {
                    if (IsCompatibleClientAndSensorConnected(clientIdx))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Requires streaming on every slot. A single slot that is not streaming makes the result
        /// false.
        /// </summary>
        public override bool DoAllDevicesListen
        {
            get
            {
                for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                {
                    if (!IsDataStreamingStarted(clientIdx))
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// True at the first slot that is streaming.
        /// </summary>
        public override bool IsAtLeastOneDeviceListen
        {
            get
            {
                for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                {
                    if (IsDataStreamingStarted(clientIdx))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// For each slot in turn, stops the local listener and then sends a stop-stream command.
        /// Results are not checked, so the loop always goes through every slot.
        /// CurrentUSBMasterInfo must be set because its PnPDeviceId addresses each command.
        /// </summary>
        public override async Task AbortStreamingAndListening()
        {
            for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
            {
                StopListeningDataFromClient(clientIdx);
                await WifiCommunication.StopStreamData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx)).ConfigureAwait(false);
            }
        }

        // needed by client proxy
        public async Task<bool> PauseStreamingData()
        {
            // PauseListeningData acts as the gate. If it returns false, no client is contacted and
            // the failure message is reported.
            bool bRes = PauseListeningData();

            string szBaseMessage = SensorCommunicationConstants.TRY_TO_GET_PRESSURE_DATA_STREAMING_PAUSED_MESSAGE;

            try
            {
                if (bRes == true)
                {
                    for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                    {
                        // Slots without a compatible client and sensor are skipped. If every slot
                        // is skipped, bRes keeps the true value from PauseListeningData and
                        // the pause is reported as successful.
                        if (IsCompatibleClientAndSensorConnected(clientIdx))
                        {
                            bRes = false;
                        }
                        else
                        {
                            continue;
                        }

                        // Each compatible client gets a progress message before its stop command
                        // is sent.
                        await NotifyConnectionInfo(clientIdx, szBaseMessage);

                        // bRes now holds the result for this client. The first false ends the
                        // loop, so later clients are not contacted and the overall result is
                        // false.
                        bRes = await WifiCommunication.StopStreamData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx)).ConfigureAwait(false);

                        if(bRes == false)
                        {
                            NotifyConnectionInfo(clientIdx, SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.PRESSURE_DATA_STREAMING_PAUSING_FAILED_MESSAGE);
                            break;
                        }
                    }
                }

                // One summary message for the whole pause. It reports success only when the gate
                // and every stop command sent returned true.
                if(bRes == true)
                {
                    await NotifyConnectionInfo(SensorCommunicationConstants.PRESSURE_DATA_STREAMING_PAUSED_MESSAGE).ConfigureAwait(false);
                }
                else
                {
                    await NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.PRESSURE_DATA_STREAMING_PAUSING_FAILED_MESSAGE).ConfigureAwait(false);
                }

                return bRes;
            }
            catch (Exception exp)
            {
                await NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + "We got an exception while trying to send pause data to client! Reason: " + exp).ConfigureAwait(false);
                return false;
            }
            finally
            {
                // ClearAfterDataCommunication runs on every path, including after a failed
                // PauseListeningData or an exception.
                ClearAfterDataCommunication();
            }
        }

        /// <summary>
        /// Same flow as the parameterless overload, except that every slot up to ConnectionCount
        /// gets the stop command whether or not a compatible client is there. With a connection
        /// count of 0, the result is simply that of PauseListeningData.
        /// </summary>
        public override async Task<bool> PauseStreamingData(FTDI_USBDeviceInfo device = null)
        {
            bool bRes = PauseListeningData();

            string szBaseMessage = SensorCommunicationConstants.TRY_TO_GET_PRESSURE_DATA_STREAMING_PAUSED_MESSAGE;

            try
            {
                if (bRes == true)
                {
                    for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                    {
                        bRes = false;

                        await NotifyConnectionInfo(clientIdx, szBaseMessage).ConfigureAwait(false);

                        bRes = await WifiCommunication.StopStreamData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx)).ConfigureAwait(false);

                        if(bRes == false)
                        {
                            NotifyConnectionInfo(clientIdx, SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.PRESSURE_DATA_STREAMING_PAUSING_FAILED_MESSAGE);
                            break;
                        }
                    }
                }

                if(bRes == true)
                {
                    await NotifyConnectionInfo(SensorCommunicationConstants.PRESSURE_DATA_STREAMING_PAUSED_MESSAGE).ConfigureAwait(false);
                }
                else
                {
                    NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.PRESSURE_DATA_STREAMING_PAUSING_FAILED_MESSAGE);
                }

                return bRes;
            }
            catch (Exception exp)
            {
                await NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + "We got an exception while trying to send pause data to client! Reason: " + exp).ConfigureAwait(false);
                return false;
            }
            finally
            {
                ClearAfterDataCommunication();
            }
        }

        public override async Task<bool> StopStreamingBeforeCommunicate(FTDI_USBDeviceInfo device)
        {
            // StopListeningData is used as the gate here, so ClearAfterDataCommunication in the
            // finally block leaves the listener stopped.
            bool bRes = StopListeningData();

            string szBaseMessage = SensorCommunicationConstants.TRY_TO_GET_PRESSURE_DATA_STREAMING_STOPPED_MESSAGE;

            try
            {
                if (bRes == true)
                {
                    for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                    {
                        bRes = false;

                        await NotifyConnectionInfo(clientIdx, szBaseMessage).ConfigureAwait(false);

                        // The first client whose stop-stream command fails ends the loop and makes
                        // the whole call return false.
                        bRes = await WifiCommunication.StopStreamData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx)).ConfigureAwait(false);

                        if (bRes == false)
                        {
                            await NotifyConnectionInfo(clientIdx, SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.PRESSURE_DATA_STREAMING_STOPPING_FAILED_MESSAGE);
                            break;
                        }
                    }
                }

                if(bRes == true)
                {
                    NotifyConnectionInfo(SensorCommunicationConstants.PRESSURE_DATA_STREAMING_STOPPED_MESSAGE);
                }
                else
                {
                    NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.PRESSURE_DATA_STREAMING_STOPPING_FAILED_MESSAGE);
                }

                return bRes;
            }
            catch (Exception exp)
            {
                await NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + "We got an exception while trying to send stop data streming to clients! Reason: " + exp).ConfigureAwait(false);
                return false;
            }
            finally
            {
                ClearAfterDataCommunication();
            }
        }

        /// <summary>
        /// Same gate, loop and finally steps as StopStreamingBeforeCommunicate, but each client is
        /// sent a stop command for recording to flash storage, and the recording messages are
        /// reported.
        /// </summary>
        public override async Task<bool> StopRecordsBeforeCommunicate(FTDI_USBDeviceInfo device)
        {
            bool bRes = StopListeningData();

            string szBaseMessage = SensorCommunicationConstants.TRY_TO_GET_RECORDING_DATA_STREAMING_STOPPED_MESSAGE;

            try
            {
                if (bRes == true)
                {
                    for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                    {
                        bRes = false;

                        await NotifyConnectionInfo(clientIdx, szBaseMessage).ConfigureAwait(false);

                        // The first client that fails to stop recording ends the loop. Clients
                        // after it keep their recording state.
                        bRes = await WifiCommunication.StopRecord2Flashstorage(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx)).ConfigureAwait(false);

                        if (bRes == false)
                        {
                            await NotifyConnectionInfo(clientIdx, SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.RECORDING_DATA_STREAMING_STOPPING_FAILED_MESSAGE);
                            break;
                        }
                    }
                }

                if(bRes == true)
                {
                    NotifyConnectionInfo(SensorCommunicationConstants.RECORDING_DATA_STREAMING_STOPPED_MESSAGE);
                }
                else
                {
                    NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + SensorCommunicationConstants.RECORDING_DATA_STREAMING_STOPPING_FAILED_MESSAGE);
                }

                return bRes;
            }
            catch (Exception exp)
            {
                await NotifyConnectionInfo(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX + "We got an exception while trying to send stop recording to clients! Reason: " + exp).ConfigureAwait(false);
                return false;
            }
            finally
            {
                ClearAfterDataCommunication();
            }
        }

        // SlimVi Core Functions
        public bool StartDataReading()
        {
            Logger.LogDebug("StartDataReading() started...");

            // The result is read right after starting. It is true only if at least one slot
            // already reports started streaming at that moment.
            StartSensorDataReading();

            return IsAtLeastOneDeviceListen;
        }

        public async Task<bool> StopDataReading()
        {
            Logger.LogDebug("StopDataReading() started...");

            // PauseStreamingData ends in ClearAfterDataCommunication, which turns listening back
            // on. The StopListeningData call on the next line sets the listener to stopped again.
            bool bRes = await PauseStreamingData().ConfigureAwait(false);
            StopListeningData();
            // Every slot is told its live stream ended, using the pause result as the success
            // flag. This happens even for slots that had no compatible client.
            for (int clientIdx = 0; clientIdx < ConnectionCount; clientIdx++)
                await NotifyForEndStreamLiveData(clientIdx, bRes).ConfigureAwait(false);

            return bRes;
        }

        /// <summary>
        /// Counterpart of PauseListeningData: a paused listener listens again, a stopped one stays stopped.
        /// </summary>
        private void ClearAfterDataCommunication()
        {
            if (!ShallStopListeningData)
                ShallListeningData = true;
        }
        #region invOverride

        /// <summary>
        /// Every slot gets the same name, MatrixBaseConstants.SensorDeviceDescription.
        /// </summary>
        public override void Init()
        {
            for (int c = 0; c < (int)this.ConnectionCount; c++)
            {
                this.SetClientName(c, MatrixBaseConstants.SensorDeviceDescription);
            }
        }
        public override void RemoveEventHandler()
        {
            base.RemoveEventHandler();
            // custom:
            if (IsNotifyForNewPressureDataSubscribed)
            {
                Delegate[] clientList = OnNewPressureData.GetInvocationList();
                // Delegate.RemoveAll removes from the source every occurrence of the given list.
                // Passing the event as both arguments therefore leaves null, which removes all
                // pressure subscribers at once. IMU subscribers are not removed here.
                OnNewPressureData = (NotifyNewPressureData)Delegate.RemoveAll(OnNewPressureData, OnNewPressureData);
            }
        }
        public override async Task<bool> ConnectCurrentDeviceSet(bool bIgnoreCurrentState = true)
        {
			bool bRes = false;

            // When bIgnoreCurrentState is false, a manager that is not DISCONNECTED returns false
            // and leaves its state unchanged.
            if (bIgnoreCurrentState || ConnectionState == SlimConnectionState.DISCONNECTED)
            {
                NotifyClientStateChanged(SlimConnectionState.CONNECTING);
                if (CurrentConnectedDeviceSet != null)
                {
                    // Reconnects once and then checks every slot. Only when every compatible
                    // client and sensor is present does a second reconnect run and the state
                    // become CONNECTED.
                    await ReconnectCurrentDeviceSet(bIgnoreCurrentState);

                    bRes = AreAllCompatibleClientsAndSensorsConnected;

                    if (bRes)
                    {
                        await ReconnectCurrentDeviceSet(bIgnoreCurrentState);

                        NotifyClientStateChanged(SlimConnectionState.CONNECTED);
                    }
                    else
                    {
                        NotifyClientStateChanged(SlimConnectionState.DISCONNECTED);
                    }
                }
            }
            return await Task.FromResult(bRes).ConfigureAwait(false);
        }

        public override bool DisconnectCurrentDeviceSet()
        {
            // DISCONNECTED is published whatever DisconnectSharedDevice returns.
            bool bRes = DisconnectSharedDevice();
            NotifyClientStateChanged(SlimConnectionState.DISCONNECTED);
            return bRes;
        }

        /// <summary>
        /// Connection state of the current device set.
        /// </summary>
        public SlimConnectionState ConnectionState { get; private set; } = SlimConnectionState.DISCONNECTED;

        /// <summary>
        /// Sets the connection state of the current device set and tells the bindings.
        /// </summary>
        private void NotifyClientStateChanged(SlimConnectionState newState)
        {
            // The state is written before the change is raised, so handlers that read
            // ConnectionState see the new value.
            ConnectionState = newState;
            NotifyPropertyChanged(nameof(ConnectionState));
        }

        /// <summary>
        /// Kind of live data each client sends.
        /// </summary>
        private LiveDataType[] CurrentLiveDataTypeFromClient;

        /// <summary>
        /// Reports a connection info or error message of one client.
        /// </summary>
        private Task NotifyConnectionInfo(int clientIdx, string message)
        {
            // Prefixes the message with the client index. For example, index 2 gives "Client 2: "
            // followed by the message.
            return NotifyConnectionInfo($"Client {clientIdx}: {message}");
        }

        /// <summary>
        /// Reports a connection info or error message.
        /// </summary>
        private Task NotifyConnectionInfo(string message)
        {
            // Messages starting with the error prefix go to the error log and all others to the
            // info log. Logging happens before the return, so the returned task is already
            // complete.
            if (message.StartsWith(SensorCommunicationConstants.CONNECTION_INFO_AND_ERROR_PREFIX))
                Logger.LogError(message);
            else
                Logger.LogInfo(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Current state per device type, kept by SetCurrentState.
        /// </summary>
        private readonly Dictionary<DeviceType, SensorState> _currentStates = new Dictionary<DeviceType, SensorState>();

        public override bool SetCurrentState(DeviceType devType, SensorState newState)
        {
            // Locked because state can be set and read from different threads. A second call for
            // the same device type overwrites the first.
            lock (_currentStates)
            {
                _currentStates[devType] = newState;
            }
            return true;
        }

        public override SensorState GetCurrentState(DeviceType devType)
        {
            lock (_currentStates)
            {
                // Returns SensorState.Unknown for a device type that was never set or was removed
                // on disconnect.
                return _currentStates.TryGetValue(devType, out SensorState state) ? state : SensorState.Unknown;
            }
        }

        /// <summary>
        /// Writes Unknown through SetCurrentState, so a reconnected device does not keep its last
        /// state.
        /// </summary>
        public override ReturnOpenUSB ProcessDeviceAfterConnected(DeviceType devType)
        {
            // A newly connected device starts in the unknown state.
            SetCurrentState(devType, SensorState.Unknown);
            Logger.LogDebug($"ProcessDeviceAfterConnected({devType})");
            return ReturnOpenUSB.Unknown;
        }

        public override ReturnOpenUSB ProcessDeviceAfterDisconnected(DeviceType devType)
        {
            // Removing the entry makes GetCurrentState return Unknown for this device type until
            // it is set again.
            lock (_currentStates)
            {
                _currentStates.Remove(devType);
            }
            Logger.LogDebug($"ProcessDeviceAfterDisconnected({devType})");
            return ReturnOpenUSB.Unknown;
        }

        /// <summary>
        /// Every device type is reached through the port of the USB master, so the message is
        /// written through the write delegate bound when that port was opened.
        /// </summary>
        protected override bool WriteMessageTo(byte[] msgToSend, DeviceType devType, bool waitForMsgRespond)
        {
            // Returns false without writing when no write delegate is bound or when there is no
            // message.
            if (WriteToDevice == null || msgToSend == null)
                return false;

            uint bytesWritten = 0;
            // A partial write counts as a failure. For example, 6 of 10 bytes written logs the
            // counts and returns false.
            if (!WriteToDevice(msgToSend, ref bytesWritten) || bytesWritten != msgToSend.Length)
            {
                Logger.LogError($"WriteMessageTo({devType}) failed, {bytesWritten} of {msgToSend.Length} bytes written!");
                return false;
            }

            // Wait until the output buffer of the port is empty, i.e. the message is transferred.
            if (waitForMsgRespond && GetBufferSizeForWrite != null)
            {
                uint bytesToWrite = 0;
                // Polls about once per millisecond and blocks the calling thread. The loop ends
                // when the buffer query fails or reports 0 bytes left to write.
                while (GetBufferSizeForWrite(ref bytesToWrite) && bytesToWrite > 0)
                    System.Threading.Thread.Sleep(1);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Without a device set, the address is index + 1. For example, client index 0 gets address
        /// 1 and index 3 gets address 4.
        /// </summary>
        public override ushort ClientAddressFromIndex(int clientIndex)
        {
            if (HasCurrentConnectedDeviceSet)
            {
                return CurrentConnectedDeviceSet.GetClientAdress(clientIndex);
            }
            else // create a default one based on the count of potential devices per device set
                return (ushort)(clientIndex + 1);
        }

        /// <summary>
        /// Inverse of ClientAddressFromIndex. It first searches the device set's addresses, and
        /// when none match or there is no set it falls back to address - 1. For example, address 4
        /// gives index 3, and address 0 gives -1.
        /// </summary>
        public override int ClientIndexFromAddress(ushort clientAddress)
        {
            if (HasCurrentConnectedDeviceSet)
            {
                for (int i = 0; i < CurrentConnectedDeviceSet.SensorConnectionCount; i++)
                {
                    if (clientAddress == CurrentConnectedDeviceSet.GetClientAdress(i))
                        return i;
                }
            }
            return clientAddress - 1; // create a default one based on the count of potential devices per device set
        }

        /// <summary>
        /// Returns false for an invalid index. With a device set, the set decides; otherwise both
        /// compatibility arrays of the Wifi communication must be true for that slot.
        /// </summary>
        public override bool IsCompatibleClientAndSensorConnected(int clientIdx)
        {
            if (!IsValidConnectionIndex(clientIdx))
                return false;

            bool result = false;
            if (CurrentConnectedDeviceSet != null)
            {
                result = CurrentConnectedDeviceSet.IsClientAndSensorCurrentlyPluggedAndCompatible(clientIdx);
            }
            else
            {
                result = WifiCommunication.CompatibleClients[clientIdx] && WifiCommunication.CompatibleSensors[clientIdx];
            }
            return result;
        }
    }
}

/*
 * Declares the connection manager that owns the shared FTDI USB device, meaning its port handle,
 * two FT4222 handles and its GPIO and SPI interfaces, and the clients and sensors reached through
 * it. It covers device discovery and selection, master and client-sensor handshakes, listening for
 * live, record and firmware-update data, file listing, transfer and download, and firmware update.
 * It also offers many per-connection state queries. Work is cancelled through several exposed
 * CancellationTokenSources, and progress and state changes reach subscribers through events.
 * Clients are named both by integer index and by 16-bit address, and methods convert between the
 * two.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TT_FTD2XX_NET;
using VisuPress;
using VisuPress.DataTransfer;

namespace FtdiCommunication
{
    internal interface IConnectionManagerFtdiBase
    {
        bool AreAllCompatibleClientsAndSensorsConnected { get; }

        CancellationTokenSource CancelAllOperationToken { get; set; }

        /// <summary>
        /// Endianness is exposed both as an Endianess value and as the settable
        /// CommunicationIsBigEndian flag.
        /// </summary>
        Endianess CommunicationEndianess { get; }

        bool CommunicationIsBigEndian { get; set; }

        uint ConnectionCount { get; }

        /// <summary>
        /// Current and default settings are kept as separate settable pairs for the FT4222 path and
        /// for the serial port.
        /// </summary>
        FT4222Settings CurrentFT4222Settings { get; set; }

        PortSettings CurrentPortSettings { get; set; }

        int CurrentUpdateOperationIndex { get; }

        FTDI_USBDeviceInfo CurrentUSBMasterInfo { get; set; }

        Guid DatasetId { get; set; }

        FT4222Settings DefaultFT4222Settings { get; set; }

        PortSettings DefaultPortSettings { get; set; }

        bool DoAllDevicesListen { get; }

        /// <summary>
        /// Each element is a list of (uint, ushort) pairs, the type DoFileTransfer takes for its
        /// specific file parts; it matches the offset and length types of GetFileTransferData.
        /// </summary>
        List<KeyValuePair<uint, ushort>>[] ExpectedFileParts { get; set; }

        /// <summary>
        /// Expected lengths and ReadCountRecordDataByteLength are both long arrays, which allows
        /// counts beyond 2 GB.
        /// </summary>
        long[] ExpectedOverallRecordDataByteLength { get; set; }

        byte[][] ExpectedRecordData { get; set; }
        /// <summary>
        /// The progress handler is optional and defaults to null.
        /// </summary>
        Task<byte[]> DownloadFile(ushort devAddr, string filePath, NotifyProgressFileTransferData progressEventHandler = null);

        Task<bool> DeleteFile(ushort devAddr, string filePath);

        Task<int> GetNumberOfFiles(ushort devAddr, string path);

        Task<string> GetFilenameByIndex(ushort devAddr, string path, int fileIndex);

        Task<int> GetNumberOfDirectories(ushort devAddr, string path);

        Task<string> GetDirectoryNameByIndex(ushort devAddr, string path, int dirIndex);

        void InitDeviceConnectionTopology(bool resetDescription = true);

        void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl);

        /// <summary>
        /// Unlike the parameterless version in the communication base, this one takes a token and
        /// optional callbacks for client and sensor handshake states.
        /// </summary>
        Task<bool> HandleClientSensorHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackClientHandshakeState = null, NotifyNewHandshakeState callbackSensorHandshakeState = null);

        /// <summary>
        /// Returns a count-like int rather than a bool, unlike the client-sensor handshake.
        /// </summary>
        Task<int> HandleMasterHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackMasterHandshakeState = null);

        bool HasCurrentConnectedDeviceSet { get; }

        bool IsAtLeastOneClientLiveStreaming { get; }

        bool IsAtLeastOneClientRecordStreaming { get; }

        bool IsAtLeastOneConnectionDisturbed { get; }

        bool IsAtLeastOneDeviceConnected { get; }

        bool IsAtLeastOneDeviceListen { get; }

        /// <summary>
        /// These Is...Subscribed flags let a caller check whether an event has handlers before it
        /// relies on notifications.
        /// </summary>
        bool IsNotifyNewHandshakeStateSubscribed { get; }
        bool IsNotifyNewHandshakeInfoSubscribed { get; }

        bool IsNotifyDisturbedCommunicationSubscribed { get; }

        bool IsNotifyEndStreamLiveDataSubscribed { get; }

        bool IsNotifyNewConnectionStateInfoSubscribed { get; }

        bool IsReadingStreamDataCanceled { get; set; }

        bool IsListeningForStreamData { get; }

        /// <summary>
        /// Four separate flags describe the shared device's aborting, connecting, disconnecting and
        /// disposed states.
        /// </summary>
        bool IsSharedDeviceAborting { get; }

        bool IsSharedDeviceConnecting { get; }

        bool IsSharedDeviceDisconnecting { get; }

        bool IsSharedDeviceDisposed { get; }

        bool IsListeningForDataCancellationRequested { get; }

        /// <summary>
        /// The listening and download-processing token sources are settable and separate from
        /// CancelAllOperationToken.
        /// </summary>
        CancellationTokenSource ListenToConnectionsCancellationTokenSource { get; set; }

        bool IsProcessDownloadDataCancellationRequested { get; }

        Task<bool> PollSensorValuesFromClients();

        CancellationTokenSource ProcessDownloadDataCancellationTokenSource { get; set; }

        long[] ReadCountRecordDataByteLength { get; set; }

        TT_FTDI SharedDevicePort { get; }

        TT_FTDI SharedFTDIDevice_FT4222_A { get; }

        TT_FTDI SharedFTDIDevice_FT4222_B { get; }

        IFT4222_GPIO SharedFTDIDevice_GPIO { get; }

        IFT4222_SPI SharedFTDIDevice_SPI { get; }

        /// <summary>
        /// Supported firmware lists for client communication, client microcontroller and master
        /// communication, each with a major-version list beside it.
        /// </summary>
        List<string> SupportedFW_Client_Comm { get; }

        List<string> SupportedFW_Client_Comm_MAJOR { get; }

        List<string> SupportedFW_Client_uC { get; }

        List<string> SupportedFW_Client_uC_MAJOR { get; }

        List<string> SupportedFW_Master_Comm { get; }

        List<string> SupportedFW_Master_Comm_MAJOR { get; }

        List<UpdateOperation> UpdateOperations { get; }

        bool UsingStreamingBypass { get; }

        double Version { get; set; }

        bool IsNotifyEventTransactionSubscribed { get; }
        /// <summary>
        /// The subscription check above covers this event.
        /// </summary>
        event NotifyEventTransaction OnEventTransaction;

        event NotifyNewHandshakeState OnNewHandshakeState;

        event HandshakeInfoEventHandler OnHandshakeInfo;

        event NotifyDisturbedCommunication OnDisturbedCommunication;

        event NotifyEndStreamLiveData OnEndStreamLiveData;

        event NotifyNewConnectionStateInfo OnNewConnectionStateInfo;

        /// <summary>
        /// Declared directly here, without the interface inheriting INotifyPropertyChanged.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;

        bool AbortSharedDevice();

        bool AllowListeningDataFromClient(int nConnectionIndex);

        void CancelListening(int nSensorConnectionIndex);

        bool CancelListeningData();

        bool CancelProcessingDownloadData();

        bool CheckForIOError();

        /// <summary>
        /// The buffer-cleaning calls return an int, not a bool.
        /// </summary>
        int CleanInputBuffer();

        int CleanOutputBuffer();

        /// <summary>
        /// Client index, address and string key can be turned into one another; the master and
        /// sensor keys also take a client index.
        /// </summary>
        ushort ClientAddressFromIndex(int clientIndex);

        int ClientIndexFromAddress(ushort clientAddress);

        string ClientKeyFromIndex(int clientIndex);

        /// <summary>
        /// bIgnoreCurrentState defaults to true.
        /// </summary>
        Task<bool> ConnectCurrentDeviceSet(bool bIgnoreCurrentState = true);

        Task<bool> ConnectSharedDevice(string pnpDeviceId);

        bool DisconnectCurrentDeviceSet();

        bool DisconnectSharedDevice();

        void Dispose();

        void DisposeCurrentUSBMaster();

        /// <summary>
        /// The optional parts list defaults to null, and compatibleClientsOnly defaults to true as
        /// in GetSensorProperties.
        /// </summary>
        Task<byte[]> DoFileTransfer(int nSensorConnectionIndex, string strFileName, List<KeyValuePair<uint, ushort>> lstOnlySpecificFilePartsToDownload = null, NotifyProgressFileTransferData progressEventHandler = null, bool compatibleClientsOnly = true);

        /// <summary>
        /// Returns an int and reports state, percent progress and string lookups through three
        /// callbacks.
        /// </summary>
        Task<int> FirmwareUpdate(string updateFilepathName, UpdateStateChanged updateStateChangedCallback, PercentProgressCallback percentProgressCallback, GetPageStringResourceDelegate getStringResouceHandler);

        string GetClientName(int nConnectionIndex);

        string GetFtdiInfo();

        List<FTDI_USBDeviceInfo> GetFTDIUSBDevices(string strIncludeFilterForDevDescription = null);

        FTDI_USBDeviceInfo GetPluggedUSBDevice(string pnpDeviceId);

        /// <summary>
        /// Returns sbyte, and GetSOCI returns byte, the same types as RSSI and SOCI on
        /// ITransaction.
        /// </summary>
        sbyte GetRSSI(int nSensorConnectionIndex);

        StreamingStatus GetShallStreamingState(int nConnectionIndex);

        byte GetSOCI(int nSensorConnectionIndex);

        int[] GetStreamIndexMappingObsolete();

        FTDI_USBDeviceInfo GetUSBDevice(int nSensorConnectionIndex);

        Task<bool> DownloadRecordData(DeviceFileInfo deviceFileInfo, FinishedDownloadRecordData callBackFinishedDownload, NotifyProgressFileTransferData callbackDownloadProgessInfo = null);

        void Init();

        bool IsClientAllowedListeningData(int nConnectionIndex);

        bool IsClientLiveStreaming(int nConnectionIndex);

        bool IsClientRecordStreaming(int nConnectionIndex);

        bool IsCompatibleClientAndSensorConnected(int clientIdx);

        bool IsCompatibleClientConnected(int clientIdx);

        bool IsConnectionDisturbed(int nSensorConnectionIndex);

        /// <summary>
        /// Takes the interruption type, so a change is checked per kind of interruption.
        /// </summary>
        bool IsDisturbedStateChanged(int nSensorConnectionIndex, CommunicationInterruptionType eInterruptionType);

        bool IsReading(int nConnectionIndex);

        bool IsDataStreamingStarted(int clientIdx);

        bool IsSensorClientReadyToStream(int nSensorConnectionIndex);

        bool IsSensorConnected(int nSensorConnectionIndex);

        bool IsSensorListeningCanceled(int nSensorConnectionIndex);

        bool IsSharedCommunicationInterfaceInitialized();

        StreamingStatus IsStreamingStateClient(int nConnectionIndex);

        bool IsUSBDeviceBlocked(int nSensorConnectionIndex);

        bool IsUSBDeviceSet(int nSensorConnectionIndex);

        bool IsValidConnectionIndex(int nConnectionIndex);

        Task<bool> ListenForLiveData();

        Task<bool> ListenForRecordData(int clientIdx, string strRecordFileName = null, NotifyProgressFileTransferData progressEventHandler = null);

        Task<bool> ListenForUpdateTransferMessages(ushort addr, byte[] firmwareImageBinary);

        string MasterKeyFromIndex(int clientIndex);

        bool PauseListeningData();

        void RemoveEventHandler();

        /// <summary>
        /// Generic, so one method can build a per-connection array of any element type from a
        /// single initial value.
        /// </summary>
        T[] ResetArrayForAllConnections<T>(T initialValue);

        void ResetConnectionStateInfos();

        void ResetDeviceSetInfos();

        void ResetStreamIndexMappingObsolete();

        string SensorKeyFromIndex(int clientIndex);

        void SetClientName(int nConnectionIndex, string newSensorDeviceName);

        void SetSupportedFirmwareVersions();

        /// <summary>
        /// The index defaults to -1.
        /// </summary>
        Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int nSensorConnectionIndex = -1);

        bool StartSensorDataReading();

        void StartStreamMappingChanges();

        /// <summary>
        /// pollData defaults to true.
        /// </summary>
        bool Start_ListenSharedSensorConnectionForLiveData(bool pollData = true);

        bool Start_ListenSharedSensorConnectionForUpdateTransfer(ushort addr, byte[] firmwareImageBinary);

        bool StopListeningData();

        bool StopListeningDataFromClient(int nConnectionIndex);

        Task<bool> StopRecordsBeforeCommunicate(FTDI_USBDeviceInfo device);

        Task<bool> PauseStreamingData(FTDI_USBDeviceInfo device);

        /// <summary>
        /// Returns a plain Task with no success value, unlike the other stop methods here.
        /// </summary>
        Task AbortStreamingAndListening();

        /// <summary> Stops streaming live or record data from/for the given device. </summary>
        Task<bool> StopStreamingBeforeCommunicate(FTDI_USBDeviceInfo device);

        void StopStreamMappingChanges();

        /// <summary>
        /// Takes a source index and a target index; SwitchStreamIndexObsolete takes the same pair.
        /// </summary>
        void SwitchConnectionManagerArrays(int indexToSwitch, int mapToIndex);

        void SwitchStreamIndexObsolete(int indexToSwitch, int mapToIndex);

    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;
using Helpers;
using TT_FTD2XX_NET;

namespace FtdiCommunication;

/// <summary>
/// Generelle Klasse, die Abstraktion von FTDI-Geräteverwaltung erlaubt. Es wird zusätzlich der Funktionsumfang des FT4222H berücksichtigt
/// Muss abgeleitet werden, damit sie überhaupt verwendet werden kann. Beispiele: ConnectionManagerFtdi
/// Die Klasse ermöglicht die aktive Suche nach FTDI-Geräten. Das Router-Device ist mit VendorID und ProductId ermittelbar.
/// 
/// Schnittstellenname          Bedeutung
/// PlantaPress master          Master-Device mit USB-Interface
/// PlantaPress client          Client-Device mit USB-Interface
/// 
/// Schnittstellenbeschreibung  Bedeutung
/// PlantaPress master port A   Master-Device mit SPI-Interface
/// PlantaPress master port B   Master-Device mit UART-Interface
/// PlantaPress client port A   Client-Device mit SPI-Interface
/// PlantaPress client port B   Client-Device mit UART-Interface
/// 
/// Die Klasse nutzt PortSettings im Format für serielle Schnittstellen im USB-UART-Modus.
/// Soll eine parallele USB-Kommunikation mit den Routingdevices aufgebaut werden, so müssen die relevanten ZusatzSettings aus FT4222H-Settings verwendet werden:
/// https://ftdichip.com/wp-content/uploads/2020/07/AN_329-User-Guide-for-LibFT4222-1.pdf
/// 
/// Zusätzlich wird die Ausgabe von Tracing-Informationen als System-Debug oder auch als Datei ermöglicht. 
/// </summary>
[System.Runtime.InteropServices.Guid("BC317B32-1A8E-4571-AAB7-ADDACFE31CB2")]
public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
{
    #region Fields

    private bool _isStarted = false;
    private List<Array> _connectionManagerArrays = new List<Array>();
    private AsyncTransactionHandler _asyncTransactionHandler = new AsyncTransactionHandler();
    private bool _blnAlreadyDisposed = false;
    private Guid _datasetId = Guid.Empty;
    private double _version = 1d;
    private uint _connectionCount = 0u;
    private PortSettings _defaultPortSettings = null;
    private FT4222Settings _defaultFT4222Settings = null;
    private CommunicationBase _communication = null;

    // The same prefixes as the element names of ConnectionScreenCtrl ("Client0", ...).
    public static readonly string MASTER_KEY_PREFIX = "Master";
    public static readonly string CLIENT_KEY_PREFIX = "Client";
    public static readonly string SENSOR_KEY_PREFIX = "Sensor";

    private string[] _clientNames = null;
    private int[] _streamIndexMapping = null;
    private volatile bool _isStreamMappingChanging = false;

    protected NotifyNewHandshakeState CallbackMasterHandshakeState = null;
    protected NotifyNewHandshakeState CallbackClientHandshakeState = null;
    protected NotifyNewHandshakeState CallbackSensorHandshakeState = null;

    private sbyte[] _diagnosticEventValues = null;
    private byte[] _currentSaps = null;
    private uint _deviceCounter = 0u;
    private uint _inputBufferSize = 0u;
    private CommunicationInterruptionType[] _communicationInterruptions = null;

    private bool _isPortOpen = false;
    private PortSettings m_SerialPortSettings = null;
    private static FTDI_USBDeviceInfo _currentDevice = null;
    private static TT_FTDI _ftdiDevice = null;
    private static TT_FTDI _ftdiDeviceSecondary = null;
    private FT4222Settings m_FT4222Settings = null;

    private List<string> _supportedMasterFirmwareVersions = new List<string>();
    private List<string> _supportedMasterHardwareVersions = new List<string>();
    private List<string> _supportedClientFirmwareVersions = new List<string>();
    private List<string> _supportedClientHardwareVersions = new List<string>();
    private List<string> _supportedSensorFirmwareVersions = new List<string>();
    private List<string> _supportedSensorHardwareVersions = new List<string>();
    private List<string> _supportedBootloaderVersions = new List<string>();
    private List<string> _supportedProtocolVersions = new List<string>();

    private bool _isMasterConnected = false;
    private bool _isClientConnected = false;
    private bool _isSensorConnected = false;
    private bool _checkFirmwareVersions = true;

    protected Task CheckIOErrorTask = null;

    private CancellationTokenSource _operationCancellationSource = new CancellationTokenSource();
    private volatile bool _isIdle = true;
    private volatile StreamingStatus[] _requestedStreamingStatus = null;
    private volatile StreamingStatus[] _streamingStatus = null;
    private volatile object _streamingLock = new object();
    private volatile bool _canStartStreaming = true;
    private volatile bool _isStreamingActive = false;
    private Task _streamingTask = null;
    private volatile bool _isStreamingPaused = false;
    private volatile bool _isStreamingStopping = false;
    private volatile bool _isListening = false;
    private volatile bool _isListeningStopping = false;
    private bool[] _liveDataReceived = null;
    private bool[] _endOfStreamReceived = null;
    private CancellationTokenSource _streamingCancellationSource;
    private CancellationTokenSource _listeningCancellationSource;
    private bool _isRecordDownloadActive = false;

    private volatile bool _isRecording = false;
    private volatile bool _isRecordStopping = false;
    private volatile bool _isRecordTransferActive = false;
    private volatile bool _isRecordTransferAborted = false;
    private Task _recordTask = null;
    private volatile object _recordLock = new object();
    private volatile bool _canStartRecord = true;
    private bool _isRecordDataPending = false;
    private CancellationTokenSource _recordCancellationSource;
    private DateTime?[] _recordStartTimes = null;
    protected System.IO.Stream StreamRecordRawDataTempFile = null;

    private string[] _recordFileNames = null;
    private byte[][] _recordBuffers = null;
    private List<KeyValuePair<uint, ushort>>[] _recordIndexEntries = null;
    private FlashStorageStatus[] _flashStorageStatus = null;
    private long[] _flashStorageTotalBytes = null;
    private long[] _flashStorageUsedBytes = null;

    private UpdateStateChanged _updateStateChanged = null;
    private VisuPress.PercentProgressCallback _percentProgressCallback = null;
    private GetPageStringResourceDelegate _getPageStringResource = null;
    private string _firmwareUpdateFilePath = "";
    private int _firmwareUpdateProgress = 0;
    protected ManualResetEvent SignalEvent_FirmwareUpdateFinished = new ManualResetEvent(false);
    private List<UpdateOperation> _updateOperations = new List<UpdateOperation>();
    private volatile int _pendingUpdateCount = 0;
    private object _updateLock = new object();

    protected CleanReadBuffer CleanBufferForRead = null;
    protected CleanWriteBuffer CleanBufferForWrite = null;
    protected GetBufferSize GetBufferSizeForRead = null;
    protected ReadBytesFromBuffer ReadFromDevice = null;
    protected GetBufferSize GetBufferSizeForWrite = null;
    protected WriteBytesToBuffer WriteToDevice = null;

    #endregion Fields

    public abstract CancellationTokenSource CancelAllOperationToken { get; set; }
    public abstract void InitDeviceConnectionTopology(bool resetDescription = true);

    /// <summary>
    /// Initialisiert die Instanz der ConnectionProcessControl
    /// Die ConnectionProcessControl wird im ConnectionManager verwendet, muss aber im UI requestiert werden, da die ControlTemplates erst im UI geladen werden können. 
    /// Hier werden alle UI-Ressourcen geladen und die Instanz im ConnectionManager gesetzt.
    /// ConnectionScreenCtrl connScreenCtrl = new ConnectionScreenCtrlPlantaPressUsb(this);
    /// </summary>
    /// <param name="connScreenCtrl">ConnectionScreenCtrlPlantaPressUsb</param>
    /// <returns></returns>
    public abstract void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl);
    public abstract bool ShowConnectionViewForRecordDownload { get; set; }
    public abstract Task<bool> HandleClientSensorHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackClientHandshakeState = null, NotifyNewHandshakeState callbackSensorHandshakeState = null);
    public abstract Task<int> HandleMasterHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackMasterHandshakeState = null);
    public abstract Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int nSensorConnectionIndex = -1);
    public abstract bool IsUSBDeviceSet(int nSensorConnectionIndex);
    public abstract bool IsUSBDeviceBlocked(int nSensorConnectionIndex);
    public abstract FTDI_USBDeviceInfo GetUSBDevice(int nSensorConnectionIndex);
    protected abstract Task NotifyForNewLiveData(int nSensorConnectionIndex, byte[] buffer);
    public abstract Task<bool> DownloadRecordData(DeviceFileInfo deviceFileInfo, FinishedDownloadRecordData callBackFinishedDownload, NotifyProgressFileTransferData callbackDownloadProgessInfo = null);
    public abstract bool AreAllCompatibleClientsAndSensorsConnected { get; }
    public abstract bool IsAtLeastOneDeviceConnected { get; }
    public abstract bool DoAllDevicesListen { get; }
    public abstract bool IsAtLeastOneDeviceListen { get; }
    public abstract Task AbortStreamingAndListening();
    public abstract Task<bool> StopStreamingBeforeCommunicate(FTDI_USBDeviceInfo device);
    public abstract Task<bool> PauseStreamingData(FTDI_USBDeviceInfo device = null);
    public abstract Task<bool> StopRecordsBeforeCommunicate(FTDI_USBDeviceInfo device);
    public abstract bool IsCompatibleClientAndSensorConnected(int clientIdx);
    public abstract bool IsCompatibleClientConnected(int clientIdx);
    public abstract bool HasCurrentConnectedDeviceSet { get; }
    public abstract Task<bool> ConnectCurrentDeviceSet(bool bIgnoreCurrentState = true);
    public abstract bool GetSensorIdentifiersFromSensorProperties(ref Dictionary<ushort, byte[]> sensorProperties, out ushort sensorTypeId, out ushort sensorSubTypeId, out ushort sensorVariantId, out ushort sensorCellCount, out string sensorHWdVersion);
    public abstract bool DisconnectCurrentDeviceSet();
    public abstract void Init();
    public abstract void SetSupportedFirmwareVersions();
    public abstract void ResetDeviceSetInfos();
    public abstract Dictionary<ushort, byte[]>[] FoundClientPropertyDictionaries { get; }
    public abstract Dictionary<ushort, byte[]>[] FoundSensorPropertyDictionaries { get; }
    public abstract Task<byte[]> DownloadFile(ushort devAddr, string filePath, NotifyProgressFileTransferData progressEventHandler = null);
    public abstract Task<bool> DeleteFile(ushort devAddr, string filePath);
    public abstract Task<int> GetNumberOfFiles(ushort devAddr, string path);
    public abstract Task<string> GetFilenameByIndex(ushort devAddr, string path, int fileIndex);
    public abstract Task<int> GetNumberOfDirectories(ushort devAddr, string path);
    public abstract Task<string> GetDirectoryNameByIndex(ushort devAddr, string path, int dirIndex);

    /// <summary>
    /// Alle Arrays, die pro Verbindung synchron getauscht werden
    /// </summary>
    protected List<Array> ConnectionManagerArrays
    {
        get
        {
            return _connectionManagerArrays;
        }
        set
        {
            _connectionManagerArrays = value;
        }
    }

    public ConnectionManagerFtdiBase(uint nConnectionCount) : base()
    {
        // Default ist im PlantaPress Protokoll gemäß der aktuellen Spezifikation BigEndian, die Client-seitige Enumvariable Constants.BaseConstant.LittleEndian
        CommunicationIsBigEndian = VisuPress.CoreTypes.BaseConstants.CommunicationIsBigEndian;
        // Liste der erwarteten Versionen für die Geräte
        SetSupportedFirmwareVersions();

        // Ports- und FT4222-Einstellungen
        _defaultPortSettings = GetDefaultPortsSettings();
        _defaultFT4222Settings = CreateDefaultFT4222Settings();

        // Initial nur Kopien der Default-Einstellungen verwenden ...
        m_SerialPortSettings = new PortSettings(_defaultPortSettings);
        m_FT4222Settings      = new FT4222Settings(_defaultFT4222Settings);

        // Must be set before ResetStreamIndexMappingObsolete and the array allocations below,
        // since both size their arrays from the connection count; with zero every array is empty
        // and every connection index is rejected.
        _connectionCount = nConnectionCount;

        // wird entweder über die init der Felder erzeugt oder am ERstem Aufruf per GetStreamIndexMappingObsolete und Erzeugung
        ResetStreamIndexMappingObsolete();

        _communicationInterruptions  = new CommunicationInterruptionType[_connectionCount];
        _streamingStatus = new StreamingStatus[_connectionCount];
        _requestedStreamingStatus = new StreamingStatus[_connectionCount];
        _clientNames = new string[_connectionCount];
        _currentSaps = new byte[_connectionCount];
        _diagnosticEventValues = new sbyte[_connectionCount];
        
        // Alle synchronisierbaren Arrays
        ConnectionManagerArrays.Add(_communicationInterruptions);
        ConnectionManagerArrays.Add(_streamingStatus);
        ConnectionManagerArrays.Add(_requestedStreamingStatus);
        ConnectionManagerArrays.Add(_clientNames);
        ConnectionManagerArrays.Add(_currentSaps);
        ConnectionManagerArrays.Add(_diagnosticEventValues);
        
        // Runs over ConnectionCount, which is _connectionCount set above, so every per-connection
        // array gets its start value; _clientNames is left null per entry, and GetClientName then
        // returns null for a valid index until SetClientName is called.
        for (int nConnectionId = 0; nConnectionId < ConnectionCount; nConnectionId++)
        {
            _communicationInterruptions[nConnectionId] = CommunicationInterruptionType.NotDisturbed;
            _streamingStatus[nConnectionId] = StreamingStatus.Unknown;
            _requestedStreamingStatus[nConnectionId] = StreamingStatus.Unknown;
            // 255 and 127 are the start values for the current SAP and the diagnostic event per
            // connection, the largest byte and sbyte values; other code may compare against them,
            // so keep them in step if they change.
            _currentSaps[nConnectionId] = 255;
            _diagnosticEventValues[nConnectionId] = 127;
        }

        // Init and SetSupportedFirmwareVersions are abstract and run from the base constructor, so
        // a derived override executes before the derived constructor body and cannot rely on
        // fields that constructor assigns.
        Init();
    } // public ConnectionManagerFtdiBase(uint nConnectionCount)

    ~ConnectionManagerFtdiBase()
    {
        Dispose(false);
    }
    #region Thread synchronisation objects, like the transaction handler or the callbacks

    public AsyncTransactionHandler AsyncTransactionHandler { get => _asyncTransactionHandler; protected set => _asyncTransactionHandler = value; }

    #endregion // Thread synchronisation objects, like the transaction handler or the callbacks

    #region IDisposable members

    public void Dispose()
    {
        Dispose(true);
        // Managed cleanup has already happened here, so the finalizer is suppressed.
        GC.SuppressFinalize(this);
    }
    #region IDisposable members

    protected void Dispose(bool blnDisposing)
    {
        // Releases the event handlers only the first time and only on an explicit Dispose; when
        // the finalizer runs, just the flag is set.
        if (!_blnAlreadyDisposed)
        {
            if (blnDisposing)
            {
                RemoveEventHandler();
            }
        }
        _blnAlreadyDisposed = true;
    }
    #endregion IDisposable members

    #endregion IDisposable members

    #region INotifyPropertyChanged members

    public event PropertyChangedEventHandler PropertyChanged;

    protected internal void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion INotifyPropertyChanged members

    #region Versioning

    /// <summary>
    /// Unique identifier of this configuration dataset.
    /// </summary>
    public Guid DatasetId
    {
        get { return this._datasetId; }
        set
        {
            this._datasetId = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Version of this configuration dataset.
    /// </summary>
    public double Version
    {
        get { return this._version; }
        set
        {
            this._version = value;
            NotifyPropertyChanged();
        }
    }
    #endregion Versioning

    #region Connection infos
    /// <summary>
    /// Liefert eine Arrayinstanz an initialisierten elementen pro Kanal/Verbindung zur√ºck.
    /// </summary>
    /// <typeparam name="T">Anzuzeigender Datentyp pro Array/Record</typeparam>
    /// <param name="initialValue">Zuweisung für das Initialelement einer Array-Zeile</param>
    /// <returns>Array mit Initialisierungsrecord pro Kanal</returns>
    public T[] ResetArrayForAllConnections<T>(T initialValue)
    {
        return Helpers.ArrayHelper.CreateAndInitArray((int)ConnectionCount, initialValue);
    }

    /// <summary>
    /// Liefert dei Anzal erwarteter Sensor-/Client-Interfaces
    /// </summary>
    public uint ConnectionCount
    {
        get
        {
            return _connectionCount;
        }
    }

    /// <summary>
    /// Liefert die Adresse pro Sensorindex/Clientindex laut GUI zurück. Die Adressen sind immer 1-basierend, die Indizes aber immer 0-basierend
    /// </summary>
    /// <param name="clientIndex">Index des Kanals laut GUI beginnend mit 0 </param>
    /// <returns>Laut SAP definierte Adresse des Gerätes anhand des Index</returns>
    public virtual ushort ClientAddressFromIndex(int clientIndex)
    {
        // Addresses start at 1 and indices at 0: index 0 maps to address 1 and index 2 to address
        // 3. A negative index below -1 wraps around in the ushort cast.
        return (ushort)(clientIndex + 1);
    }

    /// <summary>
    /// Invertiert die Funktion oben
    /// </summary>
    /// <param name="clientAddress">Clientadresse des Gerätes laut Spezifikation. Clientadressen beginnen immer mit 1, die Bedienerindize 0</param>
    /// <returns>Bedienerindex anhand der übergebenen Adresse</returns>
    public virtual int ClientIndexFromAddress(ushort clientAddress)
    {
        // Clients beginnen mit 1
        int ci = clientAddress - 1;
        // Falls aber nur eines im System bedient wird, liegt aber möglicherweise ein Master vor, der sei verwechseln lässt. Gibt es nur mehr ein Gerät, wird der Index immer auf 0 gezwungen
        if ((ConnectionCount == 1) && !(ci < ConnectionCount))
        {
            ci = 0;
        }
        return ci;
    }

    public string MasterKeyFromIndex(int clientIndex)
    {
        // Ein Masterdevice wird unabhängig vom Index immer auf den Master-Schlüssel gezwungen
        return MASTER_KEY_PREFIX;
    }

    public string ClientKeyFromIndex(int clientIndex)
    {
        // Example: index 3 gives CLIENT_KEY_PREFIX followed by "3", i.e. "Client3".
        return CLIENT_KEY_PREFIX + clientIndex.ToString();
    }

    public string SensorKeyFromIndex(int clientIndex)
    {
        return SENSOR_KEY_PREFIX + clientIndex.ToString();
    }
    #endregion Connection Infos

    #region Device and Connection Infos
    public PortSettings DefaultPortSettings
    {
        get
        {
            return _defaultPortSettings;
        }
        set
        {
            _defaultPortSettings = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Initialisiert die Ports und die Werte
    /// </summary>
    /// <returns></returns>
    public PortSettings GetDefaultPortsSettings()
    {
        PortSettings zeroPortSettings = new PortSettings()
        {
            BaudRate = 3000000, // 3 MBit/s - laut API-Spec maximal konfigurierbare Baudrate im UART-Mode
            Parity = Parity.None,
            StopBits = StopBits.One,
            DataBits = 8,

            HandshakeMode = Handshake.None,

            // Serielle Timeout-Definitionen

            // Serielle Portimplementierung
            SerialPortWriteTimeoutInMS = 50,
            SerialPortReadTimeoutInMS = 50,

            // Routingdevice caller Implementierung
            WriteAccessTimeoutInMs = 1000,
            ReadAccessTimeoutInMs = 1000
        };

        return zeroPortSettings;
    }

    public FT4222Settings DefaultFT4222Settings
    {
        get
        {
            return _defaultFT4222Settings;
        }
        set
        {
            _defaultFT4222Settings = value;
            NotifyPropertyChanged();
        }
    }

    private static FT4222Settings CreateDefaultFT4222Settings()
    {
        FT4222Settings zeroFT4222Settings = new FT4222Settings();

        // Maximale Taktrate wählen … es gibt ja andere Abhängigkeiten wie die Tastrate und der Sensoren/ClientProtokolllimitierung auf 2 Mbps.
        zeroFT4222Settings.ClockRate = TT_FTDI.FT4222_ClockRate.SYS_CLK_80;

        // wird im SPI-Modus (Slave) nicht verwendet ...
        zeroFT4222Settings.SPI_SlaveProtocol = TT_FTDI.SPI_SlaveProtocol.SPI_SLAVE_NO_ACK;

        zeroFT4222Settings.SPI_ClockStrength = TT_FTDI.SPI_DrivingStrength.DS_12MA;
        zeroFT4222Settings.SPI_IOStrength = TT_FTDI.SPI_DrivingStrength.DS_12MA;
        zeroFT4222Settings.SPI_SSOStrength = TT_FTDI.SPI_DrivingStrength.DS_12MA;

        zeroFT4222Settings.GPIO_Suspendout = false;

        // Kann im FT4222-SPI-Modus nicht verwendet werden ...
        zeroFT4222Settings.GPIO_PinDirections = new TT_FTDI.GPIO_Dir[4];

        zeroFT4222Settings.GPIO_PortForWrite = TT_FTDI.GPIO_Port.GPIO_PORT2;

        // Mit der TransactionIndexInformatioin sollen die Aufrufmuster für FT4222 direkt in den Verbindungseinstellungen mitgegeben werden ... 0 für Usb, 1: Master-FT4222, 2: Sensor-FT4222
        zeroFT4222Settings.SPI_TransactionIndex = 0;

        return zeroFT4222Settings;
    }
    #endregion Device and Connection Infos

    protected CommunicationBase Communication
    {
        get
        {
            return _communication;
        }
        set
        {
            _communication = value;
        }
    }

    #region Access to stream indices

    /// <summary>
    /// Prüft alle nicht öffentlichen Aufrufe
    /// </summary>
    /// <param name="nConnectionIndex"></param>
    /// <returns></returns>                                                                                                                 
    public virtual bool IsValidConnectionIndex(int nConnectionIndex)
    {
        // Int32.MinValue is rejected separately before the general negative check, and no log
        // entry is written for it.
        if (nConnectionIndex == Int32.MinValue)
        {
            return false;
        }

        if (nConnectionIndex < 0)
        {
            return false;
        }

        // Only an index at or above the count is logged as an error; negative indices return false
        // silently.
        if (nConnectionIndex >= _connectionCount)
        {
            VisuPress.Logging.Logger.LogError("Connection invalid! Connection index greater then sensor connection count!");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Liefert den USBClient-Gerätenamen
    /// </summary>
    /// <param name="nConnectionIndex"></param>
    /// <returns></returns>
    public string GetClientName(int nConnectionIndex)
    {
        // Schnittstelle muss gültig sein: index zwischen 0 <= index < ConnectionCount
        if (!IsValidConnectionIndex(nConnectionIndex))
            return "";

        return _clientNames[nConnectionIndex];
    }

    /// <summary>
    /// Setzt den USBClientDevice-Namen dynamisch, damit unterschiedliche Dialoge den Namen benutzen können
    /// </summary>
    /// <param name="newSensorDeviceName"> Geräte-Name des USBClients</param>
    public void SetClientName(int nConnectionIndex, string newSensorDeviceName)
    {
        // Schnittstelle muss gültig sein: index zwischen 0 <= index < ConnectionCount
        if (!IsValidConnectionIndex(nConnectionIndex))
            return;

        _clientNames[nConnectionIndex] = newSensorDeviceName;
    }

    /// <summary>
    /// Liefert dei Array an StreamIndices der Datensätze von SensorData_Data_Main{1.00} und SensorQueues-Arrayobjekte zurück.
    /// </summary>
    /// <returns> Das Array umfasst aktuell 1,2,4 oder 8 Eintr√§ge. Wird momentan nur neu initialisiert } </returns>
    public int[] GetStreamIndexMappingObsolete()
    {
        return _streamIndexMapping;
    }

    public virtual void SwitchStreamIndexObsolete(int indexToSwitch, int mapToIndex)
    {
        // The flag is a plain volatile bool set without a compare, so two threads calling this at
        // once both go ahead; it signals other code to wait and does not exclude a second writer.
        StartStreamMappingChanges();
        // Exchanges two entries of the stream mapping. With equal indices nothing changes; with an
        // index out of range the exception is swallowed and the array stays as it was, because the
        // read fails before any write.
        try
        {
            // Datentypung für den StreamInex vom Song-KanalIndex ändern - evt auch das konvertieren
            int tempIndex = _streamIndexMapping[mapToIndex];
            _streamIndexMapping[mapToIndex] = _streamIndexMapping[indexToSwitch];
            _streamIndexMapping[indexToSwitch] = tempIndex;
        }
        catch (Exception)
        {
        }
        finally
        {
            // Clears the flag even when the swap threw, so readers of IsStreamMappingChanging are
            // not blocked for good.
            StopStreamMappingChanges();
        }
    }

    /// <summary>
    /// Tauscht die Daten anhand der vorgegebenen Array-Indizes. Gibt es die 
    /// angegebenen Elemente nicht, somit keine Aktionen.
    /// </summary>
    /// <param name="indexToSwitch">Erste Index</param>
    /// <param name="mapToIndex">Zweiter Indexversion</param>
    public virtual void SwitchConnectionManagerArrays(int indexToSwitch, int mapToIndex)
    {
        StartStreamMappingChanges();
        try
        {
            // Alle Arrays, die synchron behandelt werden sollen.
            foreach (Array ftdiArray in ConnectionManagerArrays)
            {
                // If one array is shorter than another, the exception stops the loop part way, so
                // arrays earlier in the list are already swapped and later ones are not, and the
                // caller receives no signal.
                SwapArrayElements(ftdiArray, indexToSwitch, mapToIndex);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            StopStreamMappingChanges();
        }
    }

    /// <summary>
    /// Tauscht zwei Elemente eines Arrays
    /// </summary>
    private void SwapArrayElements(Array array, int firstIndex, int secondIndex)
    {
        // Works through Array.GetValue and SetValue, so arrays of any element type can be swapped;
        // value types are boxed on the way. An index outside the array throws here, and the
        // callers swallow that exception.
        object temp = array.GetValue(secondIndex);
        array.SetValue(array.GetValue(firstIndex), secondIndex);
        array.SetValue(temp, firstIndex);
    }

    /// <summary>
    /// Prüft, ob die Stream-Mapping-Parameter aktuell zur Änderung weg zu sperren sind. So dürfn keine 
    /// anderen Umstellungsänderungen (Upload/Download) mehr per Thread triggerbar sein. Siehe auch die restliche
    /// Umstellungsaufrufzeit
    /// </summary>
    protected bool IsStreamMappingChanging
    {
        get
        {
            return _isStreamMappingChanging;
        }
    }

    /// <summary>
    /// Signalisiert, dass die StreamMapping-Änderungen aktuell nicht parallel aufgerufen werden dürfen - begrenzt über die Dauer der Aufrufe (passt auf die 
    /// Zusammenarbeit mit dn bisher ungeschützten schreibbaren Unterklassenfeldern
    /// </summary>
    public void StartStreamMappingChanges()
    {
        _isStreamMappingChanging = true;
    }

    /// <summary>
    /// Wieder freigeben ... Dient ach als Synchronisierung mit den SongDB-Threads und der Connection-Validierung
    /// </summary>
    public void StopStreamMappingChanges()
    {
        _isStreamMappingChanging = false;
    }

    /// <summary>
    /// Setzt das Array _streamIndexMapping[ConnectionCount] anhand der aktuellen min-indizes: n für n Array-Einträge (dabei n \in {1,2,4,8}) - dadurch gehen evt. eingestellte Gerätenamen oder gerätezugeordnete Daten ggf verloren.
    /// Die Elemente in der Liste verwenden die PlantaPressKonstanten aus SongKanalProperies.xsd. Die Methode löscht aktuell noch die Inhalte und 
    /// setzt die Indizes komplett neu.
    /// </summary>
    /// <returns></returns>
    public virtual void ResetStreamIndexMappingObsolete()
    {
        StartStreamMappingChanges();
        try
        {
            // Replaces the array instance rather than filling it in place, so a reference obtained
            // earlier from GetStreamIndexMappingObsolete keeps the old mapping. The mapping is not
            // part of ConnectionManagerArrays, so channel swaps do not touch it.
            _streamIndexMapping = ResetArrayForAllConnections(0);

            for (int nConnectionIdx = 0; nConnectionIdx < ConnectionCount; nConnectionIdx++)
            {
                // Identity mapping: with four connections the result is {0,1,2,3}, and any earlier
                // swaps are lost.
                _streamIndexMapping[nConnectionIdx] = nConnectionIdx;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            StopStreamMappingChanges();
        }
    }
    #endregion // Access to stream indices

    #region FindDeviceInformation

    public string GetFtdiInfo()
    {
        string resultString = "";
        try
        {
            // A fresh TT_FTDI instance is used only to query versions; no device is opened here.
            TT_FTD2XX_NET.TT_FTDI ftdiControl = new TT_FTD2XX_NET.TT_FTDI();

            uint driverVersion = 0;
            FTD2XX_NET.FTDI.FT_STATUS fTD2XXStatus = ftdiControl.GetDriverVersion(ref driverVersion);
            // Each part is appended only on FT_OK, so a failed query leaves its line out, and the
            // result can be an empty string.
            if (fTD2XXStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                resultString += "DriverVersion = " + driverVersion.ToString() + Environment.NewLine;
            }

            uint libraryVersion = 0;
            fTD2XXStatus = ftdiControl.GetLibraryVersion(ref libraryVersion);
            if (fTD2XXStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                resultString += "LibraryVersion = " + libraryVersion.ToString() + Environment.NewLine;
            }

            // Has its own try block so that a missing FT4222 entry point still leaves the driver
            // and library lines already collected in the result.
            try
            {
                // currently (2021-05-31) installed library (f:\data\program files (x86)\ftdi\bin\fttdi_64.dll 
                // returns "Procedure not found" on ftdiControl.FT4222_GetVersion(ref tT_FTDI_FT4222_Version);
                TT_FTD2XX_NET.TT_FTDI.FT4222_Version tT_FTDI_FT4222_Version = new TT_FTD2XX_NET.TT_FTDI.FT4222_Version();
                TT_FTD2XX_NET.TT_FTDI.FT4222_STATUS ft4222Status = ftdiControl.FT4222_GetVersion(ref tT_FTDI_FT4222_Version);
                if (ft4222Status == TT_FTDI.FT4222_STATUS.FT4222_OK)
                {
                    resultString += "FT4222 ChipVersion = " + tT_FTDI_FT4222_Version.chipVersion.ToString() + Environment.NewLine;
                    resultString += "FT4222 DLL Version = " + tT_FTDI_FT4222_Version.dllVersion.ToString() + Environment.NewLine;
                }
                else if (ft4222Status == TT_FTDI.FT4222_STATUS.FT4222_FUNCTION_NOT_SUPPORTED)
                {
                    resultString += "FT4222 ChipVersion = not supported" + Environment.NewLine;
                    resultString += "FT4222 DLL Version = not supported" + Environment.NewLine;

                    VisuPress.Logging.Logger.LogWarn("FT4222 API not supported by currently installed FTDI driver!");
                }
            }
            catch (Exception)
            {
            }
        }
        catch (Exception)
        {
        }

        return resultString;
    }

    #endregion // FindDeviceInformation
} // public partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase

using FtdiCommunication.MatrixSensor.IMU;
using FtdiCommunication.MatrixSensor.Pressure;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using VisuPress.CoreTypes;

namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Interface for the connection topology
    /// </summary>
    public interface IConnectionControl
    {
        /// <summary>
        /// Initializes the current connection topology which is visualized by 
        /// the connection screen. If <code>resetDescription</code> is set to true
        /// then the standard descriptions are also (re)set.
        /// </summary>
        /// <param name="resetDescription">A value indicating if current
        /// descriptions</param> should also be reset.
        void InitDeviceConnectionTopology(bool resetDescription = true);

        /// <summary>
        /// Initializes a callback from communication dll to control progress of connection
        /// </summary>
        /// <param name="connScreenCtrl">the callback</param>
        void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl);
    }

    /// <summary>
    /// Interface for connection handling (establish connection to device)
    /// </summary>
    public interface IConnectionHandling
    {
        /// <summary>
        /// Gets a value indicating if the <see cref="OnDisturbedCommunication"/>
        /// notify event is subscribed.
        /// </summary>
        bool IsNotifyDisturbedCommunicationSubscribed { get; }

        /// <summary>
        /// Notifies a disturbed communication state. This is used during a Record
        /// session to react on such disturbances. To react on such connection problems
        /// the library itslef tries to reconnect automatically.
        /// </summary>
        event NotifyDisturbedCommunication OnDisturbedCommunication;

        /// <summary>
        /// Gets a value indicating if at least one connection is disturbed.
        /// This is used during a Record session to react on such disturbances.
        /// To react on such connection problems the library itslef tries to
        /// reconnect automatically.
        /// </summary>
        bool IsAtLeastOneConnectionDisturbed { get; }

        /// <summary>
        /// Gets a value indicating if a certain connection is disturbed. This is used during a Record session to react on such disturbances.
        /// To react on such connection problems the library itslef tries to
        /// reconnect automatically.
        /// </summary>
        /// <param name="clientIdx">The client/sensor connection index.</param>
        /// <returns>A value indicating if the given connection is disturbed.</returns>
        bool IsConnectionDisturbed(int clientIdx);

        /// <summary>
        /// Gets a value indicating if the disturbance state of a certain connection has been changed.
        /// This is used during a Record session to react on such disturbances.
        /// To react on such connection problems the library itslef tries to
        /// reconnect automatically.
        /// </summary>
        /// <param name="clientIdx">The client/sensor connection index.</param>
        /// <param name="eInterruptionType">The interruption type.</param>
        /// <returns></returns>
        bool IsDisturbedStateChanged(int clientIdx, CommunicationInterruptionType eInterruptionType);

        /// <summary>
        /// Gets the current connected matrix device set.
        /// </summary>
        MatrixDeviceSetInfo CurrentConnectedDeviceSet { get; }

        /// <summary>
        /// Gets a value indicating if a device set is current connected.
        /// </summary>
        bool HasCurrentConnectedDeviceSet { get; }

        /// <summary>
        /// Connects the current device set. This connects the current master
        /// in the device set to the current master. This also connects the client
        /// and sensors in this set.
        /// </summary>
        /// <param name="bIgnoreCurrentState">Optional flag which indicates if the 
        /// current connect state should be ignore. This means if a current
        /// connected device set is existed. Defaults to true.</param>
        /// <returns>A task which contains the connection result.</returns>
        Task<bool> ConnectCurrentDeviceSet(bool bIgnoreCurrentState = true);

        /// <summary>
        /// Gets a value indicating if all of the connected clients and sensors
        /// are also compatible. This must be true to receive pressure data.
        /// </summary>
        bool AreAllCompatibleClientsAndSensorsConnected { get; }

        /// <summary>
        /// Gets a value indicating if all of the connected clients are compatible.
        /// This must be true to receive IMU data.
        /// </summary>
        bool AreAllCompatibleClientsConnected { get; }

        /// <summary>
        /// Gets a value indicating if the handshake events are subscribed
        /// for a client.
        /// </summary>
        /// <param name="devAddr">The client device address.</param>
        /// <returns>A value indicating if the handshake events are subscribed
        /// for a the client.</returns>
        bool AreHandshakeEventsSubscribed(ushort devAddr);

        /// <summary>
        /// Gets a value indicating if a client and a sensor are required to get a fully
        /// compatible connection. The sensor on the client must be also compatibl to the client.
        /// </summary>
        /// <param name="clientIdx">The client/sensor index.</param>
        /// <returns>A value indicating if client an sensor are compatible.</returns>
        bool IsCompatibleClientAndSensorConnected(int clientIdx);

        /// <summary>
        /// Gets a value indicating if the client itslef is compatible to the master device
        /// over the complete connection. But if a sensor is also connected to the client 
        /// it must be not compatible to the client.
        /// </summary>
        /// <param name="clientIdx">The client/sensor index.</param>
        /// <returns>A value indicating if the client itslef is compatible to the master.</returns>
        bool IsCompatibleClientConnected(int clientIdx);

        /// <summary>
        /// Gets the <see cref="IConnectionControl"/> interface.
        /// </summary>
        IConnectionControl ConnectionControl { get; }

        /// <summary>
        /// Gets the <see cref="IMasterConnection"/> interface.
        /// </summary>
        IMasterConnection Master { get; }

        /// <summary>
        /// Gets the <see cref="IClientSetConfigurations"/> interface.
        /// </summary>
        IClientSetConfigurations ClientSets { get; }

        /// <summary>
        /// Gets the <see cref="IClientConnection"/> interface.
        /// </summary>
        IClientConnection Clients { get; }

        /// <summary>
        /// Gets the <see cref="ISensorConnection"/> interface.
        /// </summary>
        ISensorConnection Sensors { get; }

        /// <summary>
        /// Cancels all current connection operations. This is useful to cancel
        /// current connect operations if these are hanging for any reasons. If 
        /// no operations are running then this method does nothing.
        /// </summary>
        /// <returns>A flag indicating if one ore more operations have been cancelled or if
        /// no operations were running currently.</returns>
        bool CancelConnectionOperations();
    }

    /// <summary>
    /// Interface for the session handling of connected device sets
    /// </summary>
    /// <typeparam name="TMatrixDeviceSetInfo">The type of the device set info.</typeparam>
    public interface IConnectionSession<TMatrixDeviceSetInfo> where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        /// <summary>
        /// Gets a value indicating if a session with the given identifier exists.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <returns>True if the session exists; otherwise false.</returns>
        bool ExistSession(string sessionId);

        /// <summary>
        /// Removes a session.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <returns>The result of removing.</returns>
        Task<bool> RemoveSession(string sessionId);

        /// <summary>
        /// Sets a session as active.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="sessionLabel">The session label.</param>
        /// <param name="sessionColor">The optional session color.</param>
        /// <returns>The result of activating.</returns>
        Task<bool> SetSessionActive(string sessionId, string sessionLabel = "", System.Windows.Media.Color? sessionColor = null);

        /// <summary>
        /// Gets the active session.
        /// </summary>
        /// <returns>The container of the active session.</returns>
        Task<SessionInfoCommunicationContainer> GetActiveSession();

        /// <summary>
        /// Gets a session by its identifier.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <returns>The session info.</returns>
        SessionInfo<TMatrixDeviceSetInfo> GetSession(string sessionId);

        /// <summary>
        /// Gets the identifier of the current active session.
        /// </summary>
        string CurrentActiveSessionId { get; }

        /// <summary>
        /// Gets the label of the current active session.
        /// </summary>
        string CurrentActiveSessionLabel { get; }

        /// <summary>
        /// Gets the color of the current active session.
        /// </summary>
        System.Windows.Media.Color CurrentActiveSessionColor { get; }

        /// <summary>
        /// Gets the color brush of the current active session.
        /// </summary>
        System.Windows.Media.SolidColorBrush CurrentActiveSessionColorBrush { get; }

        /// <summary>
        /// Gets the index of the current active session.
        /// </summary>
        int CurrentActiveSessionIndex { get; }
    }

    /// <summary>
    /// Interface for the device setup
    /// </summary>
    public interface IDeviceSetup
    {
        /// <summary>
        /// The endianess
        /// </summary>
        VisuPress.DataTransfer.Endianess CommunicationEndianess { get; }

        /// <summary>
        /// Gets a value indicating if the current communication endianess 
        /// is big endian.
        /// </summary>
        bool CommunicationIsBigEndian { get; }

        /// <summary>
        /// Gets the info about updates
        /// </summary>
        IDeviceUpdate Update { get; }

        /// <summary>
        /// Gets the properties of the master
        /// </summary>
        IMasterSetup Master { get; }

        /// <summary>
        /// Gets the properties of the clients
        /// </summary>
        IClientSetup Clients { get; }

        /// <summary>
        /// Gets the properties of the sensors
        /// </summary>
        ISensorSetup Sensors { get; }
    }

    /// <summary>
    /// Interface for master connection handling
    /// </summary>
    public interface IMasterConnection
    {
        /// <summary>
        /// Ft4222 settings
        /// </summary>
        FT4222Settings CurrentFT4222Settings { get; set; }

        /// <summary>
        /// Gets or sets the ft port settings.
        /// </summary>
        PortSettings CurrentPortSettings { get; set; }

        /// <summary>
        /// Dispose current USB master
        /// </summary>
        void DisposeCurrentUSBMaster();

        /// <summary>
        /// Gets or sets the current FTD2XX master device.
        /// </summary>
        FTDI_USBDeviceInfo CurrentUSBMasterInfo { get; set; }

        /// <summary>
        /// Gets a value indicating if the current selected USB Master is blocked
        /// </summary>
        bool IsCurrentUSBMasterBlocked { get; }

        /// <summary>
        /// Gets a value indicating it a current master device is set.
        /// </summary>
        bool IsCurrentUSBMasterSet { get; }

        /// <summary>
        /// Sets the current USB master.
        /// </summary>
        /// <param name="device">device which should be set as current</param>
        /// <returns>The property was sucefull set or not.</returns>
        Task<bool> SetCurrentUSBMaster(FTDI_USBDeviceInfo device);

        /// <summary>
        /// Get all FTDI USB Devices
        /// </summary>
        /// <param name="strIncludeFilter">string to show only devices with this in device info</param>
        /// <returns>list of FTDI USB Devices</returns>
        System.Collections.Generic.List<FTDI_USBDeviceInfo> GetFTDIUSBDevices(string strIncludeFilter = null);

        /// <summary>
        /// Gets the plugged USB Device with the selected PnP id.
        /// </summary>
        /// <param name="strPnPDeviceId">PnP device id</param>
        /// <returns>Returns the USB device if it exists with the PnP id or else null.</returns>
        FTDI_USBDeviceInfo GetPluggedUSBDevice(string strPnPDeviceId);

        /// <summary>
        /// Handles the handshake. Admin of device. It's a cyclic call.
        /// </summary>
        /// <param name="cancellationToken">used to cancel handshake</param>
        /// <param name="callbackMasterHandshakeState">reports states of handshake</param> with device
        /// <returns>Connection result of handshake.</returns>
        Task<int> HandleMasterHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackMasterHandshakeState = null);

        /// <summary>
        /// Sets a flag which indicates if the handshake operations should be paused.
        /// This is useful if a operation which is not executed in the handshake
        /// cycle should be executed (i.e. updating).
        /// </summary>
        /// <param name="isBusy">A flag which indicates that the handshake operations 
        /// should be paused.</param>
        /// <returns>A value that represents the state after executed calling this method.
        /// True if handshake operations can be still executed. False if the handshake operations 
        /// are not paused.</returns>
        bool SetHandshakeOperationsPauseState(bool isBusy, int timeoutTimeForHandshakeOperationIsPausedInMs = 1000);

        /// <summary>
        /// Gets the pause state of the handshake operations.
        /// </summary>
        /// <param name="externalSetStateOnly">If true, considers only a state set from the client, even if the handshake operation
        /// is currently paused internally.</param>
        /// <returns>A value that represents the whether the handshake operations are paused or not.
        /// True if handshake operations can be still executed. False if the handshake operations 
        /// are paused.</returns>
        bool GetHandshakeOperationsPauseState(bool externalSetStateOnly = true);

        /// <summary>
        /// Subscribes the to requested events.
        /// </summary>
        /// <param name="arrEventsToSubscribe">list of evend ids to subscribe</param>
        /// <returns>
        /// array of subscribed event ids
        /// </returns>
        Task<ushort[]> SubscribeEvents(ushort[] arrEventsToSubscribe);

        /// <summary>
        /// Unsubscribes the to requested events.
        /// </summary>
        /// <param name="arrEventsToUnsubscribe">list of evend ids to unsubscribe</param>
        /// <returns>
        /// array of unsubscribed event ids
        /// </returns>
        Task<ushort[]> UnubscribeEvents(ushort[] arrEventsToUnsubscribe);

        /// <summary>
        /// Checks the master device storage.
        /// </summary>
        /// <param name="requestedEvents">The event filter which define the input value for requested events.</param>
        /// <returns>
        /// array of event ids
        /// </returns>
        Task<ushort[]> GetEvents(EGetEventsFilter requestedEvents);
    }

    /// <summary>
    /// Interface for master properties
    /// </summary>
    public interface IMasterSetup
    {
        /// <summary>
        /// Gets or sets the default Ft4222 settings.
        /// </summary>
        FT4222Settings DefaultFT4222Settings { get; set; }

        /// <summary>
        /// Gets or sets the default port settings.
        /// </summary>
        PortSettings DefaultPortSettings { get; set; }

        /// <summary>
        /// Get Master Device Property.
        /// </summary>
        /// <param name="pnpDeviceId">device id</param>
        /// <param name="propId">property id</param>
        /// <returns>property data or null if failed</returns>
        Task<byte[]> GetMasterDeviceProperty(string pnpDeviceId, ushort propId);

        /// <summary>
        /// Gets all the master device properties as pair of property identifier and data content.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <returns>
        /// All the master device properties as pair of property identifier and data content. Null if failed.
        /// </returns>
        Task<Dictionary<ushort, byte[]>> GetMasterDeviceProperties(string pnpDeviceId);
    }

    /// <summary>
    /// Interface for client connection handling
    /// </summary>
    public interface IClientConnection
    {
        /// <summary>
        /// Gets the client index from a client address.
        /// </summary>
        /// <param name="clientAddress">The client address</param>
        /// <returns>The index of the client. -1 if client not exits or an error occurend</returns>
        int ClientIndexFromAddress(ushort clientAddress);

        /// <summary>
        /// Address of client from given index
        /// </summary>
        /// <param name="clientIndex">index of client</param>
        /// <returns>address of client</returns>
        ushort ClientAddressFromIndex(int clientIndex);

        /// <summary>
        /// Gets the found clients and the according property dictionaries.
        /// </summary>
        Dictionary<ushort, byte[]>[] FoundClientPropertyDictionaries { get; }

        /// <summary>
        /// Handles the hand  shake of client and sensor. The connection to a client can be read 
        /// out over the NotifyConnectionStateInfo event.
        /// </summary>
        /// <param name="cancellationToken">used to cancel handshake</param>
        /// <param name="callbackClientHandshakeState">is called after each state of client itself</param>
        /// <param name="callbackSensorHandshakeState">is called after each state of sensor at client</param>
        /// <returns></returns>
        Task<bool> HandleClientSensorHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackClientHandshakeState = null, NotifyNewHandshakeState callbackSensorHandshakeState = null);

        /// <summary>
        /// Pair a client to master. This allow them to comunicate over the air.
        /// </summary>
        /// <param name="clientIdx">The client index</param>
        /// <param name="clientAddr">The client address</param>
        /// <returns>The result of pairing</returns>
        Task<bool> PairClient(int clientIdx, ushort clientAddr);

        /// <summary>
        /// Pair a client to master. This allow them to comunicate over the air.
        /// </summary>
        /// <param name="clientIdx">The client index</param>
        /// <param name="clientAddr">The client address</param>
        /// <returns>MAC-Adresse of the paired client. Null if paring was not successfull</returns>
        Task<PhysicalAddress> PairClientEx(int clientIdx, ushort clientAddr);

        /// <summary>
        /// Determines whether the connection to a client is currently pairing.
        /// </summary>
        /// <param name="clientAddr">The client adress.</param>
        /// <returns><c>true</c> if the client connection is pairing; otherwise, <c>false</c>.</returns>
        bool IsClientPairing(ushort clientAddr);

        /// <summary>
        /// Determines whether the connection to a client is paired and physically alive and ready to communicate.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="clientAddr">The client adress.</param>
        /// <returns><c>true</c> if the client connection is paired and physically alive and ready to communicate; otherwise, <c>false</c>.</returns>
        Task<bool> IsClientPairedAndPhysicalConnected(string pnpDeviceId, ushort clientAddr);

        /// <summary>
        /// Subscribes the requested events on a client.
        /// </summary>
        /// <param name="devAddr">The client device address</param>
        /// <param name="arrEventsToSubscribe">list of event ids to subscribe</param>
        /// <returns>array of subscribed event ids</returns>
        Task<ushort[]> SubscribeEvents(ushort devAddr, ushort[] arrEventsToSubscribe);

        /// <summary>
        /// Unsubscribes the requested events on a client.
        /// </summary>
        /// <param name="devAddr">The client device address</param>
        /// <param name="arrEventsToUnsubscribe">list of event ids to unsubscribe</param>
        /// <returns>array of unsubscribed event ids</returns>
        Task<ushort[]> UnubscribeEvents(ushort devAddr, ushort[] arrEventsToUnsubscribe);

        /// <summary>
        /// Gets the events of a client.
        /// </summary>
        /// <param name="devAddr">The client device address</param>
        /// <param name="requestedEvents">The event filter which define the input value for requested events.</param>
        /// <returns>array of event ids</returns>
        Task<ushort[]> GetEvents(ushort devAddr, EGetEventsFilter requestedEvents);

        /// <summary>
        /// Resets the initial data array for all connections. Such an array will be initit for each connection.
        /// </summary>
        /// <typeparam name="T">The type of the value</typeparam>
        /// <param name="initialValue">The initial value for all connections</param>
        /// <returns>An array that contains the initital data.</returns>
        T[] ResetArrayForAllConnections<T>(T initialValue);

        /// <summary>
        /// Gets the number of connections.
        /// </summary>
        uint ConnectionCount { get; }

        /// <summary>
        /// Get the SOCI value of the device.
        /// </summary>
        /// <returns>SOCI value of device. 0 if client not exist</returns>
        byte GetSOCI(int clientIdx);

        /// <summary>
        /// Get the RSSI value of the device.
        /// </summary>
        /// <returns>RSSI value of device. 0 if client not exist</returns>
        sbyte GetRSSI(int clientIdx);

        /// <summary>
        /// Reset connection state info
        /// </summary>
        void ResetConnectionStateInfos();

        /// <summary>
        /// Try Connect to a compatibel client with given address.
        /// </summary>
        /// <param name="clientAdress">The client adress</param>
        /// <param name="cancelToken">The cancellation token</param>
        /// <returns>True is connection successful else false</returns>
        Task<bool> TryConnectCompatibleClient(ushort clientAdress, CancellationToken cancelToken);

        /// <summary>
        /// Pauses the master handshake operations.
        /// </summary>
        /// <param name="isBusy">True for pausing | false for starting the opperations again.</param>
        /// <param name="timeoutTimeForHandshakeOperationIsPausedInMs">The timeout time for handshake operation is paused in ms.</param>
        /// <returns>Current handshake state.</returns>
        bool SetHandshakeOperationsPauseState(bool isBusy, int timeoutTimeForHandshakeOperationIsPausedInMs = 1000);

        /// <summary>
        /// Gets the master handshake operations pause state.
        /// </summary>
        /// <param name="externalSetStateOnly">If true, considers only a state set from the client, even if the handshake operation
        /// is currently paused internally.</param>
        /// <returns>Current handshake state.</returns>
        bool GetHandshakeOperationsPauseState(bool externalSetStateOnly = true);

        /// <summary>
        /// set state changed callback 
        /// </summary>
        event NotifyNewConnectionStateInfo OnNewConnectionStateInfo;
    }

    /// <summary>
    /// Interface for client properties
    /// </summary>
    public interface IClientSetup
    {
        /// <summary>
        /// Get Device Property.
        /// </summary>
        /// <param name="pnpDeviceId">device id</param>
        /// <param name="devAddr">device address</param>
        /// <param name="propId">property id</param>
        /// <returns>property data or null if failed</returns>
        Task<byte[]> GetClientDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId);

        /// <summary>
        /// Gets all the client device properties as pair of property identifier and data content.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The dev addr.</param>
        /// <returns>
        /// All the client device properties as pair of property identifier and data content. Null if failed.
        /// </returns>
        Task<Dictionary<ushort, byte[]>> GetClientDeviceProperties(string pnpDeviceId, ushort devAddr);

        /// <summary>
        /// Sets the sd log flag on client.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The dev addr.</param>
        /// <param name="enabledState">if set to <c>true</c> [enabled state].</param>
        /// <returns></returns>
        Task<bool> SetSDLogFlagOnClient(string pnpDeviceId, ushort devAddr, bool enabledState);

        /// <summary>
        /// Gets the sd log flag from client.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The dev addr.</param>
        /// <returns>Sdlog flag on client</returns>
        Task<short> GetSDLogFlagFromClient(string pnpDeviceId, ushort devAddr);
    }

    /// <summary>
    /// Interface for client device set configurations
    /// </summary>
    public interface IClientSetConfigurations
    {
        /// <summary>
        /// Gets the client set configuration.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="deviceSetCfgId">The device set configuration identifier.</param>
        /// <returns></returns>
        Task<DeviceSetConfigCore> GetClientSetCfg(string pnpDeviceId, string deviceSetCfgId);

        /// <summary>
        /// Saves the client set configuration.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devSetCfgToSave">The device set configuration to save.</param>
        /// <returns></returns>
        Task<bool> SaveClientSetCfg(string pnpDeviceId, DeviceSetConfigCore devSetCfgToSave);

        /// <summary>
        /// Activates the client set configuration.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="deviceSetCfgId">The device set configuration identifier.</param>
        /// <returns></returns>
        Task<bool> ActivateClientSetCfg(string pnpDeviceId, string deviceSetCfgId);

        /// <summary>
        /// Gets the list of client set configurations.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <returns></returns>
        Task<List<string>> GetListOfClientSetCfgs(string pnpDeviceId);

        /// <summary>
        /// Deletes the client set configuration.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="deviceSetCfgId">The device set configuration identifier.</param>
        /// <returns></returns>
        Task<bool> DeleteClientSetCfg(string pnpDeviceId, string deviceSetCfgId);

        /// <summary>
        /// Deletes the client set configurations.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="lstDeviceSetCfgIds">The device set configurations identeifiers.</param>
        /// <returns></returns>
        Task<bool> DeleteClientSetCfgs(string pnpDeviceId, List<string> lstDeviceSetCfgIds);

        /// <summary>
        /// Gets the current active client set configuration.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <returns>The current active client set configuration</returns>
        Task<string> GetActiveClientSetCfg(string pnpDeviceId);
    }

    /// <summary>
    /// Interface for sensor connection handling
    /// </summary>
    public interface ISensorConnection
    {
        /// <summary>
        /// Gets the found sensors and the according property dictionaries.
        /// </summary>
        Dictionary<ushort, byte[]>[] FoundSensorPropertyDictionaries { get; }

        /// <summary>
        /// Returns the sensor type, subtype, variant, cell count and hardware version read from one
        /// sensor property dictionary. The bool result tells whether the identifiers could be taken
        /// from it, so check it before using any out value. The dictionary is passed by ref, so the
        /// callee can replace or change the caller's instance.
        /// </summary>
        bool GetSensorIdentifiersFromSensorProperties(ref Dictionary<ushort, byte[]> sensorProperties, out ushort sensorTypeId, out ushort sensorSubTypeId, out ushort sensorVariantId, out ushort sensorCellCount, out string sensorHWdVersion);
        
        /// <summary>
        /// Try Connect to a compatibel sensor with given address.
        /// </summary>
        /// <param name="clientAdress">The client adress</param>
        /// <param name="cancelToken">The cancellation token</param>
        /// <returns>True is connection successful else false</returns>
        Task<bool> TryConnectCompatibleSensor(ushort clientAdress, CancellationToken cancelToken);
    }

    /// <summary>
    /// Interface for sensor properties
    /// </summary>
    public interface ISensorSetup
    {
        /// <summary>
        /// Get Sensor Device Property.
        /// </summary>
        /// <param name="pnpDeviceId">device id</param>
        /// <param name="devAddr">device address</param>
        /// <param name="propId">property id</param>
        /// <returns>property data or null if failed</returns>
        Task<byte[]> GetSensorDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId);

        /// <summary>
        /// Gets all the sensor device properties as pair of property identifier and data content.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The dev addr.</param>
        /// <returns>
        /// All the sensor device properties as pair of property identifier and data content.null if failed.
        /// </returns>
        Task<Dictionary<ushort, byte[]>> GetSensorDeviceProperties(string pnpDeviceId, ushort devAddr);
    }

    /// <summary>
    /// Interface for file handling (download, delete)
    /// </summary>
    public interface IFileHandling
    {
        /// <summary>
        /// Downloads a file from the sensor connected to a client
        /// </summary>
        /// <param name="devAddr">The client device address</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="progressEventHandler">The progress event handler.</param>
        /// <returns>The downloaded file. Null if error occured.</returns>
        Task<byte[]> DownloadFile(ushort devAddr, string filePath, NotifyProgressFileTransferData progressEventHandler = null);

        /// <summary>
        /// Deletes a file from the sensor connected to a client
        /// </summary>
        /// <param name="devAddr">The client device address</param>
        /// <param name="filePath">The file path on the device.</param>
        /// <returns>A value indicating of file deletion was success or not </returns>
        Task<bool> DeleteFile(ushort devAddr, string filePath);

        /// <summary>
        /// Gets the number of files which exists in the file system of the current target device.
        /// </summary>
        /// <param name="path">The path of the file system.</param>
        /// <returns>The number of files. A value lower than zero indicated an error ocurred whily trying to 
        /// get the current number of files.</returns>
        Task<int> GetNumberOfFiles(ushort devAddr, string path);

        /// <summary>
        /// Gets the filename in a file system by its index.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="fileIndex">Index of the file.</param>
        /// <returns>The filename as string. Or null if an error ocucrred while getting the 
        /// filename by its index. It can also return a empty string.</returns>
        Task<string> GetFilenameByIndex(ushort devAddr, string path, int fileIndex);

        /// <summary>
        /// Gets the number of directories which exists in the file system of the current target device.
        /// </summary>
        /// <param name="path">The path in the file system.</param>
        /// <returns>The number of directories. A value lower than zero indicated an error ocurred whily trying to 
        /// get the current number of directories.</returns>
        Task<int> GetNumberOfDirectories(ushort devAddr, string path);

        /// <summary>
        /// Gets the directory name by its index.
        /// </summary>
        /// <param name="path">The path in the file system.</param>
        /// <param name="dirIndex">The index of the directory.</param>
        /// <returns>The directory name as string. Or null if an error ocucrred while getting the 
        /// directory name by its index. It can also return a empty string.</returns>
        Task<string> GetDirectoryNameByIndex(ushort devAddr, string path, int dirIndex);
    }

    /// <summary>
    /// Interface for low level file operations on a device
    /// </summary>
    public interface IFileOperations
    {
        /// <summary>
        /// Begins the download of a file.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The device address.</param>
        /// <param name="filename">The file name.</param>
        /// <returns>The file size in bytes.</returns>
        Task<uint> BeginFileDownload(string pnpDeviceId, ushort devAddr, string filename);

        /// <summary>
        /// Gets a block of the file transfer data.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The device address.</param>
        /// <param name="byteOffset">The byte offset in the file.</param>
        /// <param name="dataByteLength">The number of bytes to read.</param>
        /// <returns>The read data.</returns>
        Task<byte[]> GetFileTransferData(string pnpDeviceId, ushort devAddr, uint byteOffset, ushort dataByteLength);

        /// <summary>
        /// Ends the download of a file.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The device address.</param>
        /// <returns>The result of ending.</returns>
        Task<bool> EndFileDownload(string pnpDeviceId, ushort devAddr);

        /// <summary>
        /// Deletes a file on the device.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="devAddr">The device address.</param>
        /// <param name="filePath">The file path on the device.</param>
        /// <returns>The result of deleting.</returns>
        Task<bool> DeleteFile(string pnpDeviceId, ushort devAddr, string filePath);

        /// <summary>
        /// Gets the number of files in a path of the device.
        /// </summary>
        Task<int> GetNumberOfFiles(string pnpDeviceId, ushort devAddr, string path);

        /// <summary>
        /// Gets the filename in a path of the device by its index.
        /// </summary>
        Task<string> GetFilenameByIndex(string pnpDeviceId, ushort devAddr, string path, int fileIndex);

        /// <summary>
        /// Gets the number of directories in a path of the device.
        /// </summary>
        Task<int> GetNumberOfDirectories(string pnpDeviceId, ushort devAddr, string path);

        /// <summary>
        /// Gets the directory name in a path of the device by its index.
        /// </summary>
        Task<string> GetDirectoryNameByIndex(string pnpDeviceId, ushort devAddr, string path, int dirIndex);
    }

    /// <summary>
    /// Interface for operations with IMU data
    /// </summary>
    public interface IIMUDataOperations
    {
        /// <summary>
        /// Starts streaming data including IMU data.
        /// </summary>
        Task<bool> StartStreamDataWithIMUData(string pnpDeviceId, ushort deviceAddr, IMUDataRequest imuDataRequest = null);

        /// <summary>
        /// Starts recording to the flash storage including IMU data.
        /// </summary>
        Task<bool> StartRecord2FlashstorageWithIMUData(string pnpDeviceId, ushort devAddr, string recFileheader, IMUDataRequest imuDataRequest = null);

        /// <summary>
        /// Gets or sets the IMU data request used for streaming.
        /// </summary>
        IMUDataRequest IMUDataRequestForStreaming { get; set; }
    }

    /// <summary>
    /// Interface for the matrix connection manager
    /// </summary>
    public interface IMatrixConnectionManager
    {
        /// <summary>
        /// Gets the version.
        /// </summary>
        double Version { get; }

        /// <summary>
        /// Gets the connection handling.
        /// </summary>
        IConnectionHandling Connection { get; }

        /// <summary>
        /// Gets the measuring.
        /// </summary>
        IMeasuring Measure { get; }

        /// <summary>
        /// Gets the recording.
        /// </summary>
        IRecording Record { get; }

        /// <summary>
        /// Gets the file handling.
        /// </summary>
        IFileHandling Files { get; }

        /// <summary>
        /// Gets the device setup.
        /// </summary>
        IDeviceSetup DeviceSetup { get; }

        /// <summary>
        /// Gets the API version.
        /// </summary>
        System.Version APIVersion { get; }
    }

    /// <summary>
    /// Internal extension of the matrix connection manager
    /// </summary>
    internal interface IMatrixConnectionManagerEx : IConnectionManagerFtdiBase
    {
        /// <summary>
        /// Same meaning as the public IConnectionHandling member. It is repeated here so internal
        /// parts can query it through this interface alone.
        /// </summary>
        bool AreAllCompatibleClientsConnected { get; }

        /// <summary>
        /// The device set the internal parts work on for recording, downloading and setting scan
        /// rates. Compare HasCurrentConnectedDeviceSet on the public side before relying on it.
        /// </summary>
        MatrixDeviceSetInfo CurrentConnectedDeviceSet { get; }

        /// <summary>
        /// Nullable: null means no record time stamp is set. The name states it is UTC, so assign
        /// UTC values only and do not mix in local times.
        /// </summary>
        DateTime? CurrentRecordTimeStampUtc { get; set; }

        /// <summary>
        /// Reads one property of the device at devAddr behind the master identified by pnpDeviceId.
        /// The property identifier is a ushort, like the keys of the property dictionaries.
        /// </summary>
        Task<byte[]> GetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId);

        /// <summary>
        /// Reads all device properties of devAddr at once, keyed by property identifier. The result
        /// has the same shape as the entries of FoundClientPropertyDictionaries.
        /// </summary>
        Task<Dictionary<ushort, byte[]>> GetDeviceProperties(string pnpDeviceId, ushort devAddr);

        /// <summary>
        /// Sensor counterpart of GetDeviceProperty. The sensor is reached through the client
        /// address devAddr.
        /// </summary>
        Task<byte[]> GetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId);

        /// <summary>
        /// Reads all sensor properties behind a client. By default compatibleClientsOnly is true,
        /// so callers that must also see sensors behind incompatible clients have to pass false
        /// explicitly.
        /// </summary>
        Task<Dictionary<ushort, byte[]>> GetSensorProperties(string pnpDeviceId, ushort devAddr, bool compatibleClientsOnly = true);

        /// <summary>
        /// Mirrors IMasterConnection.IsCurrentUSBMasterBlocked for internal callers.
        /// </summary>
        bool IsCurrentUSBMasterBlocked { get; }

        /// <summary>
        /// Mirrors IMasterConnection.IsCurrentUSBMasterSet. Check it before any call that needs a
        /// pnpDeviceId of the current master.
        /// </summary>
        bool IsCurrentUSBMasterSet { get; }

        /// <summary>
        /// Tells whether OnNewIMUData has at least one handler. Lets callers skip IMU processing
        /// when nobody listens.
        /// </summary>
        bool IsNotifyForNewIMUDataSubscribed { get; }

        /// <summary>
        /// Pressure counterpart of IsNotifyForNewIMUDataSubscribed, for OnNewPressureData.
        /// </summary>
        bool IsNotifyForNewPressureDataSubscribed { get; }

        /// <summary>
        /// One sorted dictionary per connection index, each holding pressure frames keyed and
        /// ordered by their time stamp. Two frames with the same DateTime cannot both be kept,
        /// because dictionary keys must be unique.
        /// </summary>
        SortedDictionary<DateTime, float[]>[] NewDownloadedRecordData { get; }

        /// <summary>
        /// IMU counterpart of NewDownloadedRecordData, also one dictionary per connection index
        /// ordered by time stamp. Use the same index into both arrays to pair the pressure and IMU
        /// data of one client.
        /// </summary>
        SortedDictionary<DateTime, MatrixIMUData>[] NewDownloadedRecordIMUData { get; }

        /// <summary>
        /// Record info of the last download as string key-value pairs, one dictionary per
        /// connection index.
        /// </summary>
        Dictionary<string, string>[] NewDownloadedRecordInfo { get; }

        /// <summary>
        /// Sensor property dictionaries that belong to the downloaded records, one per connection
        /// index, keyed by property identifier.
        /// </summary>
        Dictionary<ushort, byte[]>[] NewDownloadedSensorInfo { get; }

        /// <summary>
        /// Tara values of the downloaded records: one float array per connection index.
        /// </summary>
        float[][] NewDownloadedSensorTara { get; }

        /// <summary>
        /// One time stamp string per connection. It is kept as text, so any parsing is left to the
        /// consumer.
        /// </summary>
        string[] CurrentRecordTimestamp { get; }

        /// <summary>
        /// Folder on the device storage that holds the records. It is used as the path argument of
        /// the file listing and download calls.
        /// </summary>
        string RecordsFolderOnDevice { get; }

        /// <summary>
        /// Raised for each received IMU sample. Handlers return a Task&lt;bool&gt;, so a handler
        /// can report that storing the data failed.
        /// </summary>
        event NotifyNewIMUData OnNewIMUData;

        /// <summary>
        /// Raised for each received pressure frame, with the client index, the values and their
        /// length. As with OnNewIMUData, the handler's bool reports the storing result.
        /// </summary>
        event NotifyNewPressureData OnNewPressureData;

        /// <summary>
        /// Checks the storage of every device in the current set and returns one status per device.
        /// </summary>
        Task<FlashStorageStatus[]> CheckSDCardStatusCurrentDeviceSet();

        /// <summary>
        /// Checks the storage of an explicitly given device set, which need not be the connected
        /// one, and returns a single combined result.
        /// </summary>
        Task<bool> CheckSDCardStatusDeviceSet(MatrixDeviceSetInfo deviceSet);

        /// <summary>
        /// Expected record size in bytes summed over all clients. It is a long because the total
        /// over several clients can exceed the int range.
        /// </summary>
        long GetExpectedRecordDataByteLengthAllClients();

        /// <summary>
        /// Expected record size in bytes for one sensor connection index.
        /// </summary>
        long GetExpectedRecordDataByteLengthClient(int nSensorConnectionIndex);

        /// <summary>
        /// When recordFilePath is null, the default record of the client is meant. Otherwise the
        /// given file on the device is read.
        /// </summary>
        Task<Dictionary<string, string>> GetRecordInfo(int clientIdx, string recordFilePath = null);

        /// <summary>
        /// A null result means no tara info could be read. Otherwise the pair holds a string key
        /// and the tara values.
        /// </summary>
        Task<KeyValuePair<string, float[]>?> GetTaraInfoFromClient(int clientIdx);

        /// <summary>
        /// Writes new tara values to the client given by index. Returns false if the write did not
        /// succeed.
        /// </summary>
        Task<bool> SaveTaraToClient(int clientIdx, float[] newTaraValues);

        /// <summary>
        /// Synchronous: only starts reading and reports whether it started. The data itself arrives
        /// later through OnNewPressureData and OnNewIMUData.
        /// </summary>
        bool StartDataReading();

        /// <summary>
        /// Starts recording on the devices. masterDataId ties the record to its data. With a null
        /// duration there is no preset recording time. The int result is a status code, not a bool.
        /// </summary>
        Task<int> StartRemoteRecord(Guid masterDataId, TimeSpan? tsRecordingTimeInMs = null, string recordDescription = null);

        /// <summary>
        /// Asynchronous counterpart of StartDataReading that stops the reading.
        /// </summary>
        Task<bool> StopDataReading();

        /// <summary>
        /// Ends a record begun with StartRemoteRecord.
        /// </summary>
        Task<bool> StopRemoteRecord();

        /// <summary>
        /// Aligns the device clocks. Run it before recording so that the time stamps of the clients
        /// match.
        /// </summary>
        Task<bool> SynchronizeTime();

        /// <summary>
        /// Returns one result per client of the given set. With the last flag set, the connected
        /// set's own copy of the scan rate is also updated.
        /// </summary>
        Task<bool[]> SetScanRateForDeviceSet(int newScanFrequencyInHz, MatrixDeviceSetInfo matrixDeviceSet, bool bSetAlsoForCurrentConnectedDeviceSet = false);

        /// <summary>
        /// Sets which IMU data is requested for each client of the set, limited to the given IMU
        /// version. Returns one result per client.
        /// </summary>
        Task<bool[]> SetIMUDataRequestForDeviceSet(MatrixDeviceSetInfo matrixDeviceSet, string supportedIMUVersion, IMUDataRequest imuDataRequest);

        /// <summary>
        /// Try pattern: check the returned bool before reading the out frequencies. desiredFreq is
        /// the requested rate and usedFreq the rate actually applied.
        /// </summary>
        bool TryGetScanFrequenciesFromWiFiComClientProperties(int clientIdx, out int desiredFreq, out int usedFreq);

        /// <summary>
        /// Stores both frequencies in the client properties of the connected device set. Returns
        /// false if that failed.
        /// </summary>
        bool TrySetScanFrequenciesToCurrentConnectedDeviceSetClientProperties(int clientIdx, ushort desiredFreq, ushort usedFreq);

        /// <summary>
        /// Stores both frequencies in the client properties kept by the communication layer. Keep
        /// this in step with the method above, otherwise the two copies will disagree.
        /// </summary>
        bool TrySetScanFrequenciesToWiFiComClientProperties(int clientIdx, ushort desiredFreq, ushort usedFreq);

        /// <summary>
        /// Same value as IMatrixConnectionManager.APIVersion.
        /// </summary>
        System.Version APIVersion { get; }
    }

    /// <summary>
    /// Internal interface for the wifi communication with matrix devices
    /// </summary>
    internal interface IMatrixWifiCommunication : IWifiCommunicationBase, ICommunicationBase
    {
        /// <summary>
        /// Default IMU request used when streaming is started without an explicit request.
        /// </summary>
        IMUDataRequest IMUDataRequestForStreaming { get; set; }

        /// <summary>
        /// A null imuDataRequest is allowed here. recFileheader is written as the header of the
        /// record file.
        /// </summary>
        Task<bool> StartRecord2FlashstorageWithIMUData(string pnpDeviceId, ushort devAddr, string recFileheader, IMUDataRequest imuDataRequest = null);

        /// <summary>
        /// Unlike the public variant, the request parameter here has no default, so every caller
        /// must pass it explicitly.
        /// </summary>
        Task<bool> StartStreamDataWithIMUData(string pnpDeviceId, ushort deviceAddr, IMUDataRequest imuDataRequest);

        /// <summary>
        /// API version of the communication layer.
        /// </summary>
        System.Version APIVersion { get; }
    }

    /// <summary>
    /// Interface for measuring (streaming of pressure and IMU data)
    /// </summary>
    public interface IMeasuring
    {
        /// <summary>
        /// Gets a value indicating if the <see cref="OnNewIMUData"/> event is subscribed.
        /// </summary>
        bool IsNotifyForNewIMUDataSubscribed { get; }

        /// <summary>
        /// Notifies new IMU data.
        /// </summary>
        event NotifyNewIMUData OnNewIMUData;

        /// <summary>
        /// Gets a value indicating if the <see cref="OnNewPressureData"/> event is subscribed.
        /// </summary>
        bool IsNotifyForNewPressureDataSubscribed { get; }

        /// <summary>
        /// Notifies new pressure data.
        /// </summary>
        event NotifyNewPressureData OnNewPressureData;

        /// <summary>
        /// Sets the scan rate.
        /// </summary>
        /// <param name="newScanFrequencyInHz">The new scan frequency in Hz.</param>
        /// <returns>The result per client.</returns>
        Task<bool[]> SetScanRate(int newScanFrequencyInHz);

        /// <summary>
        /// Sets the IMU data request.
        /// </summary>
        /// <param name="supportedIMUVersion">The supported IMU version.</param>
        /// <param name="imuDataRequest">The IMU data request.</param>
        /// <returns>The result per client.</returns>
        Task<bool[]> SetIMUDataRequest(string supportedIMUVersion, IMUDataRequest imuDataRequest);

        /// <summary>
        /// Gets the IMU data request used for streaming.
        /// </summary>
        IMUDataRequest IMUDataRequestForStreaming { get; }

        /// <summary>
        /// Gets the tara info from a client.
        /// </summary>
        Task<KeyValuePair<string, float[]>?> GetTaraInfoFromClient(int clientIdx);

        /// <summary>
        /// Saves the tara values to a client.
        /// </summary>
        Task<bool> SaveTaraToClient(int clientIdx, float[] newTaraValues);

        /// <summary>
        /// Aborts streaming and listening.
        /// </summary>
        Task AbortStreamingAndListening();

        /// <summary>
        /// Starts the data reading.
        /// </summary>
        bool StartDataReading();

        /// <summary>
        /// Stops the data reading.
        /// </summary>
        Task<bool> StopDataReading();

        /// <summary>
        /// Polls the sensor values from the clients.
        /// </summary>
        Task<bool> PollSensorValuesFromClients();

        /// <summary>
        /// Pauses the streaming of data.
        /// </summary>
        Task<bool> PauseStreamingData();

        /// <summary>
        /// Pauses the listening for data.
        /// </summary>
        bool PauseListeningData();

        /// <summary>
        /// Gets a value indicating if listening for stream data.
        /// </summary>
        bool IsListeningForStreamData { get; }

        /// <summary>
        /// Gets a value indicating if the data streaming of a client is started.
        /// </summary>
        bool IsDataStreamingStarted(int clientIdx);

        /// <summary>
        /// Gets a value indicating if the cancellation of listening is requested.
        /// </summary>
        bool IsListeningForDataCancellationRequested { get; }

        /// <summary>
        /// Cancels the listening for data.
        /// </summary>
        bool CancelListeningData();
    }

    /// <summary>
    /// Interface for recording on the device
    /// </summary>
    public interface IRecording
    {
        /// <summary>
        /// Downloads the record data.
        /// </summary>
        Task<bool> DownloadRecordData(DeviceFileInfo deviceFileInfo, FinishedDownloadRecordData callBackFinishedDownload, NotifyProgressFileTransferData callbackDownloadProgessInfo = null);

        /// <summary>
        /// Synchronizes the time of the devices.
        /// </summary>
        Task<bool> SynchronizeTime();

        /// <summary>
        /// Gets or sets the current record time stamp in UTC.
        /// </summary>
        DateTime? CurrentRecordTimeStampUtc { get; set; }

        /// <summary>
        /// Checks the SD card status of the current device set.
        /// </summary>
        Task<FlashStorageStatus[]> CheckSDCardStatusCurrentDeviceSet();

        /// <summary>
        /// Starts a remote record.
        /// </summary>
        Task<int> StartRemoteRecord(Guid masterDataId, TimeSpan? tsRecordingTimeInMs = null, string recordDescription = null);

        /// <summary>
        /// Stops the remote record.
        /// </summary>
        Task<bool> StopRemoteRecord();

        /// <summary>
        /// Gets the record info of a client.
        /// </summary>
        Task<Dictionary<string, string>> GetRecordInfo(int clientIdx, string recordFilePath = null);

        /// <summary>
        /// Gets or sets a value indicating if the connection view is shown for record download.
        /// </summary>
        bool ShowConnectionViewForRecordDownload { get; set; }

        /// <summary>
        /// Gets the current record timestamps.
        /// </summary>
        string[] CurrentRecordTimestamp { get; }

        /// <summary>
        /// Gets the current record device file.
        /// </summary>
        DeviceFileInfo CurrentRecordDeviceFile { get; }

        /// <summary>
        /// Gets the records folder on the device.
        /// </summary>
        string RecordsFolderOnDevice { get; }

        /// <summary>
        /// Gets a value indicating if the cancellation of listening is requested.
        /// </summary>
        bool IsListeningForDataCancellationRequested { get; }

        /// <summary>
        /// Cancels the listening for data.
        /// </summary>
        bool CancelListeningData();

        /// <summary>
        /// Gets a value indicating if the cancellation of processing download data is requested.
        /// </summary>
        bool IsProcessDownloadDataCancellationRequested { get; }

        /// <summary>
        /// Cancels the processing of download data.
        /// </summary>
        bool CancelProcessingDownloadData();

        /// <summary>
        /// Gets a value indicating if listening for stream data.
        /// </summary>
        bool IsListeningForStreamData { get; }
    }

    /// <summary>
    /// Interface for device file updating and checking of device states ('SD-Card' versions and errors)
    /// </summary>
    public interface IDeviceUpdate
    {
        /// <summary>
        /// Gets the current update operation index.
        /// </summary>
        int CurrentUpdateOperationIndex { get; }

        /// <summary>
        /// Gets the FW update operations.
        /// </summary>
        List<UpdateOperation> UpdateOperations { get; }

        /// <summary>
        /// This method runns the update of the master, client and sensor. The device will be rebootet.
        /// </summary>
        /// <param name="updateFilepathName">Filepath and Name of the file to be provided.</param>
        /// <param name="updateStateChangedCallback">Callback method to retrieve the update state.</param>
        /// <param name="percentProgressCallback">OPtional file transfer percent progress callback.</param>
        /// <param name="getStringResouceHandler">String resource delegate</param>
        /// <returns>Status of the update section. Error code is also included. </returns>
        Task<int> FirmwareUpdate(string updateFilepathName, UpdateStateChanged updateStateChangedCallback, VisuPress.PercentProgressCallback percentProgressCallback, GetPageStringResourceDelegate getStringResouceHandler);
    }
}

/*
 * Runs the wireless matrix-sensor connection flow. It checks master, client and sensor
 * compatibility from property dictionaries and draws the results on an optional
 * ConnectionScreenCtrl. It also reacts to handshake events from the connection manager. Handshake
 * events update the per-element state dictionaries and the clientsConnected/sensorsConnected
 * arrays, and these then decide measuringPossible and the status message shown. Client clicks go
 * through HandleClientPairingState, which redraws the pairing view and, once no device is busy,
 * resets the view and replays a master handshake. The IMU region sends start-stream and
 * start-record transactions, with an optional IMU request added to the payload or record header.
 */
using FTD2XX_NET;
using Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorroRix.CoreTypes;
using DorroRix.Logging;
using FtdiCommunication.MatrixSensor.IMU;
using FtdiCommunication.MatrixSensor.Pressure;
using FtdiCommunication.Properties;
using DorroRix.DataTransfer;

namespace FtdiCommunication.MatrixSensor
{

    /// <summary>
    /// The type argument fixes which MatrixConnectionManager the base manager is cast to. The new()
    /// constraint allows the device set info type to be created without arguments.
    /// </summary>
    public sealed class MatrixWifiCommunication<TMatrixDeviceSetInfo> : WifiCommunicationBase, IMatrixWifiCommunication
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {

        #region props

        /// <summary>
        /// Builds a new Version of 1.0 on every read; the value never changes.
        /// </summary>
        public Version APIVersion { get { return new Version("1.0"); } }


        /// <summary>
        /// Hides the base property and casts with 'as', so it yields null when the base manager is
        /// not a MatrixConnectionManager with the same type argument. The constructor dereferences
        /// it at once, so such a manager makes construction throw.
        /// </summary>
        public new MatrixConnectionManager<TMatrixDeviceSetInfo> ConnectionManager { get { return base.ConnectionManager as MatrixConnectionManager<TMatrixDeviceSetInfo>; } }

        /// <summary>
        /// Read fresh from the manager on every access and never cached. Every compatibility check
        /// and handshake therefore works on whichever device set is connected at that moment.
        /// </summary>
        private MatrixDeviceSetInfo DeviceSetInfo { get { return ConnectionManager.CurrentConnectedDeviceSet; } }



        #endregion

        #region ctor

        public MatrixWifiCommunication(ConnectionManagerFtdiBase connManager)
            : base(connManager) 
        {
            // ConnectionScreenCtrl store current & last device states in dic
            CurrentDeviceStates = new Dictionary<string, ConnectionScreenCtrl_ConnectionStates>();
            LastDeviceStates = new Dictionary<string, ConnectionScreenCtrl_ConnectionStates>(); 

            // Master element index used for every master call in this class; only the constructor
            // assigns it.
            masterIndex = 0;
            measuringPossible = false;
            masterConnected = false;
            // Placeholders only; both arrays are replaced a few lines below with arrays from the
            // connection manager.
            clientsConnected = null;
            sensorsConnected = null;
            // Lock and idle flag used by InitDeviceConnectionTopology so that overlapping rebuilds
            // of the screen are skipped or serialized.
            topologyLock = new object();
            topologyInitIdle = true;

            imuDataRequestForStreaming = null;

            // The arrays come from the manager with false as the fill value. They are indexed by
            // client or sensor id in the handshake handler and in the readiness scan.
            clientsConnected = ConnectionManager.ResetArrayForAllConnections<bool>(false);
            sensorsConnected = ConnectionManager.ResetArrayForAllConnections<bool>(false);

            ResetDeviceSetInfos();

            // Handshake info updates the device set and the handshake callbacks with or without a screen.
            ConnectionManager.OnHandshakeInfo += this.HandshakeInfoHandler;
        }

        /// <summary>
        /// Delegates to the connection manager, which owns the per-connection device set infos.
        /// </summary>
        protected override void ResetDeviceSetInfos()
        {
            ConnectionManager.ResetDeviceSetInfos();
        }

        #endregion




        /// <summary>
        /// Falls back to the current USB device and returns false at once when neither is set. It
        /// calls StopStreamingBeforeCommunicate up to five times and leaves the loop on the first
        /// true result.
        /// </summary>
        public override async Task<bool> StopCurrentCommunication(FTDI_USBDeviceInfo deviceInfo = null)
        {
            if (deviceInfo == null)
            {
                deviceInfo = this.CurrentUSBDevice;
            }
            if (deviceInfo == null) return false;

            bool bError = false;
            int maxAttempt = 5;

            // Example: false, false, true ends the loop after the third call and returns true.
            // Five false results return false.
            for(int attempt = 0; attempt < maxAttempt; attempt++)
            {
                bError = await ConnectionManager.StopStreamingBeforeCommunicate(deviceInfo);
                if (bError == true) break;
            }

            return bError;
        }

        /// <summary>
        /// Same device fallback as StopCurrentCommunication, but it makes only one attempt and
        /// returns the manager's result unchanged.
        /// </summary>
        public override async Task<bool> StopCurrentRecordings(FTDI_USBDeviceInfo deviceInfo = null)
        {
            if (deviceInfo == null)
            {
                deviceInfo = this.CurrentUSBDevice;
            }
            if (deviceInfo == null) return false;

            bool bError = await ConnectionManager.StopRecordsBeforeCommunicate(deviceInfo);
            return bError;
        }

        /// <summary>
        /// Returns true only on the compatible path. Both out flags are set to false first, so
        /// every exit leaves them defined. isReadable becomes true only when the
        /// communication-module firmware bytes are non-empty. The device set's comparison decides
        /// isCompatible and also supplies the tooltip text.
        /// </summary>
        protected override bool CheckMasterCompatibility(string pnpDeviceId, int masterId, ref Dictionary<ushort, byte[]> masterProperties, out bool isReadable, out bool isCompatible)
        {
            string compTooltip = "";
            isReadable = false;
            isCompatible = false;
            byte[] masterHwVersion = new byte[0];
            byte[] masterFwVersion = new byte[0];
            try
            {
                // Both the hardware-version and the communication-module firmware entries must be
                // present. If either is missing, nothing is drawn and the method returns false
                // with both flags false.
                if (masterProperties.TryGetValue(BaseConstants.PROP_DEVICE_HWVERSION, out masterHwVersion)
                    && masterProperties.TryGetValue(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE, out masterFwVersion))
                {

                    if (masterFwVersion != null && masterFwVersion.Length > 0)
                    {
                        isReadable = true;
                        // isCompatible is passed by ref, so the device set writes the verdict
                        // directly into the out parameter.
                        compTooltip = DeviceSetInfo.CompareForMasterCompatibility(masterId, ref masterProperties, ref isCompatible);
                        if (isCompatible)
                        {
                            if (this.ConnectionScreenCtrl != null)
                            {
                                ConnectionScreenCtrl.SetMasterToolTip(masterId, compTooltip);
                            }
                            return true;
                        }
                        else
                        {
                            if (this.ConnectionScreenCtrl != null)
                            {
                                // Master visuals always come from the variant looked up with -1
                                // identifiers and "Unknown". An incompatible master gets its
                                // unknown message in red, its unknown icon and the comparison
                                // tooltip.
                                this.ShowDescription(DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Master.MessageUnknown, new SolidColorBrush(Colors.Red));
                                ConnectionScreenCtrl.ChangeMasterImage(masterId, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Master.IconUnknown);
                                ConnectionScreenCtrl.SetMasterToolTip(masterId, compTooltip);
                            }
                        }

                    }
                    else
                    {
                        // An empty or null firmware value leaves isReadable false and shows the
                        // plain master icon, not the unknown one.
                        if (this.ConnectionScreenCtrl != null)
                        {
                            ConnectionScreenCtrl.ChangeMasterImage(masterId, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Master.Icon);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("CheckMasterCompatibility() throws unexpected exception! MasterCompatibility is false!", ex);
                if (this.ConnectionScreenCtrl != null)
                {
                    this.ShowDescription(DefaultMasterParameter.MessageUnknown, new SolidColorBrush(Colors.Red));
                    ConnectionScreenCtrl.ChangeMasterImage(masterId, DefaultMasterParameter.IconUnknown);
                }
            }
            return false;
        }

        /// <summary>
        /// Client address 1 maps to index 0 and key CLIENT_KEY_PREFIX + "0". Readability needs the
        /// hardware version, the microprocessor firmware and the communication-module firmware.
        /// Only the compatible path returns true. The finally block copies the result into the
        /// sensor data slot of the same index.
        /// </summary>
        protected override bool CheckClientCompatibility(string pnpDeviceId, ushort clientAdress, ref Dictionary<ushort, byte[]> clientProperties, out bool isReadable, out bool isCompatible)
        {
            string compTooltip = "";
            bool clientIsCurrentlyPluggedAndCompatible = false;
            isReadable = false;
            isCompatible = false;
            int index = clientAdress - 1;
            byte[] deviceHwVersion = new byte[0];
            byte[] clientFwVersion = new byte[0];
            byte[] masterFwVersion = new byte[0];
            string clientKey = ConnectionManagerFtdiBase.CLIENT_KEY_PREFIX + index;
            try
            {
                if (clientProperties.TryGetValue(BaseConstants.PROP_DEVICE_HWVERSION, out deviceHwVersion)
                    && clientProperties.TryGetValue(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC, out clientFwVersion)
                    && clientProperties.TryGetValue(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE, out masterFwVersion))
                {
                    // Both firmware arrays must be non-empty. If the keys exist but either array
                    // is empty, the method returns false without changing any client visuals.
                    if (masterFwVersion != null && masterFwVersion.Length > 0 && clientFwVersion != null && clientFwVersion.Length > 0)
                    {
                        isReadable = true;
                        compTooltip = DeviceSetInfo.CompareForClientCompatibility(index, ref clientProperties, ref isCompatible);
                        if (isCompatible)
                        {
                            // The local flag is set before the return so that the finally block,
                            // which still runs, stores true on the sensor data.
                            clientIsCurrentlyPluggedAndCompatible = true;
                            if (this.ConnectionScreenCtrl != null)
                            {
                                ConnectionScreenCtrl.SetClientToolTip(clientKey, compTooltip);
                            }
                            return true;
                        }
                        else
                        {

                            if (this.ConnectionScreenCtrl != null && clientKey != null)
                            {
                                this.ShowDescription(DeviceSetInfo.GetSensorDeviceParameterVariant(-1, index, -1, "Unknown").Client.MessageUnknown, new SolidColorBrush(Colors.Red));
                                ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, index, -1, "Unknown").Client.IconUnknown);
                                ConnectionScreenCtrl.SetClientToolTip(clientKey, compTooltip);
                            }
                        }



                    }
                }
                else
                {

                    // Any of the three properties missing: the plain client icon for this index is
                    // shown and isReadable stays false.
                    if (this.ConnectionScreenCtrl != null && clientKey != null)
                    {
                        ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, index, -1, "Unknown").Client.Icon);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("CheckClientCompatibility() throws unexpected exception! ClientCompatibility is false!", ex);
                if (this.ConnectionScreenCtrl != null && clientKey != null)
                {
                    this.ShowDescription(DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Client.MessageUnknown, new SolidColorBrush(Colors.Red));
                    ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Client.IconUnknown);
                }
            }
            finally
            {
                // Runs on every exit, including the early true return and the exception path.
                // ClientIsCurrentlyPluggedAndCompatible therefore always matches this call's
                // outcome when the slot exists.
                if (DeviceSetInfo != null)
                {
                    if (DeviceSetInfo.GetSensorDataByIndex(index) != null)
                    {
                        DeviceSetInfo.GetSensorDataByIndex(index).ClientIsCurrentlyPluggedAndCompatible = clientIsCurrentlyPluggedAndCompatible;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// The address is converted to index address - 1. PluggedSensors is read before the try, so
        /// an out-of-range index throws without touching the result arrays. Properties are fetched
        /// and checked only for a plugged sensor. The method returns true only when the check
        /// reports both readable and compatible. Every other outcome reinitializes the sensor slot
        /// with InitialSensorData.
        /// </summary>
        public override async Task<bool> TryConnectCompatibleSensor(string pnpDeviceId, ushort clientAdress, CancellationToken cancelToken)
        {

            int index = clientAdress - 1;
            bool plugPresent = this.PluggedSensors[index];
            bool readyToMeasure = false;
            bool isCompatible = false;
            Dictionary<ushort, byte[]> sensorPropertyDictionary = new Dictionary<ushort, byte[]>();
            try
            {
                cancelToken.ThrowIfCancellationRequested();
                if (plugPresent)
                {
                    // get-measure-props
                    sensorPropertyDictionary = await this.GetSensorProperties(pnpDeviceId, clientAdress, true);

                    // check, if is compatible
                    this.CheckSensorCompatibility(pnpDeviceId, clientAdress, ref sensorPropertyDictionary, out readyToMeasure, out isCompatible);
                }
                if ((readyToMeasure && isCompatible))
                    return true;
                // Reached for an unplugged sensor as well as for an unreadable or incompatible
                // one, so stale sensor data is dropped in both cases.
                this.DeviceSetInfo.InitSensorDataByIndex(pnpDeviceId, index, this.DeviceSetInfo.InitialSensorData);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller, but the finally block still runs first.
                // After an early cancel, the arrays hold false, false and an empty dictionary.
                throw;

            }
            catch (Exception e)
            {
                Logger.LogException("TryConnectSensor() failed!", e);
            }
            finally
            {
                // Written on every exit except an exception before the try. The per-index ready,
                // compatible and property arrays always describe the latest attempt.
                ReadySensors[index] = readyToMeasure;
                CompatibleSensors[index] = isCompatible;
                SensorPropertyDictionaries[index] = sensorPropertyDictionary;
            }


            return false;
        }


        /// <summary>
        /// Get all recieved SENSORPROPS as dictionary of type &lt;propertyType, byte[]&gt;<br></br> 
        /// if propertyType is PROP_SENSOR_HWVERSION than check if sensorDevice is compatible -> return compatible info as result<br></br>
        /// In dependence on compatible or not set ConnectionScreen to green or red sensor image accordingly with a helpful tooltip as hover over text
        /// </summary>
        /// <param name="sensorProperties"></param>
        /// <returns></returns>
        protected override bool CheckSensorCompatibility(string pnpDeviceId, ushort clientSensorAdress, ref Dictionary<ushort, byte[]> sensorProperties, out bool isReadable, out bool isCompatible)
        {
            bool clientIsCurrentlyPluggedAndCompatible = false;
            isReadable = false;
            isCompatible = false;
            // The index comes from ClientIndexFromAddress rather than address - 1 as in the client
            // check. The sensor key is built from that index.
            int index = ClientIndexFromAddress(clientSensorAdress);
            string sensorKey = ConnectionManagerFtdiBase.SENSOR_KEY_PREFIX + index;
            try
            {
                byte[] sensorHWVersion = new byte[0];

                ushort deviceType = ushort.MaxValue;
                ushort hardwareVersion = ushort.MaxValue;
                ushort boardVersion = ushort.MaxValue;
                ushort numberOfPressureCells = 0;
                string cubeVariant = "";


                
                
                string compTooltip = "";
                // isReadable depends only on whether the identifiers could be parsed. The out
                // parameters overwrite the MaxValue, zero and empty defaults above.
                isReadable = this.GetSensorIdentifiersFromSensorProperties(ref sensorProperties, out deviceType, out boardVersion, out hardwareVersion, out numberOfPressureCells, out cubeVariant);
                // Without a sensor hardware-version entry, the sensor is treated like an
                // unreadable one even when the identifiers parsed.
                if (isReadable && sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_HWVERSION, out sensorHWVersion))
                {
                    bool featureSupport = false;
                    // Calibration validity is one of three conditions for success; see
                    // CheckSensorCalibrationDataValidity.
                    bool calibrationDataValid = CheckSensorCalibrationDataValidity(ref sensorProperties);


                    // Device sets that report generic render parameter support get the whole
                    // property dictionary. This requires the set to implement
                    // IGenericMatrixDeviceSetInfo; a failed cast ends in the catch block. Other
                    // sets get a MatrixSensorData built from the parsed identifiers. In both
                    // branches, ExistVariant reports whether the identifier combination is a known
                    // variant.
                    if (DeviceSetInfo != null && DeviceSetInfo.HasGenericRenderParameterSupport(ref sensorProperties))
                    {
                        ((IGenericMatrixDeviceSetInfo)DeviceSetInfo).SetSensorDataByIndex(pnpDeviceId, index, ref sensorProperties);
                        featureSupport = DeviceSetInfo.ExistVariant(deviceType, boardVersion, hardwareVersion, cubeVariant);
                    } else
                    {
                        featureSupport = DeviceSetInfo.ExistVariant(deviceType, boardVersion, hardwareVersion, cubeVariant);
                        DeviceSetInfo.SetSensorDataByIndex(pnpDeviceId, index, new MatrixDeviceSetInfo.MatrixSensorData(deviceType, boardVersion, hardwareVersion, boardVersion, numberOfPressureCells, cubeVariant));
                    }
                    
                    // The slot at this index is filled before the comparison, which receives only
                    // the index and the dictionary. The comparison also returns the tooltip.
                    compTooltip = DeviceSetInfo.CompareForSensorCompatibility(index, ref sensorProperties, ref isCompatible);


                    // All three conditions are needed. Example: a compatible, known variant whose
                    // C2 calibration array is too short fails here. Its slot is reset and it gets
                    // the unknown icon.
                    if (isCompatible && featureSupport && calibrationDataValid)
                    {
                        MatrixDeviceSetInfo.MatrixSensorData data = DeviceSetInfo.GetSensorDataByIndex(index);
                        
                        // A null slot turns the result into incompatible and falls through to
                        // return false. No sensor visuals are changed in that case.
                        if (data != null)
                        {
                            if (this.ConnectionScreenCtrl != null)
                            {
                                // The labelled icon is built only when device parameters exist.
                                // Otherwise the compatible icon of the parsed variant is shown.
                                if (data.DeviceParameters != null)
                                {
                                    // The labelled icon takes offsets, font size and label text
                                    // from the device parameters and is drawn in white. The
                                    // compatible icon is cast to BitmapImage, so any other image
                                    // type throws and ends in the catch block.
                                    double labelOffsetY = data.DeviceParameters.Sensor.IconLabelOffsetY;
                                    double labelOffsetX = data.DeviceParameters.Sensor.IconLabelOffsetX;
                                    double labelFontSize = data.DeviceParameters.Sensor.IconLabelFontSize;
                                    string iconLabelText = data.DeviceParameters.Sensor.IconLabelText;
                                    BitmapImage iconCompatible = (BitmapImage)data.DeviceParameters.Sensor.IconCompatible;
                                    BitmapSource iconCompWithLabelText = ImageUtil.AddCenteredTextToImage(iconCompatible, iconLabelText, labelOffsetX, labelOffsetY, labelFontSize, Colors.White);
                                    this.ConnectionScreenCtrl.ChangeSensorImage(sensorKey, iconCompWithLabelText);
                                }
                                else
                                {
                                    this.ConnectionScreenCtrl.ChangeSensorImage(sensorKey, DeviceSetInfo.GetSensorDeviceParameterVariant(deviceType, boardVersion, hardwareVersion, cubeVariant).Sensor.IconCompatible);
                                }
                                this.ConnectionScreenCtrl.SetSensorToolTip(sensorKey, compTooltip);
                            }
                            // Set so that the finally block marks both the client and the sensor
                            // flags as plugged and compatible.
                            clientIsCurrentlyPluggedAndCompatible = true;
                            return true;
                        }
                        else
                            isCompatible = false;
                    }
                    else
                    {
                        // The slot is reset before the unknown message is shown. The description
                        // call sits outside the screen null check, while the icon and tooltip need
                        // a screen.
                        this.DeviceSetInfo.InitSensorDataByIndex(pnpDeviceId, index, this.DeviceSetInfo.InitialSensorData);

                        ShowDescription(DeviceSetInfo.GetSensorDeviceParameterVariant(deviceType, boardVersion, hardwareVersion, cubeVariant).Sensor.MessageUnknown, new SolidColorBrush(Colors.Red));
                        if (this.ConnectionScreenCtrl != null)
                        {
                            ConnectionScreenCtrl.ChangeSensorImage(sensorKey, DeviceSetInfo.GetSensorDeviceParameterVariant(deviceType, boardVersion, hardwareVersion, cubeVariant).Sensor.IconUnknown);
                            ConnectionScreenCtrl.SetSensorToolTip(sensorKey, compTooltip);
                        }
                    }
                }
                else
                {

                    // Unparsed identifiers or a missing hardware version. Plain icon and tooltip
                    // from the "Unknown" variant, not its unknown icon.
                    this.DeviceSetInfo.InitSensorDataByIndex(pnpDeviceId, index, this.DeviceSetInfo.InitialSensorData);
                    ShowDescription(DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Sensor.MessageUnknown, new SolidColorBrush(Colors.Red));
                    if (this.ConnectionScreenCtrl != null)
                    {
                        ConnectionScreenCtrl.ChangeSensorImage(sensorKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Sensor.Icon);
                        ConnectionScreenCtrl.SetSensorToolTip(sensorKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Sensor.Tooltip);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere above, including the casts, ends here. The method returns
                // false with whatever flags were set before the failure.
                Logger.LogException("CheckSensorCompatibility() throws unexpected exception! SensorCompatibility is false!", ex);

                ShowDescription(DefaultSensorParameter.MessageUnknown, new SolidColorBrush(Colors.Red));
                if (this.ConnectionScreenCtrl != null)
                {
                    ConnectionScreenCtrl.ChangeSensorImage(sensorKey, DefaultSensorParameter.IconUnknown);
                }
            }
            finally
            {
                // Both flags get the same value; a sensor found compatible marks its client as
                // plugged and compatible too.
                if (DeviceSetInfo != null)
                {
                    if (DeviceSetInfo.GetSensorDataByIndex(index) != null)
                    {
                        DeviceSetInfo.GetSensorDataByIndex(index).ClientIsCurrentlyPluggedAndCompatible = clientIsCurrentlyPluggedAndCompatible;

                        DeviceSetInfo.GetSensorDataByIndex(index).SensorIsCurrentlyPluggedAndCompatible = clientIsCurrentlyPluggedAndCompatible;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Needs the cell count entry. If that is missing, the result is false. Each of the C0, C1
        /// and C2 calibration arrays must hold at least four bytes per cell. The result is true
        /// only when all three pass.
        /// </summary>
        public override bool CheckSensorCalibrationDataValidity(ref Dictionary<ushort, byte[]> sensorProperties)
        {
            int nrOfChecks = 0;
            byte[] data = new byte[0];

            ushort numberOfCells = 0;
            byte[] numOfCells = new byte[2];
            if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_NUMOFCELLS, out numOfCells) == false)
            {
                return false;
            }
            else
            {
                // A cell count that is not exactly two bytes leaves numberOfCells at 0. Every
                // present coefficient array then passes the length check.
                if(numOfCells.Length == 2)
                    numberOfCells = ConvertBytesTo<ushort>(numOfCells, 0);
            }

            if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C0, out data))
            {
                // Example: 16 cells need at least 64 bytes per coefficient array. A 60-byte C0
                // leaves the count below 3, so the result is false. The multiplication is done in
                // int, so it cannot overflow for any ushort cell count.
                if (data.Length >= numberOfCells * 4)
                    nrOfChecks++;
            }
            if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C1, out data))
            {
                if (data.Length >= numberOfCells * 4)
                    nrOfChecks++;
            }
            if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C2, out data))
            {
                if (data.Length >= numberOfCells * 4)
                    nrOfChecks++;
            }

            return nrOfChecks == 3;
        }


        /// <summary>
        /// Rebuilds the whole connection diagram with every element marked Disconnected in both
        /// state dictionaries. It returns at once without a screen or while a rebuild is running.
        /// The idle flag is read outside the lock, so a caller that passed the check before it was
        /// cleared waits on the lock and then rebuilds again.
        /// </summary>
        public override void InitDeviceConnectionTopology(bool resetDescription = true)
        {
            if (this.ConnectionScreenCtrl == null) return;
            if (!topologyInitIdle) return;

            lock (topologyLock)
            {
                topologyInitIdle = false;
                try
                {
                    // The grid stays hidden during the rebuild. The finally block shows it again
                    // even when a step throws; those exceptions are swallowed here.
                    this.ConnectionScreenCtrl.DisplayGrid.Visibility = Visibility.Hidden;
                    this.ConnectionScreenCtrl.ResetTopology();
                    // Clearing both dictionaries first is what lets the Add calls below succeed.
                    // Adding a key that already exists would throw.
                    this.CurrentDeviceStates.Clear();
                    this.LastDeviceStates.Clear();
                    if (resetDescription)
                    {
                        // Invoke runs synchronously on the application dispatcher. The
                        // null-conditional operators skip the message when no application or
                        // dispatcher exists.
                        Application.Current?.Dispatcher?.Invoke(delegate
                        {
                            ConnectionScreenCtrl.Description = Properties.ConnectionScreenCtrl.ConnectionScreenMsg_Initializing;
                        });
                    }

                    // Clients are added from the highest index down, e.g. 2, 1, 0 for three
                    // connections. Each gets the plain icon and the compatible tooltip of its
                    // index's unknown variant.
                    for (int cI = (int)ConnectionCount - 1; cI >= 0; cI--)
                    {
                        this.ConnectionScreenCtrl.AddClient(ClientKeyFromIndex(cI), DeviceSetInfo.GetSensorDeviceParameterVariant(-1, cI, -1, "Unknown").Client.Icon);
                        this.ConnectionScreenCtrl.SetClientToolTip(ClientKeyFromIndex(cI), DeviceSetInfo.GetSensorDeviceParameterVariant(-1, cI, -1, "Unknown").Client.TooltipCompatible);
                        CurrentDeviceStates.Add(ClientKeyFromIndex(cI), ConnectionScreenCtrl_ConnectionStates.Disconnected);
                        LastDeviceStates.Add(ClientKeyFromIndex(cI), ConnectionScreenCtrl_ConnectionStates.Disconnected);
                    }
                    this.ConnectionScreenCtrl.AddMaster(masterIndex, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Master.Icon);
                    CurrentDeviceStates.Add(MasterKeyFromIndex(masterIndex), ConnectionScreenCtrl_ConnectionStates.Disconnected);
                    LastDeviceStates.Add(MasterKeyFromIndex(masterIndex), ConnectionScreenCtrl_ConnectionStates.Disconnected);

                    // The record-download view shows no sensors. Their state keys are then
                    // missing, and reads of those keys return Disconnected.
                    if (ShowConnectionViewForRecordDownload == false)
                    {
                        for (int cI = (int)ConnectionCount - 1; cI >= 0; cI--)
                        {
                            this.ConnectionScreenCtrl.AddSensor(SensorKeyFromIndex(cI), DeviceSetInfo.GetSensorDeviceParameterVariant(-1, cI, -1, "Unknown").Sensor.Icon);
                            CurrentDeviceStates.Add(SensorKeyFromIndex(cI), ConnectionScreenCtrl_ConnectionStates.Disconnected);
                            LastDeviceStates.Add(SensorKeyFromIndex(cI), ConnectionScreenCtrl_ConnectionStates.Disconnected);
                        }
                    }

                    // Every client is linked to the master as wireless. With sensors shown, each
                    // client is linked to the sensor of the same index by cable.
                    for (int cI = (int)ConnectionCount - 1; cI >= 0; cI--)
                    {
                        this.ConnectionScreenCtrl.ConnectMasterWithClient(masterIndex, ClientKeyFromIndex(cI), TypeOfConnection.Wireless);
                    }
                    if (!ShowConnectionViewForRecordDownload)
                    {
                        for (int cI = (int)ConnectionCount - 1; cI >= 0; cI--)
                        {
                            this.ConnectionScreenCtrl.ConnectClientWithSensor(ClientKeyFromIndex(cI), SensorKeyFromIndex(cI), TypeOfConnection.Cable);
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    this.ConnectionScreenCtrl.DisplayGrid.Visibility = Visibility.Visible;
                    topologyInitIdle = true;
                }
            }



        }


        /// <summary>
        /// Builds the pairing view for the clicked client. The master blinks in the pairing colour.
        /// The clicked client blinks in the pairing colour. Other clients in Searching or Connected
        /// state blink in the searching colour, and the rest are shown still with the plain icon.
        /// All links are deactivated and the sensors are greyed out. A screen must be set before
        /// this is called.
        /// </summary>
        private void ShowClientPairing(string keyForCompatibleDevice)
        {

            if (this.ConnectionScreenCtrl.IsMasterBlinking(masterIndex))
                this.ConnectionScreenCtrl.StopMasterBlink(masterIndex, false);
            this.ConnectionScreenCtrl.ChangeMasterImage(masterIndex, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Master.IconCompatible);
            this.ConnectionScreenCtrl.StartMasterBlink(masterIndex, Settings.Default.DeviceLEDColorPairing.ToMediaColor(), Settings.Default.DeviceLEDColorPairing.ToMediaColor(), 800, 0);
            foreach (string clientKey in this.ConnectionScreenCtrl.GetClientElementNames())
            {
                // The client id here is the key's position in the element list, not the value of
                // IdFromElementName used elsewhere.
                int clientId = this.ConnectionScreenCtrl.GetClientElementNames().IndexOf(clientKey);
                this.ConnectionScreenCtrl.DeactivateMasterClientConnection(masterIndex, clientKey);
                bool colorCompatible = false;

                ConnectionScreenCtrl_ConnectionStates state = GetCurrentDeviceState(clientKey);
                if (state != ConnectionScreenCtrl_ConnectionStates.Disconnected)
                {
                    // This relies on the enum order Disconnected < Searching < Connected.
                    // Searching and Connected clients both count as compatible.
                    if (state >= ConnectionScreenCtrl_ConnectionStates.Searching)
                    {
                        colorCompatible = true;
                    }
                }

                this.ConnectionScreenCtrl.StopClientBlink(clientKey, false);
                if (colorCompatible || clientKey == keyForCompatibleDevice)
                {
                    this.ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.IconCompatible);
                }
                else
                {
                    this.ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.Icon);
                }
                if (clientKey == keyForCompatibleDevice)
                {
                    this.ConnectionScreenCtrl.StartClientBlink(clientKey, Settings.Default.DeviceLEDColorPairing.ToMediaColor(), Settings.Default.DeviceLEDColorPairing.ToMediaColor(), 800, 0);
                }
                else
                {
                    if (colorCompatible)
                    {
                        this.ConnectionScreenCtrl.StartClientBlink(clientKey,
                            Settings.Default.DeviceLEDColorSearching.ToMediaColor(), Settings.Default.DeviceLEDColorSearching.ToMediaColor(), 1500, 200);
                    }
                }
            }

            // Sensors exist only outside the record-download view. They are reset to the plain
            // icon and deactivated along with their client links.
            if (!ShowConnectionViewForRecordDownload)
            {
                for (int cI = 0; cI < ConnectionCount; cI++)
                {
                    this.ConnectionScreenCtrl.ChangeSensorImage(SensorKeyFromIndex(cI), DeviceSetInfo.GetSensorDeviceParameterVariant(-1, cI, -1, "Unknown").Sensor.Icon);
                    this.ConnectionScreenCtrl.DeactivateSensor(SensorKeyFromIndex(cI));
                }
                this.ConnectionScreenCtrl.DeactivateAllClientSensorConnections();
            }
            this.ConnectionScreenCtrl.DeactivateAllMasterClientConnections();

        }

        /// <summary>
        /// Clearing both arrays makes every client and sensor count as not connected until new
        /// handshakes arrive.
        /// </summary>
        public void ResetConnectionView(bool resetDescription = true)
        {
            clientsConnected = ConnectionManager.ResetArrayForAllConnections<bool>(false);
            sensorsConnected = ConnectionManager.ResetArrayForAllConnections<bool>(false);
            // The arrays are reset even when the rebuild below returns early for a missing screen
            // or a running rebuild.
            InitDeviceConnectionTopology(resetDescription);
        }

        public override void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl)
        {
            // The screen must be stored before ResetConnectionView, because the topology rebuild
            // returns early without it.
            this.ConnectionScreenCtrl = connScreenCtrl;
            this.ResetConnectionView();

            // Removing before adding keeps exactly one subscription. The constructor already
            // subscribed, and repeated calls would otherwise add duplicates.
            ConnectionManager.OnHandshakeInfo -= this.HandshakeInfoHandler;
            ConnectionManager.OnHandshakeInfo += this.HandshakeInfoHandler;

            // The busy count starts at zero and the pairing-finished signal is set, so nothing
            // waits on an earlier pairing.
            NumberOfCurrentlyBusyDevices = 0;
            SignalEvent_DevicePairingFinished.Set();

            // Raised so that views bound to the signal-strength and battery icons read them again
            // for the new screen.
            ConnectionManager.NotifyPropertyChanged("RSSI_Icon");
            ConnectionManager.NotifyPropertyChanged("RSSI_IconTooltip");
            ConnectionManager.NotifyPropertyChanged("SOCI_Icon");
            ConnectionManager.NotifyPropertyChanged("SOCI_IconTooltip");

            // A click on a client element starts or stops pairing for that client.
            this.ConnectionScreenCtrl.OnClickedClient -= this.HandleClientPairingState;
            this.ConnectionScreenCtrl.OnClickedClient += this.HandleClientPairingState;

            // Moves keyboard focus to the connection screen.
            this.ConnectionScreenCtrl.Focus();
        }

        /// <summary>
        /// Handles one handshake event for a master, client or sensor. It updates the device set,
        /// the state dictionaries, the connected arrays and the screen, then notifies listeners. It
        /// finishes by recomputing measuringPossible and the status message. Every exception is
        /// logged here, so the caller never sees one. Awaiting a DispatcherOperation&lt;Task&gt;
        /// waits only until the lambda returns its Task, so the awaited notifications may still be
        /// running when the next step starts.
        /// </summary>
        protected override async Task HandshakeInfoHandler(DeviceType devType, int masterId, string clientKey,
            string sensorKey, bool bIsConnected, bool bIsCompatible)
        {
            try
            {
                // Master events replayed from HandleClientPairingState pass empty client and
                // sensor keys.
                string masterKey = MasterKeyFromIndex(masterId);
                int clientId = ConnectionScreenCtrl.IdFromElementName(clientKey);
                int sensorId = ConnectionScreenCtrl.IdFromElementName(sensorKey);

                bool isBadSignal = false;
                // A client counts as having a good signal when its RSSI is at or above the
                // streaming threshold. All entries stay true when no connection manager exists.
                bool[] bRSSIClientIsOK = ArrayHelper.CreateAndInitArray<bool>((int)ConnectionCount, true);
                if (ConnectionManager != null)
                {
                    for (int ci = 0; ci < ConnectionCount; ci++)
                    {
                        // Example: with a threshold of 50, an RSSI of 40 marks that client's
                        // signal as bad. A bad signal blocks readiness for that index and selects
                        // the bad-signal message below.
                        bRSSIClientIsOK[ci] = (ConnectionManager.GetRSSI(ci) >= Settings.Default.RSSIThresholdStreaming);
                    }
                }

                switch (devType)
                {
                    case DeviceType.Client:
                    {
                        // With a screen, a client event whose key is not a client element on the
                        // screen changes nothing and sends no notification. Without a screen, only
                        // the device set and the notification are updated.
                        if (ConnectionScreenCtrl != null)
                        {
                            if (ConnectionScreenCtrl.GetClientElementNames().Contains(clientKey))
                            {
                                await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(async () =>
                                {
                                    isBadSignal = !bRSSIClientIsOK[clientId];
                                    // While the master is connected, each client event activates
                                    // every client element, not only the one reported.
                                    if (masterConnected)
                                    {
                                        foreach (string key in ConnectionScreenCtrl.GetClientElementNames())
                                        {
                                            ConnectionScreenCtrl.ActivateClient(key);
                                        }
                                    }

                                    if (bIsConnected && bIsCompatible)
                                    {
                                        DeviceSetInfo.SetClientConnectionState(clientId, true);
                                        ConnectionScreenCtrl.ActivateMasterClientConnection(masterId, clientKey, isBadSignal);
                                        // The master is raised to Connected only from a lower
                                        // state. Its blink is restarted once in the connected
                                        // colour rather than on every client event.
                                        if (GetCurrentDeviceState(masterKey) < ConnectionScreenCtrl_ConnectionStates.Connected)
                                        {
                                            SetCurrentDeviceState(masterKey, ConnectionScreenCtrl_ConnectionStates.Connected);
                                            ConnectionScreenCtrl.StopMasterBlink(masterId, true);
                                            ConnectionScreenCtrl.StartMasterBlink(masterId, Settings.Default.DeviceLEDColorConnected.ToMediaColor(), Settings.Default.DeviceLEDColorConnected.ToMediaColor(), 2040, 520);
                                        }
                                        if (GetCurrentDeviceState(clientKey) < ConnectionScreenCtrl_ConnectionStates.Connected)
                                        {
                                            // The compatible client icon is set only while its
                                            // sensor is not Connected. This keeps the with-sensor
                                            // icon drawn by a sensor event.
                                            if (GetCurrentDeviceState(sensorKey) != ConnectionScreenCtrl_ConnectionStates.Connected)
                                            {
                                                ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.IconCompatible);
                                            }
                                            ConnectionScreenCtrl.StartClientBlink(clientKey, Settings.Default.DeviceLEDColorConnected.ToMediaColor(), Settings.Default.DeviceLEDColorConnected.ToMediaColor(), 1500, 200);
                                            SetCurrentDeviceState(clientKey, ConnectionScreenCtrl_ConnectionStates.Connected);
                                        }
                                        // clientId comes from IdFromElementName and must be a
                                        // valid index into the array from the constructor or
                                        // ResetConnectionView.
                                        clientsConnected[clientId] = true;
                                        ConnectionScreenCtrl.ActivateMaster(masterId);
                                        await NotifyForNewHandshakeState(clientId, DeviceType.Client, HandshakeState.FoundCompatibleDevice);
                                    }
                                    else
                                    {
                                        DeviceSetInfo.SetClientConnectionState(clientId, false);
                                        DeviceSetInfo.ResetSensorDataDefined(clientId);
                                        ConnectionScreenCtrl.DeactivateMasterClientConnection(masterId, clientKey);
                                        ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.Icon);
                                        ConnectionScreenCtrl.SetClientToolTip(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.TooltipCompatible);
                                        ConnectionScreenCtrl.StopClientBlink(clientKey, true);
                                        // A lost or incompatible client falls back to Searching,
                                        // not Disconnected, and its sensor data is marked
                                        // undefined.
                                        SetCurrentDeviceState(clientKey, ConnectionScreenCtrl_ConnectionStates.Searching);

                                        bool anyClientConnected = false;
                                        foreach (string key in ConnectionScreenCtrl.GetClientElementNames())
                                        {
                                            if (GetCurrentDeviceState(key) == ConnectionScreenCtrl_ConnectionStates.Connected)
                                            {
                                                anyClientConnected = true;
                                            }
                                        }
                                        // The master drops back to Searching only when no client
                                        // is still Connected. Example: two connected clients with
                                        // one lost keeps the master Connected.
                                        if (GetCurrentDeviceState(masterKey) != ConnectionScreenCtrl_ConnectionStates.Searching && !anyClientConnected)
                                        {
                                            SetCurrentDeviceState(masterKey, ConnectionScreenCtrl_ConnectionStates.Searching);
                                            ConnectionScreenCtrl.StopMasterBlink(masterId, true);
                                            ConnectionScreenCtrl.StartMasterBlink(masterId, Settings.Default.DeviceLEDColorSearching.ToMediaColor(), Settings.Default.DeviceLEDColorSearching.ToMediaColor(), 1500, 500);
                                        }
                                        clientsConnected[clientId] = false;
                                        await NotifyForNewHandshakeState(clientId, DeviceType.Client, HandshakeState.LostDevice);
                                    }
                                }, DispatcherPriority.Render);
                            }
                        }
                        else
                        {
                            await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(async () =>
                            {
                                if (bIsConnected && bIsCompatible)
                                {
                                    DeviceSetInfo.SetClientConnectionState(clientId, true);
                                    await NotifyForNewHandshakeState(clientId, DeviceType.Client, HandshakeState.FoundCompatibleDevice);
                                }
                                else
                                {
                                    DeviceSetInfo.SetClientConnectionState(clientId, false);
                                    DeviceSetInfo.ResetSensorDataDefined(clientId);
                                    await NotifyForNewHandshakeState(clientId, DeviceType.Client, HandshakeState.LostDevice);
                                }
                            }, DispatcherPriority.Render);
                        }
                        break;
                    }
                    case DeviceType.Sensor:
                    {
                        if (ConnectionScreenCtrl != null)
                        {
                            if (ConnectionScreenCtrl.GetSensorElementNames().Contains(sensorKey))
                            {
                                await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(async () =>
                                {
                                    // The UI, array and notification work happen only on a change
                                    // of the connected flag. A repeated event for an already
                                    // connected sensor refreshes only its connection state in the
                                    // device set.
                                    if (bIsConnected && bIsCompatible)
                                    {
                                        DeviceSetInfo.SetSensorConnectionState(sensorId, true);
                                        if (!sensorsConnected[sensorId])
                                        {
                                            SetCurrentDeviceState(sensorKey, ConnectionScreenCtrl_ConnectionStates.Connected);
                                            ConnectionScreenCtrl.ActivateClientSensorConnection(clientKey, sensorKey, false);
                                            ConnectionScreenCtrl.ActivateSensor(sensorKey);
                                            ConnectionScreenCtrl.SetSensorToolTip(sensorKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, sensorId, -1, "Unknown").Sensor.TooltipCompatible);
                                            ConnectionScreenCtrl.ActivateMaster(masterId);
                                            sensorsConnected[sensorId] = true;
                                            await NotifyForNewHandshakeState(sensorId, DeviceType.Sensor, HandshakeState.FoundCompatibleDevice);
                                        }
                                    }
                                    else
                                    {
                                        DeviceSetInfo.SetSensorConnectionState(sensorId, false);
                                        // The sensor data reset uses the client id taken from the
                                        // client key, not the sensor id.
                                        DeviceSetInfo.ResetSensorDataDefined(clientId);
                                        if (sensorsConnected[sensorId])
                                        {
                                            SetCurrentDeviceState(sensorKey, ConnectionScreenCtrl_ConnectionStates.Disconnected);
                                            ConnectionScreenCtrl.DeactivateClientSensorConnection(clientKey, sensorKey);
                                            ConnectionScreenCtrl.DeactivateSensor(sensorKey);
                                            // Not connected at all gives the not-found tooltip.
                                            // Connected but incompatible only resets the icon and
                                            // keeps the tooltip.
                                            if (!bIsConnected)
                                            {
                                                ConnectionScreenCtrl.SetSensorToolTip(sensorKey, Properties.ConnectionScreenCtrl.ConnectionScreenSensorTooltip_NotFound_Text);
                                                ConnectionScreenCtrl.ChangeSensorImage(sensorKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, sensorId, -1, "Unknown").Sensor.Icon);
                                            }
                                            else
                                            {
                                                ConnectionScreenCtrl.ChangeSensorImage(sensorKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, sensorId, -1, "Unknown").Sensor.Icon);
                                            }
                                            sensorsConnected[sensorId] = false;
                                            await NotifyForNewHandshakeState(sensorId, DeviceType.Sensor, HandshakeState.LostDevice);
                                        }
                                    }

                                    // The client icon then reflects the pair. The with-sensor icon
                                    // is used when both are Connected, the compatible icon when
                                    // only the client is.
                                    if (GetCurrentDeviceState(clientKey) == ConnectionScreenCtrl_ConnectionStates.Connected)
                                    {
                                        if (GetCurrentDeviceState(sensorKey) != ConnectionScreenCtrl_ConnectionStates.Connected)
                                        {
                                            ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.IconCompatible);
                                        }
                                        else
                                        {
                                            ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.IconCompatibleWithSensor);
                                        }
                                    }
                                }, DispatcherPriority.Render);
                            }
                        }
                        else
                        {
                            // Without a screen, sensor events only notify. The device set and
                            // sensorsConnected stay unchanged.
                            await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(async () =>
                            {
                                if (bIsConnected && bIsCompatible)
                                {
                                    await NotifyForNewHandshakeState(sensorId, DeviceType.Sensor, HandshakeState.FoundCompatibleDevice);
                                }
                                else
                                {
                                    await NotifyForNewHandshakeState(sensorId, DeviceType.Sensor, HandshakeState.LostDevice);
                                }
                            }, DispatcherPriority.Render);
                        }
                        break;

                    }
                    case DeviceType.Master:
                    {
                        // masterParams can be null through the null-conditional operator. Then the
                        // screen is left alone, but masterConnected and the notifications still
                        // change.
                        MasterParameterBase masterParams = DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown")?.Master;
                        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(async () =>
                        {
                            if (bIsConnected && bIsCompatible)
                            {
                                masterConnected = true;
                                if (ConnectionScreenCtrl != null && masterParams != null)
                                {
                                    ConnectionScreenCtrl.ActivateMaster(masterId);
                                    ConnectionScreenCtrl.ChangeMasterImage(masterId, masterParams.IconCompatible);
                                    // The searching blink starts only from Disconnected. A master
                                    // already Searching or Connected keeps its current blink.
                                    if (GetCurrentDeviceState(masterKey) < ConnectionScreenCtrl_ConnectionStates.Searching)
                                    {
                                        ConnectionScreenCtrl.StopMasterBlink(masterId, true);
                                        ConnectionScreenCtrl.StartMasterBlink(masterId, Settings.Default.DeviceLEDColorSearching.ToMediaColor(), Settings.Default.DeviceLEDColorSearching.ToMediaColor(), 1500, 500);
                                        SetCurrentDeviceState(masterKey, ConnectionScreenCtrl_ConnectionStates.Searching);
                                    }
                                    ConnectionScreenCtrl.SetMasterToolTip(masterId, masterParams.TooltipCompatible);
                                    foreach (string key in ConnectionScreenCtrl.GetClientElementNames())
                                    {
                                        // The client index is the key's position in the element
                                        // list, cast to ushort for the variant lookup.
                                        ushort clientIndex = (ushort)ConnectionScreenCtrl.GetClientElementNames().IndexOf(key);
                                        ConnectionScreenCtrl.ActivateClient(key);
                                        ConnectionScreenCtrl.ChangeClientImage(key, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientIndex, -1, "Unknown").Client.IconCompatible);
                                        ConnectionScreenCtrl.SetClientToolTip(key, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientIndex, -1, "Unknown").Client.TooltipCompatible);
                                    }
                                }
                                await NotifyForNewHandshakeState(masterId, DeviceType.Master, HandshakeState.FoundCompatibleDevice);
                            }
                            else
                            {
                                masterConnected = false;
                                // The view is rebuilt before the deactivation below. The rebuild
                                // clears the connected arrays and re-registers every element as
                                // Disconnected.
                                ResetConnectionView(true);
                                if (ConnectionScreenCtrl != null && masterParams != null)
                                {
                                    ConnectionScreenCtrl.DeactivateMaster(masterId);
                                    ConnectionScreenCtrl.ChangeMasterImage(masterId, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Master.Icon);
                                    ConnectionScreenCtrl.StopMasterBlink(masterId, true);
                                    SetCurrentDeviceState(masterKey, ConnectionScreenCtrl_ConnectionStates.Disconnected);
                                    // Not connected shows the plain tooltip. Connected but
                                    // incompatible shows the unknown tooltip.
                                    if (!bIsConnected)
                                    {
                                        ConnectionScreenCtrl.SetMasterToolTip(masterId, masterParams.Tooltip);
                                    }
                                    else
                                    {
                                        ConnectionScreenCtrl.SetMasterToolTip(masterId, masterParams.TooltipUnknown);
                                    }
                                    foreach (string key in ConnectionScreenCtrl.GetClientElementNames())
                                    {
                                        ushort clientIndex = (ushort)ConnectionScreenCtrl.GetClientElementNames().IndexOf(key);
                                        ConnectionScreenCtrl.DeactivateClient(key);
                                        ConnectionScreenCtrl.ChangeClientImage(key, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientIndex, -1, "Unknown").Client.Icon);
                                        ConnectionScreenCtrl.StopClientBlink(key, true);
                                        ConnectionScreenCtrl.SetClientToolTip(key, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientIndex, -1, "Unknown").Client.TooltipCompatible);
                                        SetCurrentDeviceState(key, ConnectionScreenCtrl_ConnectionStates.Disconnected);
                                    }
                                }
                                await NotifyForNewHandshakeState(masterId, DeviceType.Master, HandshakeState.LostDevice);
                                // Losing the master is also reported as lost for every client and
                                // sensor index, from 0 to ConnectionCount - 1.
                                for (int ci = 0; ci < ConnectionCount; ci++)
                                {
                                    await NotifyForNewHandshakeState(ci, DeviceType.Client, HandshakeState.LostDevice);
                                    await NotifyForNewHandshakeState(ci, DeviceType.Sensor, HandshakeState.LostDevice);
                                }
                            }
                        }, DispatcherPriority.Render);
                        break;
                    }
                    default:
                        break;
                }
                // Runs after every event type, including unknown ones. With the master
                // disconnected, nothing here runs, so measuringPossible and the message keep their
                // previous values.
                await Helpers.CurrentAppDispatcher.InvokeAsync(() =>
                {
                    if (masterConnected)
                    {
                        bool anyConnectionReady = false;
                        for (int ci = 0; ci < ConnectionCount; ci++)
                        {
                            // One complete index is enough. Example: with three connections,
                            // client 1, sensor 1 and a good signal on 1 make measuring possible
                            // even if 0 and 2 are missing. The record-download view makes it
                            // possible regardless.
                            if (clientsConnected[ci] && sensorsConnected[ci] && bRSSIClientIsOK[ci])
                            {
                                anyConnectionReady = true;
                                break;
                            }
                        }
                        if (anyConnectionReady || ShowConnectionViewForRecordDownload)
                        {
                            if (ConnectionScreenCtrl != null)
                            {
                                ConnectionScreenCtrl.DescriptionColor = new SolidColorBrush(Colors.Green);
                            }
                            measuringPossible = true;
                        }
                        else
                        {
                            if (ConnectionScreenCtrl != null)
                            {
                                ConnectionScreenCtrl.DescriptionColor = new SolidColorBrush(Colors.Red);
                            }
                            measuringPossible = false;
                        }
                        if (ConnectionScreenCtrl != null)
                        {
                            // A bad signal on any client selects the bad-signal message first.
                            // Next, a missing client selects the missing-client or pairing
                            // message. Next, a missing sensor outside the record-download view
                            // selects the connect-sensors message. Otherwise the
                            // measuring-possible message is shown.
                            if (ArrayHelper.IfAll<bool>(bRSSIClientIsOK, true))
                            {
                                if (ArrayHelper.IfAny<bool>(clientsConnected, false))
                                {
                                    if (measuringPossible)
                                    {
                                        ConnectionScreenCtrl.Description = Properties.ConnectionScreenCtrl.ConnectionScreenMsg_MeasuringPossibleButMissingClient;
                                    }
                                    else
                                    {
                                        ConnectionScreenCtrl.Description = Properties.ConnectionScreenCtrl.ConnectionScreenMsg_PowerOnOrStartPairing;
                                    }
                                }
                                else
                                {
                                    if (!ShowConnectionViewForRecordDownload && ArrayHelper.IfAny<bool>(sensorsConnected, false))
                                    {
                                        ConnectionScreenCtrl.Description = Properties.ConnectionScreenCtrl.ConnectionScreenMsg_PlsConnectSensors;
                                    }
                                    else
                                    {
                                        ConnectionScreenCtrl.Description = Properties.ConnectionScreenCtrl.ConnectionScreenMsg_MeasuringPossible;
                                    }
                                }
                            }
                            else
                            {
                                ConnectionScreenCtrl.Description = Properties.ConnectionScreenCtrl.ConnectionScreenMsg_MeasuringPossibleButBadSignal;
                            }
                        }
                    }
                }, DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                // Logging is awaited asynchronously, so a failure anywhere in the handler ends
                // here without reaching the caller.
                await DorroRix.Logging.Logger.LogExceptionAsync("HandshakeInfoCallback(...) failed!", ex);
            }
        }

        /// <summary>
        /// Event handler for client clicks; clicks on inactive elements are ignored. It shows the
        /// pairing view and runs the pairing. After that, if no device is still busy, it clears the
        /// pairing visuals, resets the view and replays a master handshake so the status is
        /// computed again.
        /// </summary>
        private async void HandleClientPairingState(string deviceName, bool isActive, bool isBlinking)
        {
            if (!isActive)
            {
                return;
            }

            try
            {
                this.ShowClientPairing(deviceName);
                await this.HandleClientPairing(deviceName, isActive, isBlinking);
            }
            catch(OperationCanceledException)
            {
                // ignore nothing to be done here
                this.CancelOperationTokenSource = new CancellationTokenSource();
            }
            catch(Exception)
            {
                // ignore we can continue anyway
            }

            // A negative busy count is clamped to zero before the pairing visuals are cleared.
            if (this.NumberOfCurrentlyBusyDevices <= 0)
            {
                this.NumberOfCurrentlyBusyDevices = 0;
                this.ConnectionScreenCtrl.StopMasterBlink(masterIndex, false);
                this.ConnectionScreenCtrl.ChangeMasterImage(masterIndex, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, -1, -1, "Unknown").Master.Icon);

                foreach (string clientKey in this.ConnectionScreenCtrl.GetClientElementNames())
                {
                    int clientId = ConnectionScreenCtrl.IdFromElementName(clientKey);
                    this.ConnectionScreenCtrl.StopClientBlink(clientKey, false);
                    this.ConnectionScreenCtrl.ChangeClientImage(clientKey, DeviceSetInfo.GetSensorDeviceParameterVariant(-1, clientId, -1, "Unknown").Client.Icon);
                }

                ResetConnectionView();

                // reset and remove all
                if (IsCurrentUSBDeviceSet == true)
                {
                    // The replayed master event uses empty keys. Its connected flags follow
                    // whether a current USB device is set, which marks the master compatible or
                    // lost.
                    await HandshakeInfoHandler(DeviceType.Master, masterIndex, "", "", true, true);
                }
                else
                {
                    await HandshakeInfoHandler(DeviceType.Master, masterIndex, "", "", false, false);
                }
            }
        }



        #region imu-data

        /// <summary>
        /// Read and written as a plain field; no method shown in this class reads it for streaming.
        /// </summary>
        public IMUDataRequest IMUDataRequestForStreaming { get => imuDataRequestForStreaming; set => imuDataRequestForStreaming = value; }




        /// <summary>
        /// Returns true whenever the transaction returns any response object. Validity and payload
        /// are not inspected, unlike the record start. Cancellation before sending is rethrown;
        /// other exceptions are logged and give false.
        /// </summary>
        public async Task<bool> StartStreamDataWithIMUData(string pnpDeviceId, ushort deviceAddr, IMUDataRequest imuDataRequest)
        {
            bool bRet = false;
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                int index = deviceAddr - 1;
                // The address is converted to index address - 1. That index's stream-started event
                // is reset before the request is sent.
                this.SignalEvents_StreamStarted[index].Reset();

                TransactionRequest req = new TransactionRequest(deviceAddr, CMD_STARTSTREAMDATA, MessageId);
                // A payload is attached only when the IMU request yields a non-empty string.
                // Otherwise the start command goes out without a payload.
                if(imuDataRequest != null)
                {
                    string bitmaskString = imuDataRequest.GetAsStringDictionary();
                    if (bitmaskString != null && bitmaskString != "")
                    {
                        byte[] payloadData = StringToByteArray(bitmaskString);
                        req = new TransactionRequest(deviceAddr, CMD_STARTSTREAMDATA, MessageId, payloadData);
                    }
                }
                TransactionResponse res = await this.ConnectionManager.DoTransaction(pnpDeviceId, req);
                if (res != null)
                {
                    bRet = true;
                }
                else
                {
                    Logger.LogWarn("StartStreamData() failed!");
                }
            }
            catch (OperationCanceledException oce)
            {
                Logger.LogInfo("StartStreamData() canceled!");
                throw oce;
            }
            catch (Exception ex)
            {
                Logger.LogException("StartStreamData() throws unexpected exception!", ex);
            }
            return bRet;
        }

        /// <summary>
        /// Succeeds only when the response is valid, has no communication error, is the expected
        /// response and carries exactly one payload byte equal to 0. Anything else, for example
        /// payload [3], logs a warning and returns false.
        /// </summary>
        public async Task<bool> StartRecord2FlashstorageWithIMUData(string pnpDeviceId, ushort devAddr, string recFileheader, IMUDataRequest imuDataRequest = null)
        {
            bool bRet = false;
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // The IMU description is added only with a non-null header and a non-zero bitmask
                // byte. Example: header "name=x" becomes "name=x;" followed by the IMU string.
                if (imuDataRequest != null && recFileheader != null && imuDataRequest.GetAsBitMaskByte() != 0)
                {
                    if (!recFileheader.EndsWith(";")) recFileheader += ";";
                    recFileheader += imuDataRequest.GetAsStringDictionary();
                }

                // The header is sent as UTF-8 bytes, converted with the communication's endianness
                // flag.
                byte[] dataBytes = TransferData.Utf8StringToByteArray(recFileheader, CommunicationIsBigEndian);

                TransactionResponse res = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_STARTRECORDDATA, MessageId, dataBytes), 0);
                if (res != null && res.IsValid)
                {
                    if (res.IsCommunicationError)
                    {
                        Logger.LogInfo("StartRecord2Flashstorage() result is communication error!");
                        return false;
                    }
                    else if (!res.IsCorrectResponse)
                    {
                        Logger.LogInfo("StartRecord2Flashstorage() result is unexepected response!");
                        return false;
                    }
                    else if (res.PayloadData != null && res.PayloadData.Length == 1)
                    {
                        if (res.PayloadData[0] == 0) // error code 0 start record successfully
                        {
                            Logger.LogInfo("StartRecord2Flashstorage() succeeded!");
                            return true;
                        }
                    }
                }

                Logger.LogWarn("StartRecord2Flashstorage() failed!");

            }
            catch (OperationCanceledException oce)
            {
                Logger.LogInfo("StartRecord2Flashstorage() canceled!");
                throw oce;
            }
            catch (Exception ex)
            {
                Logger.LogException("StartRecord2Flashstorage() throws unexpected exception!", ex);
            }
            return bRet;
        }


        #endregion



        /// <summary>
        /// The value order matters. The handshake and pairing code compare states with &lt; and
        /// &gt;=, relying on Disconnected &lt; Searching &lt; Connected.
        /// </summary>
        protected enum ConnectionScreenCtrl_ConnectionStates
        {
            Disconnected,
            Searching,
            Connected
        }

        /// <summary>
        /// Keyed by master, client and sensor element names. Only InitDeviceConnectionTopology adds
        /// keys; the set methods change existing entries only.
        /// </summary>
        protected Dictionary<string, ConnectionScreenCtrl_ConnectionStates> CurrentDeviceStates;
        protected Dictionary<string, ConnectionScreenCtrl_ConnectionStates> LastDeviceStates;

        /// <summary>
        /// Keys that were never registered are ignored. For known keys, the current state is first
        /// copied to LastDeviceStates. Example: Searching set to Connected leaves Last = Searching
        /// and Current = Connected.
        /// </summary>
        protected void SetCurrentDeviceState(string key, ConnectionScreenCtrl_ConnectionStates newState)
        {
            if (CurrentDeviceStates.ContainsKey(key))
            {
                if (LastDeviceStates.ContainsKey(key))
                {
                    LastDeviceStates[key] = CurrentDeviceStates[key];
                }
                else
                {
                    LastDeviceStates.Add(key, CurrentDeviceStates[key]);
                }
                CurrentDeviceStates[key] = newState;
            }

        }

        /// <summary>
        /// An unknown key, such as an empty key or a sensor key in the record-download view, reads
        /// as Disconnected.
        /// </summary>
        protected ConnectionScreenCtrl_ConnectionStates GetCurrentDeviceState(string key)
        {
            if (CurrentDeviceStates.ContainsKey(key))
            {
                return CurrentDeviceStates[key];
            }
            return ConnectionScreenCtrl_ConnectionStates.Disconnected;
        }

        /// <summary>
        /// Same fallback as GetCurrentDeviceState: an unknown key gives Disconnected.
        /// </summary>
        protected ConnectionScreenCtrl_ConnectionStates GetLastDeviceState(string key)
        {
            if (LastDeviceStates.ContainsKey(key))
            {
                return LastDeviceStates[key];
            }
            return ConnectionScreenCtrl_ConnectionStates.Disconnected;
        }




        #region private variables

        private int masterIndex;
        /// <summary>
        /// Written only by the status block at the end of the handshake handler, and only while the
        /// master is connected.
        /// </summary>
        private bool measuringPossible;
        /// <summary>
        /// Set by master handshakes; read by the client branch and by the status block.
        /// </summary>
        private bool masterConnected;
        /// <summary>
        /// One entry per connection, indexed by client id. Replaced on each view reset, which marks
        /// every client as not connected.
        /// </summary>
        private bool[] clientsConnected;
        /// <summary>
        /// One entry per connection, indexed by sensor id. The sensor branch uses it to act only on
        /// connection changes.
        /// </summary>
        private bool[] sensorsConnected;
        private object topologyLock;
        /// <summary>
        /// False while a topology rebuild runs; set back to true in that method's finally block.
        /// </summary>
        private bool topologyInitIdle;
        /// <summary>
        /// Backing field of IMUDataRequestForStreaming; the attribute hides it from the debugger's
        /// variable views.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IMUDataRequest imuDataRequestForStreaming;
        #endregion
    }


}

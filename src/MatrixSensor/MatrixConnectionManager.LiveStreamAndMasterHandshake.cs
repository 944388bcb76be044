/*
 * Runs the live-data receive loop for the shared master port, and passes master property and
 * handshake requests on to WifiCommunication. ListenForLiveData tells all clients to start
 * streaming, then loops, reading either by polling or from the open stream, and tracks consecutive
 * failed reads and each client's signal strength. It stops when no allowed client is left, when
 * the signal stays bad, or when the master or all clients are gone. It shares per-client arrays
 * such as ShallStopListeningDataFromClient and DataStreamingStarted with the handshake methods.
 * Those methods either pair a client through the same polling path or connect a client and then
 * its sensor directly.
 */
using FtdiCommunication.MatrixSensor.Pressure;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        /// <summary>
        /// Returns false at once when there is no shared port; that return comes before the try, so
        /// the finally block does not run and IsListenThreadFinished is left unchanged. Otherwise
        /// the result is true when the loop ends normally or is canceled, and false after an
        /// unexpected exception.
        /// </summary>
        public override async Task<bool> ListenForLiveData()
        {
            const bool EntryListenForLiveData = true;
            // Find shared port for streaming
            if (SharedDevicePort == null)
            {
                return false;
            }

            // Set event indicators
            StartingListenForData = EntryListenForLiveData;
            try
            {
                // read periodically from USB device port
                LastAliveSignalsFromClients = new DateTime?[ConnectionCount];
                // LastAliveSignalsFromClients starts with null entries, and a null entry skips the
                // keep-alive check further down. The error array holds each client's count of
                // consecutive bad-signal passes.
                int[] communicationErrorsFromClient = new int[ConnectionCount];
                // Each client starts with no bad-signal history and is not marked as streaming;
                // the finally block clears DataStreamingStarted again when the loop ends.
                for (short i = 0; i < ConnectionCount; i++)
                {
                    communicationErrorsFromClient[i] = 0;
                    DataStreamingStarted[i] = false;
                } // for i;

                // Every compatible client is told to start streaming (CMD_STARTSTREAMDATA with the
                // IMU request), before the loop below reads the port.
                await StartStreamingAllClients();

                // This snapshot decides which clients the allowed-client check below skips: a
                // client that is stopped in the snapshot and whose streaming never started is
                // ignored.
                bool[] shallStopListeningDataOld = await TellClientsShallStopManualDataCommunication();

                ShallStopListeningData = false;
                IsListeningForData = false;

                long StreamingTimeOutInMs = WifiCommunication.TimeOutStreamingLiveDataInMs;
                long StreamingKeepAliveTestTimeOutInMs = WifiCommunication.TimeOutStreamingKeepAliveSignalInMs;
                sbyte RSSIThreshold = Properties.Settings.Default.RSSIThresholdStreaming;
                long BadSignalCounter = 0;
                long ReadAccessErrorCounter = 0;
                // The shorter read timeout applies only while this loop runs; the finally block
                // sets it back to 1000 ms.
                CurrentPortSettings.ReadAccessTimeoutInMs = 500;
                // The limit is the number of 500 ms reads that fit in the streaming timeout; for
                // example 5000 ms / 500 gives 10, and the connection check below fires on the 11th
                // consecutive failure, because it tests greater-than.
                long ErrorCountLimit = StreamingTimeOutInMs / (int)CurrentPortSettings.ReadAccessTimeoutInMs;   // loop repeats
                long BadSignalCounterLimit = Properties.Settings.Default.BadSignalCounterLimitStreaming;

                // Start measuring
                await Logger.LogInfoAsync($"ListenForLiveData(): Listen to Stream with StreamingTimeOut = {StreamingTimeOutInMs}ms, ErrorCountLimit = {ErrorCountLimit}");
                // Counts active passes up to 10 and then stays at 10, so the stop-flag refresh
                // after a failed read can only run during the first nine active passes.
                int iErrorsWatchdogCounterNotTestedRSSI = 0;
                while (!ShallStopListeningData)
                {
                    // Cancellation surfaces as OperationCanceledException, which the catch below
                    // turns into a true result.
                    ListenToConnectionsCancellationTokenSource?.Token.ThrowIfCancellationRequested();

                    // pause listening on this flag
                    if (!ShallListeningData)
                    {
                        // While paused, the loop keeps spinning without reading and clears
                        // IsListeningForData, so observers see that no read is active.
                        IsListeningForData = false;
                        continue;
                    }

                    IsListeningForData = true;

                    bool hasReceivedData = false;
                    // watchdog for warning if no measurements are received........
                    if (iErrorsWatchdogCounterNotTestedRSSI < 10)
                    {
                        iErrorsWatchdogCounterNotTestedRSSI++;
                    }
                    if (IsPollingData)
                    {
                        // read data per LiveStream polling
                        await PollSensorValuesFromClients();
                    }
                    else if (IsStreamMappingChanging)
                    {
                        // While the stream mapping changes, nothing is read, but the pass counts
                        // as received, so no read failure builds up.
                        hasReceivedData = true;
                    }
                    else
                    {
                        // read data per LiveStream on an open pipe
                        // Wait for receiving an OCTET stream with received measuring sensor data values within timeout. If timeout, repeat listening.
                        hasReceivedData = await DirectReadStreamFromClients(ListenToConnectionsCancellationTokenSource?.Token ?? CancellationToken.None, CommunicationMode.LiveStream);
                    }
                    if (!hasReceivedData)
                    {
                        Logger.LogWarn("ListenForLiveData() Timeout while waiting for live stream data!");
                        // Each pass without data adds one to the consecutive failure count that is
                        // compared with ErrorCountLimit below.
                        ReadAccessErrorCounter++;
                    }
                    else
                    {
                        // Any pass that receives data starts the failure count over, so only an
                        // unbroken run of failed reads can reach the limit.
                        ReadAccessErrorCounter = 0;

                        // measure success
                        int connectedCount = 0;
                        for (short i = 0; i < communicationErrorsFromClient.Length; i++)
                        {
                            // A client whose last alive signal is older than the keep-alive
                            // timeout is reported as a transaction timeout; this report changes no
                            // counter.
                            if (LastAliveSignalsFromClients != null && ((LastAliveSignalsFromClients[i] != null) && (DateTime.Now - LastAliveSignalsFromClients[i]) > TimeSpan.FromMilliseconds(StreamingKeepAliveTestTimeOutInMs)))
                            {
                                NotifyForDisturbedCommunication(i, CommunicationInterruptionType.TransactionTimeout);
                            }
                            // An RSSI below the threshold adds one to that client's count and a
                            // good reading resets it; with a threshold of -80, readings of -85,
                            // -90 and -70 give counts of 1, 2 and 0.
                            sbyte signalStrengthRSSI = GetRSSI(i);
                            if (signalStrengthRSSI < RSSIThreshold)
                            {
                                Logger.LogWarn("ListenForLiveData() BadSignal recognized while live stream data!");
                                communicationErrorsFromClient[i]++;
                            }
                            else
                            {
                                communicationErrorsFromClient[i] = 0;
                                connectedCount++;
                            }
                            // BadSignalCounter holds the highest count any client has reached and
                            // goes back to zero only when every client reads well in the same
                            // pass. So if one client recovers while another is still bad, the
                            // counter keeps its old maximum.
                            if (communicationErrorsFromClient[i] > BadSignalCounter)
                            {
                                BadSignalCounter = communicationErrorsFromClient[i];
                            }
                        } // for i
                        if (connectedCount == communicationErrorsFromClient.Length)
                        {
                            BadSignalCounter = 0;
                        }
                    }

                    // sum clients values and set indicators
                    bool noNecessaryClientRemaining = true;
                    // Walks ShallStopListeningDataFromClient.Length entries while indexing the
                    // snapshot and DataStreamingStarted, so both must be at least that long; the
                    // snapshot is a clone of this array and has the same length.
                    for (short i = 0; i < ShallStopListeningDataFromClient.Length; i++)
                    {
                        if (shallStopListeningDataOld[i] == true && !DataStreamingStarted[i])
                        {
                            // Client not connected or is no working sensor (maybe refused use case)
                            continue;
                        }
                        if (IsClientAllowedListeningData(i))
                        {
                            // The flag stays true only when no allowed client is left, and in
                            // that case streaming stops.
                            noNecessaryClientRemaining = false;
                        }
                        // else client not used anymore and streaming is no more needed
                    }
                    if (noNecessaryClientRemaining)
                    {
                        StopListeningData();
                    }

                    // handle BadSignalCounter overshoots limit
                    if (BadSignalCounter > BadSignalCounterLimit)
                    {
                        // Reached once BadSignalCounter is above the limit; index -1 reports
                        // BadSignalAbort for all clients at once.
                        Logger.LogWarn("ListenForLiveData() BadSignalLimit reached while live stream data! Cancel streaming because of too bad connection ...");
                        NotifyForDisturbedCommunication(-1, CommunicationInterruptionType.BadSignalAbort);
                        if (!Properties.Settings.Default.PlantaPress_IgnoreDisturbedCommunication)
                        {
                            StopListeningData();
                        }
                        else
                        {
                            // bad-signal counts start over so later passes run the timeout checks
                            BadSignalCounter = 0;
                            Array.Clear(communicationErrorsFromClient, 0, communicationErrorsFromClient.Length);
                        }
                        // Skips the stop-flag refresh and the read-failure checks for this pass.
                        continue;
                    }

                    // If ReadAccess failed test consecutive watchdog breaking mechanism if the device is there. Allow read external ShallListeningFlag then
                    // check whether device is still connected
                    if (ReadAccessErrorCounter > 0 && iErrorsWatchdogCounterNotTestedRSSI > 0 && iErrorsWatchdogCounterNotTestedRSSI < 10)
                    {
                        // The stop flags are re-evaluated after a failed read, so a client whose
                        // compatible sensor has gone drops out of the allowed-client check on
                        // later passes.
                        shallStopListeningDataOld = await TellClientsShallStopManualDataCommunication();
                    }

                    // Check whether maximum error limit (timeout) was reached
                    if (ReadAccessErrorCounter > ErrorCountLimit)
                    {
                        // Connection lost
                        Logger.LogWarn("ListenForLiveData() ErrorLimit reached while waiting for live stream data! Checking connected master and clients...");
                        // Notify for disturbed communication
                        if (!IsCurrentUSBDeviceReadyToUse)
                        {
                            // disconnect all clients too!
                            NotifyForDisturbedCommunication(-1, CommunicationInterruptionType.MasterDisconnected);
                            // no not reconnect
                            StopListeningData();
                        }
                        else
                        {
                            // The master still answers, so the connected client list is fetched,
                            // and the failure count starts over only if that list contains at
                            // least one allowed client. When the master is not ready, streaming
                            // stops whatever the ignore setting is.
                            IsListeningForData = false;

                            // Check if any client is connected .....
                            List<ushort> clientsConnected = await WifiCommunication.GetConnectedDevices(CurrentUSBMasterInfo.PnPDeviceId);
                            int notifiedDisturbedCommunicationSensorCount = 0;
                            if (clientsConnected != null)
                            {
                                foreach (var ncra in clientsConnected)
                                {
                                    // Device addresses start at 1 while client indices start at 0,
                                    // so address 1 maps to index 0.
                                    int ncri = (int)ncra - 1;
                                    if (IsClientAllowedListeningData(ncri))
                                    {
                                        notifiedDisturbedCommunicationSensorCount++;
                                    }
                                } // foreach USBStatus measureDevice;
                            }

                            // A null list counts the same as having no allowed client. With the
                            // ignore setting on, ReadAccessErrorCounter stays above the limit, so
                            // the next failed read runs this check again.
                            if (clientsConnected == null || notifiedDisturbedCommunicationSensorCount == 0)
                            {
                                // USB2Port is in use but all least one Client has gone
                                NotifyForDisturbedCommunication(-1, CommunicationInterruptionType.AllClientsDisconnected);
                                // no not reconnect
                                if (!Properties.Settings.Default.PlantaPress_IgnoreDisturbedCommunication)
                                {
                                    StopListeningData();
                                }
                            }
                            else
                            {
                                IsListeningForData = true;
                                // Starting the count over gives the stream another full
                                // ErrorCountLimit window before the client list is checked again.
                                ReadAccessErrorCounter = 0;
                            }
                        }
                    }
                } // while Data live streaming
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo($"ListenForLiveData() canceled!");
                // Cancellation counts as a normal end of listening.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException($"ListenForLiveData() failed unexpected for shared sensor device!", ex);
                return false;
            }
            finally
            {
                // In polling mode the per-client flags are left as they are; otherwise every
                // client is marked to stop and its streaming flag is cleared.
                if (!IsPollingData)
                {
                    // Stop all clients
                    for (short i = 0; i < ConnectionCount; i++)
                    {
                        ShallStopListeningDataFromClient[i] = true;

                        ushort CurrentClientAddress = ClientAddressFromIndex(i);
                        if (DataStreamingStarted[i])
                        {
                            DataStreamingStarted[i] = false;
                        }
                    } // for each client
                }

                IsListeningForData = false;
                IsListenThreadFinished = true;
                // Restores the read timeout that the loop shortened to 500 ms.
                CurrentPortSettings.ReadAccessTimeoutInMs = 1000;
            }
            return true;
        }

        /// <summary>
        /// These four property getters pass their arguments straight on to WifiCommunication and
        /// add no error handling, so its exceptions reach the caller.
        /// </summary>
        public async Task<byte[]> GetMasterDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId) =>
            await WifiCommunication.GetDeviceProperty(pnpDeviceId, devAddr, propId);

        public async Task<Dictionary<ushort, byte[]>> GetMasterDeviceProperties(string pnpDeviceId, ushort devAddr) =>
            await WifiCommunication.GetDeviceProperties(pnpDeviceId, devAddr);

        public async Task<byte[]> GetMasterSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId) =>
            await WifiCommunication.GetSensorProperty(pnpDeviceId, devAddr, propId);

        public async Task<Dictionary<ushort, byte[]>> GetMasterSensorProperties(string pnpDeviceId, ushort devAddr, bool compatibleClientsOnly = true) =>
            await WifiCommunication.GetSensorProperties(pnpDeviceId, devAddr, compatibleClientsOnly);

        public async Task<int> HandleMasterHandshake(Func<Byte[], int> CallbackMasterWriteDataBlock, Func<Byte[], int, Byte[]> CallbackMasterReadDataBlock, System.Threading.CancellationToken cancellationToken, NotifyNewHandshakeState callbackMasterHandshakeState = null)
        {
            try
            {
                // CancelHandshakeOperations is called when the token is canceled during the
                // handshake.
                cancellationToken.Register(CancelHandshakeOperations);
                CallbackMasterHandshakeState = callbackMasterHandshakeState;
                // The handshake result from WifiCommunication is returned as it is; this method
                // returns -1 only after an unexpected exception.
                int handshakeResult = await WifiCommunication.HandleMasterHandshake(null, null);
                return handshakeResult;
            }
            catch (OperationCanceledException ocex)
            {
                // make it operable once again
                CancelAllOperationToken = new CancellationTokenSource();
                // The caller still receives the cancellation after the token source has been
                // replaced.
                throw ocex;
            }
            catch (Exception ex)
            {
                await Logger.LogExceptionAsync($"HandleMasterHandshake(...) failed unexpected!", ex);
            }
            return -1;
        }

        /// <summary>
        /// Address of the sensor to pair, recorded while polling.
        /// </summary>
        protected ushort SensorAddressToPair { get; set; }

        /// <summary>
        /// Type of the sensor to pair, recorded while polling.
        /// </summary>
        protected SensorType SensorTypeToPair { get; set; }

        /// <summary>
        /// What the manager is doing with the devices, e.g. pairing a client.
        /// </summary>
        protected DeviceState DeviceState { get; set; }

        /// <summary>
        /// Marks every client without a compatible client and sensor to stop listening, and returns
        /// a snapshot of the per-client stop flags.
        /// </summary>
        private Task<bool[]> TellClientsShallStopManualDataCommunication()
        {
            // Flags are only ever set to true here, so a client that was marked earlier stays
            // marked even if it has since become compatible.
            for (int i = 0; i < ConnectionCount; i++)
            {
                if (!IsCompatibleClientAndSensorConnected(i))
                    ShallStopListeningDataFromClient[i] = true;
            }
            // The clone is an independent copy, so later changes to the live flags do not alter
            // the snapshot the listen loop holds.
            return Task.FromResult((bool[])ShallStopListeningDataFromClient.Clone());
        }

        public async Task<bool> HandleClientHandshake(ushort sensorAddress, NotifyNewHandshakeState callbackClientHandshakeState, NotifyNewHandshakeState callbackSensorHandshakeState, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.Register(CancelHandshakeOperations);
                if (IsPollingData)
                {
                    // The state callbacks are stored on both paths, so the pairing poll and the
                    // direct connection report progress through the same callbacks.
                    CallbackClientHandshakeState = callbackClientHandshakeState;
                    CallbackSensorHandshakeState = callbackSensorHandshakeState;
                    // it's not allowed to pair another device
                    SensorAddressToPair = sensorAddress;
                    SensorTypeToPair = SensorType.Unknown;
                    // The pairing request is recorded for the polling pass; the sensor type starts
                    // as Unknown until it is learned.
                    DeviceState = DeviceState.PairingClient;

                    // One polling pass runs with the pairing request in place, and its result
                    // becomes this method's result.
                    bool isPairingTested = await PollSensorValuesFromClients();
                    return isPairingTested;
                }
                // Handle forced handshake, all changes are saved to Settings
                CallbackClientHandshakeState = callbackClientHandshakeState;
                CallbackSensorHandshakeState = callbackSensorHandshakeState;
                // The sensor is tried only after the client has connected; the method returns true
                // however these attempts end.
                if (await TryConnectCompatibleClient(sensorAddress, cancellationToken))
                    await TryConnectCompatibleSensor(sensorAddress, cancellationToken);
                return true;
            }
            catch (OperationCanceledException ocex)
            {
                // make it operable once again
                CancelAllOperationToken = new CancellationTokenSource();
                throw ocex;
            }
            catch (Exception ex)
            {
                await Logger.LogExceptionAsync($"HandleMasterHandshake(...) failed unexpected!", ex);
            }
            // Unexpected errors are logged and reported as false, while cancellation is rethrown
            // to the caller.
            return false;
        }
    }
}

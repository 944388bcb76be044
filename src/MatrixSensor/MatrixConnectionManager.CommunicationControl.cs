using FtdiCommunication.MatrixSensor.Pressure;
using Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region Local Methods

        private async Task<bool> StopCommunication()
        {
            var awaiter = PauseStreamingData(null);
            return await awaiter;
        }

        /// <summary>
        /// Stops recording to the flash storages of all connected clients.
        /// </summary>
        /// <param name="device"></param>
        /// <returns>True when all clients stopped recording.</returns>
        private async Task<bool> FetchRecordsFromExternalFlashStorages(FTDI_USBDeviceInfo device)
        {
            // Every slot starts as true, so with ConnectionCount zero the loop never runs and the
            // method reports success.
            bool[] results = ArrayHelper.CreateAndInitArray((int)ConnectionCount, true);

            for (int aidx = 0; aidx < ConnectionCount; aidx++)
            {
                results[aidx] = await WifiCommunication.StopRecord2Flashstorage(device.PnPDeviceId, ClientAddressFromIndex(aidx));
                // The stop result is replaced by true for a client without a compatible client and
                // sensor, so a missing client never blocks the overall result. The stop command is
                // still sent to it first.
                if (!IsCompatibleClientAndSensorConnected(aidx))
                    results[aidx] = true;
                // Each client gets its stop command 100 ms apart, and a further 200 ms follows the
                // loop before the result is returned.
                await Task.Delay(100);
            }

            await Task.Delay(200);
            return ArrayHelper.IfAll(results, true);
        }

        /// <summary>
        /// Stops streaming and reading of the flash storage recorded data of all available clients.
        /// </summary>
        /// <param name="device"></param>
        private async Task<bool> StopReadingExternalFlashStorages(FTDI_USBDeviceInfo device)
        {
            bool[] results = ArrayHelper.CreateAndInitArray((int)ConnectionCount, true);

            for (int aidx = 0; aidx < ConnectionCount; aidx++)
            {
                results[aidx] = await WifiCommunication.StopStreamData(device.PnPDeviceId, ClientAddressFromIndex(aidx));
                // The flash read is stopped even when stopping the stream failed, and a client
                // only counts as stopped when both calls succeeded.
                bool res = await WifiCommunication.StopGetRecordFromFlashstorage(device.PnPDeviceId, ClientAddressFromIndex(aidx));
                results[aidx] = results[aidx] && res;
                if (!IsCompatibleClientAndSensorConnected(aidx))
                    results[aidx] = true;
            }
            // The overall result is taken before the listener is cancelled and the buffers are
            // cleaned, and that cleanup runs whatever the result is.
            bool result = ArrayHelper.IfAll(results, true);
            CancelListeningData();
            // Both buffers are cleaned after listening is cancelled, so bytes still queued from
            // the stopped stream or flash read are not left for the next command.
            CleanInputBuffer();
            CleanOutputBuffer();
            return result;
        }

        /// <summary>
        /// Stops the live data streaming of all clients of the current connected device set (pressure double pad master and its clients).
        /// </summary>
        /// <param name="device"></param>
        private async Task<bool> StopStreamingOfCurrentDevice(FTDI_USBDeviceInfo device)
        {
            // Clients that are not streaming live data keep their initial true, so only
            // live-streaming clients can make the result false.
            bool[] results = ArrayHelper.CreateAndInitArray((int)ConnectionCount, true);

            if (WifiCommunication != null && CurrentUSBMasterInfo != null)
            {
                // Without an explicit device, the current USB master is used. When the
                // communication base or the master is null, nothing is sent and the all-true array
                // returns true.
                if (device is null)
                    device = CurrentUSBMasterInfo;
                if (device is null)
                    return false;

                // A client is tried at most five times with 100 ms between attempts. If all five
                // fail, its slot stays false.
                int maxRetries = 5;
                for (int aidx = 0; aidx < ConnectionCount; aidx++)
                {
                    if (IsStreamingStateClient(aidx) == StreamingStatus.StreamingLiveData)
                    {
                        for (int cnrTimeout = 0; cnrTimeout < maxRetries; cnrTimeout++)
                        {
                            results[aidx] = await WifiCommunication.StopStreamData(device.PnPDeviceId, ClientAddressFromIndex(aidx));
                            if (results[aidx])
                            {
                                // After a successful stop there is still a 100 ms pause before the
                                // next client is handled.
                                await Task.Delay(100);
                                break;
                            }
                            else
                            {
                                await Task.Delay(100);
                            }
                        }
                    }
                }
            }

            bool okay = ArrayHelper.IfAll(results, true);
            return okay;
        }

        private async Task<bool> CancelCurrentMasterCommunication()
        {
            // The current communication is stopped before listening is cancelled, and the result
            // of the stop is not looked at. Only the cancel result is returned.
            await WifiCommunication.StopCurrentCommunication(null);
            return CancelListeningData();
        }

        /// <summary>
        /// Connects the current device set again and takes over the client and sensor properties of all clients.
        /// </summary>
        /// <param name="bIgnoreCurrentState">True to connect even when all compatible clients and sensors are connected.</param>
        /// <returns>The result of the connection, false when no device set is present or no connection was needed.</returns>
        public async Task<bool> ReconnectCurrentDeviceSet(bool bIgnoreCurrentState)
        {
            if (!HasCurrentConnectedDeviceSet)
                return false;

            // bIgnoreCurrentState forces a reconnect even when every compatible client and sensor
            // is already connected.
            if (!AreAllCompatibleClientsAndSensorsConnected || bIgnoreCurrentState)
            {
                // The property copy below runs even when the connection failed. In that case it
                // copies whatever dictionaries the communication base holds.
                bool result = await ConnectSharedDevice(CurrentConnectedDeviceSet.PnPDeviceId);
                for (int clIdx = 0; clIdx < ConnectionCount; clIdx++)
                {
                    var sensorData = CurrentConnectedDeviceSet.GetSensorDataByIndex(clIdx);
                    if (sensorData is null)
                        continue;

                    // New dictionaries are built so that later changes to the communication base's
                    // collections do not reach the sensor data. The byte arrays inside are still
                    // shared.
                    sensorData.ClientProperties = new Dictionary<ushort, byte[]>(WifiCommunication.ClientPropertyDictionaries[clIdx]);
                    sensorData.SensorProperties = new Dictionary<ushort, byte[]>(WifiCommunication.SensorPropertyDictionaries[clIdx]);
                    // A horizontally symmetric set places each client at its own index. Other sets
                    // use the position id reported by the sensor.
                    if (CurrentConnectedDeviceSet.IsHorizontalSymmetric)
                        CurrentConnectedDeviceSet.SetVisualizationPosition(clIdx, clIdx);
                    else
                        CurrentConnectedDeviceSet.SetVisualizationPosition(clIdx, sensorData.SensorPositionId);
                }
                return result;
            }
            return false;
        }

        /// <summary>
        /// Checks the SD card status of the current device set and returns a copy of the flash storage states of all clients.
        /// </summary>
        /// <returns>The flash storage states, null when no device set is present.</returns>
        public async Task<FlashStorageStatus[]> GetSDCardStatesOfDeviceSet()
        {
            FlashStorageStatus[] states = null;
            if (!HasCurrentConnectedDeviceSet)
                return states;

            // The check stores each client's state in FlashStorageStatesOfClients. Its result is
            // not used: the states are copied whether or not the check succeeded.
            bool checkedStates = await SetFlashStorageStates(CurrentConnectedDeviceSet);
            // The returned array is a separate copy, so callers can change it without affecting
            // FlashStorageStatesOfClients.
            states = ArrayHelper.CreateAndInitArray(FlashStorageStatesOfClients.Length, FlashStorageStatus.UNKNOWN);
            FlashStorageStatesOfClients.CopyTo(states, 0);
            return states;
        }

        /// <summary>
        /// Check the FlashStorageStates of all clients and return true when all are valid. 
        /// </summary>
        /// <param name="deviceSet"></param>
        private async Task<bool> SetFlashStorageStates(MatrixDeviceSetInfo deviceSet)
        {
            bool result = true;
            for (int clIdx = 0; clIdx < this.ConnectionCount; clIdx++)
            {
                if (this.IsCompatibleClientConnected(clIdx))
                {
                    // states refers to the same array as FlashStorageStatesOfClients, so the write
                    // below updates the shared client states directly.
                    var states = this.FlashStorageStatesOfClients;
                    int clientIndex = clIdx;

                    var _states = WifiCommunication.GetFlashstorageStatus(deviceSet.PnPDeviceId, ClientAddressFromIndex(clIdx));
                    var _state = await _states;
                    states[clientIndex] = _state;

                    // An UNKNOWN state only makes the result false after it has been stored. The
                    // other clients are still queried.
                    if (this.FlashStorageStatesOfClients[clIdx] == FlashStorageStatus.UNKNOWN) result = false;
                }
            }
            return result;
        }

        public async virtual Task<bool> IsSensorClientRecordingToSdCard(int clientIdx)
        {
            // An invalid client index is reported as recording, so callers treat that client as
            // busy.
            if (!IsValidConnectionIndex(clientIdx)) return true;

            try
            {
                var states = FlashStorageStatesOfClients;
                int clientIndex = clientIdx;

                // This query uses CurrentUSBMasterInfo. If that is null, the exception is logged
                // and the method returns false.
                var _states = WifiCommunication.GetFlashstorageStatus(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx));
                var _state = await _states;
                states[clientIndex] = _state;

                return FlashStorageStatesOfClients[clientIdx] == FlashStorageStatus.SDCARD_RECORDING;
            }
            catch (Exception e)
            {
                await Logger.LogExceptionAsync("IsSensorClientRecordingToSdCard() failed!", e);
            }

            return false;
        }
       
        /// <summary>
        /// Errors collected by the last CloseMasterFileConnection.
        /// </summary>
        private readonly List<string> CommunicationErrorList = new List<string>();

        private async Task<int> CloseMasterFileConnection(Guid masterDataId, TimeSpan? tsRecordingTimeInMs, string recordDescription)
        {
            // An empty master id ends the method at once, with 0 sensors reported and nothing
            // stopped.
            if (masterDataId == Guid.Empty)
                return 0;

            CommunicationErrorList.Clear();
            bool[] results = ArrayHelper.CreateAndInitArray((int)ConnectionCount, true);
            // stopRecordings is never set to false anywhere here, so it adds no flash-storage
            // errors.
            bool[] stopRecordings = ArrayHelper.CreateAndInitArray((int)ConnectionCount, true);

            // With no connected set, or one with an empty PnP id, the stop commands go to the
            // current USB master instead.
            if (CurrentConnectedDeviceSet is null || CurrentConnectedDeviceSet.PnPDeviceId == string.Empty)
            {
                for (int clIdx = 0; clIdx < ConnectionCount; clIdx++)
                {
                    FlashStorageStatus[] states = FlashStorageStatesOfClients;
                    FlashStorageStatus state = states[clIdx];
                    // Only clients that are recording to flash or SD card get a stop. All other
                    // clients keep a true result.
                    if (!(state == FlashStorageStatus.SDCARD_RECORDING || state == FlashStorageStatus.SDCARD_RECORDING))
                        continue; 

                    // Stop the streaming of all clients, take care, that the state of the client is propagated to
                    // the FlashStorageStatesOfClients
                    results[clIdx] = await WifiCommunication.StopStreamData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clIdx));
                }
            }
            else
            {
                var device = CurrentConnectedDeviceSet;
                if (device is null) 
                    return 0;

                for (int clIdx = 0; clIdx < ConnectionCount; clIdx++)
                {
                    FlashStorageStatus[] states = FlashStorageStatesOfClients;
                    FlashStorageStatus state = states[clIdx];
                    if (!(state == FlashStorageStatus.SDCARD_RECORDING || state == FlashStorageStatus.SDCARD_RECORDING))
                        continue;

                    // Stop the streaming of all clients, take care, that the state of the client is propagated to
                    // the FlashStorageStatesOfClients
                    results[clIdx] = await WifiCommunication.StopStreamData(device.PnPDeviceId, ClientAddressFromIndex(clIdx));
                }
            }

            // Failures are collected in CommunicationErrorList, which was cleared at the start.
            // They do not change the returned count.
            for (int clIdx = 0; clIdx < ConnectionCount; clIdx++)
            {
                if (!results[clIdx])
                    CommunicationErrorList.Add($"Error stoping streaming data of client {clIdx}");

                if (!stopRecordings[clIdx])
                    CommunicationErrorList.Add($"Error stoping record to flash storage of client {clIdx}");
            }
            // The download callbacks are reset before the number of connected sensors is returned.
            p_FinishedDownloadRecordData = null;
            p_ProgressFileTransferData = null;
            return ConnectedDevicesCount;
        }
        #endregion
    }
}

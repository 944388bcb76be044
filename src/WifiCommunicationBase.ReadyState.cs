/*
 * Runs a polling handshake that keeps the readiness of radio clients and their attached sensors up
 * to date over the current USB device. WaitForReadyClientsAndSensors loops. Each round calls
 * CheckReadyState to publish every slot's state and fold it into one result, lists connected
 * devices, stops live streaming, connects clients not yet ready, then checks or connects the one
 * sensor that shares each client's slot. State is kept in shared per-slot arrays such as
 * ReadyClients, FoundClients and FoundSensorSerials, where device ID equals slot index plus one.
 * While NumberOfCurrentlyBusyDevices is above zero the handshake backs off and sets
 * SignalEvent_HandshakeOperationPaused.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VisuPress.CoreTypes;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase, ICommunicationBase
    {
        /// <summary>
        /// Returns true only when every client is found, ready and compatible and every sensor is
        /// ready and compatible. It also pushes each slot's state to NotifyForNewHandshakeInfo and
        /// throttles the polling loop with delays.
        /// </summary>
        private async Task<bool> CheckReadyState(CancellationToken cancelToken, bool[] foundClients, bool[] readyClients, bool[] compatibleClients, bool[] readySensors, bool[] compatibleSensors)
        {
            // Other operations own the devices, so this round does no checking. It waits them out,
            // drops all found and ready state so the next round rebuilds it from scratch, and
            // reports false.
            if (NumberOfCurrentlyBusyDevices > 0)
            {
                //Pause the handshake while other operations are running
                while (NumberOfCurrentlyBusyDevices > 0)
                {
                    // The event is set again on every 20 ms tick, so anyone waiting on it sees the
                    // handshake as paused for as long as the busy count stays above zero.
                    SignalEvent_HandshakeOperationPaused.Set();
                    await Task.Delay(20);
                }
                // Cleared before the settle delays so the pause signal only covers the time spent
                // waiting on busy devices.
                SignalEvent_HandshakeOperationPaused.Reset();

                //Wait a little bit
                cancelToken.ThrowIfCancellationRequested();
                await Task.Delay(1000);

                //Any error resets the found states of clients and sensors
                ResetDeviceSetInfos();

                //Wait a little bit
                await Task.Delay(TIMEOUTS[RECONNECT_CLIENTS]);

                // Both resets run after the reconnect timeout, so states that change during that
                // wait are discarded too.
                ResetReadyClientState();
                ResetReadySensorState();
                return false;
            }

            // Also cleared on the normal path, so a signal left over from an earlier round never
            // survives.
            SignalEvent_HandshakeOperationPaused.Reset();

            // Keys are handed out in reverse slot order when a connection screen exists. With
            // three clients, slot 0 gets key 2, slot 1 gets key 1 and slot 2 gets key 0.
            int clientKeyIdx = readyClients.Length;
            bool allClientsReady = true;
            bool allClientsCompatible = true;
            bool allSensorsReady = true;
            bool allSensorsCompatible = true;

            //Check Clients
            for (int clientIdx = 0; clientIdx < readyClients.Length; clientIdx++)
            {
                clientKeyIdx--;
                if (ConnectionScreenCtrl != null)
                {
                    // The notification reads the ReadyClients and CompatibleClients members, while
                    // the checks below read the parameters. The single caller passes those same
                    // arrays.
                    await NotifyForNewHandshakeInfo(DeviceType.Client, MASTERID, CLIENTKEY(clientKeyIdx), SENSORKEY(clientKeyIdx), ReadyClients[clientIdx], CompatibleClients[clientIdx]);
                }
                else
                {
                    await NotifyForNewHandshakeInfo(DeviceType.Client, MASTERID, clientIdx.ToString(), clientIdx.ToString(), ReadyClients[clientIdx], CompatibleClients[clientIdx]);
                }

                // A client that is not found counts as not ready even if its ready flag is still
                // set.
                if (!foundClients[clientIdx] || !readyClients[clientIdx])
                {
                    allClientsReady = false;
                }
                if (!compatibleClients[clientIdx])
                {
                    allClientsCompatible = false;
                }
            }

            // The longer pause slows polling while an incompatible client stays attached.
            if (!allClientsCompatible)
            {
                await Task.Delay(2000);
            }

            //Check Sensors
            if (readySensors != null && compatibleSensors != null)
            {
                int sensorKeyIdx = readySensors.Length;
                for (int sensorIdx = 0; sensorIdx < readySensors.Length; sensorIdx++)
                {
                    sensorKeyIdx--;
                    if (ConnectionScreenCtrl != null)
                    {
                        await NotifyForNewHandshakeInfo(DeviceType.Sensor, MASTERID, CLIENTKEY(sensorKeyIdx), SENSORKEY(sensorKeyIdx), ReadySensors[sensorIdx], CompatibleSensors[sensorIdx]);
                    }
                    else
                    {
                        await NotifyForNewHandshakeInfo(DeviceType.Sensor, MASTERID, sensorIdx.ToString(), sensorIdx.ToString(), ReadySensors[sensorIdx], CompatibleSensors[sensorIdx]);
                    }

                    if (!readySensors[sensorIdx])
                    {
                        allSensorsReady = false;
                    }
                    if (!compatibleSensors[sensorIdx])
                    {
                        allSensorsCompatible = false;
                    }
                }
            }

            // With null sensor arrays allSensorsCompatible stays true, so the round takes the 500
            // ms branch.
            if (!allSensorsCompatible)
            {
                await Task.Delay(2000);
            }
            else
            {
                await Task.Delay(500);
            }

            return allClientsReady && allClientsCompatible && allSensorsReady && allSensorsCompatible;
        }

        /// <summary>
        /// Loops until cancellation, an IO error or repeated listing failures. It returns false on
        /// an IO error, after three listing failures in a row, or when an unexpected exception is
        /// logged. Cancellation is rethrown.
        /// </summary>
        private async Task<bool> WaitForReadyClientsAndSensors(CancellationToken cancelToken)
        {
            //Error reset
            ResetDeviceSetInfos();

            // The counts are read once before the loop, and every per-slot array below is indexed
            // up to them. Sensor slots also index ReadyClients and a serial array sized by the
            // client count, so there can be no more sensors than clients.
            int numberOfClients = ReadyClients.Length;
            int numberOfSensors = ReadySensors.Length;
            ResetReadyClientState();
            ResetReadySensorState();

            bool ready = false;
            bool connectionGood = true;
            // Counts listing failures in a row. It is cleared whenever a listing returns non-null,
            // so null, list, null leaves it at 1, while three nulls in a row end the method.
            int NumberOfRetries = 3;
            int i = 0;

            try
            {
                // Nothing in the loop sets connectionGood to false, so it only ends through a
                // return or an exception.
                while (connectionGood)
                {
                    ready = await CheckReadyState(cancelToken, FoundClients, ReadyClients, CompatibleClients, ReadySensors, CompatibleSensors);

                    // An IO error drops CurrentUSBDevice before returning, so the device must be
                    // found and opened again before the next handshake.
                    if (ConnectionManager.CheckForIOError())
                    {
                        CurrentUSBDevice = null;
                        return false;
                    }

                    List<ushort> connectedDevices = new List<ushort>();
                    bool somethingIsConnected = true;
                    cancelToken.ThrowIfCancellationRequested();

                    // While devices are busy no listing is made and the remembered serials are
                    // discarded. The list stays empty, so if the busy count drops before the
                    // client loop, every client is treated as disconnected in this round.
                    if (NumberOfCurrentlyBusyDevices > 0)
                    {
                        //Reset Values
                        FoundSensorSerials = new string[numberOfClients];
                    }
                    else
                    {
                        connectedDevices = await GetConnectedDevices(CurrentUSBDevice.PnPDeviceId);

                        if (connectedDevices != null)
                        {
                            // A successful listing breaks any run of failures.
                            i = 0;

                            //Nothing is connected
                            if (connectedDevices.Count == 0)
                            {
                                //Set all to not ready
                                ResetReadyClientState();
                                ResetReadySensorState();

                                await Task.Delay(100);
                                continue;
                            }

                            //Stop streaming
                            foreach (var deviceID in connectedDevices)
                            {
                                // Device IDs are 1-based and client state is 0-based, so device 1
                                // maps to client slot 0.
                                int clientID = deviceID - 1;

                                if (ConnectionManager.IsStreamingStateClient(clientID) == StreamingStatus.StreamingLiveData)
                                {
                                    await StopStreamData(CurrentUSBDevice.PnPDeviceId, deviceID, true);
                                }

                            }
                        }
                        else
                        {
                            // A null listing skips the client and sensor checks for this round.
                            i++;
                            if (i >= NumberOfRetries)
                            {
                                //Set all to not ready
                                ResetReadyClientState();
                                ResetReadySensorState();

                                i = 0;
                                return false;
                            }

                            await Task.Delay(100);
                            continue;
                        }
                    }

                    //Check Clients
                    int j = numberOfClients;
                    await Task.Delay(10);

                    // Each slot is checked again for busy devices, because another operation can
                    // start in the middle of a round.
                    for (int clientIDX = 0; clientIDX < numberOfClients; clientIDX++)
                    {
                        j--;
                        //the reset sometimes produce exceptions
                        //Error reset
                        if (NumberOfCurrentlyBusyDevices > 0)
                        {
                            FoundSensorSerials = new string[numberOfClients];
                            continue;
                        }

                        // Converts the slot back to the 1-based device ID used by listing and
                        // device calls.
                        ushort clientID = (ushort)(clientIDX + 1);

                        //Connected
                        if (connectedDevices.Contains(clientID))
                        {
                            FoundClients[clientIDX] = true;

                            byte[] received = await GetDeviceProperty(CurrentUSBDevice.PnPDeviceId, clientID, BaseConstants.PROP_DEVICE_TYPE);
                        }
                        else //Not conntected
                        {
                            // A missing client also clears the sensor in the same slot, since a
                            // sensor is only reached through its client.
                            FoundClients[clientIDX] = false;
                            ReadyClients[clientIDX] = false;
                            CompatibleClients[clientIDX] = false;

                            //The sensors that where connected as well are now not longer connected
                            ReadySensors[clientIDX] = false;
                            CompatibleSensors[clientIDX] = false;
                            FoundSensorSerials[clientIDX] = null;

                            continue;
                        }

                        //Check Devices
                        if (!ReadyClients[clientIDX])
                        {
                            // A client that becomes ready again gets its sensor state wiped, so
                            // the sensor is connected anew instead of trusted from before.
                            ReadyClients[clientIDX] = await TryConnectCompatibleClient(CurrentUSBDevice.PnPDeviceId, clientID, cancelToken);

                            //The sensors that where connected as well are now not longer connected
                            ReadySensors[clientIDX] = false;
                            CompatibleSensors[clientIDX] = false;
                            FoundSensorSerials[clientIDX] = null;
                        }
                        await Task.Delay(10);
                    }

                    //Check Sensors
                    await Task.Delay(10);

                    int k = numberOfSensors;

                    for (int sensorIDX = 0; sensorIDX < numberOfSensors; sensorIDX++)
                    {
                        k--;
                        //Errorreset
                        if (NumberOfCurrentlyBusyDevices > 0)
                        {
                            FoundSensorSerials = new string[numberOfClients];
                            continue;
                        }

                        // A sensor's ID and slot equal its client's, one sensor per client. A
                        // sensor whose client is not ready is cleared and skipped.
                        ushort sensorID = (ushort)(sensorIDX + 1);

                        //Only one sensor per client
                        if (ReadyClients[sensorIDX] == false)
                        {
                            ReadySensors[sensorIDX] = false;
                            CompatibleSensors[sensorIDX] = false;
                            FoundSensorSerials[sensorIDX] = null;
                            continue;
                        }

                        //If sensor is ready, we are check if its reconnected via listing
                        if (FoundSensorSerials[sensorIDX] != null)
                        {
                            // A remembered serial means the sensor was ready before. Reading it
                            // again detects a swap: a different serial, or none at all, clears the
                            // slot so the next round connects it anew.
                            byte[] temp = await GetSensorProperty(CurrentUSBDevice.PnPDeviceId, sensorID, BaseConstants.PROP_SENSOR_SERIALNUMBER);
                            if (temp != null)
                            {
                                string number = ByteArrayToString(temp, true);

                                //The sensor is the same as connected, so nothing has to be done and we can skip this code portion
                                if (number != FoundSensorSerials[sensorIDX])
                                { //Not the same
                                    ReadySensors[sensorIDX] = false;
                                    CompatibleSensors[sensorIDX] = false;
                                    FoundSensorSerials[sensorIDX] = null;
                                }
                            }
                            else
                            {
                                //Sensor does not have a serialnumber, which is not allowed
                                ReadySensors[sensorIDX] = false;
                                CompatibleSensors[sensorIDX] = false;
                                FoundSensorSerials[sensorIDX] = null;
                            }

                            // A sensor that is already known is not passed to the connect call
                            // again in this round.
                            continue;
                        }

                        //Check sensor compatibility
                        ReadySensors[sensorIDX] = await TryConnectCompatibleSensor(CurrentUSBDevice.PnPDeviceId, sensorID, cancelToken);

                        //Remember the serial number of the sensor, if it is ready and the property dictionary holds it
                        if (ReadySensors[sensorIDX] && SensorPropertyDictionaries != null && SensorPropertyDictionaries[sensorIDX] != null && SensorPropertyDictionaries[sensorIDX].ContainsKey(BaseConstants.PROP_SENSOR_SERIALNUMBER))
                        {
                            // The serial is only remembered for a ready sensor whose property
                            // dictionary holds it; otherwise the sensor is tested again every round.
                            FoundSensorSerials[sensorIDX] = ByteArrayToString(SensorPropertyDictionaries[sensorIDX][BaseConstants.PROP_SENSOR_SERIALNUMBER], true);
                        }

                        // The short pauses between devices space out the requests to the USB
                        // device within one round.
                        await Task.Delay(10);
                    }

                    // The list is rebuilt at the start of every round, so none of it carries over.
                    connectedDevices = null;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unlogged so the caller can tell it apart from a
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is only logged, and the method then falls through to return
                // false.
                Logger.LogException("WaitForReadyClientsAndSensors() failed!", ex);
            }

            // Reached only after a logged exception, since the loop itself exits through a return
            // or a throw.
            return false;

        }
    }
}

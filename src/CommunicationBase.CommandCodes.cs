using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorroRix.Logging;
using System.Threading;

#pragma warning disable CA1416

namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        /// <summary>
        /// Protocol major version.
        /// </summary>
        static CommunicationBase()
        {
            // The static constructor assigns every code before the dictionaries and arrays below
            // are built from them. Until a field is assigned it still holds zero. If a dictionary
            // initializer were moved above these assignments, many keys would be zero, and adding
            // a duplicate key would throw ArgumentException inside the type initializer.
            PROTOCOLVERSION_MAJOR = 0;
            /// <summary>
            /// Protocol minor version.
            /// </summary>
            PROTOCOLVERSION_MINOR = 55;

            #region Control and Error Codes
            /// <summary>
            /// Error code, return for general errors.
            /// </summary>
            CMD_ERRORCODE = 0x0000;

            /// <summary>
            /// Error code, no client connected to gftd.
            /// </summary>
            ERRORCODE_NOCLIENTCONNECTED = 0;

            /// <summary>
            /// Error code, no sensor connected with client.
            /// </summary>
            ERRORCODE_NOSENSORCONNECTED = 1;

            /// <summary>
            /// Error code, sensor has changed.
            /// </summary>
            ERRORCODE_SENSORCHANGED = 2;


            /// <summary>
            /// Internal update state response code, state STARTED
            /// </summary>
            STREAM_STARTED = (int)0x7FFFFFFC;

            /// <summary>
            /// Internal update state response code, state STOPPED
            /// </summary>
            STREAM_STOPPED = (int)0x7FFFFFFB;

            /// <summary>
            /// Internal update state response code, data portion
            /// </summary>
            STREAM_LIVE_DATA = (int)0x7FFFFFFA;

            /// <summary>
            /// Internal update state response code, data portion
            /// </summary>
            STREAM_RECORD_DATA = (int)0x7FFFFFF9;


            /// <summary>
            /// Internal update state response code, data portion
            /// </summary>
            LAST_CUSTOM_TIMEOUT_KEY = STREAM_RECORD_DATA;


            #endregion

            #region Command Codes

            /// <summary>
            /// Command code, gets a list of connected clients in network
            /// </summary>
            CMD_GETCONNECTEDCLIENTS = 0x00A4;

            /// <summary>
            /// Command code, gets a list of known clients in network
            /// </summary>
            CMD_GETKNOWNCLIENTS = 0x00A5;

            /// <summary>
            /// Command code, gets a device property from device
            /// </summary>
            CMD_GETDEVICEPROPERTY = 0x0001;

            /// <summary>
            /// Command code, sets a device property in device
            /// </summary>
            CMD_SETDEVICEPROPERTY = 0x0002;

            /// <summary>
            /// Command code, poll data from device.
            /// </summary>
            CMD_POLLDATA = 0x0003;

            /// <summary>
            /// Command code, running command: starts a stream of data from device.
            /// </summary>
            CMD_STARTSTREAMDATA = 0x0004;

            /// <summary>
            /// Command code, stops a running stream of data command.
            /// </summary>
            CMD_STOPSTREAMDATA = 0x0005;

            /// <summary>
            /// Command code, running command: starts record data transfer.
            /// </summary>
            CMD_STARTRECORDDATA = 0x0006;

            /// <summary>
            /// Command code, stops a running record data transfer.
            /// </summary>
            CMD_STOPRECORDDATA = 0x0007;

            /// <summary>
            /// Command code, queries record info from device.
            /// </summary>
            CMD_GETRECORDINFO = 0x0008;

            /// <summary>
            /// Command code, running command: gets a record data transfer from device.
            /// </summary>
            CMD_GETRECORDDATA = 0x0009;

            /// <summary>
            /// Command code, stops a running record data data transfer.
            /// </summary>
            CMD_STOPGETRECORDDATA = 0x000A;

            /// <summary>
            /// Command code, deletes record data on device.
            /// </summary>
            CMD_DELETERECORDDATA = 0x000B;

            /// <summary>
            /// Command code, poll data calibration from device.
            /// </summary>
            CMD_POLLDATACALIBRATION = 0x000C;

            /// <summary>
            /// Command code, factory reset of device.
            /// </summary>
            CMD_FACTORYRESET = 0x000D;

            /// <summary>
            /// Command code, running command: starts a stream of calibration data from device.
            /// </summary>
            CMD_STARTSTREAMDATACALIBRATION = 0x000E;

            /// <summary>
            /// Command code, save data in EEPROM.
            /// </summary>
            CMD_SAVECONFIG = 0x000F;

            /// <summary>
            /// Command code, set gain mode amplifier.
            /// </summary>
            CMD_SETGAINMODE = 0x0010;

            /// <summary>
            /// Command code, get gain mode amplifier.
            /// </summary>
            CMD_GETGAINMODE = 0x0011;

            /// <summary>
            /// Command code, set tara info.
            /// </summary>
            CMD_SETTARAINFO = 0x0012;

            /// <summary>
            /// Command code, get tara info.
            /// </summary>
            CMD_GETTARAINFO = 0x0013;

            /// <summary>
            /// Command code, set adc threshold.
            /// </summary>
            CMD_SETADCTHRESHOLD = 0x0014;

            /// <summary>
            /// Command code, get adc threshold.
            /// </summary>
            CMD_GETADCTHRESHOLD = 0x0015;

            /// <summary>
            /// Command code, gets system time.
            /// </summary>
            CMD_GETSYSTIME = 0x00B0;

            /// <summary>
            /// Command code, sets system time.
            /// </summary>
            CMD_SETSYSTIME = 0x00B1;

            /// <summary>
            /// Command code, gets uRef.
            /// </summary>
            CMD_GETUREF = 0x00B2;

            /// <summary>
            /// Command code, sets uRef.
            /// </summary>
            CMD_SETUREF = 0x00B3;

            /// <summary>
            /// Command code, gets scan cycle config.
            /// </summary>
            CMD_GETSCANCYCLE = 0x00B4;

            /// <summary>
            /// Command code, sets scan cycle config.
            /// </summary>
            CMD_SETSCANCYCLE = 0x00B5;

            /// <summary>
            /// Command code, gets flash storage status on device.
            /// </summary>
            CMD_GETFLASHSTORAGESTATUS = 0x00B6;

            /// <summary>
            /// Command code, gets the sensor properties
            /// </summary>
            CMD_GETSENSORPROPERTY = 0x00B7;

            /// <summary>
            /// Command code, sets the sensor properties
            /// </summary>
            CMD_SETSENSORPROPERTY = 0x00B8;

            /// <summary>
            /// Command code, gets the ADC conversion offset
            /// </summary>
            CMD_GETADCCONVDELAY = 0x00B9;

            /// <summary>
            /// Command code, sets the ADC conversion offset
            /// </summary>
            CMD_SETADCCONVDELAY = 0x00BA;

            /// <summary>
            /// Command code, saves the new sensor config
            /// </summary>
            CMD_SAVESENSORCONFIG = 0x00BB;

            /// <summary>
            /// Command code, gets the calibration mode
            /// </summary>
            CMD_GETCALIBRATIONMODE = 0x00BC;

            /// <summary>
            /// Command code, sets the calibration mode
            /// </summary>
            CMD_SETCALIBRATIONMODE = 0x00BD;

            /// <summary>
            /// Command code, gets the SD-Logging flag
            /// </summary>
            CMD_GETSDLOGFLAG = 0x00BE;

            /// <summary>
            /// Command code, sets the SD-Logging flag
            /// </summary>
            CMD_SETSDLOGFLAG = 0x00BF;

            /// <summary>
            /// Command code, initiates the firmware update transfer (stm side)
            /// </summary>
            CMD_BEGINUPDATETRANSFER = 0x00C0;

            /// <summary>
            /// Command code, data block transfer of firmware update transfer
            /// </summary>
            CMD_GETUPDATETRANSFERDATA = 0x00C1;

            /// <summary>
            /// Command code, terminates the firmware update transfer (stm side)
            /// </summary>
            CMD_ENDUPDATETRANSFER = 0x00C2;

            /// <summary>
            /// Command code, initiates the stm file download
            /// </summary>
            CMD_BEGINFILEDOWNLOAD = 0x00C3;

            /// <summary>
            /// Command code, data block transfer of stm file download transfer
            /// </summary>
            CMD_GETDOWNLOADTRANSFERDATA = 0x00C4;

            /// <summary>
            /// Command code, terminates the stm file download
            /// </summary>
            CMD_ENDFILEDOWNLOAD = 0x00C5;

            /// <summary>
            /// Command code, deletes a file from file system
            /// </summary>
            CMD_DELETEFILE = 0x00C6;

            /// <summary>
            /// Command code, get number of files from file system
            /// </summary>
            CMD_GETNROFFILES = 0x00C7;

            /// <summary>
            /// Command code, get the filename by index from file system
            /// </summary>
            CMD_GETFILENAMEBYINDEX = 0x00C8;

            /// <summary>
            /// Command code, get number of directories from file system
            /// </summary>
            CMD_GETNROFDIRECTORIES = 0x00C9;

            /// <summary>
            /// Command code, get the directory name by index from file system
            /// </summary>
            CMD_GETDIRNAMEBYINDEX = 0x00CA;

            /// <summary>
            /// Command code, subscribe events
            /// </summary>
            CMD_SUBSCRIBEEVENTS = 0x01A7;

            /// <summary>
            /// Command code, unsubscribe events
            /// </summary>
            CMD_UNSUBSCRIBEEVENTS = 0x01A8;

            /// <summary>
            /// Command code, gets the pending events
            /// </summary>
            CMD_GETEVENS = 0x01A9;


            #endregion

            #region Dictionaries CommandCodes

            // Maps command codes to names for readable output. CMD_GETCONNECTEDCLIENTS,
            // CMD_GETKNOWNCLIENTS and the event codes have no entry here, so a name lookup for
            // them finds nothing. A new command needs its own entry.
            CMD_NAMES = new Dictionary<int, string>
            {
                { CMD_GETDEVICEPROPERTY, "CMD_GETDEVICEPROPERTY" },
                { CMD_SETDEVICEPROPERTY, "CMD_SETDEVICEPROPERTY" },
                { CMD_POLLDATA, "CMD_POLLDATA" },
                { CMD_STARTSTREAMDATA, "CMD_STARTSTREAMDATA" },
                { CMD_STOPSTREAMDATA, "CMD_STOPSTREAMDATA" },
                { CMD_STARTRECORDDATA, "CMD_STARTRECORDDATA" },
                { CMD_STOPRECORDDATA, "CMD_STOPRECORDDATA" },
                { CMD_GETRECORDINFO, "CMD_GETRECORDINFO" },
                { CMD_GETRECORDDATA, "CMD_GETRECORDDATA" },
                { CMD_STOPGETRECORDDATA, "CMD_STOPGETRECORDDATA" },
                { CMD_DELETERECORDDATA, "CMD_DELETERECORDDATA" },
                { CMD_POLLDATACALIBRATION, "CMD_POLLDATACALIBRATION" },
                { CMD_FACTORYRESET, "CMD_FACTORYRESET" },
                { CMD_STARTSTREAMDATACALIBRATION, "CMD_STARTSTREAMDATACALIBRATION" },
                { CMD_SAVECONFIG, "CMD_SAVECONFIG" },
                { CMD_SETGAINMODE, "CMD_SETGAINMODE" },
                { CMD_GETGAINMODE, "CMD_GETGAINMODE" },
                { CMD_SETTARAINFO, "CMD_SETTARAINFO" },
                { CMD_GETTARAINFO, "CMD_GETTARAINFO" },
                { CMD_SETADCTHRESHOLD, "CMD_SETADCTHRESHOLD" },
                { CMD_GETADCTHRESHOLD, "CMD_GETADCTHRESHOLD" },
                { CMD_GETSYSTIME, "CMD_GETSYSTIME" },
                { CMD_SETSYSTIME, "CMD_SETSYSTIME" },
                { CMD_GETUREF, "CMD_GETUREF" },
                { CMD_SETUREF, "CMD_SETUREF" },
                { CMD_GETSCANCYCLE, "CMD_GETSCANCYCLE" },
                { CMD_SETSCANCYCLE, "CMD_SETSCANCYCLE" },
                { CMD_GETFLASHSTORAGESTATUS, "CMD_GETFLASHSTORAGESTATUS" },
                { CMD_GETSENSORPROPERTY, "CMD_GETSENSORPROPERTY" },
                { CMD_SETSENSORPROPERTY, "CMD_SETSENSORPROPERTY" },
                { CMD_GETADCCONVDELAY, "CMD_GETADCCONVDELAY" },
                { CMD_SETADCCONVDELAY, "CMD_SETADCCONVDELAY" },
                { CMD_BEGINUPDATETRANSFER, "CMD_BEGINUPDATETRANSFER" },
                { CMD_GETUPDATETRANSFERDATA, "CMD_GETUPDATETRANSFERDATA" },
                { CMD_ENDUPDATETRANSFER, "CMD_ENDUPDATETRANSFER" },
                { CMD_BEGINFILEDOWNLOAD, "CMD_BEGINFILEDOWNLOAD" },
                { CMD_GETDOWNLOADTRANSFERDATA, "CMD_GETDOWNLOADTRANSFERDATA" },
                { CMD_ENDFILEDOWNLOAD, "CMD_ENDFILEDOWNLOAD" },
                { CMD_DELETEFILE, "CMD_DELETEFILE" },
                { CMD_GETNROFFILES, "CMD_GETNROFFILES" },
                { CMD_GETFILENAMEBYINDEX, "CMD_GETFILENAMEBYINDEX" },
                { CMD_GETNROFDIRECTORIES, "CMD_GETNROFDIRECTORIES" },
                { CMD_GETDIRNAMEBYINDEX, "CMD_GETDIRNAMEBYINDEX" },
                { CMD_SAVESENSORCONFIG, "CMD_SAVESENSORCONFIG" },
                { CMD_GETCALIBRATIONMODE, "CMD_GETCALIBRATIONMODE" },
                { CMD_SETCALIBRATIONMODE, "CMD_SETCALIBRATIONMODE" },
                { CMD_GETSDLOGFLAG, "CMD_GETSDLOGFLAG" },
                { CMD_SETSDLOGFLAG, "CMD_SETSDLOGFLAG" },
                { CMD_SUBSCRIBEEVENTS, "CMD_SUBSCRIBEEVENTS" },
                { CMD_UNSUBSCRIBEEVENTS, "CMD_UNSUBSCRIBEEVENTS" },
                { CMD_GETEVENS, "CMD_GETEVENS" }
            };

            // Reply timeout per code. The keys mix ushort command codes (at most 0xFFFF = 65535)
            // with the int stream codes 0x7FFFFFF9 to 0x7FFFFFFC, so the two groups can never
            // share a key. The two start-stream commands store -1 instead of a positive value.
            // CMD_GETDEVICEPROPERTY, the client-list commands and the event commands have no entry
            // here, so a lookup for them finds nothing.
            TIMEOUTS = new Dictionary<int, int>
            {
                { STREAM_LIVE_DATA, 5000 },
                { STREAM_RECORD_DATA, 5000 },
                { STREAM_STARTED, 3000 },
                { STREAM_STOPPED, 3000 },

                { CMD_POLLDATA, 2000 },
                { CMD_STARTSTREAMDATA, -1},
                { CMD_STOPSTREAMDATA, 5000 },

                { CMD_STARTRECORDDATA, 2000 },
                { CMD_STOPRECORDDATA, 5000 },
                { CMD_GETRECORDINFO, 5000 },
                { CMD_GETRECORDDATA, 2000 },
                { CMD_STOPGETRECORDDATA, 2000 },
                { CMD_DELETERECORDDATA, 2000 },

                { CMD_SETTARAINFO, 2000 },
                { CMD_GETTARAINFO, 2000 },

                { CMD_SETADCTHRESHOLD, 2000 },
                { CMD_GETADCTHRESHOLD, 2000 },

                { CMD_SETDEVICEPROPERTY, 2000 },
                { CMD_SAVECONFIG, 5000 },
                { CMD_FACTORYRESET, 10000 },

                { CMD_GETSYSTIME, 2000 },
                { CMD_SETSYSTIME, 2000 },

                { CMD_GETUREF, 2000 },
                { CMD_SETUREF, 2000 },

                { CMD_GETSCANCYCLE, 2000 },
                { CMD_SETSCANCYCLE, 2000 },
                { CMD_GETFLASHSTORAGESTATUS, 5000 },
                { CMD_GETSENSORPROPERTY, 5000 },
                { CMD_SETSENSORPROPERTY, 5000 },

                { CMD_GETADCCONVDELAY, 2000 },
                { CMD_SETADCCONVDELAY, 2000 },

                { CMD_BEGINUPDATETRANSFER, 2000 },
                { CMD_GETUPDATETRANSFERDATA, 5000 },
                { CMD_ENDUPDATETRANSFER, 2000 },

                { CMD_BEGINFILEDOWNLOAD, 2000 },
                { CMD_GETDOWNLOADTRANSFERDATA, 5000 },
                { CMD_ENDFILEDOWNLOAD, 2000 },
                { CMD_DELETEFILE, 2000 },
                { CMD_GETNROFFILES, 2000 },
                { CMD_GETFILENAMEBYINDEX, 2000 },
                { CMD_GETNROFDIRECTORIES, 2000 },
                { CMD_GETDIRNAMEBYINDEX, 2000 },

                { CMD_POLLDATACALIBRATION, 2000 },
                { CMD_STARTSTREAMDATACALIBRATION, -1 },
                { CMD_SETGAINMODE, 2000 },
                { CMD_GETGAINMODE, 2000 },

                { CMD_SAVESENSORCONFIG, 2000 },

                { CMD_GETCALIBRATIONMODE, 2000 },
                { CMD_SETCALIBRATIONMODE, 2000 },

                { CMD_GETSDLOGFLAG, 2000 },
                { CMD_SETSDLOGFLAG, 2000 }
            };

            #endregion

            #region Event Codes

            // The event codes start at 0xE00 (3584), above every command code defined here (the
            // highest is 0x01A9, 425), and they are kept in their own name dictionary.
            EVT_CLIENTCONNECTED = 0xE00;
            EVT_CLIENTDISCONNECTED = 0xE01;
            EVT_SENSORCONNECTED = 0xE02;
            EVT_SENSORDISCONNECTED = 0xE03;
            EVT_HEARTBEAT = 0xE04;
            EVT_HARDWARELOGMSG = 0xE05;
            #endregion

            #region Dictionaries Eventcodes

            EVT_NAMES = new Dictionary<int, string>
            {
                { EVT_CLIENTCONNECTED, "EVT_CLIENTCONNECTED" },
                { EVT_CLIENTDISCONNECTED, "EVT_CLIENTDISCONNECTED" },
                { EVT_SENSORCONNECTED, "EVT_SENSORCONNECTED" },
                { EVT_SENSORDISCONNECTED, "EVT_SENSORDISCONNECTED" },
                { EVT_HEARTBEAT, "EVT_HEARTBEAT" },
                { EVT_HARDWARELOGMSG, "EVT_HARDWARELOGMSG" }
            };

            #endregion

            // Connect and disconnect events are grouped as pairs, so a subscription covers both
            // directions of each client or sensor change.
            ARR_CLIENT_EVENTS = new ushort[]{ EVT_CLIENTCONNECTED, EVT_CLIENTDISCONNECTED };
            ARR_SENSOR_EVENTS = new ushort[] { EVT_SENSORCONNECTED, EVT_SENSORDISCONNECTED };
            _sArrDefaultMasterHandshakeEvents = new ushort[] { EVT_CLIENTCONNECTED, EVT_CLIENTDISCONNECTED, EVT_SENSORCONNECTED, EVT_SENSORDISCONNECTED, EVT_HEARTBEAT, EVT_HARDWARELOGMSG };
            _sArrDefaultClientHandshakeEvents = new ushort[] { EVT_CLIENTDISCONNECTED, EVT_SENSORDISCONNECTED, EVT_HEARTBEAT, EVT_HARDWARELOGMSG };
        }
        protected static readonly Dictionary<int, string> CMD_NAMES;



        protected static readonly Dictionary<int, string> EVT_NAMES;
        public static readonly ushort[] ARR_CLIENT_EVENTS;
        public static readonly ushort[] ARR_SENSOR_EVENTS;

        /// <summary>
        /// Searches for a device on a given com port and checks if the connected device has the right protocol
        /// and if its devicetype is supported. This method is checking the availabilty of connected devices in a master-slave-configuration (Daisy Chain),
        /// e.g. a blackbox connection with a sensor.
        /// </summary>
        /// <param name="pnpDeviceId">The pnp identifier of the device containing the serialnumber.</param>
        /// <param name="clientAdress">The device adress, if its the first device use always 1.</param>
        /// <param name="cancelToken">A cancellationtoken.</param>
        /// <returns>An awaitable task with the answer if the connection was successful or not.</returns>
        public async Task<bool> TryConnectClient(string pnpDeviceId, ushort clientAdress, CancellationToken cancelToken)
        {
            // Address 1 maps to slot 0 of the per-connection arrays, for example address 3 maps to
            // slot 2.
            int index = clientAdress - 1;
            bool isCompatible = false;
            bool isProtocolSupported = false;
            // This return happens before the try block, so the finally block does not run and no
            // per-slot state is written for an address beyond the known connections.
            if (index >= ConnectionManager.ConnectionCount)
            {
                return false;
            }

            Dictionary<ushort, byte[]> properties = new Dictionary<ushort, byte[]>();
            try
            {
                if (cancelToken.IsCancellationRequested)
                {
                    cancelToken.ThrowIfCancellationRequested();
                }

                properties = await GetDeviceProperties(pnpDeviceId, clientAdress);
                CheckClientCompatibility(pnpDeviceId, clientAdress, ref properties, out isProtocolSupported, out isCompatible);
                if (isCompatible && isProtocolSupported)
                {
                    // The flag is set to false before subscribing, so a true left over from an
                    // earlier connect does not survive a subscription that now fails or is only
                    // partial.
                    if (DevicesSupportingDefaultHandshakeEvents.ContainsKey(clientAdress))
                    {
                        DevicesSupportingDefaultHandshakeEvents[clientAdress] = false;
                    }
                    else
                    {
                        DevicesSupportingDefaultHandshakeEvents.Add(clientAdress, false);
                    }

                    // The reply lists the event codes the device accepted. It is compared below
                    // against the requested set.
                    ushort[] subscribedEvents = await SubscribeEvents(pnpDeviceId, clientAdress, ARR_DEFAULT_CLIENTHANDSHAKE_EVENTS);
                    int subscribedCount = 0;
                    ushort[] defaultEvents = ARR_DEFAULT_CLIENTHANDSHAKE_EVENTS;
                    foreach (ushort eventCode in defaultEvents)
                    {
                        // A null reply counts as no event subscribed. Each event that is missing
                        // is logged and not counted.
                        if (subscribedEvents == null || Array.IndexOf(subscribedEvents, eventCode) == -1)
                        {
                            await Logger.LogInfoAsync("Could not subscribe event: " + eventCode.ToString() + " on connected client device!");
                            continue;
                        }

                        subscribedCount++;
                        await Logger.LogInfoAsync("Successfully subscribe event: " + eventCode.ToString() + " on connected client device!");
                    }

                    // The device is marked as supporting the default handshake only when every
                    // requested event was accepted. The connect still returns true when only some
                    // were accepted.
                    if (subscribedCount == ARR_DEFAULT_CLIENTHANDSHAKE_EVENTS.Length)
                    {
                        DevicesSupportingDefaultHandshakeEvents[clientAdress] = true;
                    }

                    return true;
                }

                // The outcome is reset so the finally block records an incompatible client with an
                // empty property set, not the properties just read.
                isCompatible = false;
                isProtocolSupported = false;
                properties = new Dictionary<ushort, byte[]>();
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown to the caller, but the finally block still records the
                // slot as not ready, with no protocol support and empty properties.
                isCompatible = false;
                isProtocolSupported = false;
                properties = new Dictionary<ushort, byte[]>();
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported as false instead of being thrown.
                Exception e = ex;
                isCompatible = false;
                isProtocolSupported = false;
                properties = new Dictionary<ushort, byte[]>();
                Logger.LogException("TryConnectClient() failed!", e);
                return false;
            }
            finally
            {
                // The bound is checked again before writing. The three arrays for this slot are
                // always written together, so ready state, protocol support and properties stay
                // consistent for every path that passed the first check.
                if (index < ConnectionManager.ConnectionCount)
                {
                    ReadyClients[index] = isCompatible;
                    ClientProtocolSupported[index] = isProtocolSupported;
                    ClientPropertyDictionaries[index] = properties;
                }
            }
        }

        /// <summary>
        /// Searches for a sensor device on a given client and checks if the connected device has the right protocol
        /// and if its devicetype is supported.
        /// </summary>
        /// <param name="pnpDeviceId">The pnp identifier of the device containing the serialnumber.</param>
        /// <param name="clientAdress">The device adress, if its the first device use always 1.</param>
        /// <param name="cancelToken">A cancellationtoken.</param>
        /// <returns>An awaitable task with the answer if a sensor is connected and initialized or not.</returns>
        public async Task<bool> TryConnectSensor(string pnpDeviceId, ushort clientAdress, CancellationToken cancelToken)
        {
            // Same address-to-slot mapping as for clients: address 1 maps to slot 0.
            int index = clientAdress - 1;
            bool isCompatible = false;
            bool isProtocolSupported = false;
            // This return happens before the try block, so no sensor state is written for an
            // out-of-range address.
            if (index >= ConnectionManager.ConnectionCount)
            {
                return false;
            }

            // The plug state is read once, before any device traffic. When no sensor is plugged,
            // no query is sent and the slot is recorded as not ready with empty properties.
            bool sensorPlugged = PluggedSensors[index];
            Dictionary<ushort, byte[]> properties = new Dictionary<ushort, byte[]>();
            try
            {
                // Cancellation is checked before the sensor is queried. An already-cancelled token
                // throws here and is handled by the OperationCanceledException branch.
                cancelToken.ThrowIfCancellationRequested();
                if (sensorPlugged)
                {
                    properties = await GetSensorProperties(pnpDeviceId, clientAdress, true);
                    // The properties are passed by reference, so the compatibility check can
                    // change the dictionary that the finally block stores.
                    CheckSensorCompatibility(pnpDeviceId, clientAdress, ref properties, out isProtocolSupported, out isCompatible);
                }

                if (isCompatible && isProtocolSupported)
                {
                    return true;
                }

                // The reset makes a failed or unplugged sensor record empty properties, not a
                // partially read set.
                isCompatible = false;
                isProtocolSupported = false;
                properties = new Dictionary<ushort, byte[]>();
                return false;
            }
            catch (OperationCanceledException)
            {
                // The cancellation is rethrown, but the finally block still records the sensor as
                // not ready.
                isCompatible = false;
                isProtocolSupported = false;
                properties = new Dictionary<ushort, byte[]>();
                throw;
            }
            catch (Exception ex)
            {
                // This branch logs the failure and does not return. Execution continues through
                // the finally block to the closing return false.
                Exception e = ex;
                isCompatible = false;
                isProtocolSupported = false;
                properties = new Dictionary<ushort, byte[]>();
                Logger.LogException("TryConnectSensor() failed!", e);
            }
            finally
            {
                // All three sensor arrays for the slot are written together on every path that
                // passed the first bound check.
                if (index < ConnectionManager.ConnectionCount)
                {
                    ReadySensors[index] = isCompatible;
                    SensorProtocolSupported[index] = isProtocolSupported;
                    SensorPropertyDictionaries[index] = properties;
                }
            }

            // Only the general exception branch reaches this line. Every other path has already
            // returned or rethrown.
            return false;
        }
    }
}
#pragma warning restore CA1416

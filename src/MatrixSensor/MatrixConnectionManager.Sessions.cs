/*
 * Manages measurement sessions for the matrix connection manager. SessionContainer holds
 * per-session snapshots of the USB master, device set, port, FT4222 and network settings, and
 * CurrentActiveSessionIndex points at the active one. SetSessionActive either switches to a stored
 * session, by disposing the current USB master and copying that session's snapshot into the
 * Current* connection fields, or, when no session matches, snapshots the current connection as a
 * new session and stores it on the master through WifiCommunication. RemoveSession drops a session
 * and keeps the active index pointing at the same session, and session ids always compare
 * case-insensitively. The client set configuration members forward each call unchanged to
 * WifiCommunication for a given PnP device id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using VisuPress.CoreTypes;
using VisuPress.Logging;



using System.Windows.Media;

using FtdiCommunication.MatrixSensor.Pressure;


namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region Methods

        #region Session handling

        /// <summary>
        /// Activates a session of the SessionContainer instance member, adding a new one if needed.
        /// </summary>
        public async Task<bool> SetSessionActive(string sessionId, string sessionLabel, Color? sessionColor)
        {
            // A null or empty id is rejected before the try block, so nothing is logged and no
            // state changes.
            if ((sessionId == null) || (sessionId == ""))
            {
                return false;
            }

            bool returnValue = false;

            try
            {
                // Both sides are lowered before comparing, so "SessionA" finds a stored
                // "sessiona". Only the first match counts.
                var sessionItem = SessionContainer.Find(it => sessionId.ToLower() == it.SessionId.ToLower());
                if (sessionItem != null)
                {
                    // The same case-insensitive search runs again, so this is the position of
                    // sessionItem.
                    var sessionIdx = SessionContainer.IndexOf(SessionContainer.Find(it => sessionId.ToLower() == it.SessionId.ToLower()));
                    // Requesting the session that is already active skips the switch and goes to
                    // the else branch, which does not apply the label or color arguments.
                    if (sessionIdx != CurrentActiveSessionIndex)
                    {
                        // The switch below runs only when the requested session holds complete
                        // connection data; if it doesn't, nothing changes and the method returns
                        // false.
                        var prevActiveSessionIdx = CurrentActiveSessionIndex;

                        // Check if requested session holds valid connection data:
                        if ((sessionIdx >= 0) 
                            && (sessionIdx < SessionContainer.Count)
                            && (SessionContainer[sessionIdx].USBMasterInfo != null) 
                            && (SessionContainer[sessionIdx].DeviceSetInfo != null) 
                            && (SessionContainer[sessionIdx].PortSettings != null) 
                            && (SessionContainer[sessionIdx].FT4222Settings != null) 
                            && (SessionContainer[sessionIdx].USBMasterNetworkInfo != null))
                        {
                            // Switch current connection to the requested session:

                            DisposeCurrentUSBMaster(); // However, do not logically disconnect SET, because in this situation there is no need disconnect the other SET (which uses another USB master)

                            // Copy USB master, device and connection informations:
                            CurrentUSBMasterInfo = new FTDI_USBDeviceInfo(SessionContainer[sessionIdx].USBMasterInfo);
                            // The result of Clone is cast to TMatrixDeviceSetInfo and then to
                            // MatrixDeviceSetInfo. A failed cast throws InvalidCastException,
                            // which the catch below logs.
                            CurrentConnectedDeviceSet = (MatrixDeviceSetInfo)(TMatrixDeviceSetInfo)SessionContainer[sessionIdx].DeviceSetInfo.Clone();
                            // Port and FT4222 settings are passed to new instances rather than
                            // assigned directly from the stored session.
                            CurrentPortSettings = new PortSettings(SessionContainer[sessionIdx].PortSettings);
                            CurrentFT4222Settings = new FT4222Settings(SessionContainer[sessionIdx].FT4222Settings);

                            // Check if only label/color differences:
                            bool onlyUpdate = false;

                            // A non-empty label that differs from the stored one sets onlyUpdate.
                            // A null or empty label never replaces the stored label.
                            if ((sessionLabel != null) 
                                && (sessionLabel != "") 
                                && (SessionContainer[sessionIdx].SessionLabel != sessionLabel))
                            {
                                onlyUpdate = true;
                            }
                            // Color counts only when a value is supplied. For example, with red
                            // stored, passing red changes nothing, while passing blue sets
                            // onlyUpdate.
                            if ((sessionColor.HasValue) 
                                && (SessionContainer[sessionIdx].SessionColor != sessionColor.Value))
                            {
                                onlyUpdate = true;
                            }

                            // Built from the arguments only so its id can be compared with the
                            // stored session's id.
                            var currentActiveInfo = new SessionInfoCommunicationContainer(sessionId, sessionLabel, sessionColor);
                            if (currentActiveInfo != null)
                            {
                                if (currentActiveInfo.SessionId.ToLower() == SessionContainer[sessionIdx].SessionId.ToLower())
                                {
                                    // Both branches mark the session active. The update branch
                                    // first writes the differing label and color into the stored
                                    // SessionInfo.
                                    if (onlyUpdate == true)
                                    {
                                        // Just change label/color:
                                        if ((sessionLabel != null) && (sessionLabel != "") && (SessionContainer[sessionIdx].SessionLabel != sessionLabel))
                                        {
                                            SessionContainer[sessionIdx].SessionLabel = sessionLabel;
                                        }

                                        if (sessionColor.HasValue && (SessionContainer[sessionIdx].SessionColor != sessionColor.Value))
                                        {
                                            SessionContainer[sessionIdx].SessionColor = sessionColor.Value;
                                        }

                                        var success = true;
                                        if (success == true)
                                        {
                                            // Mark requested session as active:
                                            CurrentActiveSessionIndex = sessionIdx;
                                            returnValue = true;
                                        }
                                        else
                                        {
                                            returnValue = false;
                                        }
                                    }
                                    else
                                    {
                                        // Mark requested session as active:
                                        CurrentActiveSessionIndex = sessionIdx;
                                        returnValue = true;
                                    }
                                }
                                else
                                {
                                    // Disposes the USB master and reports false without changing
                                    // CurrentActiveSessionIndex.
                                    DisposeCurrentUSBMaster();
                                    returnValue = false;
                                }
                            }
                            else
                            {
                                returnValue = false;
                            }

                            currentActiveInfo = null;
                        }
                    }
                    else
                    {
                        // Does nothing:
                        var sessionInfo = new SessionInfoCommunicationContainer(sessionId, sessionLabel, sessionColor);  // Pass current (new) data!
                        // For the already active session, the method returns true when the ids
                        // match case-insensitively.
                        if (sessionInfo != null)
                        {
                            if (sessionInfo.SessionId.ToLower() == this.SessionContainer[sessionIdx].SessionId.ToLower())
                            {
                                // Same_Ok:

                                returnValue = true;
                            }
                        }
                        else
                        {
                            returnValue = false;
                        }

                        sessionInfo = null;
                    }
                }
                else
                {
                    // A new session may be added only in parallel session mode or while the list
                    // is empty. Otherwise an unknown id is refused and false is returned.
                    if ((FtdiCommunication.Properties.Settings.Default.ParallelSessionMode == true) || (SessionContainer.Count == 0))
                    {
                        var needNewSession = true;

                        if (needNewSession == true)
                        {
                            // Add new session to end of list:

                            var sessionInfo = new SessionInfo<TMatrixDeviceSetInfo>();
                            sessionInfo.SessionId = sessionId;
                            sessionInfo.USBMasterInfo = new FTDI_USBDeviceInfo(CurrentUSBMasterInfo);
                            sessionInfo.DeviceSetInfo = (TMatrixDeviceSetInfo)CurrentConnectedDeviceSet.Clone();
                            sessionInfo.PortSettings = new PortSettings(CurrentPortSettings);
                            sessionInfo.FT4222Settings = new FT4222Settings(CurrentFT4222Settings);

                            // The network info starts as a fresh MasterWifiNetworkConfiguration
                            // and is not copied from an existing session.
                            var wifiNetworkInfo = new MasterWifiNetworkConfiguration();
                            sessionInfo.USBMasterNetworkInfo = wifiNetworkInfo;

                            // Label and color are set only when supplied; otherwise the new
                            // SessionInfo keeps its own defaults.
                            if ((sessionLabel != null) && (sessionLabel != ""))
                            {
                                sessionInfo.SessionLabel = sessionLabel;
                            }
                            if (sessionColor.HasValue)
                            {
                                sessionInfo.SessionColor = sessionColor.Value;
                            }

                            // Appended at the end of the list. IndexOf then locates the new entry
                            // so it can be made active.
                            SessionContainer.Add(sessionInfo);

                            var idx = SessionContainer.IndexOf(sessionInfo);
                            if (idx != -1)
                            {
                                CurrentActiveSessionIndex = idx;
                                returnValue = true;

                                // The new session is stored on its master, whose port is open here;
                                // GetActiveSession reads it back.
                                await WifiCommunication.SetSession(CurrentUSBMasterInfo?.PnPDeviceId, await GetActiveSession());
                            }

                            sessionInfo = null;

                            wifiNetworkInfo = null;
                        }
                        else
                        {
                            returnValue = false;
                        }
                    }
                    else
                    {
                        // Not allowed/possible:
                        returnValue = false;
                    }
                }
            }
            catch (Exception _ex)
            {
                // Exceptions are logged with the requested id and are not rethrown.
                await Logger.LogExceptionAsync(String.Format("SetSessionActive({0}): failed unexpected!", sessionId), _ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Removes the stored session with the given id. Returns true when the id is unknown, since
        /// there is nothing to remove, and false when an exception is caught.
        /// </summary>
        public async Task<bool> RemoveSession(string sessionId)
        {
            // Null or empty ids return false without logging.
            if ((sessionId == null) || (sessionId == ""))
            {
                return false;
            }

            try
            {
                var sessionItem = SessionContainer.Find(it => sessionId.ToLower() == it.SessionId.ToLower());
                if (sessionItem != null)
                {
                    // Only the first case-insensitive match is removed. CurrentActiveSessionIndex
                    // keeps pointing at the active session; removing the active session leaves
                    // none active and clears the session stored on the master.
                    int sessionIdx = SessionContainer.IndexOf(sessionItem);
                    // The session stored on the master is cleared before the list entry is
                    // removed, so the master no longer reports a removed session.
                    if (sessionIdx == CurrentActiveSessionIndex) await WifiCommunication.SetSession(CurrentUSBMasterInfo?.PnPDeviceId, null);
                    bool removed = SessionContainer.Remove(sessionItem);
                    // Example: with active index 3, removing index 1 shifts later entries left, so
                    // the active index becomes 2 and still names the same session. Removing index
                    // 5 leaves it at 3, and removing index 3 sets it to -1.
                    if (sessionIdx < CurrentActiveSessionIndex)
                        CurrentActiveSessionIndex--;
                    else if (sessionIdx == CurrentActiveSessionIndex)
                        CurrentActiveSessionIndex = -1;
                    return removed;
                }
                else
                {
                    // An id that matches no session counts as success.
                    return true;
                }
            }
            catch (Exception _ex)
            {
                await Logger.LogExceptionAsync(String.Format("RemoveSession({0}): failed unexpected!", sessionId), _ex);
            }

            // Reached only after an exception has been caught and logged.
            return false;
        }

        /// <summary>
        /// Returns a session info container with all important informations about the current active session (connection).<br />
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// Task is required for the async case of this class.
        /// Method might be used to save the current process of a measurement.
        /// Implements <see cref="IConnectionSession{TMatrixDeviceSetInfo}"/>.
        /// </remarks>
        async Task<SessionInfoCommunicationContainer> IConnectionSession<TMatrixDeviceSetInfo>.GetActiveSession()
        {
            // Reads the session stored on the master that WifiCommunication currently holds, not
            // the SessionContainer entry.
            SessionInfoCommunicationContainer returnValue = null;

            try
            {
                returnValue = await WifiCommunication.GetSession(WifiCommunication.CurrentUSBDevice.PnPDeviceId);
            }
            catch (Exception _ex)
            {
                // Logged synchronously, and the method then returns null.
                Logger.LogException("GetActiveSession() failed unexpected!", _ex);
            }

            return returnValue;
        }

        #endregion

        #region Sets handling

        /// <summary>
        /// Returns NULL, empty or valid value.
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <returns></returns>
        /// <remarks>Implements <see cref="IClientSetConfigurations"/>.</remarks>
        async Task<string> IClientSetConfigurations.GetActiveClientSetCfg(string pnpDeviceId)
        {
            // Like the other set configuration members below, this forwards its arguments to
            // WifiCommunication and catches nothing, so exceptions from that call reach the
            // caller.
            var returnValue = await WifiCommunication.GetActiveClientSetCfg(pnpDeviceId);

            return returnValue;
        }

        /// <remarks>Implements <see cref="IClientSetConfigurations"/>.</remarks>
        async Task<bool> IClientSetConfigurations.ActivateClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            // Activation of a stored configuration on the given master is decided entirely by
            // WifiCommunication, and its result is returned as is.
            var returnValue = await WifiCommunication.ActivateClientSetCfg(pnpDeviceId, deviceSetCfgId);

            return returnValue;
        }

        /// <remarks>Implements <see cref="IClientSetConfigurations"/>.</remarks>
        async Task<bool> IClientSetConfigurations.SaveClientSetCfg(string pnpDeviceId, DeviceSetConfigCore devSetCfgToSave)
        {
            // The configuration object passes through unchanged to be stored on the given master.
            var returnValue = await WifiCommunication.SaveClientSetCfg(pnpDeviceId, devSetCfgToSave);

            return returnValue;
        }

        /// <remarks>Implements <see cref="IClientSetConfigurations"/>.</remarks>
        async Task<bool> IClientSetConfigurations.DeleteClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            // Deletes one configuration by its id on the given master.
            var returnValue = await WifiCommunication.DeleteClientSetCfg(pnpDeviceId, deviceSetCfgId);

            return returnValue;
        }

        /// <remarks>Implements <see cref="IClientSetConfigurations"/>.</remarks>
        async Task<bool> IClientSetConfigurations.DeleteClientSetCfgs(string pnpDeviceId, List<string> lstDeviceSetCfgIds)
        {
            // Deletes several configurations in one call. The id list passes through unchanged, so
            // how a null or empty list is treated is decided by WifiCommunication.
            var returnValue = await WifiCommunication.DeleteClientSetCfgs(pnpDeviceId, lstDeviceSetCfgIds);

            return returnValue;
        }

        /// <remarks>Implements <see cref="IClientSetConfigurations"/>.</remarks>
        async Task<List<string>> IClientSetConfigurations.GetListOfClientSetCfgs(string pnpDeviceId)
        {
            // Returns the list of configuration ids exactly as WifiCommunication delivers it.
            var returnValue = await WifiCommunication.GetListOfClientSetCfgs(pnpDeviceId);

            return returnValue;
        }

        #endregion

        #endregion
    }
}

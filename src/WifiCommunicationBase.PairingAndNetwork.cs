using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;


using VisuPress.Logging;

namespace FtdiCommunication
{
    /// <summary>
    /// Serial communication base derived by all other serial communication classes.
    /// </summary>
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        /// <summary>
        /// Method that finishes an active pairing operation.
        /// </summary>
        private async Task<bool> DoStopPairing(int clientIdx)
        {
            // An index of -1 means no client was found. It returns before the pairing event or the
            // busy counter is touched, so waiters on SignalEvent_DevicePairingFinished are not
            // released by this call.
            if (clientIdx == -1)
            {
                return false;
            }

            // Check if currently busy, if it is then do nothing here.
            if (_devPairingStateArr[clientIdx])
            {
                // A second stop for a client that is already busy returns false at once. The
                // running operation keeps its flag and will set the pairing event itself.
                return false;
            }

            try
            {
                // The event is reset before the client is marked busy, so anyone waiting on it
                // blocks until the outer finally sets it again. That happens on every exit from
                // here on, including cancellation.
                SignalEvent_DevicePairingFinished.Reset();
                NumberOfCurrentlyBusyDevices++;
                _devPairingStateArr[clientIdx] = true;

                // This inner finally undoes only this call's own increment and flag. The outer
                // finally then forces both to their idle state anyway.
                try
                {
                    // Wait for TT device to properly leave pairing mode!
                    await Task.Delay(1000);

                    // Prevent starting pairing for this client by race condition over ReadyClients list when StartPairing could have run in between!
                    ReadyClients[clientIdx] = false;

                    // Set client to not paired pending service info server communication!
                    bool mblResult = await AbortPairing((ushort)(clientIdx + 1));
                    // Client index 0 is sent as address 1, so the address is always the index plus
                    // one.
                    return mblResult;
                }
                finally
                {
                    _devPairingStateArr[clientIdx] = false;
                    NumberOfCurrentlyBusyDevices--;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller. Every other exception is swallowed and
                // the method ends with false.
                throw;
            }
            catch (Exception)
            {
                // Method DoStopPairing() failed!
                // Ignore this non critical error.
            }
            finally
            {
                // The counter is set to 0 rather than decremented. After any stop, no device
                // counts as busy, whatever other clients were doing.
                NumberOfCurrentlyBusyDevices = 0;
                _devPairingStateArr[clientIdx] = false;
                SignalEvent_DevicePairingFinished.Set();
            }

            // This is reached only after an exception that was swallowed.
            return false;
        }

        /// <summary>
        /// Method that finishes an active pairing operation.
        /// </summary>
        private async Task<PhysicalAddress> DoStopPairingEx(int clientIdx, UInt16 clientAddr)
        {
            PhysicalAddress mneNewClientAddr = PhysicalAddress.None;

            // Same flow as DoStopPairing, but the result is the address reported by
            // QueryPairingEx. PhysicalAddress.None is returned for a missing index, a busy client,
            // or any failure.
            if (clientIdx == -1)
            {
                return mneNewClientAddr;
            }

            // Check if currently busy, if it is then do nothing here.
            if (_devPairingStateArr[clientIdx])
            {
                return PhysicalAddress.None;
            }

            try
            {
                // The event is reset before the busy flag is raised. The outer finally always sets
                // it again, so waiters are not left blocked.
                SignalEvent_DevicePairingFinished.Reset();
                NumberOfCurrentlyBusyDevices++;
                _devPairingStateArr[clientIdx] = true;

                try
                {
                    // Wait for TT device to properly leave pairing mode!
                    await Task.Delay(1000);

                    // Prevent starting pairing for this client by race condition over ReadyClients list when StartPairing could have run in between!
                    ReadyClients[clientIdx] = false;

                    // Set client to not paired pending service info server communication! Result is infromation about the old client (version 4!).
                    mneNewClientAddr = await StartPairingEx((ushort)(clientIdx + 1));
                    // QueryPairingEx receives the address, which is the index plus one, e.g. index
                    // 2 gives address 3.
                    return mneNewClientAddr;
                }
                finally
                {
                    _devPairingStateArr[clientIdx] = false;
                    NumberOfCurrentlyBusyDevices--;
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation escapes. Other errors fall through to PhysicalAddress.None.
                throw;
            }
            catch (Exception)
            {
                // Method DoStopPairingEx() failed!
                // Ignore this non critical error.
            }
            finally
            {
                // This forces the busy count to 0 for all clients, not just this one.
                NumberOfCurrentlyBusyDevices = 0;
                _devPairingStateArr[clientIdx] = false;
                SignalEvent_DevicePairingFinished.Set();
            }

            return PhysicalAddress.None;
        }

        /// <summary>
        /// Method to start pairing names according to name of display name.
        /// </summary>
        /// <param name="displayElementName"></param>
        /// <returns>True if pairing was successful else false.</returns>
        public async Task<bool> StartPairingNamed(string displayElementName, bool isActive, bool isBlinking)
        {
            int mintNumberOfClients = _devPairingStateArr.Length;
            bool mblResult = false;
            // The display name is resolved to a client index. -1 means no match, and nothing is
            // shown to the user in that case.
            int mintClientIdx = GetClientIndexByDisplayName(displayElementName);

            if (mintClientIdx == -1)
            {
                return false;
            }

            // Check if already busy!
            if (_devPairingStateArr[mintClientIdx])
            {
                // A client that is already pairing is left alone, and no status message is shown.
                return false;
            }

            // Once past the guards, the finally always shows a success or failure message. That
            // includes cancellation, where mblResult is still false and the red failure text
            // appears before the exception propagates.
            try
            {
                // Inform user about pairing in progress!
                ShowDescription(GetResourceString("ConnectionScreenMsg_PairingStarted"), new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black));

                // Issue start pairing TT device command via USB over FTDI and inform service info server!
                mblResult = await PairClient(mintClientIdx, (UInt16)(mintClientIdx + 1));
                // The address passed is the index plus one, matching the mapping used by the stop
                // methods.
                return mblResult;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Method StartPairingNamed() failed!
                // Ignore this non critical error.
            }
            finally
            {
                if (mblResult)
                {
                    ShowDescription(GetResourceString("ConnectionScreenMsg_PairingSuccess"), new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green));
                }
                else
                {
                    ShowDescription(GetResourceString("ConnectionScreenMsg_PairingFail"), new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red));
                }
            }

            // This is reached only when a non-cancel exception was swallowed. The failure message
            // has already been shown by the finally.
            return false;
        }

        /// <summary>
        /// Method to start pairing an IP address to a configured master device pnpDeviceId string.
        /// </summary>
        /// <param name="clientAdress">IP address to be paired with.</param>
        /// <returns>True on success else false.</returns>
        public async Task<bool> StartPairing(UInt16 clientAdress)
        {
            bool mblResult = false;

            try
            {
                // With no current USB device, the method returns false without logging anything.
                if (CurrentUSBDevice != null)
                {
                    // Start the pairing of the destination module!
                    mblResult = await StartPairing(CurrentUSBDevice.PnPDeviceId, clientAdress);
                    return mblResult;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown. Other errors are logged and reported as false.
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("Pairing of device failed!", ex);
            }

            return false;
        }

        /// <summary>
        /// Same as StartPairing, but the result is the late reported client address.
        /// PhysicalAddress.None covers no device, failure, and a swallowed exception alike.
        /// </summary>
        public async Task<PhysicalAddress> StartPairingEx(UInt16 clientAdress)
        {
            try
            {
                if (CurrentUSBDevice != null)
                {
                    // Start the pairing of the destination module! Returns reported late client address or PhysicalAddress.None!
                    PhysicalAddress mneNewClientAddr = await StartPairingEx(CurrentUSBDevice.PnPDeviceId, clientAdress);
                    return mneNewClientAddr;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("Pairing of device failed!", ex);
            }

            return PhysicalAddress.None;
        }

        /// <summary>
        /// Method to abort an active pairing process.
        /// </summary>
        /// <param name="clientAdress"></param>
        /// <returns>True on success else false.</returns>
        public async Task<bool> AbortPairing(UInt16 clientAdress)
        {
            try
            {
                if (CurrentUSBDevice != null)
                {
                    // The stop command goes to the current device's PnP id. With no device, the
                    // method returns false and logs nothing.
                    bool mblResult = await StopPairing(CurrentUSBDevice.PnPDeviceId, clientAdress);
                    return mblResult;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Do not fail just log!
                await Logger.LogExceptionAsync("Stop pairing of device failed!", ex);
            }

            return false;
        }

        /// <summary>
        /// Method to get (if available) the currently configured SSID.
        /// </summary>
        /// <returns>Current WiFi SSID name of TT module cloud configuration as string else NULL.</returns>
        public async Task<string> GetSSID(string pnpDeviceId)
        {
            try
            {
                // Check if user requested a cancel operation!
                if (CancelOperationTokenSource != null)
                {
                    // The cancel request is checked before the transaction starts, so a cancelled
                    // operation never sends the command.
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
            
                // There is no payload for the request. The master address and command constant
                // select the SSID read.
                TransactionResponse mobjResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER,
                                                                                                                             CMD_GETSSID,
                                                                                                                             MessageId,
                                                                                                                             null,
                                                                                                                             false,
                                                                                                                             true), 0, false);

                // Did the FTDI get the needed result based on a valid command result?
                if (mobjResponse != null && mobjResponse.IsValid)
                {
                    // Did the communication work?
                    if (mobjResponse.IsCommunicationError)
                    {
                        // Every failure path returns null, so callers cannot tell a communication
                        // error from a missing SSID.
                        Logger.LogInfo("GetSSID() result is communication error!");
                        return null;
                    }

                    // Verify response (only a correct response is valid assume we are at the correct destination and all payload is correct!). Also validates CRC!
                    if (mobjResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("GetSSID() result is unexepected response!");
                        return null;
                    }

                    // Verify response command type received!
                    if (mobjResponse.PayloadData != null && mobjResponse.PayloadData.Length == 1)
                    {
                        // A payload of exactly one byte is treated as a device error code, never
                        // as a one-character SSID.
                        Logger.LogInfo(string.Format("GetSSID() result is error code response! ErrorCode={0}", mobjResponse.PayloadData[0]));
                        return null;
                    }                   
                    // GetSSID successful?
                    if (mobjResponse.PayloadData != null && mobjResponse.PayloadData.Length != 0)
                    {
                        Logger.LogInfo("GetSSID() succeeded!");
                        // Special handling if 33 bytes are recevied!
                        if (mobjResponse.PayloadData.Length > 16)
                        {
                            if (mobjResponse.PayloadData[16] == 0)
                            {
                                return ByteArrayToString(mobjResponse.PayloadData, true);
                            }
                        }
                        // Default handling!
                        return ByteArrayToString(mobjResponse.PayloadData, false);
                    }
                }

                // This is reached when the response is null or invalid, or the payload is null or
                // empty.
                Logger.LogWarn("GetSSID() failed!");

                // Did not get valid data so finally return false!
                mobjResponse = null;
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("GetSSID() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetSSID() throws unexpected exception!", ex);
            }

            return null;
        }

        /// <summary>
        /// Method to set the new SSID.
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="newSSID"></param>
        /// <returns></returns>
        public async Task<bool> SetSSID(string pnpDeviceId, string newSSID)
        {
            try
            {
                // Check if user requested a cancel operation!
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // The SSID string is converted to bytes and sent as the request payload.
                byte[] mabytTemp = StringToByteArray(newSSID);
                TransactionResponse mobjResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER,
                                                                                                                             CMD_SETSSID,
                                                                                                                             MessageId,
                                                                                                                             mabytTemp,
                                                                                                                             false,
                                                                                                                             true), 0, false);

                // Did the FTDI get the needed result based on a valid command result?
                if (mobjResponse != null && mobjResponse.IsValid)
                {
                    // Did the communication work?
                    if (mobjResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("SetSSID() result is communication error!");
                        return false;
                    }

                    // Verify response (only a correct response is valid assume we are at the correct destination and all payload is correct!). Also validates CRC!
                    if (mobjResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("SetSSID() result is unexepected response!");
                        return false;
                    }

                    // Verify response command type received!
                    if (mobjResponse.PayloadData != null && mobjResponse.PayloadData.Length == 1)
                    {
                        // Success requires a single-byte reply equal to 0. Any other byte value,
                        // or any other length, counts as failure.
                        if (mobjResponse.PayloadData[0] == 0)
                        {
                            Logger.LogInfo("SetSSID() succeeded!");
                            return true;
                        }
                    }
                }

                // This is reached for a null or invalid response and for any reply other than a
                // single zero byte.
                Logger.LogWarn("SetSSID() failed!");

                // Did not get valid data so finally return false!
                mabytTemp = null;
                mobjResponse = null;
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("SetSSID() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException("SetSSID() throws unexpected exception!", ex);
            }

            return false;
        }

        /// <summary>
        /// Method to get (if available) the currently configured WiFi channel used for transmission.
        /// </summary>
        /// <returns>Current WiFi channel (1-11) of TT module cloud configuration if aquire was successful else 0.</returns>
        public async Task<UInt16> GetChannel(string pnpDeviceId)
        {
            try
            {
                // Check if user requested a cancel operation!
                if (CancelOperationTokenSource != null)
                {
                    // The cancel check happens before any transaction is sent.
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                TransactionResponse mobjResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER,
                                                                                                                             CMD_GETCHANNEL,
                                                                                                                             MessageId,
                                                                                                                             null,
                                                                                                                             false,
                                                                                                                             true), 0, false);

                // Did the FTDI get the needed result based on a valid command result?
                if (mobjResponse != null && mobjResponse.IsValid)
                {
                    // Did the communication work?
                    if (mobjResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetChannel() result is communication error!");
                        return 0;
                    }

                    // Verify response (only a correct response is valid assume we are at the correct destination and all payload is correct!). Also validates CRC!
                    if (mobjResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("GetChannel() result is unexepected response!");
                        return 0;
                    }

                    // Verify response command type received!
                    if (mobjResponse.PayloadData != null && mobjResponse.PayloadData.Length == 2)
                    {
                        Logger.LogInfo("GetChannel() succeeded!");
                        return ConvertBytesTo<UInt16>(mobjResponse.PayloadData, 0);
                    }
                }

                // On failure the method returns 0, so 0 means the channel could not be read.
                Logger.LogWarn("GetChannel() failed!");

                // Did not get valid data so finally return false!
                mobjResponse = null;
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("GetChannel() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged and yield 0. Only cancellation propagates.
                Logger.LogException("GetChannel() throws unexpected exception!", ex);
            }

            return 0;
        }
    }
}

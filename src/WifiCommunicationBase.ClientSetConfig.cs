/*
 * Reads, saves, activates, lists and deletes named client set configurations on a device reached
 * through a shared USB master connection. Each public method checks the cancel token and its ids,
 * captures the master when the shared interface is not yet open (showing a busy dialog if that
 * fails), and starts the async listener if it is not running. It then sends one command through
 * ExecuteCommandOnDeviceAsync and maps the error code. A timeout disconnects the master and raises
 * CommunicationFailed. SaveClientSetCfg fills CachedDeviceSetConfigCores, which GetClientSetCfg
 * and SaveClientSetCfg read. An OperationCanceledException outside the command call is rethrown;
 * other exceptions are logged and become null or false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;

using FTD2XX_NET;

using Helpers;

using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        #region Public members

        #region Public methods

        #region DeviceSetCfg related FUNCTIONS

        /// <summary>
        /// Returns the set with the given id, built from the device reply plus the cached set for
        /// this device, or null on every failure path: refused capture, a nonzero error code, a
        /// wrong handshake word, or an exception. Callers must treat null as "not read".
        /// </summary>
        public async Task<DeviceSetConfigCore> GetClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            //Initialize the result instance to "null"
            DeviceSetConfigCore result = null;

            try
            {
                // A cancel requested before this call stops the method before the device is
                // touched. The exception is caught by the outer OperationCanceledException handler
                // and rethrown, so the caller sees it instead of null.
                if (this.CancelOperationTokenSource.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Operation was canceled previously!");
                }

                result = null;


                //
                // Executing function to get "ClientSetConfiguration object" from Device!
                //

                CommandResultData cmdResult = null;
                byte[] devSetCfgId = null;
                DeviceSetConfigCore deviceSetCfg = null;

                // Both ids are required because the request payload is the set id and the reply is
                // merged with the cached set of that device. The ArgumentException raised here
                // lands in the outer general catch, so the caller gets null, not an exception.
                if (string.IsNullOrEmpty(pnpDeviceId) || string.IsNullOrEmpty(deviceSetCfgId))
                {
                    await Logger.LogInfoAsync("GetClientSetCfg(...) no specific way found to \"identify\" the Device! Parameter \"pnpDeviceId and deviceSetCfgId\" must not be \"null\" or empty!").ConfigureAwait(false);

                    throw new ArgumentException("No specific way found to \"identify\" the Device! Parameter \"pnpDeviceId and deviceSetCfgId\" must not be \"null\" or empty!", "pnpDeviceId and deviceSetCfgId");
                }

                // Check if "captured memory" is taken by another (then current) user; Show message box (appropriate) if necessary!
                // e.g. if User is not "Auto-Configuration-User" like in "VDCRemote"...
                if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == false)
                {
                    // Capture happens only while the shared interface is closed. CaptureAsync
                    // opens it and reports whether it is open afterwards; a false result means
                    // another process holds the master.
                    bool blnCaptured = await this.CaptureAsync(pnpDeviceId).ConfigureAwait(false);

                    if (blnCaptured == false)
                    {
                        // CurrentMasterUser is set only by a successful CaptureAsync in this
                        // process. While it is still null, no dialog is shown and the method just
                        // returns null.
                        if (this.CurrentMasterUser != null)
                        {
                            // The resource template is formatted with the user group as argument 0
                            // and the user name as argument 1. InvariantCulture keeps the result
                            // the same on every machine.
                            string strUserMsgTemplate = (string) ((ResourceManager) Properties.Resources.ResourceManager).GetObject("DeviceWriteAccessErrorMsgTemplate");
                            string strUserMessage = string.Format(CultureInfo.InvariantCulture, strUserMsgTemplate, this.CurrentMasterUser.UserGroup, this.CurrentMasterUser.UserName);

                            if (Application.Current != null)
                            {
                                if (Application.Current.Dispatcher != null)
                                {
                                    // After ConfigureAwait(false) this code may run on a pool
                                    // thread, so the message box is marshalled to the UI thread.
                                    // Dispatcher.Invoke is synchronous, and the modal box blocks
                                    // this method until the user closes it.
                                    Application.Current.Dispatcher.Invoke(delegate

                                    {
                                        MessageBox.Show(Application.Current.MainWindow, strUserMessage, "Error - Device is busy", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    });
                                }
                            }
                        }

                        // result is still null here, so a refused capture is reported the same way
                        // as a failed read.
                        return result;
                    }
                }

                // The listener for the master's asynchronous events is started if it is not running
                // yet. This is checked every time, before the command is executed.
                if (this.ConnectionManager.UsingAsyncDefaultCommunication == false)
                {
                    if (Logger.IsLoggedTrace)
                    {
                        await Logger.LogInfoAsync("BulkInEndpointEventMessageLoop was not running!").ConfigureAwait(false);
                    }

                    // The listener must run before the command is sent, because the reply arrives
                    // through the async communication that this call starts.
                    this.ConnectionManager.StartAsyncCommunication();
                }

                // The id is encoded by DeviceSetConfigCore itself. This is the same encoding
                // ActivateClientSetCfg checks for a length of 16 bytes.
                devSetCfgId = new DeviceSetConfigCore() { DeviceSetCfgId = deviceSetCfgId }.Id_AnsiStringAsByteArray;

                try
                {
                    // Sends CMD_GETCLIENTSETCFG with the id bytes as payload. The returned object
                    // carries either an error code or the reply payload; exceptions from the
                    // transaction land in the inner catch below.
                    cmdResult = await this.ExecuteCommandOnDeviceAsync(pnpDeviceId, CommunicationBase.MASTERUSB_ADDR_REQUEST, CommunicationBase.MASTERUSB_ADDR_REQUEST_POS, CommunicationBase.MASTERUSB_ADDR_RETURN_POS, WifiCommunicationBase.CMD_GETCLIENTSETCFG, devSetCfgId).ConfigureAwait(false);

                    if (Logger.IsLoggedTrace)
                    {
                        await Logger.LogInfoAsync("CMD_GETCLIENTSETCFG was executed!").ConfigureAwait(false);

                        if (cmdResult == null)
                        {
                            await Logger.LogInfoAsync("CMD_GETCLIENTSETCFG result: cmdResult == null!").ConfigureAwait(false);
                        }
                        else
                        {
                            await Logger.LogInfoAsync(string.Concat("CMD_GETCLIENTSETCFG result: cmdResult.ErrorCode == ", (cmdResult.CmdData == null ? "null" : cmdResult.ErrorCode.ToString()), "!")).ConfigureAwait(false);

                            await Logger.LogInfoAsync(string.Concat("CMD_GETCLIENTSETCFG result: cmdResult.CmdData == ", (cmdResult.CmdData == null ? "null" : cmdResult.CmdData.Length.ToString()), "!")).ConfigureAwait(false);
                        }
                    }

                    // ExecuteCommandOnDeviceAsync as written always returns a new instance, so
                    // this branch is taken unless the call threw.
                    if (cmdResult != null)
                    {
                        // ErrorCode != 0 indicates that an error occurred during command execution on the device
                        if (cmdResult.ErrorCode != 0)
                        {
                            // check current tasks for "__InternalTasks", which were abortet due to respective error occurences!
                            // e.g. Task::IsCanceled == true !

                            switch (cmdResult.ErrorCode)
                            {
                                // A timeout means no valid reply came back. The master is released
                                // so that a later call captures it again, and subscribers are told
                                // that communication failed; the result stays null.
                                case CommunicationBase.ERROR_TASK_ST_TIMEOUT:
                                    {
                                        if (Logger.IsLoggedTrace)
                                        {
                                            await Logger.LogInfoAsync("CMD_GETCLIENTSETCFG result indicates: PINGREQUEST timed-out (no PINGRESPONSE as expected)!").ConfigureAwait(false);
                                        }

                                        #region General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event

                                        // The disconnect is attempted only while the shared
                                        // interface is open. OnCommunicationFailed below is raised
                                        // in both cases.
                                        if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == true)
                                        {
                                            if (Logger.IsLoggedTrace == true)
                                            {
                                                // CurrentUSBMasterInfo may be null; the
                                                // null-conditional then adds nothing to the log
                                                // text, because string.Concat treats null as empty.
                                                await Logger.LogInfoAsync(string.Concat("Disconnecting USB device \"", pnpDeviceId, " (ComPort: ", this.ConnectionManager.CurrentUSBMasterInfo?.ComPort, ")\")!")).ConfigureAwait(false);
                                            }

                                            bool disconnectResult = this.ConnectionManager.DisconnectSharedDevice();
                                        }

                                        this.OnCommunicationFailed(EventArgs.Empty);

                                        #endregion //General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event
                                    } break;

                                // Both cancel codes are only logged, unlike the token check at the
                                // top, so a cancel during the transaction returns null rather than
                                // throwing.
                                case CommunicationBase.USER_ABORT_OPERATION:
                                case CommunicationBase.DATA_TRANSMISSION_CANCELED:
                                    {
                                        // Exit loop, transmission has been canceled !!
                                        if (Logger.IsLoggedTrace == true)
                                        {
                                            await Logger.LogInfoAsync("CMD_GETCLIENTSETCFG result indicates: operation was canceled!").ConfigureAwait(false);

                                            // The numeric error code is appended so the log shows
                                            // which of the two cancel codes arrived.
                                            await Logger.LogInfoAsync("Exit loop DATA_TRANSMISSION_CANCELED == " + cmdResult.ErrorCode).ConfigureAwait(false);
                                        }
                                    } break;

                                case CommunicationBase.DATA_TRANSMISSION_FAILED:
                                    {
                                        // Exit loop, data transmission has been failed
                                        if (Logger.IsLoggedTrace == true)
                                        {
                                            await Logger.LogInfoAsync("Exit loop DATA_TRANSMISSION_FAILED == " + cmdResult.ErrorCode).ConfigureAwait(false);
                                        }
                                    } break;

                                // Any other nonzero code is ignored and the method returns null.
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // The first two payload bytes form a little-endian word: CmdData[1] is
                            // the high byte and CmdData[0] the low one, so bytes 0x34, 0x12 give
                            // 0x1234. Only a reply whose word equals MASTERHANDSHAKE_EVENT is
                            // parsed; any other leaves result null.
                            if (CommunicationBase.MASTERHANDSHAKE_EVENT == (ushort) (((ushort) cmdResult.CmdData[1] << 8) | (ushort) cmdResult.CmdData[0]))
                            {
                                // The reply carries only the flags and settings, so the rest of
                                // the set comes from the cached set for this device when that is
                                // the requested one, else from a new set with the requested id. It
                                // is deep-cloned so that writing IsActive, LockState and Settings
                                // below leaves the cached instance unchanged.
                                deviceSetCfg = VisuPress.CoreTypes.CloneHelper.DeepCloneObject<DeviceSetConfigCore>((object) ((this.CachedDeviceSetConfigCores.TryGetValue(pnpDeviceId, out DeviceSetConfigCore cachedDevSetCfg) && string.Equals(cachedDevSetCfg.DeviceSetCfgId, deviceSetCfgId, StringComparison.OrdinalIgnoreCase)) ? cachedDevSetCfg : new DeviceSetConfigCore() { DeviceSetCfgId = deviceSetCfgId }));

                                // Any nonzero value in byte 2 means active.
                                deviceSetCfg.IsActive = cmdResult.CmdData[2] != 0;

                                // Byte 3 is cast straight to LockState without a range check.
                                deviceSetCfg.LockState = (LockState) cmdResult.CmdData[3];

                                #region Deserialize List<SettingCore>
                                // Settings start after the word at POS_UINT16_VALUE and three
                                // single bytes, and run to the end of the payload. A payload
                                // shorter than that offset gives a negative length; creating the
                                // array then throws, the inner catch logs it, and the method
                                // returns null.
                                byte[] arrSettingsData = new byte[cmdResult.CmdData.Length - (CommunicationBase.POS_UINT16_VALUE + 1 + 1 + 1)];

                                Array.Copy(cmdResult.CmdData, (CommunicationBase.POS_UINT16_VALUE + 1 + 1 + 1), arrSettingsData, 0, (cmdResult.CmdData.Length - (CommunicationBase.POS_UINT16_VALUE + 1 + 1 + 1)));

                                // The settings bytes are decoded into the Settings dictionary
                                // using the connection's byte order, overwriting whatever the
                                // cloned set held.
                                deviceSetCfg.Settings = TransferData.GetStringDictionaryFromBytes(arrSettingsData, this.CommunicationIsBigEndian);

                                if (Logger.IsLoggedTrace)
                                {
                                    await Logger.LogInfoAsync("CMD_GETCLIENTSETCFG: deviceSetCfg.Settings.Count == " + deviceSetCfg.Settings.Count).ConfigureAwait(false);
                                }

                                #endregion //Deserialize List<SettingCore>

                                // This is the only place a non-null result is set, so a returned
                                // set always passed the error-code and handshake checks.
                                result = deviceSetCfg;
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    // This catch also receives an OperationCanceledException thrown by the
                    // transaction, so that kind of cancel is logged and returns null instead of
                    // being rethrown.
                    await Logger.LogExceptionAsync("Exception GetClientSetCfg(...) -[ExecuteCommandOnDeviceAsync(...)]-!\r\n", ex1).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException ocEx)
            {
                await Logger.LogInfoAsync("GetClientSetCfg(...) Operation was canceled!").ConfigureAwait(false);

                // Rethrowing keeps the contract that a cancel requested before the call reaches
                // the caller as an exception.
                throw ocEx;
            }
            catch (Exception ex)
            {
                // Argument errors and failures during capture or listener start end here; they are
                // logged and null is returned.
                await Logger.LogExceptionAsync("GetClientSetCfg(...) failed!", ex).ConfigureAwait(false);
            }

            // Task.FromResult completes at once, so awaiting it simply returns the set or null.
            return await Task.FromResult<DeviceSetConfigCore>(result);
        }

        /// <summary>
        /// Returns true only when the device answered with error code 0 and the handshake word. On
        /// success the saved set becomes the cached set for this device. Every other path gives
        /// false.
        /// </summary>
        public async Task<bool> SaveClientSetCfg(string pnpDeviceId, DeviceSetConfigCore devSetCfgToSave)
        {
            //Initialize the result instance to "true" (indicates success!)
            bool result = true;

            try
            {
                // A pending cancel throws before anything is sent, and the outer handler rethrows
                // it.
                if (this.CancelOperationTokenSource.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Operation was canceled previously!");
                }

                //
                // Executing function to save "ClientSetConfiguration object" on Device!
                //

                byte[] arrDevSetCfgAnsiStringIdBytes = (devSetCfgToSave != null) ? devSetCfgToSave.Id_AnsiStringAsByteArray : null;

                // A null set gets the id bytes of an empty id here. Its Settings are still read
                // below, which throws; the outer catch logs that and returns false.
                if (arrDevSetCfgAnsiStringIdBytes == null)
                {
                    arrDevSetCfgAnsiStringIdBytes = new DeviceSetConfigCore() { DeviceSetCfgId = string.Empty }.Id_AnsiStringAsByteArray;
                }

                // Unlike GetClientSetCfg, an empty device id returns false directly, without
                // logging or throwing.
                if (string.IsNullOrEmpty(pnpDeviceId))
                {
                    return await Task.FromResult<bool>(false);
                }

                // Check if "captured memory" is taken by another (then current) user; Show message box (appropriate) if necessary!
                // e.g. if User is not "Auto-Configuration-User" like in "VDCRemote"...
                if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == false)
                {
                    // Same capture flow as in GetClientSetCfg: only a closed shared interface
                    // triggers CaptureAsync, and a refusal shows the busy dialog when a holder is
                    // recorded.
                    bool blnCaptured = await this.CaptureAsync(pnpDeviceId).ConfigureAwait(false);

                    if (blnCaptured == false)
                    {
                        if (this.CurrentMasterUser != null)
                        {
                            string strUserMsgTemplate = (string) ((ResourceManager) Properties.Resources.ResourceManager).GetObject("DeviceWriteAccessErrorMsgTemplate");
                            string strUserMessage = string.Format(CultureInfo.InvariantCulture, strUserMsgTemplate, this.CurrentMasterUser.UserGroup, this.CurrentMasterUser.UserName);

                            if (Application.Current != null)
                            {
                                if (Application.Current.Dispatcher != null)
                                {
                                    Application.Current.Dispatcher.Invoke(delegate

                                    {
                                        MessageBox.Show(Application.Current.MainWindow, strUserMessage, "Error - Device is busy", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    });
                                }
                            }
                        }

                        // A refused capture counts as a failed save.
                        return await Task.FromResult<bool>(false);
                    }
                }

                if (this.ConnectionManager.UsingAsyncDefaultCommunication == false)
                {
                    if (Logger.IsLoggedTrace)
                    {
                        await Logger.LogInfoAsync("BulkInEndpointEventMessageLoop was not running!").ConfigureAwait(false);
                    }

                    // The listener has to be running before the command is sent so that its reply
                    // can be received.
                    this.ConnectionManager.StartAsyncCommunication();
                }

                // Command-Size will be set by "MasterUsbDeviceConnectionManager"...
                byte[] arrSettingsData = TransferData.Utf8StringToByteArray(string.Join(";", devSetCfgToSave.Settings.Select(s => s.Key + ";" + s.Value)), this.CommunicationIsBigEndian);

                // Payload layout: id bytes, then active flag, lock state and data type bytes, then
                // 8 bytes that stay zero, then the settings. With a 16-byte id and 10 settings
                // bytes the length is 16+3+8+10 = 37: flags at 16 to 18, zeros at 19 to 26,
                // settings at 27 to 36.
                int nLength = arrDevSetCfgAnsiStringIdBytes.Length + 1 + 1 + 1 + 8 + arrSettingsData.Length;

                byte[] arrData2 = new byte[nLength];

                // The id goes first, so every later offset is counted from the id length.
                for (int n = 0; n < arrDevSetCfgAnsiStringIdBytes.Length; n++)
                {
                    arrData2[n] = arrDevSetCfgAnsiStringIdBytes[n];
                }

                // Active-Flag ...
                arrData2[arrDevSetCfgAnsiStringIdBytes.Length + 0] = (byte) ((devSetCfgToSave.IsActive) ? 0x01 : 0x00);

                // LockState ... (the device keeps the lock state of its cached set; a device without one takes the set's own)
                arrData2[arrDevSetCfgAnsiStringIdBytes.Length + 1] = (byte) (this.CachedDeviceSetConfigCores.TryGetValue(pnpDeviceId, out DeviceSetConfigCore cachedDevSetCfg) ? cachedDevSetCfg : devSetCfgToSave).LockState;

                // DataType ...
                arrData2[arrDevSetCfgAnsiStringIdBytes.Length + 2] = (byte) DataType.BYTE_ARRAY;

                // Command-Size will be set by "MasterUsbDeviceConnectionManager"...
                for (int n = (arrDevSetCfgAnsiStringIdBytes.Length + 1 + 1 + 1 + 8); n < nLength; n++)
                {
                    // n runs from id length + 11 to the end, so the source index starts at 0 and
                    // covers every settings byte once.
                    arrData2[n] = arrSettingsData[n - (arrDevSetCfgAnsiStringIdBytes.Length + 1 + 1 + 1 + 8)];
                }

                try
                {
                    // Sends CMD_SAVECLIENTSETCFG with the assembled payload. The reply carries no
                    // data beyond the handshake word.
                    CommandResultData cmdResult = await this.ExecuteCommandOnDeviceAsync(pnpDeviceId, CommunicationBase.MASTERUSB_ADDR_REQUEST, CommunicationBase.MASTERUSB_ADDR_REQUEST_POS, CommunicationBase.MASTERUSB_ADDR_RETURN_POS, WifiCommunicationBase.CMD_SAVECLIENTSETCFG, arrData2).ConfigureAwait(false);

                    if (cmdResult != null)
                    {
                        // ErrorCode != 0 indicates that an error occurred during command execution on the device
                        if (cmdResult.ErrorCode != 0)
                        {
                            // check current tasks for "__InternalTasks", which were abortet due to respective error occurences!
                            // e.g. Task::IsCanceled == true !
                            result = false;

                            // Every nonzero code has already made result false; the cases only add
                            // logging, and on timeout they add the disconnect and the event.
                            switch (cmdResult.ErrorCode)
                            {
                                // On timeout the master is released and CommunicationFailed is
                                // raised, as in the other commands.
                                case CommunicationBase.ERROR_TASK_ST_TIMEOUT:
                                    {
                                        if (Logger.IsLoggedTrace)
                                        {
                                            await Logger.LogInfoAsync("CMD_SAVECLIENTSETCFG result indicates: PINGREQUEST timed-out (no PINGRESPONSE as expected)!").ConfigureAwait(false);
                                        }

                                        #region General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event

                                        // The disconnect is skipped when the interface is already
                                        // closed; the event below is raised either way.
                                        if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == true)
                                        {
                                            if (Logger.IsLoggedTrace == true)
                                            {
                                                await Logger.LogInfoAsync(string.Concat("Disconnecting USB device \"", pnpDeviceId, " (ComPort: ", this.ConnectionManager.CurrentUSBMasterInfo?.ComPort, ")\")!")).ConfigureAwait(false);
                                            }

                                            bool disconnectResult = this.ConnectionManager.DisconnectSharedDevice();
                                        }

                                        this.OnCommunicationFailed(EventArgs.Empty);

                                        #endregion //General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event
                                    } break;

                                // Both cancel codes only add a trace message; result is already
                                // false.
                                case CommunicationBase.USER_ABORT_OPERATION:
                                case CommunicationBase.DATA_TRANSMISSION_CANCELED:
                                    {
                                        if (Logger.IsLoggedTrace == true)
                                        {
                                            await Logger.LogInfoAsync("SaveClientSetCfg result indicates: operation was canceled!").ConfigureAwait(false);
                                        }
                                        // Exit loop, transmission has been canceled !!
                                    } break;

                                // A transmission failure needs no action beyond the false result
                                // set above.
                                case CommunicationBase.DATA_TRANSMISSION_FAILED:
                                    {
                                        // Exit loop, data transmission has been failed
                                    } break;

                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // An answer without the handshake word counts as a failed save even
                            // though the error code was 0.
                            if (CommunicationBase.MASTERHANDSHAKE_EVENT != (ushort) (((ushort) cmdResult.CmdData[1] << 8) | (ushort) cmdResult.CmdData[0]))
                            {
                                result = false;
                            }
                            else
                            {
                                // The saved set is what the device now holds; GetClientSetCfg builds on it.
                                this.CachedDeviceSetConfigCores[pnpDeviceId] = devSetCfgToSave;
                            }
                        }
                    }
                    else
                    {
                        // A null result object counts as failure.
                        result = false;
                    }
                }
                catch (Exception ex1)
                {
                    // Any exception from the transaction, including a cancel thrown there, makes
                    // the save fail without being rethrown.
                    result = false;

                    await Logger.LogExceptionAsync("Exception SaveClientSetCfg(...) -[ExecuteCommandOnDeviceAsync(...)]-!\r\n", ex1).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException ocEx)
            {
                // The cancel is rethrown below, so this false is never returned to the caller.
                result = false;

                await Logger.LogInfoAsync("SaveClientSetCfg(...) Operation was canceled!").ConfigureAwait(false);

                throw ocEx;
            }
            catch (Exception ex)
            {
                // Errors before the command, such as the null set's Settings access, end here as a
                // logged false.
                result = false;

                await Logger.LogExceptionAsync("SaveClientSetCfg(...) failed!", ex).ConfigureAwait(false);
            }

            // Returns the outcome: true only from the handshake branch or from no branch having
            // set false.
            return await Task.FromResult<bool>(result);
        }

        /// <summary>
        /// Tells the device to make the named set active. Returns true only on error code 0 with
        /// the handshake word. No reply data is read, and the cache is not changed.
        /// </summary>
        public async Task<bool> ActivateClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            //Initialize the result instance to "true" (indicates success!)
            bool result = true;

            try
            {
                // A pending cancel stops activation before the device is touched and reaches the
                // caller as an exception.
                if (this.CancelOperationTokenSource.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Operation was canceled previously!");
                }

                //
                // Executing function to activate specified "ClientSetConfiguration object" on Device!
                //

                byte[] arrDeviceSetCfgIdNullTerminatedString16Byte = new DeviceSetConfigCore() { DeviceSetCfgId = deviceSetCfgId }.Id_AnsiStringAsByteArray;

                // The encoded id must be exactly 16 bytes long, since those 16 bytes are the whole
                // command payload. Any other length, or an empty device id, returns false without
                // logging.
                if (string.IsNullOrEmpty(pnpDeviceId) || (arrDeviceSetCfgIdNullTerminatedString16Byte == null) || (arrDeviceSetCfgIdNullTerminatedString16Byte.Length != 16))
                {
                    return await Task.FromResult<bool>(false);
                }

                // Check if "captured memory" is taken by another (then current) user; Show message box (appropriate) if necessary!
                // e.g. if User is not "Auto-Configuration-User" like in "VDCRemote"...
                if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == false)
                {
                    // The master is captured only when the shared interface is closed; a refusal
                    // ends with false after the optional busy dialog.
                    bool blnCaptured = await this.CaptureAsync(pnpDeviceId).ConfigureAwait(false);

                    if (blnCaptured == false)
                    {
                        if (this.CurrentMasterUser != null)
                        {
                            string strUserMsgTemplate = (string) ((ResourceManager) Properties.Resources.ResourceManager).GetObject("DeviceWriteAccessErrorMsgTemplate");
                            string strUserMessage = string.Format(CultureInfo.InvariantCulture, strUserMsgTemplate, this.CurrentMasterUser.UserGroup, this.CurrentMasterUser.UserName);

                            if (Application.Current != null)
                            {
                                if (Application.Current.Dispatcher != null)
                                {
                                    Application.Current.Dispatcher.Invoke(delegate

                                    {
                                        MessageBox.Show(Application.Current.MainWindow, strUserMessage, "Error - Device is busy", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    });
                                }
                            }
                        }

                        // A refused capture is reported as a failed activation.
                        return await Task.FromResult<bool>(false);
                    }
                }

                if (this.ConnectionManager.UsingAsyncDefaultCommunication == false)
                {
                    if (Logger.IsLoggedTrace)
                    {
                        await Logger.LogInfoAsync("BulkInEndpointEventMessageLoop was not running!").ConfigureAwait(false);
                    }

                    // The listener must be running before the command is sent so that the reply
                    // can be received.
                    this.ConnectionManager.StartAsyncCommunication();
                }

                try
                {
                    // Sends CMD_ACTIVATECLIENTSETCFG with the 16 id bytes as the only payload.
                    CommandResultData cmdResult = await this.ExecuteCommandOnDeviceAsync(pnpDeviceId, CommunicationBase.MASTERUSB_ADDR_REQUEST, CommunicationBase.MASTERUSB_ADDR_REQUEST_POS, CommunicationBase.MASTERUSB_ADDR_RETURN_POS, WifiCommunicationBase.CMD_ACTIVATECLIENTSETCFG, arrDeviceSetCfgIdNullTerminatedString16Byte).ConfigureAwait(false);

                    if (cmdResult != null)
                    {
                        // ErrorCode != 0 indicates that an error occurred during command execution on the device
                        if (cmdResult.ErrorCode != 0)
                        {
                            // check current tasks for "__InternalTasks", which were abortet due to respective error occurences!
                            // e.g. Task::IsCanceled == true !
                            result = false;

                            // result is already false; the cases only add logging, plus disconnect
                            // and event on timeout.
                            switch (cmdResult.ErrorCode)
                            {
                                // A timeout releases the master and raises CommunicationFailed, so
                                // later calls must capture again.
                                case CommunicationBase.ERROR_TASK_ST_TIMEOUT:
                                    {
                                        if (Logger.IsLoggedTrace)
                                        {
                                            await Logger.LogInfoAsync("CMD_ACTIVATECLIENTSETCFG result indicates: PINGREQUEST timed-out (no PINGRESPONSE as expected)!").ConfigureAwait(false);
                                        }

                                        #region General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event

                                        if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == true)
                                        {
                                            if (Logger.IsLoggedTrace == true)
                                            {
                                                await Logger.LogInfoAsync(string.Concat("Disconnecting USB device \"", pnpDeviceId, " (ComPort: ", this.ConnectionManager.CurrentUSBMasterInfo?.ComPort, ")\")!")).ConfigureAwait(false);
                                            }

                                            bool disconnectResult = this.ConnectionManager.DisconnectSharedDevice();
                                        }

                                        this.OnCommunicationFailed(EventArgs.Empty);

                                        #endregion //General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event
                                    } break;

                                // Cancel codes only log here; a cancel during the transaction is
                                // returned as false, not thrown.
                                case CommunicationBase.USER_ABORT_OPERATION:
                                case CommunicationBase.DATA_TRANSMISSION_CANCELED:
                                    {
                                        if (Logger.IsLoggedTrace == true)
                                        {
                                            await Logger.LogInfoAsync("CMD_ACTIVATECLIENTSETCFG result indicates: operation was canceled!").ConfigureAwait(false);
                                        }
                                        // Exit loop, transmission has been canceled !!
                                    } break;

                                case CommunicationBase.DATA_TRANSMISSION_FAILED:
                                    {
                                        // Exit loop, data transmission has been failed
                                    } break;

                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // Error code 0 without the handshake word still counts as failure.
                            if (CommunicationBase.MASTERHANDSHAKE_EVENT != (ushort) (((ushort) cmdResult.CmdData[1] << 8) | (ushort) cmdResult.CmdData[0]))
                            {
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        // A null result object is treated as failure.
                        result = false;
                    }
                }
                catch (Exception ex1)
                {
                    // Exceptions from the transaction give false and are logged, not rethrown.
                    result = false;

                    await Logger.LogExceptionAsync("Exception ActivateClientSetCfg(...) -[ExecuteCommandOnDeviceAsync(...)]-!\r\n", ex1).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException ocEx)
            {
                result = false;

                await Logger.LogInfoAsync("ActivateClientSetCfg(...) Operation was canceled!").ConfigureAwait(false);

                throw ocEx;
            }
            catch (Exception ex)
            {
                result = false;

                await Logger.LogExceptionAsync("ActivateClientSetCfg(...) failed!", ex).ConfigureAwait(false);
            }

            return await Task.FromResult<bool>(result);
        }

        /// <summary>
        /// Returns the names of the sets stored on the device, an empty list when the reply holds
        /// none, or null on any failure. This lets callers tell "no sets" from "not read".
        /// </summary>
        public async Task<List<string>> GetListOfClientSetCfgs(string pnpDeviceId)
        {
            //Initialize the result instance to "null"
            List<string> result = null;

            try
            {
                if (this.CancelOperationTokenSource.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Operation was canceled previously!");
                }

                result = null;

                // The ArgumentException raised below is caught by the outer general handler, so an
                // empty id yields null.
                if (string.IsNullOrEmpty(pnpDeviceId))
                {
                    await Logger.LogInfoAsync("GetListOfClientSetCfgs(...) no specific way found to \"identify\" the Device! Parameter \"pnpDeviceId\" must not be \"null\" or empty!").ConfigureAwait(false);

                    throw new ArgumentException("No specific way found to \"identify\" the Device! Parameter \"pnpDeviceId\" must not be \"null\" or empty!", "pnpDeviceId");
                }

                // Check if "captured memory" is taken by another (then current) user; Show message box (appropriate) if necessary!
                // e.g. if User is not "Auto-Configuration-User" like in "VDCRemote"...
                if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == false)
                {
                    // Capture is attempted only while the shared interface is closed; a refusal
                    // returns null after the optional dialog.
                    bool blnCaptured = await this.CaptureAsync(pnpDeviceId).ConfigureAwait(false);

                    if (blnCaptured == false)
                    {
                        if (this.CurrentMasterUser != null)
                        {
                            string strUserMsgTemplate = (string) ((ResourceManager) Properties.Resources.ResourceManager).GetObject("DeviceWriteAccessErrorMsgTemplate");
                            string strUserMessage = string.Format(CultureInfo.InvariantCulture, strUserMsgTemplate, this.CurrentMasterUser.UserGroup, this.CurrentMasterUser.UserName);

                            if (Application.Current != null)
                            {
                                if (Application.Current.Dispatcher != null)
                                {
                                    Application.Current.Dispatcher.Invoke(delegate

                                    {
                                        MessageBox.Show(Application.Current.MainWindow, strUserMessage, "Error - Device is busy", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    });
                                }
                            }
                        }

                        return result;
                    }
                }

                if (this.ConnectionManager.UsingAsyncDefaultCommunication == false)
                {
                    if (Logger.IsLoggedTrace)
                    {
                        await Logger.LogInfoAsync("BulkInEndpointEventMessageLoop was not running!").ConfigureAwait(false);
                    }

                    // The listener must run before the command so the reply can be received.
                    this.ConnectionManager.StartAsyncCommunication();
                }

                try
                {
                    // CMD_GETLISTOFCLIENTSETCFGS is sent without payload.
                    CommandResultData cmdResult = await this.ExecuteCommandOnDeviceAsync(pnpDeviceId, CommunicationBase.MASTERUSB_ADDR_REQUEST, CommunicationBase.MASTERUSB_ADDR_REQUEST_POS, CommunicationBase.MASTERUSB_ADDR_RETURN_POS, WifiCommunicationBase.CMD_GETLISTOFCLIENTSETCFGS).ConfigureAwait(false);

                    if (cmdResult != null)
                    {
                        // ErrorCode != 0 indicates that an error occurred during command execution on the device
                        if (cmdResult.ErrorCode != 0)
                        {
                            // check current tasks for "__InternalTasks", which were abortet due to respective error occurences!
                            // e.g. Task::IsCanceled == true !

                            switch (cmdResult.ErrorCode)
                            {
                                // Timeout handling matches the other commands: release the master
                                // if open, raise CommunicationFailed, and leave result null.
                                case CommunicationBase.ERROR_TASK_ST_TIMEOUT:
                                    {
                                        if (Logger.IsLoggedTrace)
                                        {
                                            await Logger.LogInfoAsync("GetListOfClientSetCfgs result indicates: PINGREQUEST timed-out (no PINGRESPONSE as expected)!").ConfigureAwait(false);
                                        }

                                        #region General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event

                                        if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == true)
                                        {
                                            if (Logger.IsLoggedTrace == true)
                                            {
                                                await Logger.LogInfoAsync(string.Concat("Disconnecting USB device \"", pnpDeviceId, " (ComPort: ", this.ConnectionManager.CurrentUSBMasterInfo?.ComPort, ")\")!")).ConfigureAwait(false);
                                            }

                                            bool disconnectResult = this.ConnectionManager.DisconnectSharedDevice();
                                        }

                                        this.OnCommunicationFailed(EventArgs.Empty);

                                        #endregion //General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event
                                    } break;

                                // Cancel codes are logged only and lead to a null result rather
                                // than an exception.
                                case CommunicationBase.USER_ABORT_OPERATION:
                                case CommunicationBase.DATA_TRANSMISSION_CANCELED:
                                    {
                                        // Exit loop, transmission has been canceled !!
                                        if (Logger.IsLoggedTrace == true)
                                        {
                                            await Logger.LogInfoAsync("GetListOfClientSetCfgs result indicates: operation was canceled!").ConfigureAwait(false);

                                            await Logger.LogInfoAsync("Exit loop DATA_TRANSMISSION_CANCELED == " + cmdResult.ErrorCode).ConfigureAwait(false);
                                        }
                                    } break;

                                // A transmission failure is logged when tracing is enabled; result
                                // stays null.
                                case CommunicationBase.DATA_TRANSMISSION_FAILED:
                                    {
                                        // Exit loop, data transmission has been failed
                                        if (Logger.IsLoggedTrace == true)
                                        {
                                            await Logger.LogInfoAsync("Exit loop DATA_TRANSMISSION_FAILED == " + cmdResult.ErrorCode).ConfigureAwait(false);
                                        }
                                    } break;

                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // The little-endian word in bytes 0 and 1 must equal
                            // MASTERHANDSHAKE_EVENT before the names are parsed; otherwise result
                            // stays null.
                            if (CommunicationBase.MASTERHANDSHAKE_EVENT == (ushort) (((ushort) cmdResult.CmdData[1] << 8) | (ushort) cmdResult.CmdData[0]))
                            {
                                // The search starts after the word at POS_UINT16_VALUE plus four
                                // single bytes and eight more bytes. If no zero byte is found,
                                // nIndexOf0x00 keeps this start value, and the names are then
                                // taken from the byte after it.
                                int nIndexOf0x00 = CommunicationBase.POS_UINT16_VALUE + 1 + 1 + 1 + 1 + 8;

                                // Search first(!!) "NULL-byte".
                                for (int n = nIndexOf0x00; n < cmdResult.CmdData.Length; n++)
                                {
                                    // Only the first zero byte counts; everything after it is
                                    // treated as the name list.
                                    if (cmdResult.CmdData[n] == (byte) 0x00)
                                    {
                                        nIndexOf0x00 = n;
                                        break;
                                    }
                                }

                                byte[] arrNames = null;

                                // When the zero byte is the last byte, nothing follows it,
                                // arrNames stays null and an empty list is returned.
                                if ((nIndexOf0x00 + 1) < cmdResult.CmdData.Length)
                                {
                                    arrNames = new byte[cmdResult.CmdData.Length - (nIndexOf0x00 + 1)];

                                    Array.Copy(cmdResult.CmdData, (nIndexOf0x00 + 1), arrNames, 0, (cmdResult.CmdData.Length - (nIndexOf0x00 + 1)));
                                }

                                if (arrNames == null)
                                {
                                    result = new List<string>();
                                }
                                else
                                {
                                    // The names are ';' separated; empty entries are dropped, so
                                    // "A;B;;C" gives A, B and C.
                                    result = this.ByteArrayToString(arrNames, true).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    // Exceptions from the transaction or from parsing are logged and leave result
                    // null.
                    await Logger.LogExceptionAsync("Exception GetListOfClientSetCfgs(...) -[ExecuteCommandOnDeviceAsync(...)]-!\r\n", ex1).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException ocEx)
            {
                await Logger.LogInfoAsync("GetListOfClientSetCfgs(...) Operation was canceled!").ConfigureAwait(false);

                throw ocEx;
            }
            catch (Exception ex)
            {
                // Argument and capture errors end here and give null.
                await Logger.LogExceptionAsync("GetListOfClientSetCfgs(...) failed!", ex).ConfigureAwait(false);
            }

            return await Task.FromResult<List<string>>(result);
        }

        /// <summary>
        /// Deletes one set by name or, with an empty id, all sets on the device. Returns true only
        /// on error code 0 with the handshake word. CachedDeviceSetConfigCores is left unchanged.
        /// </summary>
        public async Task<bool> DeleteClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            //Initialize the result instance to "true" (indicates success!)
            bool result = true;

            try
            {
                // A pending cancel throws before anything is sent and is rethrown by the outer
                // handler.
                if (this.CancelOperationTokenSource.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Operation was canceled previously!");
                }

                //
                // Executing function to delete specified "ClientSetConfiguration object" from Device!
                //

                byte[] arrSetNameLength = null;

                // A null or empty id becomes the single length byte 0, which the device reads as
                // "delete all".
                if (string.IsNullOrEmpty(deviceSetCfgId))
                {
                    // in this command, an setname-length-value of "0x00" indicates that all(!) are to be deleted!
                    arrSetNameLength = new byte[1];

                    arrSetNameLength[0] = 0x00;
                }
                else
                {
                    // The payload is a length byte followed by one byte per character, so "AB"
                    // becomes 0x02, 0x41, 0x42.
                    arrSetNameLength = new byte[deviceSetCfgId.Length + 1];

                    // The cast keeps only the low 8 bits of the length, so a 300-character id is
                    // sent with length byte 44.
                    arrSetNameLength[0] = (byte) deviceSetCfgId.Length;

                    for (int i = 0; i < deviceSetCfgId.Length; i++)
                    {
                        // Each character is cast to byte, keeping only its low 8 bits.
                        arrSetNameLength[1 + i] = (byte) deviceSetCfgId[i];
                    }
                }

                // arrSetNameLength is always set by one of the branches above, so in practice only
                // an empty device id returns false here.
                if (string.IsNullOrEmpty(pnpDeviceId) || (arrSetNameLength == null))
                {
                    return await Task.FromResult<bool>(false);
                }

                // Check if "captured memory" is taken by another (then current) user; Show message box (appropriate) if necessary!
                // e.g. if User is not "Auto-Configuration-User" like in "VDCRemote"...
                if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == false)
                {
                    // Capture runs only while the shared interface is closed; a refusal returns
                    // false after the optional dialog.
                    bool blnCaptured = await this.CaptureAsync(pnpDeviceId).ConfigureAwait(false);

                    if (blnCaptured == false)
                    {
                        if (this.CurrentMasterUser != null)
                        {
                            string strUserMsgTemplate = (string) ((ResourceManager) Properties.Resources.ResourceManager).GetObject("DeviceWriteAccessErrorMsgTemplate");
                            string strUserMessage = string.Format(CultureInfo.InvariantCulture, strUserMsgTemplate, this.CurrentMasterUser.UserGroup, this.CurrentMasterUser.UserName);

                            if (Application.Current != null)
                            {
                                if (Application.Current.Dispatcher != null)
                                {
                                    Application.Current.Dispatcher.Invoke(delegate

                                    {
                                        MessageBox.Show(Application.Current.MainWindow, strUserMessage, "Error - Device is busy", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    });
                                }
                            }
                        }

                        return await Task.FromResult<bool>(false);
                    }
                }

                if (this.ConnectionManager.UsingAsyncDefaultCommunication == false)
                {
                    if (Logger.IsLoggedTrace)
                    {
                        await Logger.LogInfoAsync("BulkInEndpointEventMessageLoop was not running!").ConfigureAwait(false);
                    }

                    // The listener must run before the command is sent.
                    this.ConnectionManager.StartAsyncCommunication();
                }

                try
                {
                    // Sends CMD_DELETECLIENTSETCFG with the length-prefixed name.
                    CommandResultData cmdResult = await this.ExecuteCommandOnDeviceAsync(pnpDeviceId, CommunicationBase.MASTERUSB_ADDR_REQUEST, CommunicationBase.MASTERUSB_ADDR_REQUEST_POS, CommunicationBase.MASTERUSB_ADDR_RETURN_POS, WifiCommunicationBase.CMD_DELETECLIENTSETCFG, arrSetNameLength).ConfigureAwait(false);

                    if (cmdResult != null)
                    {
                        // ErrorCode != 0 indicates that an error occurred during command execution on the device
                        if (cmdResult.ErrorCode != 0)
                        {
                            // check current tasks for "__InternalTasks", which were abortet due to respective error occurences!
                            // e.g. Task::IsCanceled == true !
                            result = false;

                            // result is already false for every nonzero code; the cases only add
                            // logging and timeout handling.
                            switch (cmdResult.ErrorCode)
                            {
                                // A timeout disconnects the master if open and raises
                                // CommunicationFailed.
                                case CommunicationBase.ERROR_TASK_ST_TIMEOUT:
                                    {
                                        if (Logger.IsLoggedTrace)
                                        {
                                            await Logger.LogInfoAsync("CMD_DELETECLIENTSETCFG result indicates: PINGREQUEST timed-out (no PINGRESPONSE as expected)!").ConfigureAwait(false);
                                        }

                                        #region General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event

                                        if (this.ConnectionManager.IsSharedCommunicationInterfaceInitialized() == true)
                                        {
                                            if (Logger.IsLoggedTrace == true)
                                            {
                                                await Logger.LogInfoAsync(string.Concat("Disconnecting USB device \"", pnpDeviceId, " (ComPort: ", this.ConnectionManager.CurrentUSBMasterInfo?.ComPort, ")\")!")).ConfigureAwait(false);
                                            }

                                            bool disconnectResult = this.ConnectionManager.DisconnectSharedDevice();
                                        }

                                        this.OnCommunicationFailed(EventArgs.Empty);

                                        #endregion //General Timeout Handling: Disconnect Communication + raise OnCommunicationFailed event
                                    } break;

                                case CommunicationBase.USER_ABORT_OPERATION:
                                case CommunicationBase.DATA_TRANSMISSION_CANCELED:
                                    {
                                        if (Logger.IsLoggedTrace == true)
                                        {
                                            await Logger.LogInfoAsync("CMD_DELETECLIENTSETCFG result indicates: operation was canceled!").ConfigureAwait(false);
                                        }
                                        // Exit loop, transmission has been canceled !!
                                    } break;

                                case CommunicationBase.DATA_TRANSMISSION_FAILED:
                                    {
                                        // Exit loop, data transmission has been failed
                                    } break;

                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // A reply without the handshake word counts as a failed delete.
                            if (CommunicationBase.MASTERHANDSHAKE_EVENT != (ushort) (((ushort) cmdResult.CmdData[1] << 8) | (ushort) cmdResult.CmdData[0]))
                            {
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                catch (Exception ex1)
                {
                    // Exceptions from the transaction, including a cancel there, are logged and
                    // give false.
                    result = false;

                    await Logger.LogExceptionAsync("Exception DeleteClientSetCfg(...) -[ExecuteCommandOnDeviceAsync(...)]-!\r\n", ex1).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException ocEx)
            {
                result = false;

                await Logger.LogInfoAsync("DeleteClientSetCfg(...) Operation was canceled!").ConfigureAwait(false);

                throw ocEx;
            }
            catch (Exception ex)
            {
                // Errors before the command are logged and give false.
                result = false;

                await Logger.LogExceptionAsync("DeleteClientSetCfg(...) failed!", ex).ConfigureAwait(false);
            }

            return await Task.FromResult<bool>(result);
        }



        #endregion //DeviceSetCfg related FUNCTIONS

        #endregion //Public methods

        #endregion //Public members

        #region DeviceSetCfg helpers

        /// <summary>
        /// Last client set saved to each device (key: PnP device id); a reply of CMD_GETCLIENTSETCFG carries only flags and settings, the rest comes from here.
        /// </summary>
        protected Dictionary<string, DeviceSetConfigCore> CachedDeviceSetConfigCores { get; } = new Dictionary<string, DeviceSetConfigCore>();

        /// <summary>
        /// The user whose process holds the USB master, recorded when this process captures it (null before).
        /// </summary>
        public MasterUser CurrentMasterUser { get; private set; }

        /// <summary>
        /// Raised when a command timed out and the USB master was disconnected.
        /// </summary>
        public event EventHandler CommunicationFailed;

        /// <summary>
        /// Called by every timeout branch after the disconnect attempt. Derived types can override
        /// it; the base raises CommunicationFailed, and nothing happens when there are no
        /// subscribers.
        /// </summary>
        protected virtual void OnCommunicationFailed(EventArgs e)
        {
            this.CommunicationFailed?.Invoke(this, e);
        }

        /// <summary>
        /// Opens the USB master for this process (the D2XX driver opens a device for one process only) and
        /// records the current user as its holder. Returns whether this process holds the master afterwards.
        /// </summary>
        private async Task<bool> CaptureAsync(string pnpDeviceId)
        {
            // Success is judged afterwards by whether the shared interface is open, not by
            // anything this call returns.
            await this.ConnectionManager.ConnectSharedDevice(pnpDeviceId).ConfigureAwait(false);

            bool captured = this.ConnectionManager.IsSharedCommunicationInterfaceInitialized();

            if (captured)
            {
                // The holder is recorded from the current Windows domain and user name. The busy
                // dialog reads it back when a later capture is refused.
                this.CurrentMasterUser = new MasterUser(Environment.UserDomainName, Environment.UserName);
            }

            // false means the interface stayed closed; CurrentMasterUser then keeps its earlier
            // value.
            return captured;
        }

        /// <summary>
        /// Sends one command to the device at the address and returns the reply payload with error code 0, or an
        /// error code: USER_ABORT_OPERATION when the operation was canceled, DATA_TRANSMISSION_CANCELED when the
        /// master is being disconnected, ERROR_TASK_ST_TIMEOUT without a valid reply, DATA_TRANSMISSION_FAILED on a
        /// communication error or a reply that does not answer the request (the address word at addressReturnPos
        /// of the reply frame must equal the one at addressRequestPos of the request frame).
        /// </summary>
        protected async Task<CommandResultData> ExecuteCommandOnDeviceAsync(string pnpDeviceId, ushort address, int addressRequestPos, int addressReturnPos, ushort cmd, byte[] payloadData = null)
        {
            // The request frame is built from address, command, MessageId and the optional
            // payload; a null payload sends the command alone.
            TransactionRequest request = new TransactionRequest(address, cmd, MessageId, payloadData);

            // The whole transaction is awaited before any check below, so a cancel or disconnect
            // is noticed only after it returns.
            TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, request).ConfigureAwait(false);

            CommandResultData cmdResult = new CommandResultData();

            // The checks run in priority order. A cancelled token wins over a disconnect, a
            // disconnect over a missing reply, and a missing reply over a mismatch, so a cancelled
            // call with a null response reports USER_ABORT_OPERATION, not a timeout.
            if (this.CancelOperationTokenSource != null && this.CancelOperationTokenSource.IsCancellationRequested)
            {
                cmdResult.ErrorCode = CommunicationBase.USER_ABORT_OPERATION;
            }
            else if (this.ConnectionManager.IsSharedDeviceDisconnecting || this.ConnectionManager.IsSharedDeviceAborting)
            {
                // A disconnect or abort in progress means the reply cannot be trusted, so it is
                // reported as canceled.
                cmdResult.ErrorCode = CommunicationBase.DATA_TRANSMISSION_CANCELED;
            }
            else if (response == null || response.IsValid == false)
            {
                // A missing or invalid response is reported as a timeout, which makes callers
                // disconnect and raise CommunicationFailed.
                cmdResult.ErrorCode = CommunicationBase.ERROR_TASK_ST_TIMEOUT;
            }
            else if (response.IsCommunicationError || response.IsCorrectResponse == false
                || TransferData.ConvertBytesTo<ushort>(response.Transaction, addressReturnPos, this.CommunicationIsBigEndian) != TransferData.ConvertBytesTo<ushort>(request.Transaction, addressRequestPos, this.CommunicationIsBigEndian))
            {
                // Besides the error flags, the address word read at addressReturnPos in the reply
                // must match the one at addressRequestPos in the request, both in the connection's
                // byte order; otherwise the reply answers a different request.
                cmdResult.ErrorCode = CommunicationBase.DATA_TRANSMISSION_FAILED;
            }
            else
            {
                // Only this branch fills CmdData; callers then read its first two bytes as the
                // handshake word.
                cmdResult.CmdData = response.PayloadData;
            }

            // A new object is returned on every path that does not throw; exceptions from
            // DoTransaction propagate to the callers' inner catch blocks.
            return cmdResult;
        }

        #endregion //DeviceSetCfg helpers
    }

}

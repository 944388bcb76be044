/*
 * Implements the session and device-set requests of the Wi-Fi communication class on top of
 * ConnectionManager.DoTransaction. Each method that builds its own request first checks for a
 * pending cancellation. It then sends one TransactionRequest to ADDR_MASTER carrying a command
 * constant, the shared MessageId and an optional payload, and maps the TransactionResponse to a
 * result. Responses are checked in a fixed order: validity, then communication error, then correct
 * response, then payload shape. Any other outcome gives the failure value, null or false.
 * DeleteDeviceSetCfg sends nothing itself and hands a one-element list to DeleteClientSetCfgs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        /////////////// methods with public visibility ///////////
        #region public methods
        public async Task<SessionInfoCommunicationContainer?> GetSession(string? pnpDeviceId)
        {
            // Returns the decoded session only when the response is valid, is not a communication
            // error, is marked correct and carries a non-empty payload; every other outcome yields
            // null. OperationCanceledException is rethrown so callers see cancellation, while any
            // other exception is logged and turned into null.
            try
            {
                // CancelOperationTokenSource is optional; when it is null no check is made. The
                // token is checked only here, before sending, and is not passed into
                // DoTransaction, so cancellation requested during the transaction is not seen by
                // this method.
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // responseTimeoutInMs is 0 for every request in this class; what zero means is
                // decided inside DoTransaction.
                TransactionResponse? transactionResponse = await ConnectionManager!.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        destinationAddr: ADDR_MASTER,
                        cmd: CMD_GETSESSION,
                        msgId: MessageId,
                        isWrite: false,
                        isEndTransaction: true),
                    responseTimeoutInMs: 0);
                // A null or invalid response skips every branch and falls through to the warning
                // and null return. IsCommunicationError is tested before IsCorrectResponse, so a
                // response that is both is logged as a communication error.
                if (null != transactionResponse && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetSession() result is communication error!");
                        return null;
                    }
                    else if (false == transactionResponse.IsCorrectResponse)
                    {
                        Logger.LogInfo("GetSession() result is unexepected response!");
                        return null;
                    }
                    else if (null != transactionResponse.PayloadData && 0 != transactionResponse.PayloadData.Length)
                    {
                        Logger.LogInfo("GetSession() succeeded!");
                        // Parsing is left to SessionInfoCommunicationContainer.FromBytes; an
                        // exception thrown there is caught by the general handler below and ends
                        // in null.
                        return SessionInfoCommunicationContainer.FromBytes(transactionResponse.PayloadData);
                    }
                }
                // Reached for a null or invalid response, or for a correct one whose payload is
                // null or zero-length.
                Logger.LogWarn("GetSession() failed!");
                transactionResponse = null;
            }
            catch (OperationCanceledException e)
            {
                // Rethrown so cancellation reaches the caller instead of being turned into null
                // like other errors.
                Logger.LogInfo("GetSession() canceled!");
                throw e;
            }
            catch (Exception e)
            {
                Logger.LogException("GetSession() throws unexpected exception!", e);
            }
            return null;
        }

        public async Task<bool> SetSession(
            string? pnpDeviceId, 
            SessionInfoCommunicationContainer? sessionInfoCommunicationContainer)
        {
            // Sends the serialized session, or an empty payload when the container is null, which
            // the log below describes as setting the current session invalid. Success needs a
            // correct response whose payload is exactly one byte equal to 0. For example, a reply
            // of {0} returns true, while {1} or {0,0} returns false.
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // Starts as an empty array, so a null container still produces a request with a
                // zero-length payload rather than a null one.
                byte[]? payload = new byte[0];
                if (null != sessionInfoCommunicationContainer)
                {
                    payload = SessionInfoCommunicationContainer.ToBytes(sessionInfoCommunicationContainer);
                }
                else
                {
                    Logger.LogInfo("SetSession(empty): set current session invalid!");
                }

                TransactionResponse? transactionResponse = await ConnectionManager!.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        destinationAddr: ADDR_MASTER,
                        cmd: CMD_SETSESSION,
                        msgId: MessageId,
                        payloadData: payload,
                        isWrite: false,
                        isEndTransaction: true),
                    responseTimeoutInMs: 0);
                // Same check order as GetSession: validity, then communication error, then correct
                // response, then payload shape.
                if (null != transactionResponse && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("SetSession() result is communication error!");
                        return false;
                    }
                    else if (false == transactionResponse.IsCorrectResponse)
                    {
                        Logger.LogInfo("SetSession() result is unexepected response!");
                        return false;
                    }
                    else if (null != transactionResponse.PayloadData && 1 == transactionResponse.PayloadData.Length)
                    {
                        // The single reply byte acts as a status code and only 0 means accepted.
                        // Any other value, or a payload of another length, drops to the warning
                        // and false.
                        if (0 == transactionResponse.PayloadData[0])
                        {
                            Logger.LogInfo("SetSession() succeeded!");

                            return true;
                        }
                    }
                }
                Logger.LogWarn("SetSession() failed!");
                payload = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException e)
            {
                Logger.LogInfo("SetSession() canceled!");
                throw e;
            }
            catch (Exception e)
            {
                Logger.LogException("SetSession() throws unexpected exception!", e);
            }
            // false covers both a rejected request and a logged exception, so callers cannot tell
            // the two apart.
            return false;
        }

        #region Device Set / Client Set Config 
        /// <summary>
        /// Get Device Set configuration data with id
        /// </summary>
        public async Task<DeviceSetConfigCore?> GetDeviceSetCfg(
            string? pnpDeviceId,
            string? deviceSetCfgId)
        {
            // The id is sent with CMD_GETCLIENTSETCFG, and the reply's payload length selects the
            // outcome. A single byte of 1 means failure. More than one byte is configuration text.
            // Anything else ends in the warning and null.
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // A null or empty id is only logged; the request is still sent, with a zero-length
                // payload.
                byte[]? payload = new byte[0];
                if (null != deviceSetCfgId && "" != deviceSetCfgId)
                {
                    payload = StringToByteArray(deviceSetCfgId);
                }
                else
                {
                    Logger.LogInfo("GetClientSetCfg(empty): requested device set id is invalid!");
                }

                TransactionResponse? transactionResponse = await ConnectionManager!.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        destinationAddr: ADDR_MASTER,
                        cmd: CMD_GETCLIENTSETCFG,
                        msgId: MessageId,
                        payloadData: payload,
                        isWrite: false,
                        isEndTransaction: true),
                    responseTimeoutInMs: 0);
                if (null != transactionResponse && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetClientSetCfg() result is communication error!");
                        return null;
                    }
                    else if (false == transactionResponse.IsCorrectResponse)
                    {
                        Logger.LogInfo("GetClientSetCfg() result is unexepected response!");
                        return null;
                    }
                    else if (null != transactionResponse.PayloadData && 1 == transactionResponse.PayloadData.Length)
                    {
                        // Example: a reply of {1} returns null here. A reply of {0} or {2} enters
                        // the length-one branch but fails this test, so it continues to the
                        // warning and null below.
                        if (1 == transactionResponse.PayloadData[0])
                        {
                            Logger.LogInfo("GetClientSetCfg() failed!");
                            return null;
                        }
                    }
                    else if (null != transactionResponse.PayloadData && 1 < transactionResponse.PayloadData.Length)
                    {
                        Logger.LogInfo("GetClientSetCfg() succeeded!");
                        // Decodes the whole payload as UTF-8 with CommunicationIsBigEndian, the
                        // same byte-order setting SaveDeviceSetCfg uses when encoding.
                        string? dataconfigsetcoreAsString = TransferData.ByteArrayToUtf8String(transactionResponse.PayloadData, true, CommunicationIsBigEndian);
                        // A decoded null or empty string counts as an invalid reply even though
                        // the payload had more than one byte.
                        if (null != dataconfigsetcoreAsString && "" != dataconfigsetcoreAsString)
                        {
                            // Parsing the text is left to the DeviceSetConfigCore constructor; an
                            // exception there is caught by the general handler and ends in null.
                            DeviceSetConfigCore dataconfigset = new DeviceSetConfigCore(dataconfigsetcoreAsString);
                            return dataconfigset;
                        }
                        else
                        {
                            Logger.LogError("GetClientSetCfg(empty): result is invalid!");
                            return null;
                        }
                    }
                }
                Logger.LogWarn("GetClientSetCfg() failed!");
                payload = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException e)
            {
                Logger.LogInfo("GetClientSetCfg() canceled!");
                throw e;
            }
            catch (Exception e)
            {
                Logger.LogException("GetClientSetCfg() throws unexpected exception!", e);
            }
            return null;
        }

        public async Task<bool> SaveDeviceSetCfg(
            string? pnpDeviceId,
            DeviceSetConfigCore? devSetCfgToSave)
        {
            // Serializes the configuration as a string dictionary separated by ';' and encodes it
            // as UTF-8 with the shared byte-order setting. It is then sent with
            // CMD_SAVECLIENTSETCFG. As with SetSession, only a one-byte reply of 0 counts as
            // success.
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // Stays empty when the configuration is null or serializes to an empty string;
                // both cases are logged and still sent with a zero-length payload.
                byte[]? payload = new byte[0];
                if (null != devSetCfgToSave)
                {
                    // The ';' separator given here is part of the text that is encoded and sent to
                    // the device.
                    string? devsetcfgAsString = devSetCfgToSave.GetAsStringDictionary(";");
                    if (null != devsetcfgAsString && "" != devsetcfgAsString)
                    {
                        payload = TransferData.Utf8StringToByteArray(devsetcfgAsString, CommunicationIsBigEndian);
                    }
                    else
                    {
                        Logger.LogInfo("SaveClientSetCfg(empty): deviceset configuration invalid!");
                    }
                    devsetcfgAsString = null;
                }
                else
                {
                    Logger.LogInfo("SaveClientSetCfg(empty): deviceset configuration invalid!");
                }

                TransactionResponse? transactionResponse = await ConnectionManager!.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        destinationAddr: ADDR_MASTER,
                        cmd: CMD_SAVECLIENTSETCFG,
                        msgId: MessageId,
                        payloadData: payload,
                        isWrite: false,
                        isEndTransaction: true),
                    responseTimeoutInMs: 0);
                if (null != transactionResponse && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("SaveClientSetCfg() result is communication error!");
                        return false;
                    }
                    else if (false == transactionResponse.IsCorrectResponse)
                    {
                        Logger.LogInfo("SaveClientSetCfg() result is unexepected response!");
                        return false;
                    }
                    else if (null != transactionResponse.PayloadData && 1 == transactionResponse.PayloadData.Length)
                    {
                        // Status byte 0 means saved. Any other value, or a payload that is not
                        // exactly one byte, ends in the warning and false.
                        if (0 == transactionResponse.PayloadData[0])
                        {
                            Logger.LogInfo("SaveClientSetCfg() succeeded!");
                            return true;
                        }
                    }
                }
                Logger.LogWarn("SaveClientSetCfg() failed!");
                payload = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException e)
            {
                Logger.LogInfo("SaveClientSetCfg() canceled!");
                throw e;
            }
            catch (Exception e)
            {
                Logger.LogException("SaveClientSetCfg() throws unexpected exception!", e);
            }
            return false;
        }

        public async Task<bool> ActivateDeviceSetCfg(
            string? pnpDeviceId,
            string? deviceSetCfgId)
        {
            // Sends the id with CMD_ACTIVATECLIENTSETCFG, encoding it with StringToByteArray as
            // GetDeviceSetCfg does. A null or empty id is logged and still sent with an empty
            // payload. Success again means a correct response with a one-byte reply of 0.
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                byte[]? payload = new byte[0];
                if (null != deviceSetCfgId && "" != deviceSetCfgId)
                {
                    payload = StringToByteArray(deviceSetCfgId);
                }
                else
                {
                    Logger.LogInfo("ActivateClientSetCfg(empty): requested device set id is invalid!");
                }

                TransactionResponse? transactionResponse = await ConnectionManager!.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        destinationAddr: ADDR_MASTER,
                        cmd: CMD_ACTIVATECLIENTSETCFG,
                        msgId: MessageId,
                        payloadData: payload,
                        isWrite: false,
                        isEndTransaction: true),
                    responseTimeoutInMs: 0);
                if (null != transactionResponse && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("ActivateClientSetCfg() result is communication error!");
                        return false;
                    }
                    else if (false == transactionResponse.IsCorrectResponse)
                    {
                        Logger.LogInfo("ActivateClientSetCfg() result is unexepected response!");
                        return false;
                    }
                    else if (null != transactionResponse.PayloadData && 1 == transactionResponse.PayloadData.Length)
                    {
                        if (0 == transactionResponse.PayloadData[0])
                        {
                            Logger.LogInfo("ActivateClientSetCfg() succeeded!");
                            return true;
                        }
                    }
                }
                Logger.LogWarn("ActivateClientSetCfg() failed!");
                payload = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException e)
            {
                Logger.LogInfo("ActivateClientSetCfg() canceled!");
                throw e;
            }
            catch (Exception e)
            {
                Logger.LogException("ActivateClientSetCfg() throws unexpected exception!", e);
            }
            return false;
        }

        public async Task<List<string>?> GetListOfDeviceSetCfgs(string? pnpDeviceId)
        { 
            // Returns the ids of the device set configurations the master reports. An empty list
            // means the reply decoded to an empty string. null means a communication error, an
            // incorrect response, an invalid or missing response, or a parse error.
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                TransactionResponse? transactionResponse = await ConnectionManager!.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        destinationAddr: ADDR_MASTER,
                        cmd: CMD_GETLISTOFCLIENTSETCFGS,
                        msgId: MessageId,
                        isWrite: false,
                        isEndTransaction: true),
                    responseTimeoutInMs: 0);
                if (null != transactionResponse && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetListOfClientSetCfgs() result is communication error!");
                        return null;
                    }
                    else if (false == transactionResponse.IsCorrectResponse)
                    {
                        Logger.LogInfo("GetListOfClientSetCfgs() result is unexepected response!");
                        return null;
                    }
                    else if (null != transactionResponse.PayloadData)
                    {
                        List<string>? lstDeviceSetCfgIds = new List<string>();

                        Logger.LogInfo("GetListOfClientSetCfgs() succeeded!");
                        // Uses ByteArrayToString rather than the TransferData UTF-8 helper used
                        // for configuration text, and passes no byte-order setting.
                        string? result = ByteArrayToString(transactionResponse.PayloadData, true);
                        // An empty decoded string is returned as an empty list, not null, so
                        // callers can tell "no entries" apart from a failure.
                        if (null != result && "" == result)
                        {
                            return lstDeviceSetCfgIds;
                        }
                        else if (null != result && "" != result)
                        { 
                            try
                            {
                                // Example: "A;;B;" splits into ["A","B"] because
                                // RemoveEmptyEntries drops the empty pieces left by doubled and
                                // trailing separators. Entries are not trimmed, so " A" keeps its
                                // leading space, and duplicates are kept.
                                string[] arrStr = result.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                lstDeviceSetCfgIds = arrStr.ToList<string>();
                                return lstDeviceSetCfgIds;
                            }
                            catch (Exception ex)
                            { 
                                // Logged here; the method then falls through to return null.
                                Logger.LogException("GetListOfClientSetCfgs(): unexpected error while parsing list!", ex);
                            }
                        }
                        else
                        {
                            Logger.LogError("GetListOfClientSetCfgs(empty): result is invalid!");
                        }
                        return null;
                    }
                }
                // Reached only for a null or invalid response; the method then returns null
                // without the warning the other methods log.
                transactionResponse = null;
            }
            catch (OperationCanceledException e)
            {
                Logger.LogInfo("GetListOfClientSetCfgs() canceled!");
                throw e;
            }
            catch (Exception e)
            {
                Logger.LogException("GetListOfClientSetCfgs() throws unexpected exception!", e);
            }
            return null;
        }

        public async Task<bool> DeleteDeviceSetCfg(
            string? pnpDeviceId,
            string? deviceSetCfgId)
        {
            // Wraps the single id, null included, in a list and returns the result of
            // DeleteClientSetCfgs. This catch handles every exception, OperationCanceledException
            // included, so a cancellation here ends in false instead of being rethrown.
            try
            {
                // delete device set with id from dev
                return await DeleteClientSetCfgs(pnpDeviceId, new List<string>() { deviceSetCfgId });
            }
            catch (Exception e)
            {
                Logger.LogException("DeleteClientSetCfg() throws unexpected exception!", e);
            }
            return false;

        }
        #endregion

        //////////// Device Set / Client Set Config end ////////
        #endregion

    }
}

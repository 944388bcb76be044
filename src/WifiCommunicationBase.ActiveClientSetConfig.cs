/*
 * Sends delete and query requests for client set configurations to a device through the connection
 * manager and turns the device's reply into a simple result. Both methods follow the same path.
 * They first check the shared cancellation token source, then build a request addressed to
 * ADDR_MASTER with the current MessageId and await DoTransaction. Invalid, communication-error and
 * unexpected responses are rejected before the payload is read. Cancellation is passed on to the
 * caller, while any other exception is logged and reported as a failure value instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;



namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        #region method(s) of ICommunicationBase interface

        /// <summary>
        /// Returns true only when the device answers with exactly one payload byte equal to zero;
        /// any other reply, including a null or invalid response, yields false.
        /// </summary>
        public async Task<bool> DeleteClientSetCfgs(string pnpDeviceId, List<string> lstDeviceSetCfgIds)
        {
            VisuPress.Logging.Logger.LogInfo($"DeleteClientSetCfgs(): '{pnpDeviceId}' - ({((lstDeviceSetCfgIds != null) ? lstDeviceSetCfgIds.Count.ToString() : "null")})");

            try
            {
                // The token source may be null, so cancellation is only checked when one exists,
                // and only once, before the transaction starts.
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                byte[] aPayloadData = new byte[0];

                // A null or empty list does not stop the call: the delete command is still sent,
                // with an empty payload.
                if (lstDeviceSetCfgIds != null && lstDeviceSetCfgIds.Count > 0)
                {
                    string sClientSetCfgs = "";

                    // Ids are joined with ';' and no trailing separator, so ["A","B","C"] becomes
                    // "A;B;C".
                    for (int i = 0; i < lstDeviceSetCfgIds.Count; i++)
                    {
                        sClientSetCfgs += lstDeviceSetCfgIds[i];

                        if (i < lstDeviceSetCfgIds.Count - 1)
                        {
                            sClientSetCfgs += ";";
                        }
                    }

                    aPayloadData = StringToByteArray(sClientSetCfgs);
                }
                else
                {
                    VisuPress.Logging.Logger.LogInfo($"DeleteClientSetCfgs(empty): device set ids are invalid!");
                }

                TransactionResponse result = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_DELETECLIENTSETCFG, MessageId, aPayloadData));

                if (result != null && result.IsValid)
                {
                    if (result.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("DeleteClientSetCfgs() result is communication error!");
                        return false;
                    }

                    if (!result.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("DeleteClientSetCfgs() result is unexepected response!");
                        return false;
                    }

                    // A one-byte payload with any value other than zero falls through to the
                    // warning and the false result.
                    if (result.PayloadData != null && result.PayloadData.Length == 1)
                    {
                        if (result.PayloadData[0] == 0)
                        {
                            VisuPress.Logging.Logger.LogInfo("DeleteClientSetCfgs() succeeded!");
                            return true;
                        }
                    }
                }

                VisuPress.Logging.Logger.LogWarn("DeleteClientSetCfgs() failed!");
            }
            catch (OperationCanceledException ex)
            {
                VisuPress.Logging.Logger.LogInfo("DeleteClientSetCfgs() canceled!");
                // Cancellation is rethrown so callers can tell it apart from an ordinary failure,
                // which is logged below and returned as false.
                throw ex;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("DeleteClientSetCfgs() throws unexpected exception!", ex);
            }


            return false;
        }

        /// <summary>
        /// Has three outcomes: null when the transaction fails or throws, an empty string when the
        /// device reports status byte 1 or the decoded text is empty, and the decoded configuration
        /// text otherwise.
        /// </summary>
        public async Task<string> GetActiveClientSetCfg(string pnpDeviceId)
        {
            VisuPress.Logging.Logger.LogInfo($"GetActiveClientSetCfg(): '{pnpDeviceId}'");

            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                TransactionResponse result = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_GETACTIVECLIENTSETCFG, MessageId, null));

                if (result != null && result.IsValid)
                {
                    if (result.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetActiveClientSetCfg() result is communication error!");
                        return null;
                    }

                    if (!result.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetActiveClientSetCfg() result is unexepected response!");
                        return null;
                    }

                    // A single-byte payload is read as a status rather than as text; only the
                    // value 1 maps to an empty string, and other single bytes fall through to
                    // null.
                    if (result.PayloadData != null && result.PayloadData.Length == 1)
                    {
                        if (result.PayloadData[0] == 1)
                        {
                            VisuPress.Logging.Logger.LogInfo("GetClientSetCfg() failed!");
                            return "";
                        }
                    }
                    else if (result.PayloadData != null && result.PayloadData.Length > 1)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetActiveClientSetCfg() succeeded!");

                        // Any payload longer than one byte is decoded as the configuration text.
                        string sClientSetCfg = ByteArrayToString(result.PayloadData, true);

                        if (sClientSetCfg != null && sClientSetCfg != "")
                        {
                            return sClientSetCfg;
                        }

                        return "";
                    }
                }

                VisuPress.Logging.Logger.LogWarn("GetActiveClientSetCfg() failed!");
            }
            catch (OperationCanceledException ex)
            {
                VisuPress.Logging.Logger.LogInfo("GetActiveClientSetCfg() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("GetClientSetCfg() throws unexpected exception!", ex);
            }

            // Reached after the warning or after a swallowed exception; a null or zero-length
            // payload also ends here.
            return null;
        }
        #endregion
    }
}

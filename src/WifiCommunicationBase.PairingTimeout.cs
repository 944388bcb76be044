/*
 * Reads and writes a device's pairing timeout as a 16-bit value, using one request/response
 * transaction with the master address through ConnectionManager. Both methods check for
 * cancellation first, then send the command and check the response in a fixed order: communication
 * error, then unexpected response, then the payload shape. Any failure is logged and turned into a
 * default result (0 or false). Cancellation is the only exception passed back to the caller.
 */
using System;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        public async Task<ushort> GetPairingTimeout(string pnpDeviceId)
        {
            TransactionResponse response = null;
            try
            {
                // A null CancelOperationTokenSource skips the check, and cancellation is checked
                // only here, before the transaction starts.
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                response = await ConnectionManager
                    .DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_GETPAIRINGTIMEOUT, MessageId))
                    .ConfigureAwait(false);
                // A valid, correct response whose payload is null or not exactly 2 bytes falls
                // through to the warning below and yields 0.
                if (response != null && response.IsValid)
                {
                    if (response.IsCommunicationError)
                    {
                        Logger.LogInfo("GetPairingTimeout() result is communication error!");
                        return 0;
                    }
                    else if (!response.IsCorrectResponse)
                    {
                        Logger.LogInfo("GetPairingTimeout() result is unexepected response!");
                        return 0;
                    }
                    else if (response.PayloadData != null && response.PayloadData.Length == 2)
                    {
                        Logger.LogInfo("GetPairingTimeout() succeeded!");
                        // The two payload bytes become the ushort, so a returned 0 can mean either
                        // a failure or a stored timeout of zero.
                        return ConvertBytesTo<ushort>(response.PayloadData);
                    }
                }
                Logger.LogWarn("GetPairingTimeout() failed!");
                response = null;
            }
            catch (OperationCanceledException ex)
            {
                // The exception is rethrown so callers see cancellation, while other exceptions
                // are logged below and end in a 0 result.
                Logger.LogInfo("GetPairingTimeout() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetPairingTimeout() throws unexpected exception!", ex);
            }
            // Reached after the failure warning or an unexpected exception.
            return 0;
        }

        public async Task<bool> SetPairingTimeout(string pnpDeviceId, ushort timeOutInMs)
        {
            TransactionResponse response = null;
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // ConvertToBytesFrom serializes the value that the getter reads back with
                // ConvertBytesTo.
                byte[] payloadData = ConvertToBytesFrom(timeOutInMs);
                response = await ConnectionManager
                    .DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_SETPAIRINGTIMEOUT, MessageId, payloadData, false, true))
                    .ConfigureAwait(false);
                if (response != null && response.IsValid)
                {
                    if (response.IsCommunicationError)
                    {
                        Logger.LogInfo("SetPairingTimeout() result is communication error!");
                        return false;
                    }
                    else if (!response.IsCorrectResponse)
                    {
                        Logger.LogInfo("SetPairingTimeout() result is unexepected response!");
                        return false;
                    }
                    else if (response.PayloadData != null && response.PayloadData.Length == 1)
                    {
                        // The device replies with a one-byte status, and only 0 counts as success;
                        // any other status or payload length falls through to the warning.
                        if (response.PayloadData[0] == (byte)0)
                        {
                            Logger.LogInfo("SetPairingTimeout() succeeded!");
                            return true;
                        }
                    }
                }
                Logger.LogWarn("SetPairingTimeout() failed!");
                payloadData = null;
                response = null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("SetPairingTimeout() canceled!");
                // As in the getter, only cancellation propagates; any other exception leads to
                // returning false.
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("SetPairingTimeout() throws unexpected exception!", ex);
            }
            return false;
        }
    }
}

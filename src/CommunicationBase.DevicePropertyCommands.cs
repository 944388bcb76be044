/*
 * Sends five kinds of device requests, each through one ConnectionManager.DoTransaction call to
 * the device at devAddr on the connection named by pnpDeviceId, and sorts the TransactionResponse
 * into a result. Every method checks CancelOperationTokenSource before sending. A cancellation is
 * logged and rethrown, while any other exception is logged and turned into the method's failure
 * value (UNKNOWN, null or false). Property requests carry the bytes from
 * ConvertToBytesFrom(propId); the setters append the value bytes after them. Getters return the
 * payload as it arrives, and setters report success only for a one-byte payload equal to zero.
 */
using System;
using System.Threading.Tasks;
using VisuPress.Logging;
using VisuPress.DataTransfer;

namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region Device functions

        /// <summary>
        /// Returns UNKNOWN for every failure: a null or invalid response, a communication error, an
        /// unexpected response, a payload that is not exactly one byte, or an unexpected exception.
        /// Only cancellation escapes as an exception.
        /// </summary>
        public async Task<FlashStorageStatus> GetFlashstorageStatus(string pnpDeviceId, ushort devAddr)
        {
            try
            {
                // A null token source means no cancellation check is made. The token is looked at
                // only here, before the request goes out.
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                TransactionResponse res = null;

                // The flash-status request carries no data bytes, so null is passed as the
                // payload.
                res = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_GETFLASHSTORAGESTATUS, MessageId, null)).ConfigureAwait(false);
                // A null response or one with IsValid false skips every branch and reaches the
                // warning below, so it returns UNKNOWN.
                if (res != null && res.IsValid)
                {
                    // The communication-error test runs before the correctness test, so a response
                    // that fails both is logged only as a communication error and gets no hex
                    // dump.
                    if (res.IsCommunicationError)
                    {
                        Logger.LogInfo("GetFlashstorageStatus() result is communication error!");
                        return FlashStorageStatus.UNKNOWN;
                    }
                    else if (!res.IsCorrectResponse)
                    {
                        Logger.LogInfo("GetFlashstorageStatus() result is unexepected response!");
                        // The sent and received frames are logged as hex so a mismatched reply can
                        // be compared byte by byte with its request.
                        var reqText = TransferData.ByteArrayToHexString(res.Request.Transaction);
                        Logger.LogInfo($"Request was: {reqText}");
                        var resText = TransferData.ByteArrayToHexString(res.Transaction);
                        Logger.LogInfo($"Response is: {resText}");

                        return FlashStorageStatus.UNKNOWN;
                    }
                    else
                    {
                        // Exactly one payload byte is accepted. An empty or longer payload falls
                        // through to the failure warning and UNKNOWN.
                        if (res.PayloadData != null && res.PayloadData.Length == 1)
                        {
                            Logger.LogInfo("GetFlashstorageStatus() succeeded!");
                            // The byte is cast without a range check, so a value with no named
                            // FlashStorageStatus member is returned as that raw number.
                            FlashStorageStatus status = (FlashStorageStatus)res.PayloadData[0];
                            return status;
                        }
                    }
                }

                Logger.LogWarn("GetFlashstorageStatus() failed!");
                res = null;
            }
            catch (OperationCanceledException oce)
            {
                Logger.LogInfo("GetFlashstorageStatus() canceled!");
                // Cancellation is passed on to the caller rather than folded into UNKNOWN, so the
                // caller can tell a stop from a failure.
                throw oce;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetFlashstorageStatus() throws unexpected exception!", ex);
            }

            return FlashStorageStatus.UNKNOWN;
        }

        /// <summary>
        /// Returns the response payload on success, or null on any failure. Only a null payload is
        /// rejected, so an empty array counts as success and is returned as is.
        /// </summary>
        public async Task<byte[]> GetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // The request data is just the property id bytes, in whatever layout
                // ConvertToBytesFrom produces.
                byte[] reqData = ConvertToBytesFrom(propId);

                TransactionResponse res = null;

                res = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_GETSENSORPROPERTY, MessageId, reqData)).ConfigureAwait(false);
                if (res != null && res.IsValid)
                {
                    if (res.IsCommunicationError)
                    {
                        Logger.LogInfo("GetSensorProperty() result is communication error!");
                        return null;
                    }
                    else if (!res.IsCorrectResponse)
                    {
                        Logger.LogInfo("GetSensorProperty() result is unexepected response!");
                        return null;
                    }
                    else
                    {
                        // No length check is made here, unlike the flash-status and setter paths;
                        // the caller must interpret the payload's size.
                        if (res.PayloadData != null)
                        {
                            Logger.LogInfo("GetSensorProperty() succeeded!");
                            return res.PayloadData;
                        }
                    }
                }

                Logger.LogWarn("GetSensorProperty() failed!");
                reqData = null;
                res = null;
            }
            catch (OperationCanceledException oce)
            {
                Logger.LogInfo("GetSensorProperty() canceled!");
                throw oce;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetSensorProperty() throws unexpected exception!", ex);
            }

            return null;
        }

        /// <summary>
        /// A null propValue returns false before anything is sent. An empty array is allowed and
        /// sends only the id bytes.
        /// </summary>
        public async Task<bool> SetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId, byte[] propValue)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                if (propValue == null)
                {
                    Logger.LogError("SetSensorProperty() property value is null!");
                    return false;
                }

                byte[] reqId = ConvertToBytesFrom(propId);
                // The request is the id bytes followed by the value bytes. For example, if
                // ConvertToBytesFrom gives 2 bytes and propValue is 3 bytes, reqData is 5 bytes:
                // the id fills indexes 0 to 1 and the value fills 2 to 4.
                byte[] reqData = new byte[reqId.Length + propValue.Length];
                Buffer.BlockCopy(reqId, 0, reqData, 0, reqId.Length);
                Buffer.BlockCopy(propValue, 0, reqData, reqId.Length, propValue.Length);

                TransactionResponse res = null;

                res = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_SETSENSORPROPERTY, MessageId, reqData)).ConfigureAwait(false);
                if (res != null && res.IsValid)
                {
                    if (res.IsCommunicationError)
                    {
                        Logger.LogInfo("SetSensorProperty() result is communication error!");
                        return false;
                    }
                    else if (!res.IsCorrectResponse)
                    {
                        Logger.LogInfo("SetSensorProperty() result is unexepected response!");
                        return false;
                    }
                    else
                    {
                        // The device answers with one status byte. Only 0 means success; a nonzero
                        // byte or any other payload length falls to the warning and returns false.
                        if (res.PayloadData != null && res.PayloadData.Length == 1)
                        {
                            if (res.PayloadData[0] == 0)
                            {
                                Logger.LogInfo("SetSensorProperty() succeeded!");
                                return true;
                            }
                        }
                    }

                    // This warning sits inside the valid-response branch, so a null or invalid
                    // response returns false without logging it.
                    Logger.LogWarn("SetSensorProperty() failed!");
                }

                reqId = null;
                reqData = null;
                res = null;
            }
            catch (OperationCanceledException oce)
            {
                Logger.LogInfo("SetSensorProperty() canceled!");
                throw oce;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions, including those from building the request, are logged and
                // reported as false.
                Logger.LogException("SetSensorProperty() throws unexpected exception!", ex);
            }

            return false;
        }

        /// <summary>
        /// Works like GetSensorProperty but sends CMD_GETDEVICEPROPERTY. It returns the raw
        /// payload, null on failure, and an empty array passes as success.
        /// </summary>
        public async Task<byte[]> GetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                byte[] reqData = ConvertToBytesFrom(propId);

                TransactionResponse res = null;

                res = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, reqData)).ConfigureAwait(false);
                if (res != null && res.IsValid)
                {
                    if (res.IsCommunicationError)
                    {
                        Logger.LogInfo("GetDeviceProperty() result is communication error!");
                        return null;
                    }
                    else if (!res.IsCorrectResponse)
                    {
                        Logger.LogInfo("GetDeviceProperty() result is unexepected response!");
                        return null;
                    }
                    else
                    {
                        if (res.PayloadData != null)
                        {
                            Logger.LogInfo("GetDeviceProperty() succeeded!");
                            return res.PayloadData;
                        }
                    }
                }

                Logger.LogWarn("GetDeviceProperty() failed!");
                reqData = null;
                res = null;
            }
            catch (OperationCanceledException oce)
            {
                Logger.LogInfo("GetDeviceProperty() canceled!");
                throw oce;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetDeviceProperty() throws unexpected exception!", ex);
            }

            return null;
        }

        /// <summary>
        /// Works like SetSensorProperty but sends CMD_SETDEVICEPROPERTY. The frame is the id bytes
        /// then the value bytes, and success requires a single zero status byte.
        /// </summary>
        public async Task<bool> SetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId, byte[] propValue)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                if (propValue == null)
                {
                    Logger.LogError("SetDeviceProperty() property value is null!");
                    return false;
                }

                byte[] reqId = ConvertToBytesFrom(propId);
                // The buffer is sized to the sum of both parts so the second BlockCopy lands right
                // after the id bytes with no gap.
                byte[] reqData = new byte[reqId.Length + propValue.Length];
                Buffer.BlockCopy(reqId, 0, reqData, 0, reqId.Length);
                Buffer.BlockCopy(propValue, 0, reqData, reqId.Length, propValue.Length);

                TransactionResponse res = null;

                res = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_SETDEVICEPROPERTY, MessageId, reqData)).ConfigureAwait(false);
                if (res != null && res.IsValid)
                {
                    if (res.IsCommunicationError)
                    {
                        Logger.LogInfo("SetDeviceProperty() result is communication error!");
                        return false;
                    }
                    else if (!res.IsCorrectResponse)
                    {
                        Logger.LogInfo("SetDeviceProperty() result is unexepected response!");
                        return false;
                    }
                    else
                    {
                        // Any reply other than one byte of 0 is treated as a refusal by the
                        // device.
                        if (res.PayloadData != null && res.PayloadData.Length == 1)
                        {
                            if (res.PayloadData[0] == 0)
                            {
                                Logger.LogInfo("SetDeviceProperty() succeeded!");
                                return true;
                            }
                        }
                    }

                    // Reached only when the response was valid but not a success; a null or
                    // invalid response skips this log and still returns false.
                    Logger.LogWarn("SetDeviceProperty() failed!");
                }

                reqId = null;
                reqData = null;
                res = null;
            }
            catch (OperationCanceledException oce)
            {
                Logger.LogInfo("SetDeviceProperty() canceled!");
                throw oce;
            }
            catch (Exception ex)
            {
                Logger.LogException("SetDeviceProperty() throws unexpected exception!", ex);
            }

            return false;
        }

        #endregion

        #region Device helper function
        #endregion
    }
}

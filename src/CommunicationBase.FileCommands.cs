/*
 * Sends file-system and file-transfer commands to a device through ConnectionManager and turns
 * each reply into a plain result. Every public method has the same shape: it checks the shared
 * CancelOperationTokenSource, builds a payload, awaits one DoTransaction call with the device
 * address, a command code and MessageId, and then checks the reply. A reply is used only when it
 * is non-null and valid, has no communication error and is a correct response. A failure gives
 * null, false or -1, depending on the method. Cancellation is rethrown to the caller, while any
 * other exception is logged and becomes that same failure value.
 */
using System;
using VisuPress.DataTransfer;
using VisuPress.Logging;
using System.Threading.Tasks;

namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        /// <summary>
        /// Reads one block of a download. The request names a byte offset and a length, and the
        /// method returns the raw reply payload, or null on any failure.
        /// </summary>
        public async Task<byte[]> GetDownloadTransferData(string pnpDeviceId, ushort devAddr, uint byteOffset, ushort dataByteLength)
        {
            try
            {
                // Cancellation is checked once, before anything is sent, and only when a token
                // source exists. A cancel that comes while the transaction is awaited is not seen
                // here.
                if (CancelOperationTokenSource != null)
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                // The payload is 6 bytes: the 4-byte offset at index 0 and the 2-byte length at
                // index 4. For example, byteOffset 1024 and dataByteLength 256 fill bytes 0..3
                // with 1024 and bytes 4..5 with 256.
                byte[] payloadData = new byte[6];
                Buffer.BlockCopy(ConvertToBytesFrom(byteOffset), 0, payloadData, 0, 4);
                Buffer.BlockCopy(ConvertToBytesFrom(dataByteLength), 0, payloadData, 4, 2);

                // This is the only method here that looks up a timeout per command from TIMEOUTS.
                // The other methods pass 0.
                int timeOut = TIMEOUTS[CMD_GETDOWNLOADTRANSFERDATA];
                TransactionResponse transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
                    new TransactionRequest(devAddr, CMD_GETDOWNLOADTRANSFERDATA, MessageId, payloadData, false, true), timeOut);

                // A null or invalid reply skips every check below and ends at the failure warning.
                if (transactionResponse != null && transactionResponse.IsValid)
                {
                    // A communication error is tested before IsCorrectResponse, so such a reply is
                    // logged as a communication error and not as an unexpected response.
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetFileTransferData() result is communication error!");
                        return (null);
                    }

                    if (transactionResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("GetFileTransferData() result is unexepected response!");
                        return (null);
                    }

                    if (transactionResponse.PayloadData != null)
                    {
                        // A one-byte payload counts as an error code only when more than one byte
                        // was asked for. With dataByteLength 1, a single byte is returned as data.
                        // A zero-length payload is not 1 byte long, so it takes the success
                        // branch.
                        if ((transactionResponse.PayloadData.Length == 1) && (dataByteLength != 1))  // error code was returned
                        {
                            Logger.LogInfo($"GetFileTransferData() returned with error code: {transactionResponse.PayloadData[0]}!");
                            return (null);
                        }
                        else
                        {
                            // The logged count and end offset come from the requested
                            // dataByteLength, not from the payload length. For example, offset
                            // 1024 and length 256 log the range "from 1024 to 1280".
                            Logger.LogInfo($"GetFileTransferData() succeeded! Received {dataByteLength} Bytes from {byteOffset} to {byteOffset + dataByteLength}.");
                            return (transactionResponse.PayloadData);
                        }
                    }
                }

                // Reached for a null or invalid reply, or for a valid reply with no payload.
                Logger.LogWarn("GetFileTransferData() failed!");
                payloadData = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException ex)
            {
                // The cancellation is logged and then rethrown, so the caller sees it and not a
                // null result.
                Logger.LogInfo("GetFileTransferData() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and swallowed, and the method then returns null
                // like any other failure.
                Logger.LogException("GetFileTransferData() throws unexpected exception!", ex);
            }
            return (null);      // ERROR
        }

        /// <summary>
        /// Closes a download on the device. It returns true only when the device reports a status
        /// byte of zero.
        /// </summary>
        public async Task<Boolean> EndFileDownload(string pnpDeviceId, ushort devAddr)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                // The request has no payload and a timeout argument of 0.
                TransactionResponse transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
                    new TransactionRequest(devAddr, CMD_ENDFILEDOWNLOAD, MessageId, null, false, true), 0);

                if (transactionResponse != null && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("EndFileDownload() result is communication error!");
                        return (false);
                    }

                    if (transactionResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("EndFileDownload() result is unexepected response!");
                        return (false);
                    }

                    // TransferOK = 0x00
                    if ((transactionResponse.PayloadData != null) && (transactionResponse.PayloadData.Length == 1) && (transactionResponse.PayloadData[0] == 0))
                    {
                        // Reached only for a payload of exactly one byte equal to zero. Any other
                        // status byte, or an empty, missing or longer payload, falls through to
                        // the failure below.
                        Logger.LogInfo("EndFileDownload() succeeded!");
                        return (true);
                    }
                }

                // Covers a null or invalid reply and every non-zero or wrongly sized status.
                Logger.LogWarn("EndFileDownload() failed!");
                transactionResponse = null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("EndFileDownload() canceled!");
                // Cancellation goes back to the caller, while the general catch below turns other
                // exceptions into false.
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("EndFileDownload() throws unexpected exception!", ex);
            }
            return (false);     // ERROR
        }

        /// <summary>
        /// Asks the device to delete the file at filePath. As with EndFileDownload, success means a
        /// single status byte of zero.
        /// </summary>
        public async Task<Boolean> DeleteFile(string pnpDeviceId, ushort devAddr, string filePath)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                // The whole payload is the path converted by StringToByteArray, with no length
                // prefix or other field.
                byte[] payloadData = StringToByteArray(filePath);
                TransactionResponse transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
                    new TransactionRequest(devAddr, CMD_DELETEFILE, MessageId, payloadData, false, true), 0);

                if (transactionResponse != null && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("DeleteFile() result is communication error!");
                        return (false);
                    }

                    if (transactionResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("DeleteFile() result is unexepected response!");
                        return (false);
                    }

                    // TransferOK = 0x00 (FILE_OK)
                    if ((transactionResponse.PayloadData != null) && (transactionResponse.PayloadData.Length == 1) && (transactionResponse.PayloadData[0] == 0))
                    {
                        Logger.LogInfo("DeleteFile() succeeded!");
                        return (true);
                    }
                }

                // Reached for a null or invalid reply, or for any status other than one zero byte.
                Logger.LogWarn("DeleteFile() failed!");
                payloadData = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("DeleteFile() canceled!");
                // Rethrown so that a cancelled delete cannot be mistaken for a failed one.
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("DeleteFile() throws unexpected exception!", ex);
            }
            return (false);     // ERROR
        }

        /// <summary>
        /// Returns -1 for every failure, including a communication error, an unexpected response
        /// and a payload whose length is not 2.
        /// </summary>
        public async Task<int> GetNumberOfFiles(string pnpDeviceId, ushort devAddr, string path)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                // The payload is only the converted directory path, in the same form that
                // DeleteFile sends.
                byte[] payloadData = StringToByteArray(path);
                TransactionResponse transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
                    new TransactionRequest(devAddr, CMD_GETNROFFILES, MessageId, payloadData, false, true), 0);

                if (transactionResponse != null && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetNumberOfFiles() result is communication error!");
                        return (-1);
                    }

                    if (transactionResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("GetNumberOfFiles() result is unexepected response!");
                        return (-1);
                    }

                    // Only a payload of exactly 2 bytes is accepted as a count. Any other length
                    // falls through to the failure path and gives -1.
                    if ((transactionResponse.PayloadData != null) && (transactionResponse.PayloadData.Length == 2))
                    {
                        Logger.LogInfo("GetNumberOfFiles() succeeded!");
                        // The unsigned 16-bit value widens to an int from 0 to 65535, so a real
                        // count can never equal the -1 failure value.
                        return (ConvertBytesTo<UInt16>(transactionResponse.PayloadData, 0));
                    }
                }

                // Reached for a null or invalid reply, or for a payload that is missing or not 2
                // bytes long.
                Logger.LogWarn("GetNumberOfFiles() failed!");
                payloadData = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetNumberOfFiles() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetNumberOfFiles() throws unexpected exception!", ex);
            }
            return (-1);        // ERROR
        }

        /// <summary>
        /// Asks the device for the name of the entry at fileIndex under path. It returns the
        /// decoded string, or null on failure.
        /// </summary>
        public async Task<string> GetFilenameByIndex(string pnpDeviceId, ushort devAddr, string path, int fileIndex)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                byte[] path_bytes = StringToByteArray(path);
                // The index is cast to ushort. In the default unchecked context, values outside
                // 0..65535 wrap: for example, 65536 becomes 0 and -1 becomes 65535.
                byte[] fileIndex_bytes = ConvertToBytesFrom((ushort)fileIndex);
                // The payload holds the index bytes first and then the path bytes. The path is
                // copied at an offset equal to the length of the index bytes, so the two never
                // overlap.
                byte[] payloadData = new byte[fileIndex_bytes.Length + path_bytes.Length];
                System.Buffer.BlockCopy(fileIndex_bytes, 0, payloadData, 0, fileIndex_bytes.Length);
                System.Buffer.BlockCopy(path_bytes, 0, payloadData, fileIndex_bytes.Length, path_bytes.Length);
                TransactionResponse transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
                    new TransactionRequest(devAddr, CMD_GETFILENAMEBYINDEX, MessageId, payloadData, false, true), 0);

                if (transactionResponse != null && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetFilenameByIndex() result is communication error!");
                        return (null);
                    }

                    if (transactionResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("GetFilenameByIndex() result is unexepected response!");
                        return (null);
                    }

                    // At least 2 bytes are needed. A payload of one byte or none is not decoded
                    // and leads to null.
                    if ((transactionResponse.PayloadData != null) && (transactionResponse.PayloadData.Length > 1))
                    {
                        Logger.LogInfo("GetFilenameByIndex() succeeded!");
                        // The whole payload is decoded with the shared ByteArrayToString helper,
                        // using the connection's CommunicationIsBigEndian setting.
                        return (TransferData.ByteArrayToString(transactionResponse.PayloadData, true, CommunicationIsBigEndian));
                    }
                }

                // Reached for a null or invalid reply, or for a payload that is too short to
                // decode.
                Logger.LogWarn("GetFilenameByIndex() failed!");
                path_bytes = null;
                fileIndex_bytes = null;
                payloadData = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetFilenameByIndex() canceled!");
                // Cancellation is logged and rethrown, and the catch below maps any other
                // exception to null.
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetFilenameByIndex() throws unexpected exception!", ex);
            }
            return (null);
        }

        /// <summary>
        /// The return values follow GetNumberOfFiles: -1 for every failure, and otherwise a
        /// 16-bit count.
        /// </summary>
        public async Task<int> GetNumberOfDirectories(string pnpDeviceId, ushort devAddr, string path)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                // The request is built just as in GetNumberOfFiles and differs only in the command
                // code CMD_GETNROFDIRECTORIES.
                byte[] payloadData = StringToByteArray(path);
                TransactionResponse transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
                    new TransactionRequest(devAddr, CMD_GETNROFDIRECTORIES, MessageId, payloadData, false, true), 0);

                if (transactionResponse != null && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetNumberOfDirectories() result is communication error!");
                        return (-1);
                    }

                    if (transactionResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("GetNumberOfDirectories() result is unexepected response!");
                        return (-1);
                    }

                    // A count is accepted only when the payload is exactly 2 bytes long, and it is
                    // read as an unsigned 16-bit value.
                    if ((transactionResponse.PayloadData != null) && (transactionResponse.PayloadData.Length == 2))
                    {
                        Logger.LogInfo("GetNumberOfDirectories() succeeded!");
                        return (ConvertBytesTo<UInt16>(transactionResponse.PayloadData, 0));
                    }
                }

                // Reached for a null or invalid reply, or for a payload of the wrong size.
                Logger.LogWarn("GetNumberOfDirectories() failed!");
                payloadData = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetNumberOfDirectories() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetNumberOfDirectories() throws unexpected exception!", ex);
            }
            return (-1);        // ERROR
        }

        /// <summary>
        /// Asks for the name of the directory at dirIndex under path. It builds its payload like
        /// GetFilenameByIndex but sends CMD_GETDIRNAMEBYINDEX.
        /// </summary>
        public async Task<string> GetDirectoryNameByIndex(string pnpDeviceId, ushort devAddr, string path, int dirIndex)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                byte[] path_bytes = StringToByteArray(path);
                // The same ushort cast applies, so an index above 65535 or below zero wraps before
                // it is sent.
                byte[] dirIndex_bytes = ConvertToBytesFrom((ushort)dirIndex);
                byte[] payloadData = new byte[dirIndex_bytes.Length + path_bytes.Length];
                System.Buffer.BlockCopy(dirIndex_bytes, 0, payloadData, 0, dirIndex_bytes.Length);
                // The path bytes follow the index bytes directly, in the same layout as the
                // file-name request.
                System.Buffer.BlockCopy(path_bytes, 0, payloadData, dirIndex_bytes.Length, path_bytes.Length);
                TransactionResponse transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
                    new TransactionRequest(devAddr, CMD_GETDIRNAMEBYINDEX, MessageId, payloadData, false, true), 0);

                if (transactionResponse != null && transactionResponse.IsValid)
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        Logger.LogInfo("GetDirectoryNameByIndex() result is communication error!");
                        return (null);
                    }

                    if (transactionResponse.IsCorrectResponse == false)
                    {
                        Logger.LogInfo("GetDirectoryNameByIndex() result is unexepected response!");
                        return (null);
                    }

                    // A payload of one byte or none is treated as failure and is not decoded.
                    if ((transactionResponse.PayloadData != null) && (transactionResponse.PayloadData.Length > 1))
                    {
                        Logger.LogInfo("GetDirectoryNameByIndex() succeeded!");
                        return (TransferData.ByteArrayToString(transactionResponse.PayloadData, true, CommunicationIsBigEndian));
                    }
                }

                // Reached for a null or invalid reply, or for a payload that is missing or too
                // short.
                Logger.LogWarn("GetDirectoryNameByIndex() failed!");
                path_bytes = null;
                dirIndex_bytes = null;
                payloadData = null;
                transactionResponse = null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetDirectoryNameByIndex() canceled!");
                // Rethrown so the caller can tell a cancelled lookup from one that failed.
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetDirectoryNameByIndex() throws unexpected exception!", ex);
            }
            // Null is the shared failure value for all the non-cancellation paths above, including
            // logged exceptions.
            return (null);
        }
    }
}

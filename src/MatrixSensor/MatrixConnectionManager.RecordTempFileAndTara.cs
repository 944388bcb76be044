/*
 * Reads a recorded file from a client into a temp file, and reads and writes a client's tara
 * values, all over WifiCommunication. The file transfer first asks the client for record info,
 * with up to five tries. It takes the announced data length from that answer and, when the session
 * has timestamps, checks that this client's timestamp matches. It then splits the length into
 * 2048-byte parts kept in ExpectedFileParts. A second background task, guarded by ListenLock and
 * IsListenThreadFinished, opens the temp file, listens for record data, transfers the expected
 * parts and writes each slice at its address. Cancellation is rethrown to the caller, while other
 * failures are logged and give false or null.
 */
using FtdiCommunication.MatrixSensor.Pressure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region [Methods] ConnectionManager
        /// <summary>
        /// Returns true only when the record info is accepted and the whole listen-and-transfer
        /// phase completes. It returns false if the client is not compatible, the info check fails,
        /// another listen is already marked running, or any non-cancellation exception occurs.
        /// </summary>
        public async Task<bool> DoPackageAssemblyFileTransfer(int clientIdx, string strRecordFileName, string strTmpFilePathName, NotifyProgressFileTransferData progressEventHandler)
        {
            // The flag is set before any check, so it stays set even when the method returns false
            // early.
            StreamRecordRawDataIntoTempFile = true;

            if (RecordRawDataTempFile == null)
            {
                // The path array is created lazily, with one slot per connection, the first time
                // any client transfers a file.
                RecordRawDataTempFile = new string[ConnectionCount];
            }
            RecordRawDataTempFile[clientIdx] = strTmpFilePathName;
            // The temp file starts empty, so the OpenOrCreate stream below writes into a fresh
            // file rather than over old bytes.
            File.Delete(strTmpFilePathName);//Als erstes die Datei löschen falls diese existiert, da wir frisch anfangen wollen
            // Each call replaces this client's list of expected parts, so parts left from an
            // earlier transfer are not requested again.
            ExpectedFileParts[clientIdx] = new List<KeyValuePair<uint, ushort>>();
            // This is the size of each full part. The length of the last part is the remainder and
            // is never larger than this.
            ushort maxFilePartSize = 2048;

            try
            {
                int nRetryLimit = 5;
                int nTryCount = 0;
                bool bGetRecordInfoSuccess = false;
                bool bRecordInfoCheckSuccessful = true;

                if (IsCompatibleClientConnected(clientIdx))
                {
                    ResetListenCancellationTokenSource();

                    bGetRecordInfoSuccess = await Task.Run(async () =>
                    {
                        try
                        {
                            #region Check the Content
                            // Each try that gets no usable answer waits 100 ms, so five failed
                            // tries add about half a second.
                            while (nTryCount < nRetryLimit)
                            {
                                if (ListenToConnectionsCancellationTokenSource != null)
                                {
                                    ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
                                }
                                Dictionary<string, string> dict = await WifiCommunication.GetRecordInfo(WifiCommunication.CurrentUSBDevice.PnPDeviceId, ClientAddressFromIndex(clientIdx), strRecordFileName);
                                // An empty or null answer marks the check as failed for this try.
                                // A later successful try can set it back to true.
                                if (dict != null && dict.Count > 0)
                                {
                                    string value = "";
                                    if (dict.TryGetValue("RecordDataLength", out value))
                                    {
                                        ExpectedOverallRecordDataByteLength[clientIdx] = Convert.ToInt32(value);
                                        bRecordInfoCheckSuccessful = true;

                                        // The timestamp is checked only when at least one client
                                        // in the session has a non-empty timestamp. Without any
                                        // timestamps, a record length alone is enough.
                                        if (CurrentRecordTimestamp != null && CurrentRecordTimestamp.Any(x => !String.IsNullOrEmpty(x)))
                                        {
                                            string timeStamp = "";
                                            // The record is rejected if this client has no
                                            // timestamp slot, its timestamp is null, or the answer
                                            // carries no TimeStamp.
                                            if (CurrentRecordTimestamp != null && 
                                                CurrentRecordTimestamp.Length > clientIdx &&
                                                CurrentRecordTimestamp[clientIdx] != null && 
                                                dict.TryGetValue("TimeStamp", out timeStamp))
                                            {
                                                // The comparison ignores case because both sides are
                                                // lowered first.
                                                bRecordInfoCheckSuccessful = timeStamp.ToLower() == CurrentRecordTimestamp[clientIdx].ToLower();
                                            }
                                            else
                                            {
                                                bRecordInfoCheckSuccessful = false;
                                            }
                                        }

                                        break;//GetRecordInfo successful, leave retry loop
                                    }
                                }
                                else
                                {
                                    bRecordInfoCheckSuccessful = false;
                                }

                                nTryCount++;
                                await Task.Delay(100);
                            }
                            #endregion
                        }
                        catch (OperationCanceledException ex)
                        {
                            Logger.LogInfo("Operation canceled while StreamRecordFile!");
                            // Cancellation is passed on, so it reaches the outer handler, which
                            // logs it and rethrows it to the caller.
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException($"GetRecordInfo(...) failed unexpected!", ex);
                            bRecordInfoCheckSuccessful = false;
                        }

                        // The task result is the same flag that is checked again below. The first
                        // test covers it, so the second message is reached only if the flag
                        // changes afterwards.
                        return bRecordInfoCheckSuccessful;

                    }, ListenToConnectionsCancellationTokenSource.Token);//End of RecordInfo Task.Run(...)

                    if (bGetRecordInfoSuccess == false)
                    {
                        await Logger.LogInfoAsync($"GetRecordInfo() failed for Client {clientIdx}! RetryLimit = {nRetryLimit}!");
                        return false;
                    }

                    if (bRecordInfoCheckSuccessful == false)
                    {
                        await Logger.LogInfoAsync($"Recorddata of Client {clientIdx} is not part of current record session and will be ignored!");
                        return false;
                    }

                    //Setup missing expected parts of overall record data package
                    int nRemainder = 0;
                    // For example, 5000 bytes gives 2 full parts at offsets 0 and 2048, with a
                    // remainder of 904.
                    int nSize = Math.DivRem((int)ExpectedOverallRecordDataByteLength[clientIdx], (int)maxFilePartSize, out nRemainder);
                    for (int nCnt = 0; nCnt < nSize; ++nCnt)
                    {
                        ExpectedFileParts[clientIdx].Add(new KeyValuePair<uint, ushort>((uint)(nCnt * maxFilePartSize), maxFilePartSize));
                    }

                    //Adress Offset of last file part - does not apply for the trailer data for example
                    if (nRemainder > 0)
                    {

                        // Continuing the example, the last part starts at 5000 - 904 = 4096 and
                        // has length 904.
                        uint nLastAddressOffset = (uint)(ExpectedOverallRecordDataByteLength[clientIdx] - nRemainder);

                        ExpectedFileParts[clientIdx].Add(new KeyValuePair<uint, ushort>(nLastAddressOffset, (ushort)nRemainder));
                    }

                    //Task to listen for callbackinfos
                    ResetListenCancellationTokenSource();

                    #region Run RecordListen-Task
                    bool bSuccess = await Task.Run(async () =>
                    {
                        bool bListenAcquired = false;
                        try
                        {
                            Logger.LogInfo($"Starting Task (ID:{Task.CurrentId}) for listen RecordData...");

                            // Checking and setting the flag inside the lock stops two listen tasks
                            // from both seeing it as finished and starting together.
                            lock (this.ListenLock)
                            {
                                if (IsListenThreadFinished == false)//IsCompleted is not true when this task is currently running, because of this the additional flag is necessary
                                {
                                    // An early return leaves bListenAcquired false, so the finally
                                    // block does not clear a flag that belongs to the running
                                    // listen.
                                    return false;
                                }
                                IsListenThreadFinished = false;
                                bListenAcquired = true;
                            }

                            // The stream is also stored in StreamRecordRawDataTempFile. It is
                            // opened on the path saved above for this client and is disposed when
                            // the block ends.
                            using (Stream stream = StreamRecordRawDataTempFile = new FileStream(RecordRawDataTempFile[clientIdx], FileMode.OpenOrCreate))
                            {
                                await ListenForRecordData(clientIdx, strRecordFileName, progressEventHandler);

                                if (ListenToConnectionsCancellationTokenSource != null)
                                {
                                    ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
                                }

                                if (progressEventHandler != null)
                                {
                                    // Progress reports 100 after listening ends, before the
                                    // expected parts are transferred.
                                    await progressEventHandler(this, clientIdx, strRecordFileName, 100);
                                }

                                // The transfer is handed the full list of expected parts. A null
                                // result counts as a failed transfer.
                                byte[] overallRecordData = await DoFileTransfer(clientIdx, strRecordFileName, ExpectedFileParts[clientIdx], progressEventHandler, true);
                                if (overallRecordData == null)
                                {
                                    Logger.LogError("File transfer of missed file parts failed!");
                                    return false;
                                }

                                int offset = 0;
                                // The loop walks a copy, so changes to ExpectedFileParts during
                                // the writes do not break the foreach enumeration.
                                List<KeyValuePair<uint, ushort>> listCopy = new List<KeyValuePair<uint, ushort>>(ExpectedFileParts[clientIdx]);
                                foreach (KeyValuePair<uint, ushort> pair in listCopy)
                                {
                                    if (ListenToConnectionsCancellationTokenSource != null)
                                    {
                                        ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
                                    }

                                    uint address = pair.Key;
                                    ushort dataLen = pair.Value;
                                    byte[] data = new byte[dataLen];
                                    // This assumes the returned bytes hold the parts back to back,
                                    // in list order. If the buffer is too short, BlockCopy throws
                                    // an ArgumentException, which the general catch logs before
                                    // returning false.
                                    Buffer.BlockCopy(overallRecordData, offset, data, 0, data.Length);
                                    await WriteExpectedRecordDataPart(clientIdx, data, address, dataLen);
                                    // With the example, the slices are taken at offsets 0, 2048
                                    // and 4096 of the returned buffer.
                                    offset += dataLen;
                                }
                            }

                            return true;
                        }
                        catch (OperationCanceledException ex)
                        {
                            Logger.LogInfo("Operation canceled while StreamRecordInToTempFile!");
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException("File transfer of missed file parts failed unexpected!", ex);
                        }
                        finally
                        {
                            // The flag is cleared only by the task that set it, whether that task
                            // succeeded, failed or was canceled.
                            if (bListenAcquired)
                            {
                                IsListenThreadFinished = true;
                            }
                            Logger.LogInfo($"Ending Task (ID:{Task.CurrentId}) for listen RecordData...");
                        }

                        return false;

                    }, ListenToConnectionsCancellationTokenSource.Token);//End of RecordListen Task.Run(...)
                    #endregion

                    return bSuccess;
                }
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("Operation canceled while StreamRecordInToTempFile!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("File transfer failed unexpected!", ex);
            }

            return false;
        }

        /// <summary>
        /// The device id comes from CurrentUSBMasterInfo here, while the record transfer uses
        /// WifiCommunication.CurrentUSBDevice.
        /// </summary>
        public async Task<KeyValuePair<string, float[]>?> GetTaraInfoFromClient(int clientIdx)
        {
            try
            {
                int nTryCount = 0;
                int nRetryLimit = 5;
                KeyValuePair<string, float[]> taraInfo = new KeyValuePair<string, float[]>();

                while (nTryCount < nRetryLimit)
                {
                    KeyValuePair<string, float[]>? tempNullable = await WifiCommunication.GetTaraInfo(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx));
                    // A null result counts as no answer and leads to another try after 100 ms.
                    if (tempNullable.HasValue)
                    {
                        taraInfo = tempNullable.Value;

                        // A pair with a null name or null values is still returned as an answer,
                        // so callers must check both.
                        if (taraInfo.Key == null || taraInfo.Value == null)
                        {
                            break;
                        }

                        if (taraInfo.Key != null && taraInfo.Value != null)
                        {
                            break;
                        }
                    }

                    nTryCount++;
                    await Task.Delay(100);
                }

                // Every answer ends the retries, so all attempts used means none answered.
                return nTryCount < nRetryLimit ? taraInfo : null;
            }
            catch (Exception ex)
            {
                // Any exception ends the retries at once and returns null, like an answer that
                // never came.
                Logger.LogException($"GetTaraInfoFromClient(...) failed unexpected!", ex);
            }
            return null;
        }

        /// <summary>
        /// Sends the values up to five times, 100 ms apart, stopping at the first write that
        /// reports 0.
        /// </summary>
        public async Task<bool> UpdateTaraInfoFromClient(int clientIdx, float[] newTaraValues)
        {
            try
            {
                int attempt = 0;
                int maxAttemps = 5;
                int bytesWritten = 0;

                while (attempt < maxAttemps)
                {
                    bytesWritten = await WifiCommunication.SetTaraInfo(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx), newTaraValues);

                    // SetTaraInfo returns 0 once the client has stored the values.
                    if (bytesWritten == 0)
                    {
                        break;
                    }

                    attempt++;
                    await Task.Delay(100);
                }

                // This reports the last attempt. After 5 failed writes the result is false.
                return bytesWritten == 0;
            }
            catch (Exception ex)
            {
                // An exception gives false even if an earlier attempt in the loop was made.
                Logger.LogException($"UpdateTaraInfoFromClient(...) failed unexpected!", ex);
            }

            return false;
        }
        #endregion
    }
}

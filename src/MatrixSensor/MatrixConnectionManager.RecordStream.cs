/*
 * Fetches one client's record file in three steps. It polls the record info to learn the total
 * byte length and to check, by timestamp, that the record belongs to the current session. It then
 * splits that length into 2048-byte parts, and finally listens for the record data and copies the
 * transferred parts into one buffer. The per-client collections ExpectedFileParts,
 * ExpectedRecordData and ExpectedOverallRecordDataByteLength are filled in that order: the info
 * check sets the length, the main body builds the buffer and part list, and the listen task fills
 * the buffer. Cancellation is rethrown; other failures are logged and give null.
 */
using FtdiCommunication.MatrixSensor.Pressure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        public async Task<byte[]> StreamRecordFile(int clientIdx, string strRecordFileName, NotifyProgressFileTransferData progressEventHandler)
        {
            StreamRecordRawDataIntoTempFile = false;
            // The part list is replaced on each call, so parts from an earlier stream for this
            // client are not reused. It stays empty until the info check succeeds.
            ExpectedFileParts[clientIdx] = new List<KeyValuePair<uint, ushort>>();
            int nTryCount = 0;
            int nRetryLimit = 5;
            // For a 5000-byte record this gives two 2048-byte parts at offsets 0 and 2048, plus a
            // 904-byte remainder at 4096.
            ushort uPacketLength = 2048;
            byte[] recordData;
            // Captured by CheckRecordInfo, which updates it; the main body reads it after that
            // check has finished.
            bool bRecordInfoCheckSuccessful = true;
            // Runs the listen phase, then requests every expected part through DoFileTransfer and
            // places the result into the preallocated record buffer. It returns that buffer, or
            // null if another listener holds the flag or the transfer fails.
            async Task<byte[]> ListenForRecord()
            {
                bool bListenAcquired = false;
                try
                {
                    Logger.LogInfo($"Starting Task (ID:{Task.CurrentId}) for listen RecordData...");
                    lock (ListenLock)
                    {

                        // The flag is tested and cleared inside the lock, so of two concurrent
                        // callers only one claims the listener and the other returns null.
                        if (IsListenThreadFinished)
                        {
                            IsListenThreadFinished = false;
                            bListenAcquired = true;
                        }
                        else
                        {
                            return null;
                        }
                    }

                    var listenSuccess = await ListenForRecordData(clientIdx, strRecordFileName, progressEventHandler);
                    if (ListenToConnectionsCancellationTokenSource != null)
                    {
                        ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    // The returned buffer is read as all parts packed back to back in list order,
                    // which is how the loop below walks it.
                    byte[] rawData = await DoFileTransfer(clientIdx, strRecordFileName, ExpectedFileParts[clientIdx], progressEventHandler, true);

                    byte[] transferBuffer = rawData;
                    rawData = null;
                    if (transferBuffer == null)
                    {
                        Logger.LogError("File transfer of missed file parts failed!");
                        return null;
                    }

                    int nBufferIndex = 0;
                    foreach (KeyValuePair<uint, ushort> filePart in ExpectedFileParts[clientIdx])
                    {
                        if (ListenToConnectionsCancellationTokenSource != null)
                        {
                            ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
                        }
                        // Key is the offset in the record and Value the length. In the 5000-byte
                        // example, part (4096, 904) copies 904 bytes from buffer index 4096, after
                        // the two 2048-byte parts, to record offset 4096.
                        int nRecordBytesIndex = (int)filePart.Key;
                        int nDataLen = filePart.Value;
                        Buffer.BlockCopy(transferBuffer, nBufferIndex, ExpectedRecordData[clientIdx], nRecordBytesIndex, nDataLen);
                        nBufferIndex += nDataLen;
                    }

                    return ExpectedRecordData[clientIdx];
                }
                catch (OperationCanceledException ex)
                {
                    Logger.LogInfo("Operation canceled while StreamRecordFile!");
                    // Cancellation is passed on to the caller rather than turned into a null
                    // result.
                    throw ex;
                }
                catch (Exception ex)
                {
                    Logger.LogException("File transfer of missed file parts failed unexpected!", ex);
                }
                finally
                {
                    // Only the task that cleared the flag sets it back, so a call that returned
                    // early cannot release another task's claim.
                    if (bListenAcquired)
                    {
                        IsListenThreadFinished = true;
                    }
                    Logger.LogInfo($"Ending Task (ID:{Task.CurrentId}) for listen RecordData...");
                }
                return null;
            }
            // Polls the record info up to nRetryLimit times, 100 ms apart, and stops at the first
            // answer that carries RecordDataLength. Its return value is the shared flag, so a
            // session mismatch also reads as false.
            async Task<bool> CheckRecordInfo()
            {
                try
                {
                    Dictionary<string, string> responseErrorDictionary;
                    do
                    {
                        if (ListenToConnectionsCancellationTokenSource != null)
                        {
                            ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
                        }
                        responseErrorDictionary = await WifiCommunication.GetRecordInfo(WifiCommunication.CurrentUSBDevice.PnPDeviceId, ClientAddressFromIndex(clientIdx), strRecordFileName);
                        if (responseErrorDictionary != null && responseErrorDictionary.Count > 0)
                        {
                            var recordDataLength = "";
                            if (responseErrorDictionary.TryGetValue("RecordDataLength", out recordDataLength))
                            {
                                // A non-numeric length makes Convert.ToInt32 throw; the general
                                // catch below logs it and returns false.
                                ExpectedOverallRecordDataByteLength[clientIdx] = Convert.ToInt32(recordDataLength);
                                bRecordInfoCheckSuccessful = true;
                                // The timestamp is checked only when some client has a current
                                // timestamp. A missing entry for this client or a missing
                                // TimeStamp key then fails the check, and the comparison ignores
                                // case.
                                if (CurrentRecordTimestamp != null && CurrentRecordTimestamp.Any(it => it != null))
                                {
                                    var currentRecordTimestamp = "";
                                    if (CurrentRecordTimestamp != null && CurrentRecordTimestamp.Length > clientIdx && CurrentRecordTimestamp[clientIdx] != null && responseErrorDictionary.TryGetValue("TimeStamp", out currentRecordTimestamp))
                                    {
                                        bRecordInfoCheckSuccessful = currentRecordTimestamp.ToLower() == CurrentRecordTimestamp[clientIdx].ToLower();
                                    }
                                    else
                                    {
                                        bRecordInfoCheckSuccessful = false;
                                    }
                                }
                                // Leaves the loop at once, without the delay and without counting
                                // the attempt.
                                break;
                            }
                        }
                        else
                        {
                            // An empty or null answer marks the check as failed. A later
                            // successful answer that passes or skips the timestamp check resets
                            // the flag.
                            bRecordInfoCheckSuccessful = false;
                        }
                        nTryCount++;
                        await Task.Delay(100);
                    } while (nTryCount < nRetryLimit);
                }
                catch (OperationCanceledException ex)
                {
                    Logger.LogInfo("Operation canceled while StreamRecordFile!");
                    throw ex;
                }
                catch (Exception ex)
                {
                    Logger.LogException("GetRecordInfo(...) failed unexpected!", ex);
                    bRecordInfoCheckSuccessful = false;
                }

                // Returns false when an unexpected exception occurs. If every attempt returned
                // data without a length, this can still return true while the expected length
                // stays unset.
                return bRecordInfoCheckSuccessful;
            }

            try
            {
                bool bStreamRecordReady = false;
                if (!IsCompatibleClientConnected(clientIdx))
                {
                    return null;
                }
                ResetListenCancellationTokenSource();
                // A fresh token source is created first so that an earlier cancellation does not
                // stop this check; if the token is cancelled before the task starts, Task.Run
                // throws OperationCanceledException.
                bStreamRecordReady = await Task.Run(CheckRecordInfo, ListenToConnectionsCancellationTokenSource.Token);
                if (!bStreamRecordReady)
                {
                    var logTask = Logger.LogInfoAsync($"GetRecordInfo() failed for Client {clientIdx}! RetryLimit = {nRetryLimit}!");
                    await logTask;
                    return null;
                }

                if (!bRecordInfoCheckSuccessful)
                {
                    var testTask = Logger.LogInfoAsync($"Recorddata of Client {clientIdx} is not part of current record session and will be ignored!");
                    await testTask;
                    return null;
                }
                // The buffer is sized to the full record so every part can be copied straight to
                // its offset.
                ExpectedRecordData[clientIdx] = new byte[ExpectedOverallRecordDataByteLength[clientIdx]];
                int nMod;
                // With 5000 bytes, DivRem gives 2 full parts and a remainder nMod of 904.
                int nFileParts = Math.DivRem((int)ExpectedOverallRecordDataByteLength[clientIdx], (int)uPacketLength, out nMod);

                for (int i = 0; i < nFileParts; i++)
                {
                    ExpectedFileParts[clientIdx].Add(new KeyValuePair<uint, ushort>((uint)(i * uPacketLength), uPacketLength));
                }

                if (nMod > 0)
                {
                    // Equals nFileParts * 2048, which is 4096 in the example, so the short last
                    // part follows the full ones directly.
                    uint nLastOffset = (uint)(ExpectedOverallRecordDataByteLength[clientIdx] - nMod);
                    ExpectedFileParts[clientIdx].Add(new KeyValuePair<uint, ushort>(nLastOffset, (ushort)nMod));
                }
                // A new token source is made again so the listen task does not inherit the one
                // used by the info check.
                ResetListenCancellationTokenSource();
                recordData = await Task.Run(ListenForRecord, ListenToConnectionsCancellationTokenSource.Token);
                return recordData;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("Operation canceled while StreamRecordFile!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("File transfer failed unexpected!", ex);
            }
            return null;
        }
    }
}

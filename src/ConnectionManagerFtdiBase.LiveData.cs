/*
 * Runs the live-data loop for clients on a shared FTDI port and stores the packages of recorded
 * data. ListenForLiveDataAsync resets per-client state, starts streaming on each compatible client
 * unless polling, then repeatedly polls or reads the stream. It tracks consecutive read failures
 * and per-client low-RSSI runs, and stops on a stop request, cancellation, too bad a signal, or a
 * lost master or lost clients. Its finally block clears per-client streaming flags and restores
 * the port read timeout. StoreRecordDataPackage accepts a package only while its (offset, length)
 * pair is still expected, writing it to a temp file stream or an in-memory buffer.
 */
using FtdiCommunication.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VisuPress.Logging;

#pragma warning disable CS0169, CS8524, CS0164
#pragma warning disable CS8073,CS0252, CS0253
#pragma warning disable CS8618,CS8600,CS8625, CS8602, CS8604
#pragma warning disable CS8767
#nullable disable
#nullable enable annotations
namespace FtdiCommunication;

public abstract partial class ConnectionManagerFtdiBase
{
    /// <summary>
    /// Number of connections with a compatible client connected
    /// </summary>
    protected int ConnectedDevicesCount
    {
        get
        {
            // Counts the indices from 0 to ConnectionCount-1 for which IsCompatibleClientConnected
            // returns true.
            int count = 0;
            for (int clientIndex = 0; clientIndex < ConnectionCount; clientIndex++)
            {
                if (IsCompatibleClientConnected(clientIndex))
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Sends the start-streaming command to a client and records in connected and
    /// DataStreamingStarted whether the client accepted it.
    /// </summary>
    private async Task StartDataStreamingForClient(bool[] connected, short clientIndex, ushort clientAddress)
    {
        // The device's answer fills both arrays, so the stop check in the loop and the finally
        // block see the same started state.
        connected[clientIndex] = await Communication.StartStreamData(CurrentUSBMasterInfo.PnPDeviceId, clientAddress);
        DataStreamingStarted[clientIndex] = connected[clientIndex];
    }

    private async Task<bool> ListenForLiveDataAsync()
    {
        // Without a shared port it returns before any state is touched, so the finally block does
        // not run.
        if (SharedDevicePort == null)
        {
            return false;
        }
        StartingListenForData = true;
        try
        {
            // Filled only when streaming is started; in polling mode every entry stays false.
            bool[] connected = new bool[ConnectionCount];
            int compatibleClientCount = 0;
            // A fresh array of nulls; the keep-alive check skips a client until its entry holds a
            // time.
            LastAliveSignalsFromClients = new DateTime?[ConnectionCount];
            int[] badSignalCounters = new int[ConnectionCount];
            for (short clientIndex = 0; clientIndex < ConnectionCount; clientIndex++)
            {
                badSignalCounters[clientIndex] = 0;
                DataStreamingStarted[clientIndex] = false;
                // Every client is first allowed to listen; an incompatible client is then flagged
                // to stop and is neither counted nor started.
                AllowListeningDataFromClient(clientIndex);
                if (!IsCompatibleClientAndSensorConnected(clientIndex))
                {
                    ShallStopListeningDataFromClient[clientIndex] = true;
                    continue;
                }
                compatibleClientCount++;
                if (!IsPollingData)
                {
                    // Copies the loop index so the lambda captures a fixed value instead of the
                    // shared for-loop variable.
                    short streamingClientIndex = clientIndex;
                    ushort clientAddress = ClientAddressFromIndex(streamingClientIndex);
                    // Each start is awaited before the next client, so clients are started one
                    // after another.
                    await Task.Run(() => StartDataStreamingForClient(connected, streamingClientIndex, clientAddress));
                }
            }
            // With no compatible client the method returns false, and the finally block still
            // resets flags and the 1000 ms timeout.
            if (compatibleClientCount <= 0)
            {
                return false;
            }
            ShallStopListeningData = false;
            IsListeningForData = false;
            long timeOutStreamingLiveDataInMs = Communication.TimeOutStreamingLiveDataInMs;
            long timeOutStreamingKeepAliveSignalInMs = Communication.TimeOutStreamingKeepAliveSignalInMs;
            sbyte minRSSIthreshold = Settings.Default.RSSIThresholdStreaming;
            long maxBadSignalCounter = 0L;
            long errorCounterReadStream = 0L;
            // The read timeout is lowered for the loop; the error limit is the number of such
            // reads that fit into the streaming timeout, e.g. 10000 / 500 = 20, so the 21st
            // consecutive failure triggers the check.
            CurrentPortSettings.ReadAccessTimeoutInMs = 500.0;
            long maxErrorCounterReadStream = timeOutStreamingLiveDataInMs / (int)CurrentPortSettings.ReadAccessTimeoutInMs;
            long badSignalCounterLimit = Settings.Default.BadSignalCounterLimitStreaming;
            await Logger.LogInfoAsync($"ListenForLiveData(): Listen to Stream with StreamingTimeOut = {timeOutStreamingLiveDataInMs}ms, ErrorCountLimit = {maxErrorCounterReadStream}");
            // The loop ends only when ShallStopListeningData turns true, on cancellation, or on an
            // exception.
            while (!ShallStopListeningData)
            {
                if (ListenToConnectionsCancellationTokenSource != null)
                {
                    ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
                }
                // While listening is paused, the iteration skips reading and every counter and
                // stop check.
                if (!ShallListeningData)
                {
                    IsListeningForData = false;
                    continue;
                }
                IsListeningForData = true;
                bool readStreamOk = false;
                if (IsPollingData)
                {
                    await PollSensorValuesFromClients();
                }
                else if (IsStreamMappingChanging)
                {
                    // While the stream mapping changes, the iteration counts as a good read, so
                    // the error counter is reset.
                    readStreamOk = true;
                }
                else
                {
                    readStreamOk = await DirectReadStreamFromClients(ListenToConnectionsCancellationTokenSource?.Token ?? CancellationToken.None, CommunicationMode.LiveStream);
                }
                if (!readStreamOk)
                {
                    Logger.LogWarn("ListenForLiveData() Timeout while waiting for live stream data!");
                    errorCounterReadStream++;
                }
                else
                {
                    // A good read clears the failure run and then checks keep-alive age and RSSI
                    // for every client index.
                    errorCounterReadStream = 0L;
                    short goodSignalCount = 0;
                    for (short deviceIndex = 0; deviceIndex < badSignalCounters.Length; deviceIndex++)
                    {
                        if (LastAliveSignalsFromClients != null && LastAliveSignalsFromClients[deviceIndex].HasValue)
                        {
                            // A client whose last alive signal is older than the keep-alive
                            // timeout is reported, but the loop keeps running.
                            if (DateTime.Now - LastAliveSignalsFromClients[deviceIndex] > TimeSpan.FromMilliseconds(timeOutStreamingKeepAliveSignalInMs))
                            {
                                NotifyForDisturbedCommunication(deviceIndex, CommunicationInterruptionType.TransactionTimeout);
                            }
                        }
                        sbyte currentRSSI = GetRSSI(deviceIndex);
                        // E.g. with a threshold of -80, an RSSI of -85 extends that client's bad
                        // run, while -75 resets it to zero.
                        if (currentRSSI < minRSSIthreshold)
                        {
                            Logger.LogWarn("ListenForLiveData() BadSignal recognized while live stream data!");
                            badSignalCounters[deviceIndex]++;
                        }
                        else
                        {
                            badSignalCounters[deviceIndex] = 0;
                            goodSignalCount++;
                        }
                        // maxBadSignalCounter keeps the longest run seen and drops only when all
                        // clients are good in one pass; a single client's recovery does not lower
                        // it.
                        if (badSignalCounters[deviceIndex] > maxBadSignalCounter)
                        {
                            maxBadSignalCounter = badSignalCounters[deviceIndex];
                        }
                    }
                    if (goodSignalCount == badSignalCounters.Length)
                    {
                        maxBadSignalCounter = 0L;
                    }
                }
                // A client keeps the loop alive only if it is still allowed to listen and either
                // has no confirmed stream start or has DataStreamingStarted set.
                bool allClientsStopped = true;
                for (short deviceIndex = 0; deviceIndex < ShallStopListeningDataFromClient.Length; deviceIndex++)
                {
                    if (!connected[deviceIndex] || DataStreamingStarted[deviceIndex])
                    {
                        if (IsClientAllowedListeningData(deviceIndex))
                        {
                            allClientsStopped = false;
                        }
                    }
                }
                if (allClientsStopped)
                {
                    StopListeningData();
                }
                // -1 is passed instead of a client index; continue skips the read-error check for
                // this pass, and the loop condition then decides whether to exit.
                if (maxBadSignalCounter > badSignalCounterLimit)
                {
                    Logger.LogWarn("ListenForLiveData() BadSignalLimit reached while live stream data! Cancel streaming because of too bad connection ...");
                    NotifyForDisturbedCommunication(-1, CommunicationInterruptionType.BadSignalAbort);
                    StopListeningData();
                    continue;
                }
                if (errorCounterReadStream > maxErrorCounterReadStream)
                {
                    Logger.LogWarn("ListenForLiveData() ErrorLimit reached while waiting for live stream data! Checking connected master and clients...");
                    // After too many failed reads, a master that is not ready ends listening;
                    // otherwise the connected clients are queried.
                    if (!IsCurrentUSBDeviceReadyToUse)
                    {
                        NotifyForDisturbedCommunication(-1, CommunicationInterruptionType.MasterDisconnected);
                        StopListeningData();
                    }
                    else
                    {
                        IsListeningForData = false;
                        List<ushort> connectedClients = await Communication.GetConnectedDevices(CurrentUSBMasterInfo.PnPDeviceId);
                        int alowedClientCount = 0;
                        if (connectedClients != null)
                        {
                            foreach (ushort deviceAddress in connectedClients)
                            {
                                // Device addresses map to indices by subtracting one, so address 1
                                // is index 0.
                                int clientIndex = deviceAddress - 1;
                                if (IsClientAllowedListeningData(clientIndex))
                                {
                                    alowedClientCount++;
                                }
                            }
                        }
                        // A null list and a list without any allowed client are treated the same
                        // and end listening.
                        if (connectedClients == null || alowedClientCount == 0)
                        {
                            NotifyForDisturbedCommunication(-1, CommunicationInterruptionType.AllClientsDisconnected);
                            StopListeningData();
                        }
                        else
                        {
                            // At least one allowed client is still there, so listening resumes
                            // with a fresh failure count.
                            IsListeningForData = true;
                            errorCounterReadStream = 0L;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as a normal end and returns true.
            Logger.LogInfo("ListenForLiveData() canceled!");
            return true;
        }
        catch (Exception exc)
        {
            Logger.LogException("ListenForLiveData() failed unexpected for shared sensor device!", exc);
            return false;
        }
        finally
        {
            // In streaming mode, the first ConnectedDevicesCount indices are flagged to stop and
            // lose their started state.
            if (!IsPollingData)
            {
                for (short deviceIndex = 0; deviceIndex < ConnectedDevicesCount; deviceIndex++)
                {
                    ShallStopListeningDataFromClient[deviceIndex] = true;
                    if (DataStreamingStarted[deviceIndex])
                    {
                        DataStreamingStarted[deviceIndex] = false;
                    }
                }
            }
            IsListeningForData = false;
            IsListenThreadFinished = true;
            // Restores the read timeout that the loop lowered to 500 ms.
            CurrentPortSettings.ReadAccessTimeoutInMs = 1000.0;
        }
        return true;
    }

    private async Task<bool> StoreRecordDataPackage(int clientIdx, byte[] packageBytes, uint packageOffset, ushort packageLength)
    {
        // The (offset, length) pair identifies one expected part of the record for this client.
        KeyValuePair<uint, ushort> newKeyValuePair = new KeyValuePair<uint, ushort>(packageOffset, packageLength);
        if (ExpectedFileParts != null && ExpectedFileParts.Length > clientIdx && ExpectedFileParts[clientIdx] != null)
        {
            // A part that was never expected or was already stored is not in the set and is
            // rejected with false.
            if (ExpectedFileParts[clientIdx].Contains(newKeyValuePair))
            {
                if (StreamRecordRawDataIntoTempFile)
                {
                    if (RecordRawDataTempFile != null && RecordRawDataTempFile.Length > clientIdx && RecordRawDataTempFile[clientIdx] != null && StreamRecordRawDataTempFile != null)
                    {
                        // Writes at the package offset, so parts may arrive in any order; the byte
                        // counter adds packageLength.
                        StreamRecordRawDataTempFile.Seek(packageOffset, SeekOrigin.Begin);
                        await StreamRecordRawDataTempFile.WriteAsync(packageBytes, 0, packageBytes.Length);
                        // Removing the pair makes a repeated package with the same offset and
                        // length fail on the next call.
                        ExpectedFileParts[clientIdx].Remove(newKeyValuePair);
                        ReadCountRecordDataByteLength[clientIdx] += packageLength;
                        return true;
                    }
                }
                else if (ExpectedRecordData != null && ExpectedRecordData.Length > clientIdx && ExpectedRecordData[clientIdx] != null)
                {
                    try
                    {
                        // Copies packageLength bytes to the offset; if the range does not fit,
                        // BlockCopy throws, the exception is swallowed, the part stays expected
                        // and false is returned.
                        Buffer.BlockCopy(packageBytes, 0, ExpectedRecordData[clientIdx], (int)packageOffset, packageLength);
                        ExpectedFileParts[clientIdx].Remove(newKeyValuePair);
                        ReadCountRecordDataByteLength[clientIdx] += packageLength;
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        // Also reached when the arrays, the temp file or the stream for this client are missing.
        return false;
    }
}

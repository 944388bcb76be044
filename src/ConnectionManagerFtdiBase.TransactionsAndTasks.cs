/*
 * Runs request/response transactions with an FTDI-attached device and hosts two background loops,
 * one polling for I/O errors and one listening for asynchronous communication.
 * DoTransactionWithError captures the shared cancellation token and runs DoTransaction on the
 * thread pool. DoTransaction prepares the port if needed, writes the request bytes, and reads the
 * reply either from the async transaction handler or by a synchronous buffer read. It then updates
 * per-client state (disturbed state, plugged sensors, streaming status), indexed through
 * ClientIndexFromAddress. Each background loop claims a "finished" flag under its own lock, so a
 * second concurrent start returns at once.
 */
using System;
using VisuPress.Logging;
using System.Threading.Tasks;
using System.Threading;
using ws = FtdiCommunication.Properties.Settings;
using wauw = VisuPress.Logging.Logger;

namespace FtdiCommunication
{
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {
        /// <summary>
        /// Returns null when PrepareCommunication declines, when WriteToDevice is missing or fails,
        /// or when fewer bytes were written than requested. It also returns null on any unexpected
        /// exception, which is logged. Cancellation is rethrown instead. A negative timeout returns
        /// a synthetic header-only response without reading.
        /// </summary>
        private async Task<TransactionResponse> DoTransaction(string pnpDeviceId, TransactionRequest request, int responseTimeoutInMs, bool waitForCorrectResponse, CancellationToken cancellationToken)
        {
            TransactionResponse response = null;

            try
            {
                try
                {
                    // Checks the shared cancel token before touching the port, so a cancelled
                    // operation never writes; the exception escapes through the rethrow below.
                    if (Communication.CancelOperationTokenSource != null)
                    {
                        Communication.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                    }

                    bool isListeningForAsyncTransactions = false;
                    // True for every command except start-stream, stop-stream and get-record-data;
                    // stop-get-record-data is also treated as an async request.
                    // isListeningForAsyncTransactions always ends up equal to this value.
                    bool isAsyncTransactionRequest = (request.Command != CommunicationBase.CMD_STARTSTREAMDATA
                                                     && request.Command != CommunicationBase.CMD_STOPSTREAMDATA
                                                     && request.Command != CommunicationBase.CMD_GETRECORDDATA)
                                                     || request.Command == CommunicationBase.CMD_STOPGETRECORDDATA;

                    if (isAsyncTransactionRequest)
                    {
                        isListeningForAsyncTransactions = true;
                    }

                    bool listening;

                    // PrepareCommunication is skipped only when the port exists, shows no I/O
                    // error, and the request is a poll or an async-type request. Otherwise its
                    // result decides whether the transaction proceeds at all.
                    if ((SharedDevicePort != null && !CheckForIOError()) && (request.Command == CommunicationBase.CMD_POLLDATA || isListeningForAsyncTransactions))
                    {
                        listening = true;
                    }
                    else
                    {
                        listening = await PrepareCommunication(pnpDeviceId, request.Command);
                    }

                    if (listening)
                    {
                        // Only the three streaming commands can reach this start. It is skipped
                        // while the streaming bypass is active or a listener is already starting
                        // or running.
                        if (!UsingStreamingBypass && !StartingListenForData && !IsListeningForAsyncCommunication && !isAsyncTransactionRequest)
                        {
                            StartAsyncCommunication();
                        }

                        // Address 0 has no client slot, so the sensor compatibility flag is copied
                        // only for addressed requests.
                        if (request.Address != 0)
                        {
                            int index = ClientIndexFromAddress(request.Address);
                            request.SensorValidatedFlag = Communication.CompatibleSensors[index];
                        }

                        byte[] writeBuffer = request.Transaction;
                        uint bytesWritten = 0;

                        bool result = false;

                        if (WriteToDevice != null)
                        {
                            // Requires at least two entries. If client 0 or 1 should be recording,
                            // it only logs a warning; the write still happens.
                            if (ShallStreamingState != null && ( ShallStreamingState.Length > 0 && 1 < ShallStreamingState.Length) && (ShallStreamingState[0] == StreamingStatus.StreamingRecordData || (ShallStreamingState[1] == StreamingStatus.StreamingRecordData)))
                            {
                                await wauw.LogWarnAsync(string.Format("WriteToDevice(...) while StreamingStatus == StreamingRecordData with :{0}", request.Descriptor));
                            }
                            result = WriteToDevice(writeBuffer, ref bytesWritten);
                        }

                        if (result)
                        {
                            if (bytesWritten == writeBuffer.Length)
                            {
                                // A negative timeout means no reply is awaited: the request header
                                // is returned as the response with its last two bytes set to zero.
                                // The local response stays null, so the finally block does nothing
                                // here.
                                if (responseTimeoutInMs < 0)
                                {
                                    byte[] returnTransaction = request.Header;
                                    returnTransaction[returnTransaction.Length - 2] = 0x00;
                                    returnTransaction[returnTransaction.Length - 1] = 0x00;

                                    return new TransactionResponse(returnTransaction, request, false, true);
                                }
                                else
                                {
                                    // A timeout of 0 means "use the default": first the
                                    // per-command table, then the port's read timeout. Example: a
                                    // command missing from TIMEOUTS makes TryGetValue output 0, so
                                    // ReadAccessTimeoutInMs is used.
                                    if (responseTimeoutInMs == 0)
                                    {
                                        CommunicationBase.TIMEOUTS.TryGetValue(request.Command, out responseTimeoutInMs);
                                        if (responseTimeoutInMs == 0)
                                        {
                                            responseTimeoutInMs = (int)CurrentPortSettings.ReadAccessTimeoutInMs;
                                        }
                                    }

                                    uint bytesInBuffer = 0;

                                    // Normally one read. With waitForCorrectResponse, a valid
                                    // reply that is not the correct one and carries an older
                                    // message id is dropped and another is read. Example: request
                                    // id 5, reply id 3 not correct → read again. Reply id 6 not
                                    // correct → loop ends and that reply is used.
                                    do
                                    {
                                        // Both the bypass and the async default mode take replies
                                        // queued by the async transaction handler. Only the plain
                                        // mode reads the device buffer directly.
                                        if (UsingStreamingBypass)
                                        {
                                            response = AsyncTransactionHandler.WaitForResponse(request, responseTimeoutInMs);
                                        }
                                        else if (UsingAsyncDefaultCommunication)
                                        {
                                            response = AsyncTransactionHandler.WaitForResponse(request, responseTimeoutInMs);
                                        }
                                        else
                                        {
                                            byte[] readBuffer = ReadTransactionFromBuffer(responseTimeoutInMs, ReadFromDevice, GetBufferSizeForRead, cancellationToken, CommunicationMode.SyncRead);
                                            response = new TransactionResponse(readBuffer, request, false, true);
                                            readBuffer = null;
                                        }

                                        // The buffer fill level is sampled after each read and
                                        // later reported with the connection state info.
                                        bytesInBuffer = 0;

                                        if (GetBufferSizeForRead != null)
                                        {
                                            GetBufferSizeForRead(ref bytesInBuffer);
                                        }

                                        if (response != null && response.IsValid)
                                        {
                                            if (waitForCorrectResponse)
                                            {
                                                if (!response.IsCorrectResponse && response.MessageId < request.MessageId)
                                                {
                                                    continue;
                                                }
                                            }
                                        }

                                        break;
                                    }
                                    while (true);

                                    if (response != null && response.IsValid)
                                    {
                                        // Client state is updated only for an addressed, valid
                                        // reply without a communication error. Receiving it marks
                                        // the client as no longer disturbed.
                                        if (response.Address != 0 && !response.IsCommunicationError)
                                        {
                                            int index = ClientIndexFromAddress(response.Address);

                                            // update disturb states
                                            InternalUpdateDisturbedStateInfo(index, CommunicationInterruptionType.NotDisturbed);

                                            NotifyForNewConnectionStateInfo(index, bytesInBuffer, response.RSSI, response.SOCI);

                                            Communication.PluggedSensors[index] = response.SensorConnectedFlag;

                                            if (!response.SensorConnectedFlag)
                                            {
                                                NotifyForDisturbedCommunication(index, CommunicationInterruptionType.SensorDisconnected);
                                            }

                                            // Both checks can match; the record-data assignment
                                            // comes second, so it wins over live data.
                                            if (response.Command == CommunicationBase.CMD_STARTSTREAMDATA || response.LiveStreamActiveFlag)
                                            {
                                                ClientStreamingStatus[index] = StreamingStatus.StreamingLiveData;
                                            }
                                            if (response.Command == CommunicationBase.CMD_GETRECORDDATA || response.RecordStreamActiveFlag)
                                            {
                                                ClientStreamingStatus[index] = StreamingStatus.StreamingRecordData;
                                            }
                                        }
                                        else if (response.Address != 0 && response.IsCommunicationError)
                                        {
                                            await wauw.LogErrorAsync("Transaction failed: Communication error detected!");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached when WriteToDevice is unset or reports failure; response
                            // stays null and null is returned.
                            await wauw.LogErrorAsync("TT_FTDI device has returned state not equal TT_FTDI.FT_STATUS.FT_OK!");
                        }

                        writeBuffer = null;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so callers of DoTransactionWithError observe the cancellation
                    // instead of a null result.
                    throw;
                }
                catch (Exception ex)
                {
                    await wauw.LogExceptionAsync("DoTransaction() failed unexpected!", ex);

                    return null;
                }
            }
            finally
            {
                // Runs after any exit with a stored response. For an addressed stop-stream or
                // stop-record reply, it waits 100 ms, then clears both the desired and the current
                // streaming state of that client.
                if (response != null && response.Address != 0
                    && (response.Command == CommunicationBase.CMD_STOPSTREAMDATA || response.Command == CommunicationBase.CMD_STOPGETRECORDDATA))
                {
                    await Task.Delay(100);

                    int index = ClientIndexFromAddress(response.Address);
                    ShallStreamingState[index] = StreamingStatus.NotStreaming;
                    ClientStreamingStatus[index] = StreamingStatus.NotStreaming;
                }
            }

            return response;
        }


        /// <summary>
        /// The token is read once, before scheduling. If it is already cancelled, Task.Run does not
        /// start DoTransaction and the returned task is cancelled. Task.Run unwraps the inner task,
        /// so the awaited value is DoTransaction's response.
        /// </summary>
        public async Task<TransactionResponse> DoTransactionWithError(string pnpDeviceId, TransactionRequest request, int responseTimeoutInMs, bool waitForCorrectResponse)
        {
            CancellationToken cancellationToken = Communication.CancelOperationTokenSource.Token;

            TransactionResponse m = await Task.Run(() =>

                DoTransaction(pnpDeviceId, request, responseTimeoutInMs, waitForCorrectResponse, cancellationToken), cancellationToken);

            return m;
        }
        
        /// <summary>
        /// Polls the port for I/O errors (such as a USB disconnect) every CheckIOErrorIntervallInMs
        /// while ShallCheckIOError stays true. It ends on cancellation via
        /// TokenSourceForCheckIOErrorTask or when the flag is cleared.
        /// </summary>
        private async Task asyncCheckIOError()
        {
            int? tid = Task.CurrentId;
            bool ownsCheckTask = false;

            try
            {
                Logger.LogInfo(string.Format("Starting CheckIOErrorTask (ID:{0}) for check for IOErrors (USB Disconnect)...", tid));

                // Claims the single running slot. A second instance returns here, and because it
                // never owned the slot, its finally block leaves the flag of the running instance
                // untouched.
                lock (AsyncCheckIOErrorTaskLock)
                {
                    if (IsCheckIOErrorTaskFinished)
                    {
                        IsCheckIOErrorTaskFinished = false;
                        ownsCheckTask = true;
                    }
                    else
                    {
                        return;
                    }
                }
                
                while (ShallCheckIOError == true)
                {
                    if (TokenSourceForCheckIOErrorTask != null)
                    {
                        TokenSourceForCheckIOErrorTask.Token.ThrowIfCancellationRequested();
                    }
                    
                    if (CheckForIOError())
                    {
                        // CheckIOErrorNotificationSent makes the notification fire once per error
                        // episode. It is re-armed only after a poll finds no error.
                        if (CheckIOErrorNotificationSent == false)
                        {
                            CheckIOErrorNotificationSent = true;
                            if (Communication.ConnectionScreenCtrl != null)
                            {
                                // Reports the master as disconnected by sending handshake info
                                // with zero values and both flags false.
                                await NotifyForNewHandshakeInfo(DeviceType.Master, Communication.MASTERID, 0.ToString(), 0.ToString(), false, false);
                            }
                            else
                            {
                                await NotifyForNewHandshakeInfo(DeviceType.Master, Communication.MASTERID, 0.ToString(), 0.ToString(), false, false);
                            }
                        }
                    }
                    else
                    {
                        CheckIOErrorNotificationSent = false;
                    }
                    
                    await Task.Delay((int)ws.Default.CheckIOErrorIntervallInMs);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal way to stop this loop, so it is logged as info. Any
                // other exception ends the loop and is logged as an exception.
                Logger.LogInfo(string.Format("Canceled CheckIOErrorTask (ID:{0}) for check for IOErrors (USB Disconnect)...", tid));
            }
            catch (Exception ex)
            {
                Logger.LogException(string.Format("Ending CheckIOErrorTask (ID:{0}) for check for IOErrors (USB Disconnect)...", tid), ex);
            }
            finally
            {
                // Releases the slot only for the owning instance, allowing a later start to run
                // the loop again.
                if (ownsCheckTask)
                {
                    IsCheckIOErrorTaskFinished = true;
                }
                Logger.LogInfo(string.Format("Ending CheckIOErrorTask (ID:{0}) for check for IOErrors...", tid));
            }
        }
        
        /// <summary>
        /// Runs ListenForAsyncCommunication with the same single-owner pattern as the I/O error
        /// loop. It has no catch, so exceptions fault the returned task after the finally block
        /// releases the slot.
        /// </summary>
        private async Task ListenAsyncCommunicationTask()
        {
            int? tid = Task.CurrentId;
            bool ownsListener = false;
            try
            {
                Logger.LogInfo(string.Format("Starting ListenAsyncCommunicationTask (ID:{0}) for listening async communication...", tid));

                lock (AsyncDefaultCommunicationLock)
                {
                    if (IsListenAsyncCommunicationThreadFinished)
                    {
                        IsListenAsyncCommunicationThreadFinished = false;
                        ownsListener = true;
                    }
                    else
                    {
                        return;
                    }
                }


                // Both events are reset only after ownership is claimed and before listening
                // starts. Anything waiting on them blocks until the listener sets them again.
                IsListenThreadStarted_Event.Reset();
                IsListenAsyncCommunicationInitializedEvent.Reset();

                bool result = await ListenForAsyncCommunication();
            }
            finally
            {
                if (ownsListener)
                {
                    IsListenAsyncCommunicationThreadFinished = true;
                }
                Logger.LogInfo(string.Format("Ending ListenAsyncCommunicationTask (ID:{0}) for listening async communication...", tid));
            }
        }
        
    }
}

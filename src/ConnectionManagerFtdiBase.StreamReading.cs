/*
 * Reads transaction packets from the shared FTDI device buffer and routes each one by
 * communication mode, and runs the polling loop that drives this reading during asynchronous
 * listening. ListenForAsyncCommunication keeps calling DirectReadStreamFromClients in AsyncListen
 * mode while ShallListeningAsyncCommunication is set, until ShallStopListeningAsyncCommunication
 * or its cancellation token ends the loop. DirectReadStreamFromClients turns the bytes into a
 * TransactionResponse and drops CRC32 failures. It then publishes events and connection state, and
 * either hands answers to AsyncTransactionHandler or, in LiveStream and RecordStream modes,
 * updates per-client alive times, streaming status and disturbance state and forwards stream
 * payloads. The listening flags shared by both methods decide whether a read is tried at all, so
 * the loop must set IsListeningForAsyncCommunication before each call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorroRix.CoreTypes;
using DorroRix.Logging;
using FtdiCommunication.Extensions;

namespace FtdiCommunication
{
    /// <summary>
    /// Abstract class ConnectionManagerFtdiBase is the base class for handling the communication
    /// with the newer FTDI based hardware for all data connections 
    /// Its related to CAN, RS232 and BL-protocol.
    /// implements IConnectionManagerFtdiBase!
    /// </summary>
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
	{
        #region Async communication

        /// <summary>
        /// Reads one transaction from the shared buffer and dispatches it according to
        /// communicationMode. Returns true when the packet was handled (AsyncListen), or the value
        /// of resultReadData for the stream modes. Returns false when nothing was read or an
        /// unexpected exception was caught. Cancellation is logged and rethrown, so the caller's
        /// loop sees it.
        /// </summary>
        protected async Task<bool> DirectReadStreamFromClients(CancellationToken cancelToken, CommunicationMode communicationMode)
        {
            // Guard: with no shared port, or when the flag for the requested mode is not set, no
            // read is tried. AsyncListen depends on IsListeningForAsyncCommunication; LiveStream
            // and RecordStream depend on IsListeningForStreamData.
            if (SharedDevicePort == null ||
                (!IsListeningForAsyncCommunication && communicationMode == CommunicationMode.AsyncListen) ||
                (!IsListeningForStreamData && (communicationMode == CommunicationMode.LiveStream || communicationMode == CommunicationMode.RecordStream)))
            {
                // Returning here skips the try block, so the finally cleanup of
                // AsyncTransactionHandler does not run for a rejected call.
                return false;
            }

            // Stays false if an exception other than cancellation is caught, so callers then see a
            // failed read.
            bool result = false;
            try
            {
                // Set only by the stream branch: true when the packet was a valid answer, a
                // dropped CRC32 failure or a dropped event during recording.
                bool resultReadData = false;
                // True when a valid client or master answer carries the communication error flag;
                // it triggers the warning after the branches.
                bool hasErrorData = false;

                // asynchronous communication?
                if (communicationMode == CommunicationMode.AsyncListen)
                {
                    // read transaction data from shared buffer
                    byte[] responseArray = ReadTransactionFromBuffer(100, ReadFromDevice, GetBufferSizeForRead, cancelToken, communicationMode);

                    // Response received and response valid?
                    if (responseArray.Length != 0)
                    {
                        // AsyncListen path: the buffer read above waits at most 100 ms, a fixed
                        // short timeout, rather than the port's configured read timeout used for
                        // streaming.
                        var transactionResponse = new TransactionResponse(responseArray);
                        if (transactionResponse != null)
                        {
                            // crc32 checksum error received?
                            if (BaseConstants.UseCRC32ForTransactions && transactionResponse.IsCRC32Error)
                            {
                                // A packet that fails the CRC32 check is only logged; it still
                                // counts as handled, and the method returns true below.
                                await Logger.LogWarnAsync($"DirectReadStreamFromClients(){communicationMode.Stringified()}: Transaction with crc32 checksum error -> transaction is handled, throw away package!");
                            }
                            else
                            {
                                // Events go to the event observers; every other response is passed
                                // to AsyncTransactionHandler, which matches it against outstanding
                                // transactions.
                                if (transactionResponse.IsEventTransaction)
                                {
                                    // put the response on observe-list to inform all listeners
                                    NotifyForEventTransaction(new TransactionEvent(responseArray));

                                    // Address 0 is treated as the master, so connection state info
                                    // is published only for events that come from a client.
                                    if (transactionResponse.Address > 0)
                                    {
                                        // Filled by the GetBufferSizeForRead delegate through ref;
                                        // the info notification is sent only when the delegate
                                        // exists and returns true.
                                        uint asyncReceiveTimeoutInMs = default(uint);

                                        if ((GetBufferSizeForRead != null) && GetBufferSizeForRead(ref asyncReceiveTimeoutInMs))
                                        {
                                            // Maps the packet address to the position used by the
                                            // per-client arrays and notifications.
                                            int clientIndex = ClientIndexFromAddress(transactionResponse.Address);

                                            NotifyForNewConnectionStateInfo(clientIndex, asyncReceiveTimeoutInMs, 
                                                transactionResponse.RSSI, transactionResponse.SOCI);
                                        }
                                    }
                                }
                                else
                                {
                                    // inform TransactionHandler about new transaction response!
                                    AsyncTransactionHandler.ResponseReceived(transactionResponse);
                                }
                            }

                            // response is handled, success result!
                            return true;
                        }
                    }

                    // could not read response!
                    return false;
                }
                else
                {
                    // read transaction data from shared buffer
                                byte[] responseArray = ReadTransactionFromBuffer(
                                (int)CurrentPortSettings.ReadAccessTimeoutInMs,
                                ReadFromDevice,
                                GetBufferSizeForRead,
                                cancelToken,
                                communicationMode);

                    // Response received and response valid?
                    if (responseArray.Length != 0)
                    {
                        // SynchronousCommunication, async Read to avoid blocking IO

                        // now the data transaction response should be located in the response data
                        var transactionResponse = new TransactionResponse(responseArray);
                        // Stream path: the buffer read uses
                        // CurrentPortSettings.ReadAccessTimeoutInMs as its timeout instead of the
                        // fixed 100 ms of AsyncListen.
                        if (transactionResponse != null)
                        {
                            // crc32 checksum error received?
                            if (BaseConstants.UseCRC32ForTransactions && transactionResponse.IsCRC32Error)
                            {
                                await Logger.LogWarnAsync($"DirectReadStreamFromClients(){communicationMode.Stringified()}: Transaction with crc32 checksum error -> transaction is handled, throw away package!");
                                // Marking the dropped packet as read keeps the caller's result
                                // true, so a single checksum failure is not reported as a failed
                                // read.
                                resultReadData = true;
                            }
                            else
                            {
                                // received event?
                                if (transactionResponse.IsEventTransaction)
                                {
                                    // record stream is running?
                                    bool throwAwayEvent = communicationMode == CommunicationMode.RecordStream;

                                    // While a record download runs, events are not forwarded to
                                    // observers; they are logged and counted as handled so the
                                    // download continues.
                                    if (throwAwayEvent)
                                    {
                                        var transactionEvent = new TransactionEvent(responseArray);

                                        var eventId = "";
                                        if (transactionEvent != null)
                                        {
                                            // The event number is used only in the log text below.
                                            eventId = transactionEvent.Event.ToString();
                                        }

                                        // Logged at warning level so that events lost during
                                        // recording can be seen in the log.
                                        await Logger.LogWarnAsync($"DirectReadStreamFromClients(): Event #{eventId} received -> transaction is handled, throw away package!");
                                        resultReadData = true;
                                    }
                                    else
                                    {
                                        // put the response on observe-list to inform all listeners
                                        NotifyForEventTransaction(new TransactionEvent(responseArray));

                                        // Same client-only rule as in AsyncListen: address 0 gets
                                        // no connection state info.
                                        if (transactionResponse.Address > 0)
                                        {
                                            uint asyncReceiveTimeoutInMs = default(uint);

                                            if ((GetBufferSizeForRead != null) && GetBufferSizeForRead(ref asyncReceiveTimeoutInMs))
                                            {
                                                int clientIndex = ClientIndexFromAddress(transactionResponse.Address);

                                                // Publishes the value filled by GetBufferSizeForRead
                                                // together with the RSSI and SOCI values carried in
                                                // the event.
                                                NotifyForNewConnectionStateInfo(
                                                    clientIndex,
                                                    asyncReceiveTimeoutInMs,
                                                    transactionResponse.RSSI,
                                                    transactionResponse.SOCI);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // only transaction answers shall be processed!
                                    resultReadData = transactionResponse.IsValid;

                                    // Invalid answers leave resultReadData false and are only
                                    // logged at debug level in the else branch below.
                                    if (resultReadData)
                                    {
                                        // ignore responses without error data received!
                                        hasErrorData = transactionResponse.IsCommunicationError;

                                        // master address ?
                                        if (transactionResponse.Address > 0)
                                        {
                                            // read socket read access succeeded, each response shall have an address, but events OR master transactions
                                            // get response from client -> set client state to ok and response time to now
                                            int clientIndex = ClientIndexFromAddress(transactionResponse.Address);

                                            // allways update last alive signal from client!
                                            if (LastAliveSignalsFromClients != null)
                                            {
                                                // The index comes from the packet address, so it is
                                                // checked against the array length before writing.
                                                // An index outside the array simply skips the alive
                                                // update.
                                                if (LastAliveSignalsFromClients.Length > clientIndex)
                                                {
                                                    // Every valid addressed answer, error or not,
                                                    // refreshes the client's last alive time.
                                                    LastAliveSignalsFromClients[clientIndex] = DateTime.Now;
                                                }
                                            }

                                            // handle error client responses
                                            if (hasErrorData && transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length > 0)
                                            {
                                                // Only a one-byte error payload is read as an error
                                                // code; longer error payloads are accepted without
                                                // any notification.
                                                if (transactionResponse.PayloadData.Length == 1)
                                                {
                                                    byte errorCode = transactionResponse.PayloadData[0];

                                                    // Only the sensor-changed code raises a disturbance,
                                                    // of type SensorNotValidated; other single-byte
                                                    // codes are ignored here.
                                                    if (errorCode == CommunicationBase.ERRORCODE_SENSORCHANGED)
                                                    {
                                                        // inform state maschine about the communication error state!
                                                        NotifyForDisturbedCommunication(clientIndex, CommunicationInterruptionType.SensorNotValidated);
                                                    }
                                                }
                                            }
                                            // handle success client responses
                                            else if (!hasErrorData && transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length > 0)
                                            {
                                                // Set when a stop command answer arrives, so the
                                                // end-of-stream handling below runs even if
                                                // LastStreamMessageFlag is not set.
                                                bool stopStreamingFlag = false;

                                                #region live and record streaming status

                                                // Both status checks run in order. A packet that
                                                // matches both, for example CMD_STARTSTREAMDATA with
                                                // RecordStreamActiveFlag set, ends as
                                                // StreamingRecordData because the second assignment
                                                // wins.
                                                if (transactionResponse.Command == CommunicationBase.CMD_STARTSTREAMDATA ||
                                                    transactionResponse.LiveStreamActiveFlag)
                                                {
                                                    // Unlike LastAliveSignalsFromClients, the index is
                                                    // not range-checked here; only the array's existence
                                                    // is.
                                                    if (ClientStreamingStatus != null)
                                                    {
                                                        ClientStreamingStatus[clientIndex] = StreamingStatus.StreamingLiveData;
                                                    }
                                                }

                                                if (transactionResponse.Command == CommunicationBase.CMD_GETRECORDDATA ||
                                                    transactionResponse.RecordStreamActiveFlag)
                                                {
                                                    if (ClientStreamingStatus != null)
                                                    {
                                                        ClientStreamingStatus[clientIndex] = StreamingStatus.StreamingRecordData;
                                                    }
                                                }

                                                #endregion

                                                #region data stream received -> notify for callbacks and event handling

                                                // Payload routing depends on the mode the caller
                                                // asked for, not on the streaming status set just
                                                // above.
                                                if (communicationMode == CommunicationMode.RecordStream)
                                                {
                                                    // handle data differently for CMD_GETRECORDDATA
                                                    if (transactionResponse.Command == CommunicationBase.CMD_GETRECORDDATA)
                                                    {
                                                        // Record packet layout: 4 bytes of first-sample
                                                        // index, then a 2-byte data size, then the data
                                                        // itself.
                                                        int mandatoryPartDataSizeInBytes = 6;

                                                        // data package with PayloadData?
                                                        if (transactionResponse.PayloadData.Length > mandatoryPartDataSizeInBytes)
                                                        {
                                                            // extract <index of first sample> from received data package
                                                            // extract <bytesize of data> from received data package
                                                            // extract <data> from received data package
                                                            uint dataIndexOfFirstSample = ConvertBytesTo<uint>(transactionResponse.PayloadData, 0);
                                                            // Example: a 20-byte payload holds the index in
                                                            // bytes 0 to 3 and the size in bytes 4 and 5. A
                                                            // declared size of 14 fits (20 - 6 = 14) and is
                                                            // copied from offset 6; a size of 15 fails the check
                                                            // below and the package is logged and dropped.
                                                            ushort dataByteSize = ConvertBytesTo<ushort>(transactionResponse.PayloadData, 0 + 4);

                                                            // declared data size must fit into the received payload
                                                            if (dataByteSize <= transactionResponse.PayloadData.Length - mandatoryPartDataSizeInBytes)
                                                            {
                                                                // Copies exactly the declared number of bytes, so
                                                                // any padding after the data part is left out.
                                                                byte[] eachStreamData = new byte[dataByteSize];
                                                                Buffer.BlockCopy(transactionResponse.PayloadData, mandatoryPartDataSizeInBytes, eachStreamData, 0, eachStreamData.Length);

                                                                // write the received record data part
                                                                await WriteExpectedRecordDataPart(clientIndex, eachStreamData, dataIndexOfFirstSample, dataByteSize);
                                                            }
                                                            else
                                                            {
                                                                // The whole package is dropped, so no part of the
                                                                // record data is written for it.
                                                                await Logger.LogWarnAsync($"DirectReadStreamFromClients(): Record data size {dataByteSize} exceeds payload length {transactionResponse.PayloadData.Length} -> throw away package!");
                                                            }
                                                        }
                                                    }
                                                    // check if the last stream transaction has received!
                                                    else
                                                    {
                                                        // In RecordStream, any answer other than a data
                                                        // package goes to AsyncTransactionHandler, so the
                                                        // pending request for that command is completed.
                                                        AsyncTransactionHandler.ResponseReceived(transactionResponse);

                                                        // stop -> indicates end of data streaming
                                                        if (transactionResponse.Command == CommunicationBase.CMD_STOPGETRECORDDATA)
                                                        {
                                                            // The stop answer is forwarded first and then ends
                                                            // the stream, the same as a packet with
                                                            // LastStreamMessageFlag.
                                                            stopStreamingFlag = true;
                                                        }
                                                    }
                                                }
                                                else if (communicationMode == CommunicationMode.LiveStream)
                                                {
                                                    // handle data differently for CMD_STARTSTREAMDATA
                                                    if (transactionResponse.Command == CommunicationBase.CMD_STARTSTREAMDATA)
                                                    {
                                                        // The live payload is passed on whole, with no
                                                        // header parsing as done for record data.
                                                        NotifyForNewLiveData(clientIndex, transactionResponse.PayloadData);

                                                        // notify for new connection state info to subscribers
                                                        uint asyncReceiveTimeoutInMs = default(uint);
                                                        // Each live data package also publishes connection
                                                        // state info, but only when GetBufferSizeForRead
                                                        // exists and returns true.
                                                        if ((GetBufferSizeForRead != null) && GetBufferSizeForRead(ref asyncReceiveTimeoutInMs))
                                                        {
                                                            NotifyForNewConnectionStateInfo(
                                                                clientIndex,
                                                                asyncReceiveTimeoutInMs,
                                                                transactionResponse.RSSI,
                                                                transactionResponse.SOCI);
                                                        }
                                                    }
                                                    // check if the last stream transaction has received!
                                                    else
                                                    {
                                                        // In LiveStream, answers other than stream data,
                                                        // including the stop answer, complete their pending
                                                        // transaction in AsyncTransactionHandler.
                                                        AsyncTransactionHandler.ResponseReceived(transactionResponse);

                                                        // stop -> indicates end of data streaming
                                                        if (transactionResponse.Command == CommunicationBase.CMD_STOPSTREAMDATA)
                                                        {
                                                            stopStreamingFlag = true;
                                                        }
                                                    }
                                                }

                                                #endregion

                                                #region end of running stream?

                                                // handle end of running stream for both streaming types (LiveStream and RecordStream
                                                if (transactionResponse.LastStreamMessageFlag || stopStreamingFlag)
                                                {
                                                    // The end notice is chosen by mode, so a stop in
                                                    // RecordStream reports the end of the record
                                                    // download and in LiveStream the end of the live
                                                    // stream.
                                                    if (communicationMode == CommunicationMode.RecordStream)
                                                    {
                                                        // inform consumer about record data download end
                                                        await NotifyForEndStreamRecordData(clientIndex, true);
                                                    }
                                                    else
                                                    {
                                                        // inform consumer about live data stream end
                                                        await NotifyForEndStreamLiveData(clientIndex, true);
                                                    }

                                                    // deactivate existing streams
                                                    StopListeningDataFromClient(clientIndex);
                                                }
                                                else
                                                {
                                                    // only if the client is connected with the online cable we can reset an existing 
                                                    // communication interruption state! Because we not want to reset the sensor disconnected state!
                                                    if (communicationMode == CommunicationMode.LiveStream && 
                                                        !transactionResponse.SensorConnectedFlag)
                                                    {
                                                        // inform state maschine about the communication error state!
                                                        NotifyForDisturbedCommunication(clientIndex, CommunicationInterruptionType.SensorDisconnected);
                                                    }
                                                    else
                                                    {
                                                        // Every other continuing packet (any record packet,
                                                        // or a live packet whose sensor is connected) clears
                                                        // the client's disturbed state.
                                                        InternalUpdateDisturbedStateInfo(clientIndex, CommunicationInterruptionType.NotDisturbed);
                                                    }

                                                    // receive next transaction if available...
                                                }

                                                #endregion
                                            }
                                        }
                                        else
                                        {
                                            // not requested from connected client!

                                            // inform LibXDevice about new error transaction response from master!
                                            if (hasErrorData && transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length > 0)
                                            {
                                                // A master error answer is forwarded only when its
                                                // payload is exactly one byte; other master answers
                                                // are only logged at debug level.
                                                if (transactionResponse.PayloadData.Length == 1)
                                                {
                                                    // inform TransactionHandler about new error response!
                                                    AsyncTransactionHandler.ResponseReceived(transactionResponse);
                                                }
                                            }
                                            else
                                            {
                                                // Master answers without error data are not passed
                                                // to AsyncTransactionHandler in stream modes.
                                                await Logger.LogDebugAsync("DirectReadStreamFromClients(): not requested transaction from master, ignored!");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Nothing is notified for an invalid answer, and the
                                        // method's result stays false.
                                        await Logger.LogDebugAsync("DirectReadStreamFromClients(): response is invalid!");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // error
                            await Logger.LogDebugAsync("DirectReadStreamFromClients(): could not read transaction data as response!");
                        }
                    }
                    else
                    {
                        // could not read response!
                        await Logger.LogDebugAsync("DirectReadStreamFromClients(): response length is zero!");

                        // inform state maschine about the transaction timeout!
                        await NotifyForDisturbedCommunication(-2, CommunicationInterruptionType.TransactionTimeout);

                        // Returning here still runs the finally block, so
                        // AsyncTransactionHandler.CleanUp can run after a timeout.
                        return false;
                    }
                }

                // send error and warning message to master!
                if (hasErrorData)
                {
                    // Logged for any answer carrying the communication error flag, after the
                    // branch-specific handling above has been done.
                    await Logger.LogWarnAsync("DirectReadStreamFromClients() Reading stream data failed! Unexpected transaction data!");
                }

                // table access successful!
                result = resultReadData;
            }
            catch (OperationCanceledException ex)
            {
                // Logged at info level and rethrown, so ListenForAsyncCommunication's cancellation
                // handler ends its loop.
                await Logger.LogInfoAsync("DirectReadStreamFromClients() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed; result keeps its value from before the
                // failure, normally false.
                await Logger.LogExceptionAsync("DirectReadStreamFromClients() failed unexpected for shared sensor device!", ex);
            }
            finally
            {
                // Equivalent to IsListeningForAsyncCommunication or IsListeningForStreamData or
                // IsListeningForData. Outstanding transactions are cleaned up after every
                // attempted read while any listening mode is on, whatever the outcome.
                if (!(!IsListeningForAsyncCommunication && !IsListeningForStreamData) || IsListeningForData)
                {
                    // reset transaction handler, handle outstanding transactions
                    AsyncTransactionHandler.CleanUp();
                }
            }

            // Reached only by the stream modes or after a swallowed exception; AsyncListen returns
            // inside the try block.
            return result;
        }

        /// <summary>
        /// async communication
        /// </summary>
        public async Task<bool> ListenForAsyncCommunication()
        {
            // With no shared port there is nothing to read from, so the loop never starts and the
            // finally signals are not raised either.
            if (SharedDevicePort == null)
            {
                // we are on master level!
                // no communication at sensor level!
                return false;
            }

            // StartingListenForAsyncCommunication is set first so other code can see that the loop
            // is being set up before any read happens.
            try
            {
                // indicate that the async read is going to start
                StartingListenForAsyncCommunication = true;

                // stop communication command set...
                ShallStopListeningAsyncCommunication = false;
                // Cleared until ShallListeningAsyncCommunication allows reading, because
                // DirectReadStreamFromClients refuses AsyncListen reads while this flag is false.
                IsListeningForAsyncCommunication = false;
                // Runs until ShallStopListeningAsyncCommunication is set or the token source is
                // cancelled; while reading is not allowed the loop only idles.
                while (!ShallStopListeningAsyncCommunication)
                {
                    // Checking the token at the top of each pass throws
                    // OperationCanceledException, which ends the loop through the cancellation
                    // handler.
                    if (ListenToAsyncCommunicationCancellationTokenSource != null)
                        ListenToAsyncCommunicationCancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // start recieving - if not already recieving
                    if (ShallListeningAsyncCommunication)
                    {
                        // Set before the read so the guard in DirectReadStreamFromClients accepts
                        // the AsyncListen call.
                        IsListeningForAsyncCommunication = true;
                        // set event to startup communication async listen loop
                        IsListenThreadStarted_Event.Set();

                        // The result is not used; a failed or empty read just leads to the next
                        // pass. Cancellation rethrown by the read leaves the loop.
                        bool result = await DirectReadStreamFromClients(ListenToAsyncCommunicationCancellationTokenSource.Token, CommunicationMode.AsyncListen);
                    }
                    else
                    {
                        // Clearing the flag while reading is off makes any AsyncListen read from
                        // elsewhere return false at once.
                        IsListeningForAsyncCommunication = false;
                    }

                    // The 1 ms delay yields between passes so the loop does not spin without
                    // pausing while idle.
                    await Task.Delay(1);
                }

            }
            catch (OperationCanceledException e)
            {
                // Cancellation is the normal way to stop the loop, so it is logged at info level
                // and reported as success.
                Logger.LogInfo("ListenForAsyncCommunication() canceled!");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("ListenForAsyncCommunication() failed unexpected for shared sensor device!", ex);
                // Other failures end the loop and are reported as false after being logged.
                return false;
            }
            finally
            {
                // Runs on every exit path: the listening flag is cleared, the finished flag is set
                // and IsListenAsyncCommunicationInitializedEvent is signalled so waiting code can
                // continue.
                IsListeningForAsyncCommunication = false;

                // log...
                IsListenAsyncCommunicationThreadFinished = true;

                // set event to signal async listen loop stopped
                IsListenAsyncCommunicationInitializedEvent.Set();
            }

            // Reached when the loop ends because ShallStopListeningAsyncCommunication was set.
            return true;
        }

        #endregion
    }
}

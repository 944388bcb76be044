/*
 * Runs request/response exchanges with a device behind an FTDI USB bridge, over either a D2XX
 * serial link or an FT4222 SPI-slave link with a GPIO ready pin. DoTransaction stores the request
 * in the shared mobjTransaction field and cancels any earlier receiver. ReadAsyncWrapper then
 * starts a receiver task that waits until the request is written and frames the reply through
 * ReadTransactionFromBuffer, or takes it from AsyncTransactionHandler when a listener owns the
 * port. The port-specific read, size, purge and write helpers report failure as false, not by
 * throwing. CommunicationIsBigEndian drives header parsing and the byte conversion helpers, and
 * the remaining members handle cancellation, resend and event raising on the UI dispatcher.
 */
using FTD2XX_NET;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TT_FTD2XX_NET;
using VisuPress;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {
        #region Public Methods

        /// <summary>
        /// Sends one request over whichever link is open (serial, SPI or both) and records the
        /// outcome on the shared transaction object; the response frame is collected by the reader
        /// started in ReadAsyncWrapper and stored in the transaction before the response is built. Errors are reported through TransactionSuccess and
        /// TransactionError, not thrown, except for a null result.
        /// </summary>
        protected internal async Task<TransactionResponse> DoTransaction(string pnpDeviceId, TransactionRequest request, int responseTimeoutInMs = 0, bool waitForCorrectResponse = false)
        {
            // All work runs inside this lambda, and its return statements only leave the lambda,
            // so the method still builds a TransactionResponse from whatever state mobjTransaction
            // holds at that point.
            await Task.Run(async () =>
            {
                Transaction trcl = new Transaction(request, responseTimeoutInMs, waitForCorrectResponse);
                // The new transaction replaces the shared field that the receiver setup, the catch
                // block and ResendWrapperAsync all read, so only one transaction is tracked at a
                // time.
                mobjTransaction = trcl ?? throw new Exception("ConnectionManagerFtdiBase.DoTransaction() failed string to create transaction object for request!");

                // The start event goes out before any validation, so subscribers see it even for
                // requests that are rejected just below.
                await Task.Run(async () => NotifyForEventTransaction(new TransactionEvent(request.Address, CommunicationBase.EVT_TRANSACTIONSTART, request.MessageId)));

                try
                {
                    // Publishing the per-request timeout before the receiver starts lets the
                    // receiver pick it up when it resolves its wait time; zero means no override.
                    iEffectiveResponseTimeout = mobjTransaction.ResponseTimeout;

                    // A throw here lands in the catch below, which replaces this error code with
                    // UNEXPECTEDERROR and sets success to false.
                    if (mobjTransaction.TransactionError != TransactionErrorCode.OK)
                        throw new Exception($"ConnectionManagerFtdiBase.DoTransaction() request is not correct to send: {(int)mobjTransaction.TransactionError}!");

                    if (SharedDevicePort == null && SharedFTDIDevice_SPI == null)
                        throw new Exception("ConnectionManagerFtdiBase.DoTransaction() define a DeviceId, to which port is open!");

                    // Any receiver from an earlier call is cancelled through the old token source
                    // first; replacing the source before this call would cancel the new receiver
                    // instead.
                    await Task.Run(async () => await onTerminateAsyncReceiver());

                    CancelTokenSource = new CancellationTokenSource();

                    // This only starts the receiver; false means no read functions are bound, not
                    // that a read failed.
                    bool success = await Task.Run(async () => await ReadAsyncWrapper(ref CancelTokenSource));

                    if (!success)
                    {
                        await Task.Run(async () => mobjTransaction.TransactionSuccess = false);
                        await Task.Run(async () => mobjTransaction.TransactionError = TransactionErrorCode.PORTIOERROR);
                        return;
                    }

                    // Success is set before writing so the failure branches below only need to
                    // flip it; the start time marks the write, not the receiver start.
                    mobjTransaction.TransactionSuccess = true;
                    mobjTransaction.TransactionStartTime = DateTime.Now;

                    if (SharedDevicePort != null && !CurrentUSBMasterInfo.IsFT4222H0_Device)
                    {
                        uint bytesWritten = 0;
                        // Purging the receive queue drops bytes left from earlier exchanges so the
                        // reader's header search starts on the reply to this request.
                        bool success1 = await Task.Run(() => Clean_Serial_InputBuffer());
                        if (!success1)
                        {
                            await Task.Run(async () => mobjTransaction.TransactionSuccess = false);
                            await Task.Run(async () => mobjTransaction.TransactionError = TransactionErrorCode.PORTIOERROR);
                            return;
                        }

                        // Only the driver status decides success here; bytesWritten is not
                        // compared with the request length.
                        bool success2 = await Task.Run(() => WriteBytesTo_Serial_OutputBuffer(mobjTransaction.GetByteArrayRequest(), ref bytesWritten));
                        if (!success2)
                        {
                            await Task.Run(async () => mobjTransaction.TransactionSuccess = false);
                            await Task.Run(async () => mobjTransaction.TransactionError = TransactionErrorCode.PORTIOERROR);
                            return;
                        }
                    }

                    // SharedFTDIDevice_SPI is an alias of SharedDevicePort, so the link is chosen by the
                    // master type, as InitSharedCommunicationInterface binds it.
                    else if (SharedFTDIDevice_SPI != null)
                    {
                        uint bytesWritten = 0;
                        // For the FT4222 slave the purge is a reset of the configured SPI
                        // transaction index.
                        bool success1 = await Task.Run(() => Clean_SPISlave_InputBuffer());
                        if (!success1)
                        {
                            await Task.Run(async () => mobjTransaction.TransactionError = TransactionErrorCode.PORTIOERROR);
                            await Task.Run(async () => mobjTransaction.TransactionSuccess = false);
                            return;
                        }
                        // This write goes through the GPIO handshake, so the GPIO device must be
                        // bound as well as the SPI device.
                        bool success2 = await Task.Run(() => WriteBytesTo_SPISlave_OutputBuffer(mobjTransaction.GetByteArrayRequest(), ref bytesWritten));
                        if (!success2)
                        {
                            await Task.Run(async () => mobjTransaction.TransactionError = TransactionErrorCode.PORTIOERROR);
                            await Task.Run(async () => mobjTransaction.TransactionSuccess = false);
                            return;
                        }
                    }

                    // Requests that expect no reply are written like any other; only the wait for
                    // the reply is skipped.
                    if (mobjTransaction.SpecialTransactionNeedsNoResponse)
                    {
                        // The receiver returns an empty frame for such a request without reading,
                        // and ResponseData is not assigned here.
                        return;
                    }

                    // The receiver reads only now that the request is out, so the purges above
                    // cannot drop the reply.
                    _requestWrittenSignal.TrySetResult(true);
                    // On timeout the receiver yields an empty array, which is stored while
                    // TransactionSuccess stays true; judging the frame is left to
                    // TransactionResponse.
                    mobjTransaction.ResponseData = await _responseReceiverTask;
                }
                catch (Exception ex)
                {
                    // Waits for a running read loop to leave and then cancels its token, so no
                    // read continues for a transaction that has ended.
                    await onTerminateAsyncReceiver();

                    // This is an exact type test, so a derived TaskCanceledException falls to the
                    // general branch and is recorded as UNEXPECTEDERROR.
                    if (ex.GetType() == typeof(OperationCanceledException))
                    {
                        await Task.Run(async () => Logger.LogDebug("ConnectionManagerFTDI.DoTransaction() operation canceled!"));
                        mobjTransaction.TransactionSuccess = true; // we case here obj already closed
                        mobjTransaction.TransactionError = TransactionErrorCode.PORTDROPADDRESS;
                    }
                    else
                    {
                        await Task.Run(async () => Logger.LogError($"ConnectionManagerFTDI.DoTransaction() unexpected error while sending request: {ex.Message}"));
                        mobjTransaction.TransactionSuccess = false;
                        mobjTransaction.TransactionError = TransactionErrorCode.UNEXPECTEDERROR;
                    }

                    return;
                }
                finally
                {
                    iEffectiveResponseTimeout = 0; // is only set for transaction!
                }
            });

            if (mobjTransaction == null)
                throw new Exception("ConnectionManagerFtdiBase.DoTransaction() failed did not receive a proper response object!");

            // The response is built from the field, so it reflects whatever the lambda last
            // recorded, including error codes set on an early return.
            return new TransactionResponse(in mobjTransaction);
        }

        #endregion

        #region -- transaction handling ------------

        /// <summary>
        /// The transaction in progress; written only by DoTransaction and read by the receiver
        /// setup, the resend wrapper and the error handling.
        /// </summary>
        private Transaction mobjTransaction = null;
        /// <summary>
        /// Per-call response timeout in milliseconds; it is non-zero only between the start of
        /// DoTransaction and its finally block, and zero tells the receiver to use its defaults.
        /// </summary>
        private int iEffectiveResponseTimeout = 0;
        /// <summary>
        /// Replaced for every transaction; onTerminateAsyncReceiver cancels whichever source is
        /// current, which stops the receiver holding its token.
        /// </summary>
        private CancellationTokenSource CancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// True only while a synchronous receiver is inside its frame-reading loop;
        /// onTerminateAsyncReceiver waits for it to clear before cancelling, and volatile keeps
        /// that cross-thread read current.
        /// </summary>
        private volatile bool mbIsCycling = false;
        /// <summary>
        /// Serializes ReadTransactionFromBuffer so two readers never interleave bytes taken from
        /// the same input buffer.
        /// </summary>
        private readonly object _readLock = new object();
        private bool m_CommunicationIsBigEndian = false;
        /// <summary>
        /// Completed by DoTransaction once the request has been written; the synchronous receiver
        /// waits on it before touching the input buffer.
        /// </summary>
        private TaskCompletionSource<bool> _requestWrittenSignal = null;
        /// <summary>
        /// Receiver of the current transaction, yielding the raw response frame; this field and the
        /// signal above are replaced on each ReadAsyncWrapper call.
        /// </summary>
        private Task<byte[]> _responseReceiverTask = null;

        /// <summary>
        /// Starts the receiver of the current transaction; false when the port has no read
        /// functions bound. While a listener runs on the port (streaming bypass or async default
        /// communication) the receiver takes the response the listener hands to
        /// AsyncTransactionHandler; otherwise it waits until the request is written and reads the
        /// response frame from the input buffer. The task started yields the frame (empty on timeout).
        /// </summary>
        private Task<bool> ReadAsyncWrapper(ref CancellationTokenSource cancelTokenSource)
        {
            // Without both read functions no receiver is started, and DoTransaction records
            // PORTIOERROR.
            if (ReadFromDevice == null || GetBufferSizeForRead == null)
                return Task.FromResult(false);

            // The transaction and token are captured now, so a later DoTransaction that replaces
            // the fields cannot redirect this receiver.
            Transaction transaction = mobjTransaction;
            CancellationToken cancelToken = cancelTokenSource.Token;
            // RunContinuationsAsynchronously keeps the receiver's continuation off the thread that
            // calls TrySetResult, so DoTransaction is not held inside the read loop it just
            // released.
            TaskCompletionSource<bool> requestWritten = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Listener mode is fixed when the receiver is created; changing these flags later does
            // not affect it.
            bool useListener = UsingStreamingBypass || UsingAsyncDefaultCommunication;
            _requestWrittenSignal = requestWritten;
            // Because the token is also passed to Task.Run, a cancel before the task is scheduled
            // leaves it cancelled without running the body.
            _responseReceiverTask = Task.Run(async () =>
            {
                // A request that expects no reply has nothing to wait for.
                if (transaction.SpecialTransactionNeedsNoResponse)
                    return new byte[0];

                // Zero means the default: the per-command table first, then the port's read timeout.
                int timeOut = iEffectiveResponseTimeout;
                if (timeOut == 0)
                {
                    // TryGetValue yields 0 when the command is absent, so the check below covers
                    // both a missing entry and an entry of zero. Example: no override, no table
                    // entry and a 2000 ms port read timeout give a 2000 ms wait.
                    CommunicationBase.TIMEOUTS.TryGetValue(transaction.Request.Command, out timeOut);
                    if (timeOut == 0)
                        timeOut = (int)CurrentPortSettings.ReadAccessTimeoutInMs;
                }

                // The listener owns the input buffer; waiting starts before the write so the
                // response cannot be signalled before the wait is armed.
                if (useListener)
                    return AsyncTransactionHandler.WaitForResponse(transaction.Request, timeOut)?.Transaction ?? new byte[0];

                // Cancellation here surfaces at DoTransaction's await as an exception, and the
                // cycling flag below is never set.
                await requestWritten.Task.WaitAsync(cancelToken);
                mbIsCycling = true;
                try
                {
                    byte[] frame;
                    TransactionResponse response;
                    // Stale answers to earlier requests (lower message id) are skipped when the
                    // transaction waits for its own response.
                    do
                    {
                        // Each pass waits up to the full timeOut again. Example: request id 7 with
                        // WaitForCorrectResponse set; a valid frame with id 5 that is not the
                        // correct response is dropped and another read follows, while a frame with
                        // id 9, or an invalid one, ends the loop and is returned as is.
                        frame = ReadTransactionFromBuffer(timeOut, ReadFromDevice, GetBufferSizeForRead, cancelToken, CommunicationMode.SyncRead);
                        response = new TransactionResponse(frame, transaction.Request, CommunicationIsBigEndian, BaseConstants.UseCRC32ForTransactions);
                    }
                    while (transaction.WaitForCorrectResponse && response.IsValid && !response.IsCorrectResponse && response.MessageId < transaction.Request.MessageId);
                    return frame;
                }
                finally
                {
                    // Cleared on every exit, cancellation included, so onTerminateAsyncReceiver
                    // does not keep waiting on it.
                    mbIsCycling = false;
                }
            }, cancelToken);
            // True reports only that the receiver started; its outcome arrives through
            // _responseReceiverTask.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Assembles one frame of header plus payload, with CRC32 bytes when enabled, by polling
        /// the given size and read functions until the frame is complete, the time runs out or a
        /// driver call fails; every outcome but success and cancellation is an empty array.
        /// </summary>
        protected internal byte[] ReadTransactionFromBuffer(int timeOut, ReadBytesFromBuffer getBytesFromBuffer, GetBufferSize getBufferSize, CancellationToken cancelToken, CommunicationMode communicationMode = CommunicationMode.SyncRead)
        {
            lock (_readLock)
            {
                bool stop = false;
                byte[] buffer = new byte[0];

                try
                {
                    cancelToken.ThrowIfCancellationRequested(); // maybe someone canceled this task during some lines above...
                    // A zero timeout means no wait at all: the buffer is not touched and an empty
                    // frame comes back.
                    if (timeOut == 0)
                        return buffer;
                    bool isTimeOut = false;
                    TimeSpan diff_time = TimeSpan.FromMilliseconds(0);
                    // The timeout covers the whole frame, measured from here, not the gap between
                    // single bytes.
                    DateTime act_time = DateTime.Now;

                    TransactionHeaderInfo tiInfo = new TransactionHeaderInfo(CommunicationIsBigEndian);
                    byte[] headerData = new byte[tiInfo.HeaderByteLength];
                    byte[] payloadData = new byte[0];
                    int bufferIndex = 0;
                    int payloadIndex = 0;
                    int tokenIndex = 0;

                    // -1 marks that the length field has not been read yet, which the byte-wise
                    // payload branch checks before storing bytes.
                    Int16 packetSize = -1;
                    Int16 crcLen = 0;

                    if (BaseConstants.UseCRC32ForTransactions)
                        crcLen = 4;

                    while (!stop)
                    {
                        cancelToken.ThrowIfCancellationRequested(); // maybe someone canceled this task during some lines above...

                        //// check timeout
                        diff_time = DateTime.Now - act_time;
                        // Example: with timeOut 500, a frame still incomplete 500 ms after entry
                        // ends the loop with isTimeOut set and an empty result.
                        if (diff_time > TimeSpan.FromMilliseconds(timeOut) && !stop)
                        {
                            // time up
                            isTimeOut = true;
                            if (communicationMode == CommunicationMode.SyncRead)
                                Logger.LogWarn("ReadTransactionFromBuffer() Timeout while waiting for response!");
                            break;
                        }

                        // check bytes left
                        UInt32 dwBytes = 0;
                        if (getBufferSize == null)
                            return new byte[0];
                        if (!getBufferSize(ref dwBytes))
                        {
                            if (communicationMode == CommunicationMode.SyncRead)
                                Logger.LogDebug("ReadTransactionFromBuffer() unexpected error while get number of available bytes from input buffer!");
                            break;
                        }
                        // The loop polls without sleeping while the input buffer is empty, so it
                        // keeps a core busy until bytes arrive or the timeout passes.
                        if (dwBytes == 0)
                            continue;

                        // read message
                        UInt32 bytesRead = 0;
                        // Header bytes are read one per driver call so the token match can react
                        // to each byte.
                        byte[] message = new byte[1];
                        if (getBytesFromBuffer == null)
                            return new byte[0];
                        bool success = getBytesFromBuffer(ref message, 1, ref bytesRead);
                        if (!success)
                        {
                            Logger.LogDebug("ReadTransactionFromBuffer() unexpected error while read from input buffer!");
                            break;
                        }
                        if (bytesRead == 0)
                            continue;

                        // build packet up
                        if (bufferIndex < tiInfo.HeaderByteLength)
                        {
                            // The byte is stored before it is checked; a rejected or skipped byte
                            // is overwritten later because bufferIndex does not advance for it.
                            headerData[bufferIndex] = message[0];

                            if (tokenIndex < tiInfo.TransactionToken.Length)
                            {
                                if (message[0].Equals(tiInfo.TransactionToken[tokenIndex]))
                                    tokenIndex++;
                                else
                                {
                                    // On a mismatch the partial header is discarded, and the
                                    // mismatching byte itself is not retried as the start of a new
                                    // token.
                                    tokenIndex = 0;
                                    bufferIndex = 0;
                                    payloadIndex = 0;
                                    headerData = new byte[tiInfo.HeaderByteLength];
                                    continue;
                                }
                            }
                            else if (tokenIndex == tiInfo.TransactionToken.Length)
                            {
                                // Once the whole token has matched, repeats of its last byte are
                                // absorbed so the header still aligns; the first different byte
                                // moves tokenIndex past the token length and ends all token
                                // checks.
                                if (message[0] == tiInfo.TransactionToken[tokenIndex - 1])
                                    continue;
                                tokenIndex++;
                            }
                        }

                        // bufferIndex is the position of the byte just stored, so this runs right
                        // after the last header byte has arrived.
                        if (bufferIndex == tiInfo.HeaderByteLength - 1)
                        {
                            // last part of header, read packetlength
                            int headerLen = headerData.Length;
                            // The length sits in the last two header bytes and is decoded with the
                            // instance byte order. Example: 0x00 0x10 read big-endian gives 16,
                            // plus 4 CRC bytes when CRC32 is on, so 20 payload bytes are expected.
                            byte[] _buffer_b = new byte[] { headerData[headerLen - 2], headerData[headerLen - 1] };
                            packetSize = ConvertBytesTo<Int16>(_buffer_b);
                            // A negative length cannot describe a frame, so reading stops with an
                            // empty result.
                            if (packetSize < 0) return new byte[0];
                            packetSize += crcLen;
                            payloadData = new byte[packetSize];

                            // Length = 0 treacted as error but we can permit it
                            if (!(bufferIndex < tiInfo.HeaderByteLength + packetSize))
                            {
                                stop = true;
                            }
                            else
                            {
                                // check bytes left
                                UInt32 dwBytesLeft = 0;
                                if (getBufferSize == null)
                                    return new byte[0];
                                if (getBufferSize(ref dwBytesLeft))
                                {
                                    // When the whole payload is already buffered it is taken in
                                    // one call; otherwise, or if that call comes back short, the
                                    // loop collects it byte by byte in the branch below.
                                    if (!(dwBytesLeft < (uint)packetSize))
                                    {
                                        // blocking call
                                        UInt32 paypacketRead = 0;
                                        if (getBytesFromBuffer == null)
                                            return new byte[0];
                                        success = getBytesFromBuffer(ref payloadData, (uint)packetSize, ref paypacketRead);
                                        if (success && packetSize == paypacketRead)
                                        {
                                            stop = true;
                                        }
                                    }
                                }
                            }
                        }
                        else if (bufferIndex > tiInfo.HeaderByteLength - 1)
                        {
                            // Bytes past the declared length are not stored, but payloadIndex
                            // still advances.
                            if (packetSize != -1 && bufferIndex < tiInfo.HeaderByteLength + packetSize)
                                payloadData[payloadIndex] = message[0];

                            payloadIndex++;

                            // The frame ends once the payload array, CRC bytes included, is full.
                            if (payloadIndex == payloadData.Length)
                                stop = true;
                        }
                        bufferIndex++;
                    }

                    if (stop)
                    {
                        // The frame is returned as raw header followed by payload and CRC, with no
                        // checking here; TransactionResponse does the parsing.
                        buffer = new byte[headerData.Length + packetSize];
                        System.Buffer.BlockCopy(headerData, 0, buffer, 0, headerData.Length);
                        if (packetSize > 0)
                            System.Buffer.BlockCopy(payloadData, 0, buffer, headerData.Length, payloadData.Length);
                    }
                    else
                        if (isTimeOut) return new byte[0];
                }
                catch (OperationCanceledException ex)
                {
                    // Cancellation is rethrown so the receiver task ends cancelled instead of
                    // yielding an empty frame.
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                return buffer;
            }
        }

        #endregion

        #region -read-write-from-port-----

        /// <summary>
        /// Reads through the D2XX driver into buffer, replacing the caller's array when it is null
        /// or shorter than bytesToRead; callers compare bytesRead with the request to see whether
        /// all bytes arrived.
        /// </summary>
        protected internal bool ReadBytesFrom_Serial_InputBuffer(ref byte[] buffer, UInt32 bytesToRead, ref UInt32 bytesRead)
        {
            if (SharedDevicePort == null)
                return false;

            if (buffer == null)
                buffer = new byte[bytesToRead];
            else if (buffer.Length < bytesToRead)
                buffer = new byte[bytesToRead];

            FTDI.FT_STATUS ftStatus = ((FTDI)SharedDevicePort).Read(buffer, bytesToRead, ref bytesRead);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Logger.LogError("ReadBytesFrom_Serial_InputBuffer() unexpected error while read from input buffer!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports the bytes waiting in the receive queue; failure returns false without a log
        /// entry, unlike the read and purge helpers.
        /// </summary>
        protected internal bool GetByteSizeOf_Serial_InputBuffer(ref UInt32 bytesToRead)
        {
            if (SharedDevicePort == null)
                return false;

            FTDI.FT_STATUS ftStatus = ((FTDI)SharedDevicePort).GetRxBytesAvailable(ref bytesToRead);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Discards the driver's receive queue; DoTransaction calls it before each serial write.
        /// </summary>
        protected internal bool Clean_Serial_InputBuffer()
        {
            if (SharedDevicePort == null)
                return false;

            FTDI.FT_STATUS ftStatus = ((FTDI)SharedDevicePort).Purge(FTDI.FT_PURGE.FT_PURGE_RX);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                Logger.LogError("Clean_Serial_InputBuffer() unexpected error while clean input buffer!");
                return false;
            }
        }

        /// <summary>
        /// Discards data still waiting to be sent, with the same result convention as the input
        /// purge.
        /// </summary>
        protected internal bool Clean_Serial_OutputBuffer()
        {
            if (SharedDevicePort == null)
                return false;

            FTDI.FT_STATUS ftStatus = ((FTDI)SharedDevicePort).Purge(FTDI.FT_PURGE.FT_PURGE_TX);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                Logger.LogError("Clean_Serial_OutputBuffer() unexpected error while clean output buffer!");
                return false;
            }
        }

        /// <summary>
        /// SPI-slave counterpart of the serial read: the count is narrowed to UInt16 for the FT4222
        /// call, and the UInt16 count it returns is widened into bytesRead.
        /// </summary>
        protected internal bool ReadBytesFrom_SPISlave_InputBuffer(ref byte[] buffer, UInt32 bytesToRead, ref UInt32 bytesRead)
        {
            if (SharedFTDIDevice_SPI == null)
                return false;

            if (buffer == null)
                buffer = new byte[bytesToRead];
            else if (buffer.Length < bytesToRead)
                buffer = new byte[bytesToRead];

            UInt16 _bytesRead = 0;
            TT_FTD2XX_NET.TT_FTDI.FT4222_STATUS ftStatus = SharedFTDIDevice_SPI.FT4222_SPISlave_Read(ref buffer, (UInt16)bytesToRead, ref _bytesRead);
            bytesRead = _bytesRead;
            if (ftStatus != TT_FTDI.FT4222_STATUS.FT4222_OK)
            {
                Logger.LogError("ReadBytesFrom_SPISlave_InputBuffer() unexpected error while read from input buffer!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Receive status of the FT4222 slave, widened from UInt16; failure returns false without a
        /// log entry.
        /// </summary>
        protected internal bool GetByteSizeOf_SPISlave_InputBuffer(ref UInt32 bytesToRead)
        {
            if (SharedFTDIDevice_SPI == null)
                return false;

            UInt16 _bytesToRead = 0;
            TT_FTD2XX_NET.TT_FTDI.FT4222_STATUS ftStatus = SharedFTDIDevice_SPI.FT4222_SPISlave_GetRxStatus(ref _bytesToRead);
            bytesToRead = _bytesToRead;
            if (ftStatus == TT_FTD2XX_NET.TT_FTDI.FT4222_STATUS.FT4222_OK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the configured SPI transaction rather than purging a queue;
        /// Clean_SPISlave_OutputBuffer makes the same call, so both cleans have the same effect.
        /// </summary>
        protected internal bool Clean_SPISlave_InputBuffer()
        {
            if (SharedFTDIDevice_SPI == null)
                return false;

            TT_FTDI.FT4222_STATUS ftStatus = SharedFTDIDevice_SPI.FT4222_SPI_ResetTransaction(CurrentFT4222Settings.SPI_TransactionIndex);
            if (ftStatus == TT_FTDI.FT4222_STATUS.FT4222_OK)
            {
                return true;
            }
            else
            {
                Logger.LogError("Clean_SPISlave_InputBuffer() unexpected error while clean input buffer!");
                return false;
            }
        }

        protected internal bool Clean_SPISlave_OutputBuffer()
        {
            if (SharedFTDIDevice_SPI == null)
                return false;

            TT_FTDI.FT4222_STATUS ftStatus = SharedFTDIDevice_SPI.FT4222_SPI_ResetTransaction(CurrentFT4222Settings.SPI_TransactionIndex);
            if (ftStatus == TT_FTDI.FT4222_STATUS.FT4222_OK)
            {
                return true;
            }
            else
            {
                Logger.LogError("Clean_SPISlave_OutputBuffer() unexpected error while clean output buffer!");
                return false;
            }
        }

        /// <summary>
        /// Writes the whole array in one driver call; only the returned status decides the result,
        /// and bytesWritten carries the count the driver reports.
        /// </summary>
        protected internal bool WriteBytesTo_Serial_OutputBuffer(byte[] buffer, ref UInt32 bytesWritten)
        {
            if (SharedDevicePort == null)
                return false;

            int length = buffer.Length;
            FTDI.FT_STATUS ftStatus = ((FTDI)SharedDevicePort).Write(buffer, (int)length, ref bytesWritten);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Logger.LogError("WriteBytesTo_Serial_OutputBuffer() unexpected error while write to input buffer!");
                return false;
            }
            return true;
        }

        protected internal bool GetByteSizeOf_Serial_OutputBuffer(ref UInt32 bytesToWrite)
        {
            if (SharedDevicePort == null)
                return false;

            FTDI.FT_STATUS ftStatus = ((FTDI)SharedDevicePort).GetTxBytesWaiting(ref bytesToWrite);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps the write in a GPIO handshake: the write pin is driven low if it reads high, the
        /// data goes into the slave buffer, then the pin is set high as the ready signal. A failure
        /// at any step returns false and leaves the pin as it was at that point.
        /// </summary>
        protected internal bool WriteBytesTo_SPISlave_OutputBuffer(byte[] buffer, ref UInt32 bytesWritten)
        {
            if (SharedFTDIDevice_GPIO == null)
                return false;

            if (SharedFTDIDevice_SPI == null)
                return false;

            bool needReset = false;
            TT_FTDI.FT4222_STATUS ftStatus = SharedFTDIDevice_GPIO.FT4222_GPIO_Read(CurrentFT4222Settings.GPIO_PortForWrite, ref needReset);
            if (ftStatus != TT_FTDI.FT4222_STATUS.FT4222_OK)
            {
                Logger.LogError("FT4222_GPIO_Write() unexpected error while reset GPIO pin!");
                return false;
            }

            // Driving the pin low first means the set after the write always produces a rising
            // edge, even if the previous write left it high.
            if (needReset)
            {
                // Reset IO Pin
                ftStatus = SharedFTDIDevice_GPIO.FT4222_GPIO_Write(CurrentFT4222Settings.GPIO_PortForWrite, false);
                if (ftStatus != TT_FTDI.FT4222_STATUS.FT4222_OK)
                {
                    Logger.LogError("FT4222_GPIO_Write() unexpected error while reset GPIO pin!");
                    return false;
                }
            }

            // Write to buffer
            int length = buffer.Length;
            UInt16 _bytesWritten = 0;
            ftStatus = SharedFTDIDevice_SPI.FT4222_SPISlave_Write(buffer, ref _bytesWritten);
            bytesWritten = _bytesWritten;
            if (ftStatus != TT_FTDI.FT4222_STATUS.FT4222_OK)
            {
                Logger.LogError("WriteBytesTo_SPISlave_OutputBuffer() unexpected error while write to input buffer!");
                return false;
            }

            // Send ready
            ftStatus = SharedFTDIDevice_GPIO.FT4222_GPIO_Write(CurrentFT4222Settings.GPIO_PortForWrite, true);
            if (ftStatus != TT_FTDI.FT4222_STATUS.FT4222_OK)
            {
                Logger.LogError("FT4222_GPIO_Write() unexpected error while set GPIO pin!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the D2XX GetTxBytesWaiting through the FTDI base type instead of an FT4222 call, so
        /// the SPI device object must also be usable as that type.
        /// </summary>
        protected internal bool GetByteSizeOf_SPISlave_OutputBuffer(ref UInt32 bytesToWrite)
        {
            if (SharedFTDIDevice_SPI == null)
                return false;

            FTDI.FT_STATUS ftStatus = ((FTDI)(SharedFTDIDevice_SPI as TT_FTDI)).GetTxBytesWaiting(ref bytesToWrite);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region nice -to-have ------------

        /// <summary>
        /// Drives frame header decoding, TransactionResponse parsing and every conversion helper
        /// below; being virtual, a derived manager can override where the byte order comes from.
        /// </summary>
        public virtual bool CommunicationIsBigEndian {
            get 
            {
                return m_CommunicationIsBigEndian;
            }
            set
            {
                m_CommunicationIsBigEndian = value;
            }
        }

        public virtual Endianess CommunicationEndianess {
            get
            {
                if (CommunicationIsBigEndian)
                {
                    return Endianess.BigEndian;
                }
                else
                {
                    return Endianess.LittleEndian;
                }
            }
        }

        /// <summary>
        /// Each of these helpers forwards to TransferData with the instance byte order, except
        /// SearchBytes, which compares raw bytes.
        /// </summary>
        protected T ConvertBytesTo<T>(byte[] bytesInput, int startAtByteIndex = 0)
        {
            return TransferData.ConvertBytesTo<T>(bytesInput, startAtByteIndex, CommunicationIsBigEndian);
        }


        protected byte[] ConvertToBytesFrom<T>(T valueInput)
        {
            return TransferData.ConvertToBytesFrom<T>(valueInput, CommunicationIsBigEndian);
        }

        protected byte[] StringToByteArray(string strInput)
        {
            return TransferData.StringToByteArray(strInput, CommunicationIsBigEndian);
        }

        protected string ByteArrayToString(byte[] bytesInput, bool nullTerminated = false)
        {
            return TransferData.ByteArrayToString(bytesInput, nullTerminated, CommunicationIsBigEndian);
        }

        protected string ByteArrayToHexString(byte[] bytesInput)
        {
            return TransferData.ByteArrayToHexString(bytesInput, CommunicationIsBigEndian);
        }

        protected byte[] HexStringToByteArray(string hex)
        {
            return TransferData.HexStringToByteArray(hex, CommunicationIsBigEndian);
        }

        protected int SearchBytes(byte[] haystack, byte[] needle)
        {
            return TransferData.SearchBytes(haystack, needle);
        }

        protected byte[] GetUnixTimeStampBytes(DateTime input)
        {
            return TransferData.GetUnixTimeStampBytes(input, CommunicationIsBigEndian);
        }

        protected DateTime? GetTimestampFromBytes(byte[] input)
        {
            return TransferData.GetTimestampFromBytes(input, CommunicationIsBigEndian);
        }

        #endregion
    }

    public abstract partial class ConnectionManagerFtdiBase
    {
        #region --async-wrappers-------------

        private async Task ResendWrapperAsync()
        {
            // Re-sends the current request with its timeout and response flag; DoTransaction
            // builds a fresh transaction from it and the returned response is discarded, so the
            // outcome shows only in mobjTransaction.
            await Task.Run(async () => await DoTransaction(this.CurrentUSBMasterInfo.PnPDeviceId, mobjTransaction.Request, mobjTransaction.ResponseTimeout, mobjTransaction.WaitForCorrectResponse));
        }

        private async Task onInitAsyncReceiver()
        {
            // Does nothing when no serial port is bound.
            await Task.Run(() => SharedDevicePort?.DiscardInBuffer()); // so we don't mess around with remaining data
        }

        private async Task onTerminateAsyncReceiver()
        {
            // Waits until no synchronous read loop is running, then cancels the current token
            // source, which also ends a receiver still waiting for the written signal.
            await Task.Run(async () =>
            {
                try
                {

                    // Spins until the receiver clears mbIsCycling, which can take as long as that
                    // receiver's read timeout.
                    while (this.mbIsCycling)
                        Task.Delay(1);

                    CancelTokenSource.Cancel();
                }
                catch (Exception ex)
                {
                    // A TaskCanceledException is logged at debug level; any other exception is
                    // logged as an error and not rethrown.
                    if (!(ex.GetType() == typeof(TaskCanceledException)))
                    {
                        await Logger.LogErrorAsync("ConnectionManagerFTDI.DoTransaction() unexpected error while cancel async reader");
                    }
                    else
                        await Logger.LogDebugAsync("ConnectionManagerFTDI.DoTransaction() close async reader task!");

                }
            }).ConfigureAwait(false);
        }

        #endregion

        #region --events-handlers------------

        /// <summary>
        /// Raises PropertyChanged on the WPF dispatcher so bound UI sees it on its own thread;
        /// without a running Application nothing is raised, and as async void it gives the caller
        /// no task to observe.
        /// </summary>
        private async void OnPropertyChanged(string propertyName)
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
                await Application.Current.Dispatcher.InvokeAsync(() => { this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }, DispatcherPriority.Normal);
        }

        private async Task OnTransactionDone(TransactionEvent evtTransaction)
        {
            // Subscribers are called on the app dispatcher, and the hardware log step below runs
            // only after that call returns.
            await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(async () =>
            {
                if (IsNotifyEventTransactionSubscribed)
                    await OnNotifyEventTransaction?.Invoke(this, evtTransaction);
            }, DispatcherPriority.Normal);

            if (evtTransaction.Event == CommunicationBase.EVT_HARDWARELOGMSG)
            {
                string stringResult = "from Addr: " + evtTransaction.Address.ToString() + " Msg: ";
                // This decoding uses the global BaseConstants byte order, not this instance's
                // CommunicationIsBigEndian, and treats the payload as null-terminated text.
                stringResult += VisuPress.DataTransfer.TransferData.ByteArrayToString(evtTransaction.PayloadData, true, VisuPress.CoreTypes.BaseConstants.CommunicationIsBigEndian);
                await VisuPress.Logging.Logger.LogHardwareAsync(stringResult);
            }
        }

        #endregion
    }
}

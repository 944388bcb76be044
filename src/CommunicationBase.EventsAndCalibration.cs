/*
 * Sends single request-and-reply device commands over ConnectionManager: reading and writing the
 * SD log flag, subscribing to and unsubscribing from device events, reading events, polling
 * calibration data and starting the calibration stream. Each method checks the shared cancellation
 * token source, builds a TransactionRequest from the device address, a command constant, the
 * shared MessageId and an optional payload, and awaits ConnectionManager.DoTransaction. Multi-byte
 * values go out and come back in the byte order given by CommunicationIsBigEndian. Most methods
 * then test the reply in one fixed order: null or invalid, communication error, unexpected
 * response, and finally payload length, which picks the result. Cancellation is logged and
 * rethrown, while any other exception is logged and turned into the method's failure value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary>
    /// base class for communication
    /// </summary>
    public abstract partial class CommunicationBase
    {

        /// <summary>
        /// set or clear the sd log(drive) flag
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="devAddr"></param>
        /// <param name="enabledState">flag whether to set or clear the sd log flag</param>
        /// <returns>true = succeeded; false = failed</returns>
        public async Task<bool> SetSDLogFlag(string pnpDeviceId, ushort devAddr, bool enabledState)
        {
            // Stays false on every path that reaches the end: a null or invalid response, a
            // payload that is not the single zero byte, or a swallowed exception.
            bool retval = false;
            try
            {
                // A null token source skips the check. A cancelled one throws here, before
                // anything is sent, and the catch below logs it and rethrows it to the caller.
                this.CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();
                // Clearing the flag sends two zero bytes. Setting it replaces them with the value
                // 1 encoded as an unsigned 16-bit number in the link's byte order, so the payload
                // is two bytes either way.
                byte[] arrPayload = new byte[2];
                if (enabledState)
                {
                    arrPayload = VisuPress.DataTransfer.TransferData.ConvertToBytesFrom((ushort)1, this.CommunicationIsBigEndian);
                }
                TransactionResponse transactionResponse = await this.ConnectionManager.DoTransaction(
                        pnpDeviceId,
                        new TransactionRequest(devAddr, CommunicationBase.CMD_SETSDLOGFLAG, this.MessageId, arrPayload)
                    );
                // A null or invalid response skips every check inside and ends as false without
                // logging the warning.
                if ((transactionResponse != null) && (transactionResponse.IsValid))
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("SetSDLogFlag() result is communication error!");
                        return false;
                    }
                    if (!transactionResponse.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("SetSDLogFlag() result is unexepected response!");
                        return false;
                    }
                    // Success needs exactly one payload byte, and that byte must be 0. Any other
                    // byte value, any other length or a null payload falls through to the warning
                    // and false.
                    if (transactionResponse.PayloadData?.Length == 1)
                    {
                        if (transactionResponse.PayloadData[0] == 0)
                        {
                            VisuPress.Logging.Logger.LogInfo("SetSDLogFlag() succeeded!");
                            return true;
                        }
                    }
                    VisuPress.Logging.Logger.LogWarn("SetSDLogFlag() failed!");
                }
            }
            catch (OperationCanceledException)
            {
                VisuPress.Logging.Logger.LogInfo("SetSDLogFlag() canceled!");
                // Cancellation is rethrown rather than mapped to false, so the caller sees an
                // aborted call differently from a refused one.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including one raised inside DoTransaction, is swallowed and
                // the method returns false.
                VisuPress.Logging.Logger.LogException("SetSDLogFlag() throws unexpected exception!", ex);
            }
            return retval;
        }

        /// <summary>
        /// get sd log flag
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="devAddr"></param>
        /// <returns>flag value; negative values are errors</returns>
        public async Task<short> GetSDLogFlag(string pnpDeviceId, ushort devAddr)
        {
            // -3 is the fallback result for a null or invalid response, a payload length other
            // than 1 or 2, or a swallowed exception. The checks below return -1 for a
            // communication error and -2 for an unexpected response.
            short retval = -3;
            try
            {
                this.CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();
                // No payload is sent; the address and command alone select the query.
                TransactionResponse transactionResponse = await this.ConnectionManager.DoTransaction(
                        pnpDeviceId,
                        new TransactionRequest(devAddr, CommunicationBase.CMD_GETSDLOGFLAG, this.MessageId)
                    );
                if ((transactionResponse != null) && (transactionResponse.IsValid))
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetSDLogFlag() result is communication error!");
                        return -1;
                    }
                    if (!transactionResponse.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetSDLogFlag() result is unexepected response!");
                        return -2;
                    }
                    // PayloadData is read here without a null check. A null payload therefore
                    // throws, the general catch logs it, and the method returns -3.
                    if (transactionResponse.PayloadData.Length == 1)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetSDLogFlag() result is error code! " + transactionResponse.PayloadData.ToString());
                        // A one-byte payload is a device error code, returned negated: a byte of 4
                        // gives -4.
                        retval = (short)(VisuPress.DataTransfer.TransferData.ConvertBytesTo<byte>(transactionResponse.PayloadData, 0, this.CommunicationIsBigEndian) * -1);
                        return retval;
                    }
                    if (transactionResponse.PayloadData.Length == 2)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetSDLogFlag() succeeded!");
                        // A two-byte payload is the flag itself. It is decoded as an unsigned
                        // 16-bit value in the link's byte order and cast to short, so bytes that
                        // encode 1 return 1.
                        return (short)VisuPress.DataTransfer.TransferData.ConvertBytesTo<ushort>(transactionResponse.PayloadData, 0, this.CommunicationIsBigEndian);
                    }
                }
                // Reached for a null or invalid response or any other payload length, with retval
                // still at -3.
                VisuPress.Logging.Logger.LogWarn("GetDeviceProperty() failed!");
            }
            catch (OperationCanceledException)
            {
                VisuPress.Logging.Logger.LogInfo("GetDeviceProperty() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("GetDeviceProperty() throws unexpected exception!", ex);
            }
            return retval;
        }

        /// <summary>
        /// subscribe for events of the device via FTDI communication
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="devAddr"></param>
        /// <param name="arrEventsToSubscribe"></param>
        /// <returns>array of successfully subscribed events</returns>
        public async Task<UInt16[]?> SubscribeEvent(string pnpDeviceId, UInt16 devAddr, UInt16[]? arrEventsToSubscribe)
        {
            try
            {
                this.CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();
                // A null id array is rejected before any traffic. An empty array is still sent, as
                // an empty payload.
                if (arrEventsToSubscribe == null)
                {
                    VisuPress.Logging.Logger.LogError("SubscribeEvent() array of event ids to subscribe is null!");
                    return null;
                }
                // The buffer holds two bytes per id. Each converted id is copied at a running
                // offset, so the ids keep their input order: ids 7 and 9 fill bytes 0-1 and 2-3.
                byte[] arrPayload = new byte[arrEventsToSubscribe.Length * 2];
                int offsetDestination = 0;
                foreach (UInt16 eventToSubscribe in arrEventsToSubscribe)
                {
                    byte[] arrEventToSubscribe = this.ConvertToBytesFrom(eventToSubscribe);
                    Buffer.BlockCopy(arrEventToSubscribe, 0, arrPayload, offsetDestination, arrEventToSubscribe.Length);
                    offsetDestination += arrEventToSubscribe.Length;
                }
                TransactionResponse transactionResponse = await this.ConnectionManager.DoTransaction(
                        pnpDeviceId,
                        new TransactionRequest(devAddr, CommunicationBase.CMD_SUBSCRIBEEVENTS, this.MessageId, arrPayload)
                    );
                // The result is null on failure. A valid reply with no payload bytes instead gives
                // an empty array, so callers can tell the two cases apart.
                if ((transactionResponse != null) && (transactionResponse.IsValid))
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("SubscribeEvent() result is communication error!");
                        return null;
                    }
                    if (!transactionResponse.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("SubscribeEvent() result is unexepected response!");
                        return null;
                    }
                    if (transactionResponse.PayloadData?.Length == 0)
                    {
                        return Array.Empty<UInt16>();
                    }
                    // A single byte is a device error code; it is logged and the call yields null.
                    if (transactionResponse.PayloadData?.Length == 1)
                    {
                        VisuPress.Logging.Logger.LogWarn("SubscribeEvent() result is errorcode: " + transactionResponse.PayloadData.ToString() + " !");
                        return null;
                    }
                    // Only an even length of at least two is decoded. An odd length such as 3
                    // skips this block and ends as null after the warning; a 6-byte payload gives
                    // 3 ids read from offsets 0, 2 and 4. The ids are taken from the reply as they
                    // arrive and are not compared with the requested ones.
                    if (transactionResponse.PayloadData?.Length >= 2 && transactionResponse.PayloadData?.Length % 2 == 0)
                    {
                        int iNumberOfEvents = transactionResponse.PayloadData.Length / 2;
                        UInt16[] arrSuccessSubscribedEvents = new UInt16[iNumberOfEvents];
                        // Each id is read in the link's byte order, matching the outgoing ids,
                        // which go through ConvertToBytesFrom.
                        for (int i = 0; i < iNumberOfEvents; i++)
                        {
                            arrSuccessSubscribedEvents[i] = VisuPress.DataTransfer.TransferData.ConvertBytesTo<UInt16>(transactionResponse.PayloadData, i * 2, this.CommunicationIsBigEndian);
                        }
                        return arrSuccessSubscribedEvents;
                    }
                    VisuPress.Logging.Logger.LogWarn("SubscribeEvent() failed!");
                }
            }
            catch (OperationCanceledException)
            {
                VisuPress.Logging.Logger.LogInfo("SubscribeEvent() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("SubscribeEvent() throws unexpected exception!", ex);
            }
            // Reached after the warning, after a null or invalid response, or after a swallowed
            // exception.
            return null;
        }

        /// <summary>
        /// unsubscribe for events of the device via FTDI communication
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="devAddr"></param>
        /// <param name="arrEventsToUnsubscribe"></param>
        /// <returns>array of successfully unsubscribed events</returns>
        public async Task<UInt16[]?> UnsubscribeEvents(string pnpDeviceId, UInt16 devAddr, UInt16[]? arrEventsToUnsubscribe)
        {
            try
            {
                this.CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();
                // A null array is rejected before anything is sent. An empty array goes out as an
                // empty payload.
                if (arrEventsToUnsubscribe == null)
                {
                    VisuPress.Logging.Logger.LogError("UnsubscribeEvents() array of event ids to unsubscribe is null!");
                    return null;
                }
                // Builds the same layout as SubscribeEvent: two bytes per id, in input order, at a
                // running offset.
                byte[] arrPayload = new byte[arrEventsToUnsubscribe.Length * 2];
                int offsetDestination = 0;
                foreach (UInt16 eventToSubscribe in arrEventsToUnsubscribe)
                {
                    byte[] arrEventToUnsubscribe = this.ConvertToBytesFrom(eventToSubscribe);
                    Buffer.BlockCopy(arrEventToUnsubscribe, 0, arrPayload, offsetDestination, arrEventToUnsubscribe.Length);
                    offsetDestination += arrEventToUnsubscribe.Length;
                }
                TransactionResponse transactionResponse = await this.ConnectionManager.DoTransaction(
                        pnpDeviceId,
                        new TransactionRequest(devAddr, CommunicationBase.CMD_UNSUBSCRIBEEVENTS, this.MessageId, arrPayload)
                    );
                // The reply is handled exactly as in SubscribeEvent. Null means failure, while an
                // empty array means a valid reply with no payload bytes.
                if ((transactionResponse != null) && (transactionResponse.IsValid))
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("UnsubscribeEvents() result is communication error!");
                        return null;
                    }
                    if (!transactionResponse.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("UnsubscribeEvents() result is unexepected response!");
                        return null;
                    }
                    if (transactionResponse.PayloadData?.Length == 0)
                    {
                        return Array.Empty<UInt16>();
                    }
                    // A single byte is an error code, and the call yields null.
                    if (transactionResponse.PayloadData?.Length == 1)
                    {
                        VisuPress.Logging.Logger.LogWarn("UnsubscribeEvents() result is errorcode: " + transactionResponse.PayloadData.ToString() + " !");
                        return null;
                    }
                    // Even lengths of two or more are split into 16-bit ids: 4 bytes give 2 ids at
                    // offsets 0 and 2. Odd lengths fall through to the warning and null.
                    if (transactionResponse.PayloadData?.Length >= 2 && transactionResponse.PayloadData?.Length % 2 == 0)
                    {
                        int iNumberOfEvents = transactionResponse.PayloadData.Length / 2;
                        UInt16[] arrSuccessUnsubscribedEvents = new UInt16[iNumberOfEvents];
                        // Like SubscribeEvent, this reads each id in the link's byte order.
                        for (int i = 0; i < iNumberOfEvents; i++)
                        {
                            arrSuccessUnsubscribedEvents[i] = VisuPress.DataTransfer.TransferData.ConvertBytesTo<UInt16>(transactionResponse.PayloadData, i * 2, this.CommunicationIsBigEndian);
                        }
                        return arrSuccessUnsubscribedEvents;
                    }
                    VisuPress.Logging.Logger.LogWarn("UnsubscribeEvents() failed!");
                }
            }
            catch (OperationCanceledException)
            {
                VisuPress.Logging.Logger.LogInfo("UnsubscribeEvents() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("UnsubscribeEvents() throws unexpected exception!", ex);
            }
            // Failure value for the warning path, a null or invalid response, and swallowed
            // exceptions.
            return null;
        }

        /// <summary>
        /// request events of the device via FTDI communication
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="devAddr"></param>
        /// <param name="requestedEvents"></param>
        /// <returns></returns>
        public async Task<UInt16[]?> GetEvents(string pnpDeviceId, UInt16 devAddr, EGetEventsFilter requestedEvents)
        {
            try
            {
                this.CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();
                // The filter value is cast to UInt16 and sent as the only two payload bytes.
                byte[] arrPayload = this.ConvertToBytesFrom((UInt16)requestedEvents);
                TransactionResponse transactionResponse = await this.ConnectionManager.DoTransaction(
                        pnpDeviceId,
                        new TransactionRequest(devAddr, CommunicationBase.CMD_GETEVENS, this.MessageId, arrPayload)
                    );
                if ((transactionResponse != null) && (transactionResponse.IsValid))
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetEvents() result is communication error!");
                        return null;
                    }
                    if (!transactionResponse.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("GetEvents() result is unexepected response!");
                        return null;
                    }
                    // A valid reply with no payload bytes yields an empty array, which is distinct
                    // from the null returned on failure.
                    if (transactionResponse.PayloadData?.Length == 0)
                    {
                        return Array.Empty<UInt16>();
                    }
                    // A single byte is an error code, and the call yields null.
                    if (transactionResponse.PayloadData?.Length == 1)
                    {
                        VisuPress.Logging.Logger.LogWarn("GetEvents() result is errorcode: " + transactionResponse.PayloadData.ToString() + " !");
                        return null;
                    }
                    // Even lengths of two or more become 16-bit values in the link's byte order: 8
                    // bytes give 4 values. Odd lengths end as null after the warning.
                    if (transactionResponse.PayloadData?.Length >= 2 && transactionResponse.PayloadData?.Length % 2 == 0)
                    {
                        int iNumberOfValues = transactionResponse.PayloadData.Length / 2;
                        UInt16[] arrSuccessRecievedEvents = new UInt16[iNumberOfValues];
                        // The ids are decoded in the link's byte order, the same as the
                        // subscribe replies.
                        for (int i = 0; i < iNumberOfValues; i++)
                        {
                            arrSuccessRecievedEvents[i] = VisuPress.DataTransfer.TransferData.ConvertBytesTo<UInt16>(transactionResponse.PayloadData, i * 2, this.CommunicationIsBigEndian);
                        }
                        return arrSuccessRecievedEvents;
                    }
                    VisuPress.Logging.Logger.LogWarn("GetEvents() failed!");
                }
            }
            catch (OperationCanceledException)
            {
                VisuPress.Logging.Logger.LogInfo("GetEvents() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("GetEvents() throws unexpected exception!", ex);
            }
            // Failure value for the warning path, a null or invalid response, and swallowed
            // exceptions.
            return null;
        }

        /// <summary>
        /// polls data for calibration
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="devAddr"></param>
        public async Task<KeyValuePair<byte[], Int16>?> PollDataCalibration(string pnpDeviceId, ushort devAddr)
        {
            // The result has three forms: null for failure, a default pair for a one-byte error
            // reply, and otherwise the data bytes paired with a trailing Int16.
            try
            {
                this.CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();
                // No payload is sent; the address and command alone select the poll.
                TransactionResponse transactionResponse = await this.ConnectionManager.DoTransaction(
                        pnpDeviceId,
                        new TransactionRequest(devAddr, CommunicationBase.CMD_POLLDATACALIBRATION, this.MessageId)
                    );
                if ((transactionResponse != null) && (transactionResponse.IsValid))
                {
                    if (transactionResponse.IsCommunicationError)
                    {
                        VisuPress.Logging.Logger.LogInfo("PollDataCalibration() result is communication error!");
                        return null;
                    }
                    if (!transactionResponse.IsCorrectResponse)
                    {
                        VisuPress.Logging.Logger.LogInfo("PollDataCalibration() result is unexepected response!");
                        return null;
                    }
                    // A one-byte reply returns default(KeyValuePair), whose Key is null and Value
                    // is 0. This is not null, so a non-null result can still carry a null key.
                    if (transactionResponse.PayloadData?.Length == 1)
                    {
                        VisuPress.Logging.Logger.LogInfo("PollDataCalibration() failed!");
                        return new KeyValuePair<byte[], Int16>();
                    }
                    // Lengths 0 and 2 and a null payload skip this block and reach the warning and
                    // null. Only lengths above 2 carry data.
                    if (transactionResponse.PayloadData?.Length > 2)
                    {
                        Int16 sizeErrorCode = -1;
                        byte[]? arrPayload = null;
                        // This inner catch still returns a pair. If decoding throws after the
                        // array is allocated, the key is that zero-filled array and the value
                        // stays -1.
                        try
                        {
                            // The last two bytes hold the Int16 and everything before them is
                            // data: a 10-byte payload gives 8 data bytes from offsets 0-7 and the
                            // Int16 from offsets 8-9.
                            int offSetErrorCode = transactionResponse.PayloadData.Length - 2;
                            arrPayload = new byte[offSetErrorCode];
                            sizeErrorCode = VisuPress.DataTransfer.TransferData.ConvertBytesTo<Int16>(transactionResponse.PayloadData, offSetErrorCode, this.CommunicationIsBigEndian);
                            Buffer.BlockCopy(transactionResponse.PayloadData, 0, arrPayload, 0, arrPayload.Length);
                            VisuPress.Logging.Logger.LogInfo("PollDataCalibration() succeeded!");
                        }
                        catch (Exception ex)
                        {
                            VisuPress.Logging.Logger.LogException("PollDataCalibration() throws unexpected exception!", ex);
                        }
                        return new KeyValuePair<byte[], Int16>(arrPayload!, sizeErrorCode);
                    }
                }
                // Reached for a null or invalid response and for payload lengths not handled
                // above.
                VisuPress.Logging.Logger.LogWarn("PollDataCalibration() failed!");
            }
            catch (OperationCanceledException)
            {
                VisuPress.Logging.Logger.LogInfo("PollDataCalibration() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("PollDataCalibration() throws unexpected exception!", ex);
            }
            return null;
        }

        /// <summary>
        /// starts streaming data for calibration
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="devAddr"></param>
        /// <returns></returns>
        public async Task<bool> StartStreamDataCalibration(string pnpDeviceId, ushort devAddr)
        {
            try
            {
                this.CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();
                // Device addresses are treated as one-based here, so address 1 uses slot 0 of
                // SignalEvents_StreamStarted.
                int index = devAddr - 1;
                // The slot's started signal is reset before the request is sent. Resetting first
                // means any set that happens after the request stays visible to anyone waiting on
                // it.
                this.SignalEvents_StreamStarted[index].Reset();
                TransactionRequest transactionRequest = new TransactionRequest(devAddr, CommunicationBase.CMD_STARTSTREAMDATACALIBRATION, this.MessageId);
                // Unlike the other methods, this call passes -1 as a third argument to
                // DoTransaction.
                TransactionResponse? transactionResponse = await this.ConnectionManager.DoTransaction(pnpDeviceId, transactionRequest, -1);
                // Any non-null response counts as success. IsValid, the error flags and the
                // payload are not checked.
                if (transactionResponse != null)
                {
                    return true;
                }
                VisuPress.Logging.Logger.LogWarn("StartStreamDataCalibration() failed!");
            }
            catch (OperationCanceledException)
            {
                VisuPress.Logging.Logger.LogInfo("StartStreamDataCalibration() canceled!");
                throw;
            }
            catch (Exception ex)
            {
                VisuPress.Logging.Logger.LogException("StartStreamDataCalibration() throws unexpected exception!", ex);
            }
            // False after a null response or a swallowed exception.
            return false;
        }
    }
}

/*
 * Sends single commands to a device through ConnectionManager.DoTransaction: read and set the gain
 * mode, start and stop streaming, start and stop recording to flash storage, read record info, and
 * poll data. Each method checks CancelOperationTokenSource before sending, builds a
 * TransactionRequest with the device address, a command constant and this.MessageId, then turns
 * the TransactionResponse into a plain result. The responses are read in a fixed order: null or
 * invalid, then communication error, then wrong response, then payload. Cancellation is logged and
 * rethrown, while any other exception is logged and becomes the method's failure value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region Commands
		/// <summary>
		/// Returns the device's gain mode, or GainMode.Unknown when the response is missing,
		/// invalid, flagged as an error, or its payload is not exactly two bytes.
		/// </summary>
		public async Task<GainMode> GetGainMode(string pnpDeviceId, ushort clientAdress)
		{
			GainMode retVal = GainMode.Unknown;

			try
			{
				// Cancellation is checked only here, before the request is sent; a cancel that
				// arrives while DoTransaction is awaited is not checked again in this method.
				if (this.CancelOperationTokenSource != null)
				{
					this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				}

				// The request carries no payload, because the command alone asks the device for
				// its current mode.
				TransactionResponse result = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(clientAdress, CMD_GETGAINMODE, this.MessageId, null, false, true), 0);

			    // The flags are read only for a valid response, so a null or invalid response
			    // skips this block and falls through to the warning below.
			    if (result != null && result.IsValid)
			    {
			        if (result.IsCommunicationError)
			        {
			            Logger.LogInfo("GetGainMode() result is communication error!");

			            return retVal;
			        }
			        else if (!result.IsCorrectResponse)
			        {
			            Logger.LogInfo("GetGainMode() result is unexepected response!");

			            return retVal;
			        }
			        else if ((result.PayloadData != null) && (result.PayloadData.Length == 2))
			        {
			            // The two payload bytes are read as one short and cast to GainMode; C#
			            // allows that cast even when the number matches no named member, so such a
			            // value passes through unchanged.
			            short gainMode = this.ConvertBytesTo<short>(result.PayloadData);

			            Logger.LogInfo("GetScanCycle() succeeded!");

			            retVal = (GainMode)gainMode;

			            return retVal;
			        }
			    }

			    Logger.LogWarn("GetGainMode() failed!");

			    result = null;
			}
			catch (OperationCanceledException)
			{
				// Cancellation is rethrown after logging, so callers see it as an exception rather
				// than as GainMode.Unknown.
				Logger.LogInfo("GetGainMode() canceled!");

				throw;
			}
			catch (Exception throwsAnException)
			{
				// Every other exception is logged and swallowed, leaving retVal at
				// GainMode.Unknown.
				Logger.LogException("GetGainMode() throws unexpected exception!", throwsAnException);
			}

			return retVal;
		}

		/// <summary>
		/// Sends the start-stream command and reports true whenever DoTransaction returns any
		/// non-null response; IsValid, the error flags and the payload are not examined.
		/// </summary>
		public async Task<bool> StartStreamData(string pnpDeviceId, ushort devAddr)
		{
			bool retVal = false;

			int reveiverIndex;

			try
			{
				if (this.CancelOperationTokenSource != null)
				{
					this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				}

				// Device addresses are one-based and the signal array is zero-based, so devAddr 1
				// uses index 0 and devAddr 3 uses index 2; devAddr 0 gives -1, and the resulting
				// exception is caught below and yields false.
				reveiverIndex = devAddr - 1;

				// The stream-started signal for this receiver is reset before the request goes
				// out, so any set state it shows afterwards came after this call.
				this.SignalEvents_StreamStarted[reveiverIndex].Reset();

				TransactionRequest tReq = new TransactionRequest(devAddr, CMD_STARTSTREAMDATA, this.MessageId, null, false, true);
				// The third argument here is -1, where the other commands in this file pass 0.
				TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, tReq, -1);

				if (response != null)
				{
					retVal = true;
				}
				else
				{
					Logger.LogWarn("StartStreamData() failed!");
				}

				tReq = null;
				response = null;
			}
			catch (OperationCanceledException)
			{
				Logger.LogInfo("StartStreamData() canceled!");

				throw;
			}
			catch (Exception throwsAnException)
			{
				Logger.LogException("StartStreamData() throws unexpected exception!", throwsAnException);
			}

			return retVal;
		}

		/// <summary>
		/// Stops streaming; with fireAndForget the command is only started, otherwise the reply
		/// must be a single zero status byte for true.
		/// </summary>
		public async Task<bool> StopStreamData(string pnpDeviceId, ushort devAddr, bool fireAndForget)
		{
			bool retVal = false;

			try
			{
				if (this.CancelOperationTokenSource != null)
				{
					this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				}

				TransactionRequest tReq = new TransactionRequest(devAddr, CMD_STOPSTREAMDATA, this.MessageId, null, false, true);

				if (fireAndForget)
				{
					// This task is not awaited, so the method returns true straight away and a
					// later failure or exception from the transaction does not reach this method.
					this.ConnectionManager.DoTransaction(pnpDeviceId, tReq, -1);

					retVal = true;
				}
				else
				{
					// Only this call passes a fourth argument, true, to DoTransaction.
					TransactionResponse result = await this.ConnectionManager.DoTransaction(pnpDeviceId, tReq, 0, true);

				    if (result != null && result.IsValid)
				    {
				        if (result.IsCommunicationError)
				        {
				            Logger.LogInfo("StopStreamData() result is communication error!");
				            retVal = false;

				            return retVal;
				        }
				        else if (!result.IsCorrectResponse)
				        {
				            Logger.LogInfo("StopStreamData() result is unexepected response!");

				            return retVal;
				        }
				        else if (result.PayloadData != null && result.PayloadData.Length == 1)
				        {
				            // A one-byte payload is a status code: 0 means success, and any other
				            // value falls through to the warning and returns false.
				            if (result.PayloadData[0] == 0)
				            {
				                Logger.LogInfo("StopStreamData() succeeded!");

				                retVal = true;

				                return retVal;
				            }
				        }
				    }

				    Logger.LogWarn("StopStreamData() failed!");

				    result = null;
				}

				tReq = null;
			}
			catch (OperationCanceledException)
			{
				Logger.LogInfo("StopStreamData() canceled!");

				throw;
			}
			catch (Exception throwsAnException)
			{
				Logger.LogException("StopStreamData() throws unexpected exception!", throwsAnException);
			}

			return retVal;
		}

		/// <summary>
		/// Starts a recording to the device's flash storage, sending the header string as the
		/// request payload; success needs the same single zero status byte as the stop commands.
		/// </summary>
		public async Task<bool> StartRecord2Flashstorage(string pnpDeviceId, ushort devAddr, string recFileheader)
		{
			bool retVal = false;

			try
			{
				if (this.CancelOperationTokenSource != null)
				{
					this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				}

				// The header is converted with this class's StringToByteArray, not with
				// TransferData.Utf8StringToByteArray as GetRecordInfo does.
				byte[] payloadData = this.StringToByteArray(recFileheader);

				TransactionResponse result = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_STARTRECORDDATA, this.MessageId, payloadData, false, true), 0);

			    if (result != null && result.IsValid)
			    {
			        if (result.IsCommunicationError)
			        {
			            Logger.LogInfo("StartRecord2Flashstorage() result is communication error!");
			            retVal = false;

			            return retVal;
			        }
			        else if (!result.IsCorrectResponse)
			        {
			            Logger.LogInfo("StartRecord2Flashstorage() result is unexepected response!");

			            return retVal;
			        }
			        else if (result.PayloadData != null && result.PayloadData.Length == 1)
			        {
			            if (result.PayloadData[0] == 0)
			            {
			                Logger.LogInfo("StartRecord2Flashstorage() succeeded!");

			                retVal = true;

			                return retVal;
			            }
			        }
			    }

			    Logger.LogWarn("StartRecord2Flashstorage() failed!");

			    payloadData = null;
			    result = null;
			}
			catch (OperationCanceledException)
			{
				Logger.LogInfo("StartRecord2Flashstorage() canceled!");

				throw;
			}
			catch (Exception throwsAnException)
			{
				Logger.LogException("StartRecord2Flashstorage() throws unexpected exception!", throwsAnException);
			}

			return retVal;
		}

		/// <summary>
		/// Stops the flash recording with an empty request; true only when the reply is the single
		/// status byte 0.
		/// </summary>
		public async Task<bool> StopRecord2Flashstorage(string pnpDeviceId, ushort devAddr)
		{
			bool retVal = false;

			try
			{
				if (this.CancelOperationTokenSource != null)
				{
					this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				}

				TransactionResponse result = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_STOPRECORDDATA, this.MessageId, null, false, true), 0);

			    if (result != null && result.IsValid)
			    {
			        if (result.IsCommunicationError)
			        {
			            Logger.LogInfo("StopRecord2Flashstorage() result is communication error!");
			            retVal = false;

			            return retVal;
			        }
			        else if (!result.IsCorrectResponse)
			        {
			            Logger.LogInfo("StopRecord2Flashstorage() result is unexepected response!");

			            return retVal;
			        }
			        else if (result.PayloadData != null && result.PayloadData.Length == 1)
			        {
			            if (result.PayloadData[0] == 0)
			            {
			                Logger.LogInfo("StopRecord2Flashstorage() succeeded!");

			                retVal = true;

			                return retVal;
			            }
			        }
			    }

			    Logger.LogWarn("StopRecord2Flashstorage() failed!");

			    result = null;
			}
			catch (OperationCanceledException)
			{
				Logger.LogInfo("StopRecord2Flashstorage() canceled!");

				throw;
			}
			catch (Exception throwsAnException)
			{
				Logger.LogException("StopRecord2Flashstorage() throws unexpected exception!", throwsAnException);
			}

			return retVal;
		}

        /// <summary>
        /// Returns three kinds of result: null for a null, invalid, error or wrong response, a null
        /// payload, or an exception; an empty dictionary when the device answers with one non-zero
        /// status byte; and a filled dictionary when the payload is longer than one byte.
        /// </summary>
        public async Task<Dictionary<string, string>> GetRecordInfo(string pnpDeviceId, ushort devAddr, string recFilename)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                byte[] payloadData = null;

                // The file name is optional; when it is null the request is sent without a
                // payload, otherwise the name goes out as UTF-8 bytes.
                if (recFilename != null)
                {
                    payloadData = TransferData.Utf8StringToByteArray(recFilename);
                }

                TransactionResponse result = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_GETRECORDINFO, this.MessageId, payloadData, false, true), 0);

                if ((result != null) && (result.IsValid))
                {
                    if (result.IsCommunicationError)
                    {
                        Logger.LogWarn("GetRecordInfo() result is communication error!");

                        return null;
                    }
                    else if (!result.IsCorrectResponse)
                    {
                        Logger.LogWarn("GetRecordInfo() result is unexepected response!");

                        return null;
                    }
                    else if (result.PayloadData == null)
                    {
                        Logger.LogError("GetRecordInfo() result payload is null!");

                        return null;
                    }
                    else if (result.PayloadData.Length == 1)
                    {
                        // A non-zero status byte returns the still empty dictionary created at the
                        // start, which differs from the null returned for transport problems.
                        if (result.PayloadData[0] != 0)
                        {
                            Logger.LogInfo("GetRecordInfo() failed!");

                            return retVal;
                        }
                    }
                    else if (result.PayloadData.Length > 1)
                    {
                        Logger.LogInfo("GetRecordInfo() succeeded!");

                        // The payload starts with a four-byte UInt32 record data length, read from
                        // offset 0.
                        var u32RecordDataLenValue = this.ConvertBytesTo<UInt32>(result.PayloadData, 0);

                        // The bytes after that length hold the encoded string dictionary; a
                        // 10-byte payload, for example, gives a 6-byte buffer copied from offset
                        // 4.
                        byte[] stringDictionaryData = new byte[result.PayloadData.Length - 4];
                        Buffer.BlockCopy(result.PayloadData, 4, stringDictionaryData, 0, stringDictionaryData.Length);

                        // The endianness flag is passed on so the dictionary parser reads lengths
                        // in the device's byte order.
                        retVal = TransferData.GetStringDictionaryFromBytes(stringDictionaryData, this.CommunicationIsBigEndian);
                        // Dictionary.Add throws if the parsed data already has a RecordDataLength
                        // key, and that exception is caught below, turning the result into null.
                        retVal.Add("RecordDataLength", u32RecordDataLenValue.ToString());

                        return retVal;
                    }
                }

                Logger.LogError("GetRecordInfo() failed, response is null or invalid!");

                payloadData = null;
                result = null;
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("GetRecordInfo() canceled!");

                throw;
            }
            catch (Exception throwsAnException)
            {
                Logger.LogException("GetRecordInfo() throws unexpected exception!", throwsAnException);
            }

            // Every path that reaches this point, whether a fall-through or a swallowed exception,
            // returns null.
            retVal = null;

            return retVal;
        }

        /// <summary>
        /// Writes a new gain mode and returns true only when the device replies with the single
        /// status byte 0.
        /// </summary>
        public async Task<bool> SetGainMode(string pnpDeviceId, ushort devAddr, GainMode eGainMode)
        {
            bool retVal = false;

			try
			{
				if (this.CancelOperationTokenSource != null)
				{
					this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				}

				// GainMode.Unknown is refused before anything is sent, and returns false without a
				// log entry.
				if (eGainMode == GainMode.Unknown)
				{
					return retVal;
				}

                // The enum is narrowed to a short so the payload has the same two-byte form that
                // GetGainMode reads back.
                short shGainMode = (short)eGainMode;
                byte[] bGainModePltData = this.ConvertToBytesFrom(shGainMode);

				TransactionResponse result = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_SETGAINMODE, this.MessageId, bGainModePltData, false, true), 0);

			    if ((result != null) && (result.IsValid))
			    {
			        if (result.IsCommunicationError)
			        {
			            Logger.LogInfo("SetGainMode() result is communication error!");
			            retVal = false;

			            return retVal;
			        }
			        else if (!result.IsCorrectResponse)
			        {
			            Logger.LogInfo("SetGainMode() result is unexepected response!");

			            return retVal;
			        }
			        else if (result.PayloadData != null && result.PayloadData.Length == 1)
			        {
			            if (result.PayloadData[0] == 0)
			            {
			                Logger.LogInfo("SetGainMode() succeeded!");

			                retVal = true;

			                return retVal;
			            }
			        }
			    }

			    Logger.LogWarn("SetGainMode() failed!");

			    bGainModePltData = null;
			    result = null;
            }
			catch (OperationCanceledException)
			{
				Logger.LogInfo("SetGainMode() canceled!");

                throw;
			}
			catch (Exception throwsAnException)
			{
				Logger.LogException("SetGainMode() throws unexpected exception!", throwsAnException);
			}

            return retVal;
        }

		/// <summary>
		/// Polls the device and returns the reply's payload bytes exactly as they arrive, with no
		/// length or status check.
		/// </summary>
		public async Task<byte[]> PollData(string pnpDeviceId, ushort devAddr)
		{
			// The empty array is what callers get on any failure or swallowed exception, and it
			// looks the same as a successful poll whose payload has zero length.
			byte[] retVal = new byte[0];

			try
			{
				if (this.CancelOperationTokenSource != null)
				{
					this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				}

				TransactionResponse result = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CMD_POLLDATA, this.MessageId, null, false, true), 0);

			    if (result != null && result.IsValid)
			    {
			        if (result.IsCommunicationError)
			        {
			            Logger.LogInfo("PollData() result is communication error!");

			            return retVal;
			        }
			        else if (!result.IsCorrectResponse)
			        {
			            Logger.LogInfo("PollData() result is unexepected response!");

			            return retVal;
			        }
			        else if (result.PayloadData != null)
			        {
			            Logger.LogInfo("PollData() succeeded!");

			            // The payload array is returned directly, so the caller receives the same
			            // array object that the response holds.
			            retVal = result.PayloadData;

			            return retVal;
			        }
			    }

			    Logger.LogWarn("PollData() failed!");

			    result = null;
			}
			catch (OperationCanceledException)
			{
				Logger.LogInfo("PollData() canceled!");

				throw;
			}
			catch (Exception throwsAnException)
			{
				Logger.LogException("PollData() throws unexpected exception!", throwsAnException);
			}

			return retVal;
		}
        #endregion commands
    }
}

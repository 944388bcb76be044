/*
 * Sends single request/response commands to a device at devAddr through ConnectionManager to read
 * or write its system time, a reference value, an ADC conversion delay, a scan cycle, and to read
 * flash storage status. Each method first checks the shared CancelOperationTokenSource, builds a
 * TransactionRequest from devAddr, a command constant, this.MessageId and, for setters, an encoded
 * payload, then awaits DoTransaction and sorts the response into outcomes. Getters decode a
 * payload of a fixed length and return a default value on failure. Setters report success only
 * when the device answers with a single zero byte. Cancellation is passed on to the caller, while
 * any other exception is logged and turned into the failure value.
 */
using System;
using System.Threading.Tasks;

using VisuPress.DataTransfer;
using VisuPress.Logging;


namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region GETSYSTIME
        // Description: The command is similar to unix date command i.e. timestamps are in Unix time format.
        public async Task<DateTime?> GetSysTime(string pnpDeviceId, ushort devAddr)
        {
            // The try wraps the cancellation check as well, so an OperationCanceledException
            // thrown there reaches the first catch, is logged and is thrown on to the caller
            // rather than turned into a null result.
            try
            {
                // The token is checked once, before anything is sent, and is not handed to
                // DoTransaction, so a cancel requested while the await is pending is not observed
                // by this method.
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_GETSYSTIME, this.MessageId));
                
                // A null response, or one with IsValid false, skips every branch and ends at the
                // warning and null return below.
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        // Communication error and unexpected response return DateTime.MinValue,
                        // while every other failure returns null, so a caller that wants to treat
                        // all failures alike must test for both values.
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("GetSysTime() result is communication error!");
                            return DateTime.MinValue;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("GetSysTime() result is unexepected response!");
                            return DateTime.MinValue;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 8))
                        {
                            // Only an exactly 8-byte payload is decoded; a 7- or 9-byte payload
                            // falls through to the failure path. The decoded value is returned as
                            // is, so it is null only if GetTimestampFromBytes itself yields null.
                            DateTime? result = this.GetTimestampFromBytes(response.PayloadData);
                            Logger.LogInfo("GetSysTime() succeeded!");
                            return result;
                        }
                    }
                }
                
                // Reached for a null or invalid response, or a correct response whose payload is
                // null or not 8 bytes long.
                Logger.LogWarn("GetSysTime() failed!");
                return null;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetSysTime() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetSysTime() throws unexpected exception!", ex);
                return null;
            }
        }
        #endregion GETSYSTIME
        
        #region SETSYSTIME
        /// <summary>
        /// Returns true only when the device confirms the write with a one-byte payload equal to
        /// zero; any other outcome, including a thrown exception other than cancellation, returns
        /// false.
        /// </summary>
        public async Task<Boolean> SetSysTime(string pnpDeviceId, ushort devAddr, DateTime dtTimestamp)
        {
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                // result starts false and is set true only by the success branch, so every early
                // return and the fall-through path report failure without further assignments.
                Boolean result = false;
                
                // DateTime.MinValue is treated as "no time given" and rejected before anything is
                // sent, which also matches the value GetSysTime returns for some failures, so a
                // failed read passed straight back in is never written to the device.
                if (dtTimestamp == DateTime.MinValue)
                {
                    Logger.LogError("SetSysTime() datetime is null!");
                    return result;
                }
                
                // The timestamp is encoded by GetUnixTimeStampBytes and sent as the request
                // payload; no transaction is attempted if that call throws, since the general
                // catch then returns false.
                Byte[] payloadBuffer = this.GetUnixTimeStampBytes(dtTimestamp);
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_SETSYSTIME, this.MessageId, payloadBuffer));
                
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("SetSysTime() result is communication error!");
                            return result;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("SetSysTime() result is unexepected response!");
                            return result;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 1))
                        {
                            if (response.PayloadData[0] == 0)
                            {
                                Logger.LogInfo("SetSysTime() succeeded!");
                                result = true;
                            }
                        }
                    }
                }
                
                // One warning covers every path that reaches here without success: null or invalid
                // response, wrong payload length, or a non-zero status byte.
                if (result == false)
                {
                    Logger.LogWarn("SetSysTime() failed!");
                }
                
                return result;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("SetSysTime() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("SetSysTime() throws unexpected exception!", ex);
                return false;
            }
        }
        #endregion SETSYSTIME
        
        #region GETUREF
        // Description: GetURef() returns 16 bit long unsigned value that represents internal reference used for
        //              sensor signals measuring. It is order of magnitude of the reference (not it’s exact value). 
        public async Task<UInt16> GetURef(string pnpDeviceId, ushort devAddr)
        {
            // A return value of 0 stands for every kind of failure, so it cannot be told apart
            // from a device that really reports 0; callers needing that distinction must rely on
            // the log.
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_GETUREF, this.MessageId));
                
                if (response != null)
                {
                    // Responses that are null or not valid bypass these branches and end at the
                    // failure return of 0 below.
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("GetURef() result is communication error!");
                            return 0;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("GetURef() result is unexepected response!");
                            return 0;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 2))
                        {
                            Logger.LogInfo("GetURef() succeeded!");
                            return this.ConvertBytesTo<UInt16>(response.PayloadData, 0);
                        }
                    }
                }
                
                Logger.LogWarn("GetURef() failed!");
                return 0;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetURef() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetURef() throws unexpected exception!", ex);
                return 0;
            }
        }
        #endregion GETUREF
        
        #region SETUREF
        public async Task<Boolean> SetURef(string pnpDeviceId, ushort devAddr, UInt16 nURef)
        {
            // Setter pattern: encode the 16-bit value, send it with CMD_SETUREF, and accept only a
            // one-byte zero status as success.
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                // The value is sent as the bytes produced by ConvertToBytesFrom<UInt16>, so the
                // full range 0 to 65535 can be written; no range check is done here.
                Byte[] payloadBuffer = this.ConvertToBytesFrom<UInt16>(nURef);
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_SETUREF, this.MessageId, payloadBuffer));
                
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("SetURef() result is communication error!");
                            return false;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("SetURef() result is unexepected response!");
                            return false;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 1))
                        {
                            // A one-byte answer other than zero is a device-side rejection and
                            // falls through to the failure log and false.
                            if (response.PayloadData[0] == 0)
                            {
                                Logger.LogInfo("SetURef() succeeded!");
                                return true;
                            }
                        }
                    }
                }
                
                Logger.LogWarn("SetURef() failed!");
                return false;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("SetURef() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("SetURef() throws unexpected exception!", ex);
                return false;
            }
        }
        #endregion SETUREF
        
        #region GETADCCONVDELAY
        /// <summary>
        /// Same read pattern as GetURef but with CMD_GETADCCONVDELAY; 0 is returned both for
        /// failure and for a device value of 0.
        /// </summary>
        public async Task<UInt16> GetAdcConvDelay(string pnpDeviceId, ushort devAddr)
        {
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_GETADCCONVDELAY, this.MessageId));
                
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("GetAdcConvDelay() result is communication error!");
                            return 0;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("GetAdcConvDelay() result is unexepected response!");
                            return 0;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 2))
                        {
                            Logger.LogInfo("GetAdcConvDelay() succeeded!");
                            return this.ConvertBytesTo<UInt16>(response.PayloadData, 0);
                        }
                    }
                }
                
                Logger.LogWarn("GetAdcConvDelay() failed!");
                return 0;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetAdcConvDelay() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetAdcConvDelay() throws unexpected exception!", ex);
                return 0;
            }
        }
        #endregion GETADCCONVDELAY
        
        #region SETADCCONVDELAY
        /// <summary>
        /// Sends nAdcConvDelay as a two-byte payload with CMD_SETADCCONVDELAY and returns true only
        /// for a one-byte zero reply.
        /// </summary>
        public async Task<Boolean> SetAdcConvDelay(string pnpDeviceId, ushort devAddr, UInt16 nAdcConvDelay)
        {
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                Byte[] payloadBuffer = this.ConvertToBytesFrom<UInt16>(nAdcConvDelay);
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_SETADCCONVDELAY, this.MessageId, payloadBuffer));
                
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("SetAdcConvDelay() result is communication error!");
                            return false;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("SetAdcConvDelay() result is unexepected response!");
                            return false;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 1))
                        {
                            if (response.PayloadData[0] == 0)
                            {
                                Logger.LogInfo("SetAdcConvDelay() succeeded!");
                                return true;
                            }
                        }
                    }
                }
                
                Logger.LogWarn("SetAdcConvDelay() failed!");
                return false;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("SetAdcConvDelay() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("SetAdcConvDelay() throws unexpected exception!", ex);
                return false;
            }
        }
        #endregion SETADCCONVDELAY
        
        #region GETSCANCYCLE
        /// <summary>
        /// Reads the scan cycle as a UInt16 from a two-byte payload; on any failure it returns 0,
        /// the same as a device reporting 0.
        /// </summary>
        public async Task<UInt16> GetScanCycle(string pnpDeviceId, ushort devAddr)
        {
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_GETSCANCYCLE, this.MessageId));
                
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("GetScanCycle() result is communication error!");
                            return 0;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("GetScanCycle() result is unexepected response!");
                            // If response.Request were null, the resulting NullReferenceException
                            // would be caught by the general catch below, logged, and 0 returned,
                            // so the hex dump cannot escape as an exception.
                            String requestString = TransferData.ByteArrayToHexString(response.Request.Transaction);
                            Logger.LogInfo(String.Format("Request was: {0}", requestString));
                            String responseString = TransferData.ByteArrayToHexString(response.Transaction);
                            Logger.LogInfo(String.Format("Response is: {0}", responseString));
                            return 0;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 2))
                        {
                            Logger.LogInfo("GetScanCycle() succeeded!");
                            return this.ConvertBytesTo<UInt16>(response.PayloadData, 0);
                        }
                    }
                }
                
                Logger.LogWarn("GetScanCycle() failed!");
                return 0;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("GetScanCycle() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetScanCycle() throws unexpected exception!", ex);
                return 0;
            }
        }
        #endregion GETSCANCYCLE
        
        #region SETSCANCYCLE
        /// <summary>
        /// The parameter name states milliseconds; the value is sent as a UInt16, so the longest
        /// cycle that can be written is 65535.
        /// </summary>
        public async Task<Boolean> SetScanCycle(string pnpDeviceId, ushort devAddr, UInt16 nScanCycleInMs)
        {
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                // Encoding uses ConvertToBytesFrom<UInt16>, the counterpart of the
                // ConvertBytesTo<UInt16> call in GetScanCycle.
                Byte[] payloadBuffer = this.ConvertToBytesFrom<UInt16>(nScanCycleInMs);
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_SETSCANCYCLE, this.MessageId, payloadBuffer));
                
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("SetScanCycle() result is communication error!");
                            return false;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("SetScanCycle() result is unexepected response!");
                            return false;
                        }
                        else if ((response.PayloadData != null) && (response.PayloadData.Length == 1))
                        {
                            if (response.PayloadData[0] == 0)
                            {
                                Logger.LogInfo("SetScanCycle() succeeded!");
                                return true;
                            }
                        }
                    }
                }
                
                Logger.LogWarn("SetScanCycle() failed!");
                return false;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogInfo("SetScanCycle() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("SetScanCycle() throws unexpected exception!", ex);
                return false;
            }
        }
        #endregion SETSCANCYCLE
        
        #region GETFLASHSTORAGESTATUS
        // Description: Flash storage may become corrupted in various scenarios. This might be caused by improper power cycling or
        //              by firmware error. If firmware error has occured it should be corrected via firmware upgrade.
        //              Power cycle problems can be managed by using the flash storage status command.
        //              If the command returns non zero value user application might choose to reset the single storage area.
        //              The particular area may be reset by a single command enabling quick recovery.
        public async Task<FlashStorageStatusInfo> GetFlashStorageStatus(string pnpDeviceId, ushort devAddr)
        {
            // Returns a filled FlashStorageStatusInfo on success and null for every failure,
            // including caught exceptions other than cancellation.
            try
            {
                if (this.CancelOperationTokenSource != null)
                {
                    this.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }
                
                TransactionResponse response = await this.ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(devAddr, CommunicationBase.CMD_GETFLASHSTORAGESTATUS, this.MessageId));
                
                if (response != null)
                {
                    if (response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("GetFlashStorageStatus() result is communication error!");
                            return null;
                        }
                        else if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("GetFlashStorageStatus() result is unexepected response!");
                            String requestString = TransferData.ByteArrayToHexString(response.Request.Transaction);
                            Logger.LogInfo(String.Format("Request was: {0}", requestString));
                            String responseString = TransferData.ByteArrayToHexString(response.Transaction);
                            Logger.LogInfo(String.Format("Response is: {0}", responseString));
                            return null;
                        }
                        else if ((response.PayloadData != null) && ((response.PayloadData.Length == 16) || (response.PayloadData.Length == 20)))
                        {
                            Logger.LogInfo("GetFlashStorageStatus() succeeded!");
                            FlashStorageStatusInfo result = new FlashStorageStatusInfo();
                            // Status bytes use zero for valid: byte 0 for application data and
                            // byte 1 for application code. For example, a payload starting 0x00
                            // 0x03 yields IsApplicationDataValid true and IsApplicationCodeValid
                            // false.
                            result.IsApplicationDataValid = (Boolean)((int)(response.PayloadData[0]) == 0);
                            // Payload layout read here: bytes 4 to 7 data size, 8 to 11 data CRC,
                            // 12 to 15 code size, each decoded as UInt32 by ConvertBytesTo; bytes
                            // 2 and 3 are not read.
                            result.ApplicationDataSize = this.ConvertBytesTo<UInt32>(response.PayloadData, 4);
                            result.ApplicationDataCrc = this.ConvertBytesTo<UInt32>(response.PayloadData, 8);
                            result.IsApplicationCodeValid = (Boolean)((int)(response.PayloadData[1]) == 0);
                            result.ApplicationCodeSize = this.ConvertBytesTo<UInt32>(response.PayloadData, 12);
                            // FlashErrorCode is set only from a 20-byte payload. With a 16-byte
                            // payload this method never assigns it, so it keeps whatever value a
                            // new FlashStorageStatusInfo starts with.
                            if (response.PayloadData.Length == 20)
                            {
                                result.FlashErrorCode = this.ConvertBytesTo<UInt32>(response.PayloadData, 16);
                            }
                            return result;
                        }
                    }
                }
                
                // Reached for a null or invalid response, or a correct one whose payload is null
                // or neither 16 nor 20 bytes long.
                Logger.LogWarn("GetFlashStorageStatus() failed!");
                return null;
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged and thrown on so the caller can stop its work, unlike
                // other exceptions, which become a null result.
                Logger.LogInfo("GetFlashStorageStatus() canceled!");
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetFlashStorageStatus() throws unexpected exception!", ex);
                return null;
            }
        }
        #endregion GETFLASHSTORAGESTATUS
    }
}

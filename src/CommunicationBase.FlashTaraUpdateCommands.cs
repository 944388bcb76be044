/*
 * Sends flash-storage record, tara, firmware-update and file-download commands to a device
 * addressed by PnP id and bus address, through ConnectionManager.DoTransaction. Most methods first
 * check the shared CancelOperationTokenSource, then build a TransactionRequest from the device
 * address, a command code, the current MessageId and an optional payload, await the transaction,
 * and map the response flags (IsValid, IsCommunicationError, IsCorrectResponse) and payload length
 * to a result. Cancellation is logged and rethrown, while any other exception is logged and
 * becomes that method's failure value. GetRecordFromFlashstorage clears a per-device
 * stream-started signal before sending, and StopGetRecordFromFlashstorage sends the matching stop
 * command. StartUpdateTransfer writes the device's status byte into ConnectionManager's current
 * update operation, and HandleUpdateTransfer hands the firmware image to
 * ConnectionManager.DoUpdateTransfer.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using VisuPress.Logging;
using VisuPress.DataTransfer;

namespace FtdiCommunication
{
  #region CommunicationBase

  public abstract partial class CommunicationBase
  {
    #region FS Commands
    /// <summary>
    /// Returns true for any non-null response, without checking IsValid, the error flags or the
    /// payload. Unlike the other commands here, it passes -1 rather than 0 as the third
    /// DoTransaction argument.
    /// </summary>
    public async Task<bool> GetRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, string recFilename)
    {
      try
      {
        // When no token source exists the check is skipped; a pending cancellation throws before
        // the device is contacted.
        CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();

        // Device addresses start at 1 while the signal array starts at 0, so devAddr 1 uses
        // element 0. A devAddr of 0 gives index -1, which throws and ends in the general catch
        // with a result of false.
        int streamStarted_elementIndex = devAddr - 1;
        // Cleared before the request is sent so that a signal left set by an earlier stream is not
        // taken as the start of this one.
        SignalEvents_StreamStarted[streamStarted_elementIndex].Reset();

        byte[] recFilenameBytes = TransferData.Utf8StringToByteArray(recFilename, false);
        TransactionRequest request = new TransactionRequest(devAddr, CMD_GETRECORDDATA, MessageId, recFilenameBytes, false, true);
        TransactionResponse response = await ConnectionManager.DoTransaction(pnpDeviceId, request, -1, false);

        if (response != null)
        {
          return true;
        }
        else
        {
          Logger.LogWarn($"GetRecordFromFlashstorage() failed!");
        }
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"GetRecordFromFlashstorage() canceled!");
        // Rethrown so callers can tell a cancellation apart from a failure, which only produces
        // false.
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"GetRecordFromFlashstorage() throws unexpected exception!", ex);
      }

      // Reached on a null response or after a logged unexpected exception.
      return false;
    }

    /// <summary>
    /// Succeeds only when the response is valid, has no communication error, is the expected
    /// response, and carries exactly one status byte equal to 0. Any other status value or payload
    /// length falls through to the warning and false.
    /// </summary>
    protected async Task<bool> StopGetRecordFromFlashstorage(string pnpDeviceId, ushort devAddr)
    {
      try
      {
        CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();

        TransactionRequest request = new TransactionRequest(devAddr, CMD_STOPGETRECORDDATA, MessageId, (byte[])null, false, true);
        TransactionResponse response = await ConnectionManager.DoTransaction(pnpDeviceId, request, 0, false);

        if (response != null && response.IsValid == true)
        {
          if (response.IsCommunicationError == true)
          {
            Logger.LogInfo($"StopGetRecordFromFlashstorage() result is communication error!");
            return false;
          }
          else if (response.IsCorrectResponse == false)
          {
            Logger.LogInfo($"StopGetRecordFromFlashstorage() result is unexepected response!");
            return false;
          }
          else if (response.PayloadData != null && response.PayloadData.Length == 1)
          {
            // A status byte of 0 means success; a nonzero byte such as 1 skips to the "failed"
            // warning.
            if (response.PayloadData[0] == 0)
            {
              Logger.LogInfo($"StopGetRecordFromFlashstorage() succeeded!");
              return true;
            }
          }
        }

        Logger.LogWarn($"StopGetRecordFromFlashstorage() failed!");
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"StopGetRecordFromFlashstorage() canceled!");
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"StopGetRecordFromFlashstorage() throws unexpected exception!", ex);
      }

      return false;
    }

    /// <summary>
    /// Uses the same response checks as StopGetRecordFromFlashstorage, but sends the UTF-8 encoded
    /// record filename as the payload.
    /// </summary>
    public async Task<bool> DeleteRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, string recFilename)
    {
      try
      {
        CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();

        byte[] recFilenameBytes = TransferData.Utf8StringToByteArray(recFilename, false);
        TransactionRequest request = new TransactionRequest(devAddr, CMD_DELETERECORDDATA, MessageId, recFilenameBytes, false, true);
        TransactionResponse response = await ConnectionManager.DoTransaction(pnpDeviceId, request, 0, false);

        if (response != null && response.IsValid == true)
        {
          if (response.IsCommunicationError == true)
          {
            Logger.LogInfo($"DeleteRecordFromFlashstorage() result is communication error!");
            return false;
          }
          else if (response.IsCorrectResponse == false)
          {
            Logger.LogInfo($"DeleteRecordFromFlashstorage() result is unexepected response!");
            return false;
          }
          else if (response.PayloadData != null && response.PayloadData.Length == 1)
          {
            if (response.PayloadData[0] == 0)
            {
              Logger.LogInfo($"DeleteRecordFromFlashstorage() succeeded!");
              return true;
            }
          }
        }

        Logger.LogWarn($"DeleteRecordFromFlashstorage() failed!");
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"DeleteRecordFromFlashstorage() canceled!");
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"DeleteRecordFromFlashstorage() throws unexpected exception!", ex);
      }

      return false;
    }
    #endregion
    #region Tara Commands
    /// <summary>
    /// Has three kinds of result: null for a failed, invalid or erroneous response; a default pair
    /// whose key and value are both null when the device answers with a single byte; and a filled
    /// pair for payloads longer than two bytes. A payload of exactly two bytes matches no branch
    /// and yields null.
    /// </summary>
    public async Task<KeyValuePair<string, Single[]>?> GetTaraInfo(string pnpDeviceId, ushort devAddr)
    {
      try
      {
        CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();

        TransactionRequest request = new TransactionRequest(devAddr, CMD_GETTARAINFO, MessageId, (byte[])null, false, true);
        TransactionResponse response = await ConnectionManager.DoTransaction(pnpDeviceId, request, 0, false);

        if (response != null && response.IsValid == true)
        {
          if (response.IsCommunicationError == true)
          {
            Logger.LogInfo($"GetTaraInfo() result is communication error!");
            return null;
          }
          else if (response.IsCorrectResponse == false)
          {
            Logger.LogInfo($"GetTaraInfo() result is unexepected response!");
            return null;
          }
          else if (response.PayloadData != null && response.PayloadData.Length == 1)
          {
            Logger.LogInfo($"GetTaraInfo() failed!");
            // A default KeyValuePair, not null, so callers can tell a one-byte device refusal
            // apart from a transport failure.
            return new KeyValuePair<string, Single[]>();
          }
          else if (response.PayloadData != null && response.PayloadData.Length > 2)
          {
            // Payload layout: a ushort name length, the name bytes, a ushort byte count for the
            // values, then the values at four bytes each.
            string taraName = null;
            ushort taraValuesLength;
            int taraValuesCount;
            float[] taraValuesArray = null;
            try
            {
              // Tara Name 
              int dataPointer = 0;
              // Both length fields are read in the byte order given by CommunicationIsBigEndian.
              ushort taraNameLength = TransferData.ConvertBytesTo<ushort>(response.PayloadData, dataPointer, this.CommunicationIsBigEndian);
              dataPointer += 2;
              byte[] taraNameBytes = new byte[taraNameLength];
              Buffer.BlockCopy(response.PayloadData, dataPointer, taraNameBytes, 0, taraNameBytes.Length);
              taraName = TransferData.ByteArrayToString(taraNameBytes, true, this.CommunicationIsBigEndian);
              // Moves past the name so the values' length field is read right after it; with a
              // 5-byte name it sits at offset 7.
              dataPointer += taraNameLength;

              // Tara Values
              taraValuesLength = TransferData.ConvertBytesTo<ushort>(response.PayloadData, dataPointer, this.CommunicationIsBigEndian);
              dataPointer += 2;
              // For example, a length of 12 gives 3 values read from offsets dataPointer, +4 and
              // +8.
              taraValuesCount = taraValuesLength / 4; // 4 Bytes per Single value
              taraValuesArray = new float[taraValuesCount];
              // The float bytes are block-copied, then each value is read again with the endian
              // conversion applied to the two length fields.
              Buffer.BlockCopy(response.PayloadData, dataPointer, taraValuesArray, 0, taraValuesLength);
              for (int i = 0; i < taraValuesCount; i++)
              {
                // Each value is read again from the payload with the device byte order applied,
                // replacing the raw bytes copied above.
                taraValuesArray[i] = TransferData.ConvertBytesTo<Single>(response.PayloadData, dataPointer + i * 4, this.CommunicationIsBigEndian);
              }

              Logger.LogInfo($"GetTaraInfo() succeeded!");
            }
            catch (Exception ex)
            {
              // A payload shorter than its declared lengths ends here. The pair returned below
              // then carries whatever was parsed before the failure, such as a name with a null
              // array.
              Logger.LogException($"GetTaraInfo() throws unexpected exception!", ex);
            }

            return new KeyValuePair<string, Single[]>(taraName, taraValuesArray);
          }
        }

        Logger.LogWarn($"GetTaraInfo() failed!");
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"GetTaraInfo() canceled!");
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"GetTaraInfo() throws unexpected exception!", ex);
      }

      return null;
    }

    /// <summary>
    /// Return codes: -2 when the input is null, -1 when encoding fails, 0 on success, 2 on a
    /// communication error, 3 on an unexpected response, and 1 for any other failure or exception.
    /// A cancellation is rethrown instead.
    /// </summary>
    public async Task<int> SetTaraInfo(string pnpDeviceId, ushort devAddr, float[] taraValues)
    {
      try
      {
        CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();

        if (taraValues == null)
        {
          Logger.LogError($"SetTaraInfo() arrTaraValuesArray is null!");
          return -2;
        }

        byte[] arrTaraValuesArray = null;
        try
        {
          // Four bytes per value, so 3 values give a 12-byte buffer written at offsets 0, 4 and 8.
          arrTaraValuesArray = new byte[taraValues.Length * sizeof(Single)];
          int arrayPointer = 0;
          foreach (var item in taraValues)
          {
            // Each float is converted with the device byte order so the device reads it the same
            // way GetTaraInfo parses values.
            byte[] bValue = TransferData.ConvertToBytesFrom<Single>((Single)item, this.CommunicationIsBigEndian);
            Buffer.BlockCopy(bValue, 0, arrTaraValuesArray, arrayPointer, bValue.Length);
            arrayPointer += sizeof(Single);
          }
        }
        catch (Exception ex)
        {
          Logger.LogException($"SetTaraInfo() throws unexpected exception!", ex);
          return -1;
        }

        TransactionRequest request = new TransactionRequest(devAddr, CMD_SETTARAINFO, MessageId, arrTaraValuesArray, false, true);
        TransactionResponse response = await ConnectionManager.DoTransaction(pnpDeviceId, request, 0, false);

        if (response != null && response.IsValid == true)
        {
          if (response.IsCommunicationError == true)
          {
            Logger.LogInfo($"SetTaraInfo() result is communication error!");
            return 2;
          }
          else if (response.IsCorrectResponse == false)
          {
            Logger.LogInfo($"SetTaraInfo() result is unexepected response!");
            return 3;
          }
          else if (response.PayloadData != null && response.PayloadData.Length == 1)
          {
            if (response.PayloadData[0] == 0)
            {
              Logger.LogInfo($"SetTaraInfo() succeeded!");
              return 0;
            }
          }
        }

        Logger.LogWarn($"SetTaraInfo() failed!");
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"SetTaraInfo() canceled!");
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"SetTaraInfo() throws unexpected exception!", ex);
      }

      return 1;
    }
    
    #endregion
    #region Update Commands
    /// <summary>
    /// Returns true only when the device's single status byte is 0. The raw status is stored
    /// beforehand so that a false result can still be explained by the stored code.
    /// </summary>
    public async Task<bool> StartUpdateTransfer(string pnpDeviceId, ushort devAddr, string operationalInfos)
    {
      try
      {
        CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();

        byte[] updateInfoBytes = StringToByteArray(operationalInfos);
        TransactionRequest request = new TransactionRequest(devAddr, CMD_BEGINUPDATETRANSFER, MessageId, updateInfoBytes, false, true);
        TransactionResponse response = await ConnectionManager.DoTransaction(pnpDeviceId, request, 0, false);

        if (response != null && response.IsValid == true)
        {
          if (response.IsCommunicationError == true)
          {
            Logger.LogInfo($"StartUpdateTransfer() result is communication error!");
          }
          else if (response.IsCorrectResponse == false)
          {
            Logger.LogInfo($"StartUpdateTransfer() result is unexepected response!");
          }
          else if (response.PayloadData != null && response.PayloadData.Length == 1)
          {
            // The status byte is stored even when it is nonzero. The null checks skip storing when
            // there is no operation list or no current entry; an index outside the list throws and
            // ends in the general catch with a result of false.
            if(ConnectionManager.UpdateOperations != null && ConnectionManager.UpdateOperations[ConnectionManager.CurrentUpdateOperationIndex]!= null)
              {
                ConnectionManager.UpdateOperations[ConnectionManager.CurrentUpdateOperationIndex].ErrorCode = response.PayloadData[0];
              }

            if (response.PayloadData[0] == 0)
            {
              Logger.LogInfo($"StartUpdateTransfer() succeeded!");
              return true;
            }
          }
        }

        updateInfoBytes = null;
        response = null;
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"StartUpdateTransfer() canceled!");
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"StartUpdateTransfer() throws unexpected exception!", ex);
      }

      // Reached whenever the response did not report success or a non-cancellation exception was
      // caught.
      return false;
    }

    /// <summary>
    /// Does not check the cancellation token itself. It relies on DoUpdateTransfer for that,
    /// rethrows any cancellation, and turns other exceptions into false.
    /// </summary>
    public async Task<bool> HandleUpdateTransfer(string pnpDeviceId, ushort devAddr, byte[] firmwareImageBinary)
    {
      bool succeeded = false;

      try
      {
        succeeded = await ConnectionManager.DoUpdateTransfer(pnpDeviceId, devAddr, firmwareImageBinary);
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"HandleUpdateTransfer() canceled!");
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"HandleUpdateTransfer() throws unexpected exception!", ex);
      }

      return succeeded;
    }
    #endregion
    #region HMI File Transfer Commands
    /// <summary>
    /// Returns the length of the file data reported by the device, or 0 on any failure, so a
    /// reported length of 0 cannot be told apart from a failure.
    /// </summary>
    public async Task<uint> BeginFileDownload(string pnpDeviceId, ushort devAddr, string filename)
    {
      try
      {
        CancelOperationTokenSource?.Token.ThrowIfCancellationRequested();

        byte[] filenameBytes = StringToByteArray(filename);
        TransactionRequest request = new TransactionRequest(devAddr, CMD_BEGINFILEDOWNLOAD, MessageId, filenameBytes, false, true);
        TransactionResponse response = await ConnectionManager.DoTransaction(pnpDeviceId, request, 0, false);

        if (response != null && response.IsValid == true)
        {
          if (response.IsCommunicationError == true)
          {
            Logger.LogWarn($"BeginFileDownload() result is communication error!");
            return 0;
          }
          else if (response.IsCorrectResponse == false)
          {
            Logger.LogWarn($"BeginFileDownload() result is unexepected response!");
            return 0;
          }
          else if (response.PayloadData == null)
          {
            Logger.LogError($"BeginFileDownload() result payload is null!");
            return 0;
          }
          else if (response.PayloadData.Length == 4)
          {
            Logger.LogInfo($"BeginFileDownload() succeeded!");
            // Only a payload of exactly four bytes is read as the length, taken from offset 0. Any
            // other payload length falls through to the error log and a result of 0.
            uint fileDataLen = ConvertBytesTo<uint>(response.PayloadData, 0);
            return fileDataLen;
          }
        }

        Logger.LogError($"BeginFileDownload() failed, response is null or invalid!");
      }
      catch (OperationCanceledException ex)
      {
        Logger.LogInfo($"BeginFileDownload() canceled!");
        throw ex;
      }
      catch (Exception ex)
      {
        Logger.LogException($"BeginFileDownload() throws unexpected exception!", ex);
      }

      // Reached after the "failed" log or a logged unexpected exception; only cancellation leaves
      // the method by throwing.
      return 0;
    }
    #endregion
  }
  #endregion
}

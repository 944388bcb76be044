/*
 * Serves firmware image data to one device that pulls its update from us. The loop reads incoming
 * transactions and answers each transfer data request with the requested slice of the image. An
 * end-transfer request stores the device's result code and stops listening. Error transactions
 * from the master abort the update, as do failed or partial writes and too many consecutive empty
 * reads. The method returns true only if none of these errors occurred, and it clears
 * IsListeningForData on every exit.
 */
using System;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication
{


  public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
  {
    /// <summary>
    /// Listen for messages containing update data requests comming from a single device which will fetch firmware update data from us.
    /// So we need to answer with the transfer data.
    /// </summary>
		/// <param name="firmwareImageBinary">Image data of the firmware to serve to the remote device</param>
    public async Task<bool> ListenForUpdateTransferMessages(ushort addr, byte[] firmwareImageBinary)
    {

      if (this.SharedDevicePort == null) return false;
      if (addr < 0) return false;
      if (firmwareImageBinary == null || firmwareImageBinary.Length == 0) return false;

      bool UpdateError = false;

      this.StartingListenForData = true;
      try
      {
        this.ShallStopListeningData = false;
        this.IsListeningForData = false;

        long timeoutInMilliseconds = this.Communication.TimeOutTransferFirmwareUpdateInMs;
        int currentDeviceAddress = addr - 1;
        long timeoutCount = 0;
        // Number of consecutive empty reads allowed before giving up; for instance a 10000 ms
        // budget with 500 ms per read allows 20.
        long timeoutRetries =  timeoutInMilliseconds / CommunicationBase.TIMEOUTS[CommunicationBase.CMD_GETUPDATETRANSFERDATA];

        int progressValue = 0;

        while (!this.ShallStopListeningData)
        {
          // While listening is not enabled the loop repeats without reading and without counting
          // timeouts.
          if (!this.ShallListeningData) continue;

          this.IsListeningForData = true;
          bool hasReceivedbytes = false;

          if (this.SharedDevicePort == null) return false;
          bool isCommunicationError = false;

          // An empty array means nothing arrived within the per-read timeout for transfer data
          // requests.
          byte[] incommingData = this.ReadTransactionFromBuffer(CommunicationBase.TIMEOUTS[CommunicationBase.CMD_GETUPDATETRANSFERDATA], ReadFromDevice, GetBufferSizeForRead, this.Communication.CancelOperationTokenSource.Token, CommunicationMode.SyncRead);
          if (incommingData.Length > 0)   //we receive a anout of bytes at least
          {
            hasReceivedbytes = true;

            TransactionRequest request = new TransactionRequest(incommingData);
            if (request != null)
            {
              if (request.IsValid)
              {
                isCommunicationError = request.IsCommunicationError;
                // Error transactions are handled only when they carry a payload, and only a
                // single-byte payload is logged and checked for a master source.
                if (isCommunicationError && request.PayloadData != null && request.PayloadData.Length > 0)
                {
                  // An error transaction from an address below 1 is an error from the master: the
                  // update ends as failed.
                  if(request.PayloadData.Length == 1)
                  {
                    await Logger.LogWarnAsync(String.Format("ListenForUpdateTransferMessages(...): While Update device with address {0} received Error Transaction from device {1} with code {2} !", addr, request.Address, request.PayloadData[0]));
                    if(request.Address < 1)   //master did send a error transaction, so we die too
                    {
                      bool s = await Logger.LogErrorAsync(String.Format("ListenForUpdateTransferMessages(...): Error while Update device with address {0}. Stop Update caused by Error Transaction from Master!", addr));
                      UpdateError = true;
                      this.StopListeningData();
                    }
                  }                  
                }
                else if (!isCommunicationError && request.PayloadData != null && request.PayloadData.Length > 0)
                {
                    TransactionResponse response = null;
                    //-> a transfer data request was send by the device we are serving for        
                    if (request.Command == CommunicationBase.CMD_GETUPDATETRANSFERDATA)
                    {
                      // The payload is a 4-byte start offset followed by a 2-byte length, so any
                      // other size is answered with an empty response.
                      if (request.PayloadData.Length == 6)
                      {
                        int startOffset = (int)ConvertBytesTo<uint>(request.PayloadData, 0);
                        int requestedLength = ConvertBytesTo<ushort>(request.PayloadData, 4);

                        // The slice must end within the image; for a 1000-byte image, offset 992
                        // with length 8 is served, while offset 996 with length 8 reaches 1004 and
                        // gets an empty response.
                        if (startOffset + requestedLength <= firmwareImageBinary.Length)
                        {
                          //in percent:
                          progressValue = (int)(100L * startOffset / firmwareImageBinary.Length);

                          byte[] chunckData = new byte[requestedLength];
                          Buffer.BlockCopy(firmwareImageBinary, startOffset, chunckData, 0, chunckData.Length);

                          response = new TransactionResponse(request.Address, request.Command, request.MessageId, chunckData);
                          chunckData = null;
                        }
                        else
                        {
                          bool s = await Logger.LogErrorAsync(String.Format("ListenForUpdateTransferMessages(...): Error while Update device with address {0}. Unable to serve requested transfer data! (addressed data is invalid)", addr));
                          response = new TransactionResponse(request.Address, request.Command, request.MessageId, null);
                        }
                      }
                      else
                      {
                        bool s = await Logger.LogErrorAsync(String.Format("ListenForUpdateTransferMessages(...): Error while Update device with address {0}. Unable to serve requested transfer data! (startoffset and/or length is invalid)", addr));
                        response = new TransactionResponse(request.Address, request.Command, request.MessageId, null);
                      }
                    }
                    //-> the device wants us to finish the firmware update process
                    else if (request.Command == CommunicationBase.CMD_ENDUPDATETRANSFER)
                    {
                      //The actual Update is performed when RESET BOOTLOADER AND EXIT Command is stent after the End Update Transfer Command is answered!

                      if (request.PayloadData.Length == 1)
                      {
                        // The device's result byte is stored on the update operation currently in
                        // progress, if one exists.
                        if ((this.UpdateOperations != null) && (this.UpdateOperations[this.CurrentUpdateOperationIndex] != null))
                        {
                          this.UpdateOperations[this.CurrentUpdateOperationIndex].ErrorCode = request.PayloadData[0];
                        }

                        // Any non-zero result byte marks the update as failed.
                        if (request.PayloadData[0] != 0)
                        {
                          UpdateError = true;
                        }
                      }

                      //finish listening
                      this.StopListeningData();
                      // The end request is acknowledged with a single zero byte.
                      response = new TransactionResponse(request.Address, request.Command, request.MessageId, new byte[1]);
                    }
                    else
                    {
                      // Other commands get no answer, and the continue also skips the timeout
                      // accounting below, so the empty-read counter is neither reset nor
                      // increased.
                      continue;
                    }

                    //answer the command:
                    uint sentByteCount = 0;
                    bool wasSent = false;
                    // Without a write delegate wasSent stays false, so the update fails.
                    if (this.WriteToDevice != null)
                    {
                      wasSent = this.WriteToDevice(response.Transaction, ref sentByteCount);
                    }
                    // A partial write counts as failure just like a failed one.
                    if (!wasSent || (sentByteCount != response.Transaction.Length))
                    {
                      this.StopListeningData();
                      UpdateError = true;
                    }

                    // Progress is reported after each answered request and reflects the start
                    // offset of the last served chunk.
                    this._percentProgressCallback?.Invoke(progressValue);

                    response = null;
                }
              }
            }
            request = null;
          }

          // Any received bytes, even an invalid transaction, reset the counter, so only
          // consecutive empty reads lead to a timeout.
          if (!hasReceivedbytes)
          {
            timeoutCount++;
          }
          else
          {
            timeoutCount = 0;
          }

          if (timeoutCount > timeoutRetries)
          {
            UpdateError = true;
            this.StopListeningData();
            Logger.LogWarn("ListenSensorConnectionsForRecordData() Timeout while waiting for Firmware Update Transfer Requests!");
          }

          incommingData = null;
        }
      }
      catch (OperationCanceledException operationCanceledException)
      {
        Logger.LogInfo("ListenForLiveData() canceled!");
        // Cancellation is logged and rethrown to the caller instead of being turned into a false
        // result.
        throw operationCanceledException;
      }
      catch (Exception e)
      {
        Logger.LogException("ListenForLiveData() failed unexpected for shared sensor device!", e);
        // Any other exception ends the update with false.
        return false;
      }
      finally
      {
        this.IsListeningForData = false;
      }

      return (!UpdateError);
    }
  }
}

/*
 * Keeps a shared FTDI USB master connection ready for transactions. PrepareCommunication rebinds
 * to the requested device when there is no current master, the device id differs, or an IO error
 * is detected. If the device is absent, it marks every connection's streaming state Unknown and
 * reports the removal. Otherwise it adopts the device with default settings, lazily initialises
 * the shared interface, opens it and flushes both buffers. ExecuteTransaction sends a request
 * through DoTransaction on the current master's device id.
 */
using System;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication
{
  public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
        {

        protected async Task<bool> PrepareCommunication(int cmd)
        {
            return await this.PrepareCommunication(this.CurrentUSBMasterInfo.PnPDeviceId, cmd);
        }

        protected async Task<bool> PrepareCommunication(string pnpDeviceId, int cmd)
        {
            try
            {
                // Rebind when there is no master, another device was requested, or the same device
                // reports an IO error; a healthy current master skips straight to initialisation
                // and open.
                if ((this.CurrentUSBMasterInfo == null) || (!this.CurrentUSBMasterInfo.PnPDeviceId.Equals(pnpDeviceId)) ||
                    ((this.CurrentUSBMasterInfo != null) && (this.CurrentUSBMasterInfo.PnPDeviceId.Equals(pnpDeviceId)) && this.CheckForIOError())
                  )
                {
                    //DISCONNECT:
                    FTDI_USBDeviceInfo pluggedMaster = this.GetPluggedUSBDevice(pnpDeviceId);
                    // No device with this id is plugged in, so both requested and actual streaming
                    // state are reset for each connection before the removal is reported and the
                    // call fails.
                    if (pluggedMaster == null)
                    {
                        //NO Device at all in the requested Serialnumber
                        for (int i = 0; i < this.ConnectionCount; i++)
                        {
                            this._requestedStreamingStatus[i] = StreamingStatus.Unknown;
                            this._streamingStatus[i] = StreamingStatus.Unknown;
                        }
                        await this.Communication.HandleUsbDeviceRemoved(pnpDeviceId);
                        return false;
                    }
                    else
                    {
                        if (this.CurrentUSBMasterInfo != null)
                        {
                            Logger.LogInfo("Need to reinitialize Master because the USB Device was removed in between!");
                            // Only a previously active master gets this pause before it is
                            // disposed and reinitialised.
                            await Task.Delay(4000);
                        }

                        // The old master is disposed before the new device info is stored, and
                        // port and FT4222 settings go back to their defaults for the new device.
                        this.DisposeCurrentUSBMaster();

                        this.CurrentUSBMasterInfo = pluggedMaster;
                        this.CurrentPortSettings = this.DefaultPortSettings;
                        this.CurrentFT4222Settings = this.DefaultFT4222Settings;
                        pluggedMaster = null;
                    }
                }

                // The cancellation token sources are reset before initialisation so the new
                // interface does not start with tokens left from an earlier session.
                if (!this.IsSharedCommunicationInterfaceInitialized())
                {
                    this.ResetListenToAsyncCommunicationCancellationTokenSource();
                    this.ResetListenCancellationTokenSource();
                    this.InitSharedCommunicationInterface();
                }

                //connect
                if (this.OpenSharedConnection())
                {
                    //clear the content of our buffers:
                    if (0 > this.CleanOutputBuffer())
                        return false;

                    if (0 > this.CleanInputBuffer())
                        return false;

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("PrepareCommunication() failed unexpected!", ex);
                return false;
            }

            // Reached only when OpenSharedConnection returns false.
            Logger.LogError("PrepareCommunication() failed!");
            return false;
        }

        public async Task<TransactionResponse> ExecuteTransaction(TransactionRequest request)
        {
            return await this.DoTransaction(this.CurrentUSBMasterInfo.PnPDeviceId, request, 0, false);
        }





    }
}

/*
 * Opens a shared FTDI device for sensor clients, polls each ready client over it, and raises
 * record-transfer notifications on the application dispatcher. ConnectSharedSensorDevice finds the
 * plugged device by PnP id, resets the current master info, port settings and FT4222 settings to
 * their defaults, initializes the shared interface, and then opens the port. If a port is already
 * open, it is closed only when its serial number differs from the requested device.
 * PollFromClients depends on the CurrentUSBMasterInfo that the connect step stores.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX_NET;
using VisuPress.Logging;
using Helpers;

namespace FtdiCommunication
{
  public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
  {
    #region SharedDevice
    public async Task<bool> ConnectSharedSensorDevice(string pnpDeviceId)
    {
      // An empty or null id returns false before the connecting flag is set.
      if (("" == pnpDeviceId) || (pnpDeviceId == null))
      {
        return false;
      }

      // Set for the whole connect attempt and cleared in the finally block on every exit,
      // including early returns and caught exceptions.
      _isSharedDeviceConnecting = true;
      try
      {
        FTDI.FT_STATUS ft = FTDI.FT_STATUS.FT_SUCCESS;
        var deviceInfo = GetPluggedUSBDevice(pnpDeviceId);
        if (deviceInfo == null)
        {
          Logger.LogError("ConnectSharedSensorDevice(...) failed! Device not found!");

          return false;
        }

        // Earlier port and FT4222 settings are replaced by the defaults before the interface is
        // initialized.
        CurrentUSBMasterInfo = deviceInfo;
        CurrentPortSettings = DefaultPortSettings;
        CurrentFT4222Settings = DefaultFT4222Settings;
        InitSharedCommunicationInterface();
        if (!IsSharedCommunicationInterfaceInitialized())
        {
          return false;
        }

        // These checks run after initialization and return false without logging.
        if (CurrentUSBMasterInfo == null)
        {
          return false;
        }

        if (CurrentPortSettings == null)
        {
          return false;
        }

        if (null == CurrentUSBMasterInfo.SerialNumber)
        {
          return false;
        }

        if ("" == CurrentUSBMasterInfo.SerialNumber)
        {
          return false;
        }

        try
        {
          // When a port is already open, its serial number is compared with the requested device.
          // If they match, the port and its listeners are left running before OpenSharedConnection
          // is called.
          if (IsSharedConnectionOpen)
          {
            string serialNumber = "";
            ft = this.SharedDevicePort.GetSerialNumber(ref serialNumber);
            if (ft != FTDI.FT_STATUS.FT_SUCCESS)
            {
              await Logger.LogErrorAsync("ConnectSharedSensorDevice(...) failed! Lesen von Serialnumber nicht möglich!");

              return false;
            }

            if (serialNumber != CurrentUSBMasterInfo.SerialNumber)
            {
              // Both listeners are cancelled before the old port is closed.
              if (IsListeningForAsyncCommunication)
              {
                CancelListeningAsyncCommunication();
              }
              if (IsListeningForStreamData)
              {
                CancelListeningData();
              }

              // New device set, close already formerly set device
              CloseSharedConnection();
            }
            serialNumber = null;
          }
          else
          {
            // With no open port, any running listeners are still cancelled so they don't outlive
            // the reconnect.
            if (IsListeningForAsyncCommunication)
            {
              CancelListeningAsyncCommunication();
            }
            if (IsListeningForStreamData)
            {
              CancelListeningData();
            }
          }

          if (IsSharedCommunicationInterfaceInitialized())
          {
            // After opening, the cancellation token sources for async-communication and data
            // listening are reset so listening can start again.
            OpenSharedConnection();
            ResetListenToAsyncCommunicationCancellationTokenSource();
            ResetListenCancellationTokenSource();
          }
          else
          {
            await Logger.LogErrorAsync("ConnectSharedDevice(...) failed! SharedCommunicationInterface is not initialized!");

            return false;
          }

          // Success depends only on whether the port reports open after OpenSharedConnection.
          if (!IsSharedConnectionOpen)
          {
            await Logger.LogErrorAsync("ConnectSharedDevice(...) failed! Verbindung konnte nicht geöffnet werden!");

            return false;
          }

          return true;
        }
        catch (Exception exception)
        {
          await Logger.LogExceptionAsync("ConnectSharedDevice(...) failed!", exception);
          return false;
        }
      }
      finally
      {
        _isSharedDeviceConnecting = false;
      }
    }
    #endregion

    #region SendToClients
    /// <summary>
    /// Returns true once every index has been visited, even if some polls failed. It returns false
    /// when there is no shared port or an unexpected exception occurs. Cancellation is rethrown to
    /// the caller.
    /// </summary>
    async Task<bool> PollFromClients(CancellationToken cancelToken)
    {
      if (SharedDevicePort == null)
      {
        return false;
      }

      try
      {
        for (short nDeviceIndex = 0; nDeviceIndex < ConnectionCount; nDeviceIndex++)
        {
          // For example, with ConnectionCount 3 and index 1 not ready, only indexes 0 and 2 are
          // polled, in that order.
          if (!IsSensorClientReadyToStream(nDeviceIndex))
          {
            continue;
          }

          byte[] inputBuffer = await Communication.PollData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nDeviceIndex));
          // An empty reply is treated as a transaction timeout for that client, and the loop
          // continues with the next index.
          if (0 < inputBuffer.Length)
          {
            await NotifyForNewLiveData(nDeviceIndex, inputBuffer);
          }
          else
          {
            NotifyForDisturbedCommunication(nDeviceIndex, CommunicationInterruptionType.TransactionTimeout);
            Logger.LogInfo($"PollFromClients() Polling on connection with index " + nDeviceIndex + " failed! Input buffer size (" + inputBuffer.Length + ")");
          }
        }
        return true;
      }
      catch (OperationCanceledException ocException)
      {
        Logger.LogInfo("PollFromClients() canceled!");

        throw ocException;
      }
      catch (Exception exception)
      {
        Logger.LogException("PollFromClients() failed unexpected for shared device!", exception);
      }

      return false;
    }
    #endregion

    #region Notifications
    /// <summary>
    /// The handler runs on the app dispatcher at Normal priority and is invoked only while the
    /// progress event is subscribed.
    /// </summary>
    private async Task NotifyWillStartRecordTransferData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, string filename, int percent)
    {
      await CurrentAppDispatcher.InvokeAsync(async () =>
      {
        if (IsNotifyProgressRecordTransferDataSubscribed)
        {
          await OnNotifyProgressRecordTransferData?.Invoke(sender, nSensorConnectionIndex, filename, percent);
        }
      }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Same dispatcher pattern as the progress notification, but this instance is passed as the
    /// sender.
    /// </summary>
    protected virtual async Task NotifyForEndRecordTransferData(int nSensorConnectionIndex, bool finishedSuccessful)
    {
      await CurrentAppDispatcher.InvokeAsync(async () =>
      {
        if (IsNotifyEndRecordTransferDataSubscribed)
        {
          await OnNotifyEndRecordTransferData?.Invoke(this, nSensorConnectionIndex, finishedSuccessful);
        }
      }, System.Windows.Threading.DispatcherPriority.Normal);
    }
    #endregion
  }
}

/*
 * Runs a firmware update for one entry of UpdateOperations: it reads the image file into memory,
 * asks the remote device at the operation's address to start a transfer, then passes the bytes to
 * Communication.HandleUpdateTransfer. Failures are reported through
 * notifyEndFirmwareUpdateTransferDataAsync(false). DoUpdateTransfer and
 * Listen_SharedSensorConnectionForUpdateTransfer are the receiving side. They use
 * SharedDevicePort, opening it through PrepareCommunication when it is null, and
 * Listen_SharedSensorConnectionForUpdateTransfer sets IsListenThreadFinished when it ends.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {

        /// <summary>
        /// Returns true only when the device accepted the start message and HandleUpdateTransfer
        /// reported success; a missing file, an empty image or a refused start leaves the result
        /// false.
        /// </summary>
        public async Task<bool> DoFirmwareUpdate(int updateOperationIndex)
        {
            bool retValue = false;

            // A null or empty list, or an index outside 0..Count-1, returns false without changing
            // any state or calling notifyEndFirmwareUpdateTransferDataAsync.
            if (UpdateOperations == null || UpdateOperations.Count == 0)
                return false;

            if (updateOperationIndex < 0 || updateOperationIndex >= UpdateOperations.Count)
                return false;

            var updateOperation = UpdateOperations[updateOperationIndex];
            if (updateOperation == null)
                return false;

            // The outer finally notifies the end with false whenever the result is false, so a
            // missing file, an empty image, a refused start and an exception are all reported
            // once; on success this method sends no end notification.
            try
            {
                Exception origException = null;
                int capturedState = 0;

                try
                {
                    /// 0. Exclusive UpdateOperation

                    await _updateStateChanged(UpdateState.RunningUpdateOperation, true, updateOperationIndex.ToString());
                    // The operation is marked Processing only after the update state change has
                    // been announced; nothing in this method sets a later state.
                    updateOperation.State = UpdateOperation.OperationState.Processing;

                    /// 1. Read image into RAM

                    if (File.Exists(updateOperation.BinaryFile))
                    {
                        // The whole image is read into one array; a zero-length file skips the
                        // transfer and counts as failure.
                        byte[] firmwareImageBinary = File.ReadAllBytes(updateOperation.BinaryFile);
                        if (firmwareImageBinary != null && firmwareImageBinary.Length > 0)
                        {
                            /// 3. start transfer on remote device

                            bool startUpdateTransferMessageSend = await Communication.StartUpdateTransfer(
                                CurrentUSBMasterInfo.PnPDeviceId,
                                (ushort)updateOperation.Address,
                                updateOperation.OperationalInfoString);

                            if (startUpdateTransferMessageSend)
                            {
                                /// 4. HandleUpdateTransfer

                                _percentProgressCallback?.Invoke(0);

                                // The transfer handler's result becomes the method's result.
                                retValue = await Communication.HandleUpdateTransfer(
                                    CurrentUSBMasterInfo.PnPDeviceId,
                                    (ushort)updateOperation.Address,
                                    firmwareImageBinary);
                            }
                            else
                            {
                                retValue = false;
                            }
                        }
                        firmwareImageBinary = null;
                    }
                }
                catch (Exception ex)
                {
                    origException = ex;
                    capturedState = 1;
                }

                // The caught exception is kept and logged here, after the catch block, and the
                // result is forced to false.
                if (capturedState == 1)
                {
                    await Logger.LogExceptionAsync("DoFirmwareUpdate(...) failed!", origException);

                    retValue = false;
                }
            }
            finally
            {
                if (!retValue)
                    await notifyEndFirmwareUpdateTransferDataAsync(false);
            }

            return retValue;
        }


        public async Task<bool> DoUpdateTransfer(string pnpDeviceId, ushort addr, byte[] firmwareImageBinary)
        {
            // The token is read before the task starts and passed to Task.Run, so a cancellation
            // requested before the delegate runs makes awaiting the task throw
            // OperationCanceledException without running the body.
            var cts = Communication.CancelOperationTokenSource.Token;
            var task = Task.Run(async () =>
            {
                bool receivedImg = false;

                try
                {
                    if (Communication.CancelOperationTokenSource != null)
                        Communication.CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

                    bool canListen = false;
                    // An open shared port is reused; otherwise PrepareCommunication(-1) must
                    // succeed before listening, and if it fails the result stays false.
                    if (SharedDevicePort == null)
                        canListen = await PrepareCommunication(-1);
                    else
                        canListen = true;

                    if (canListen)
                        receivedImg = Start_ListenSharedSensorConnectionForUpdateTransfer(addr, firmwareImageBinary);
                }
                catch (OperationCanceledException ocex)
                {
                    // Cancellation reaches the caller as an exception, while other exceptions are
                    // logged and turned into false.
                    throw ocex;
                }
                catch (Exception ex)
                {
                    Logger.LogException("DoUpdateTransfer() failed unexpected!", ex);
                    return false;
                }

                return receivedImg;
            }, cts);

            bool updateResult = await task;
            return updateResult;
        }


        /// <summary>
        /// Always reports its outcome through notifyEndFirmwareUpdateTransferDataAsync, with false
        /// when no shared port is open, unless listening throws.
        /// </summary>
        public async Task Listen_SharedSensorConnectionForUpdateTransfer(ushort addr, byte[] firmwareImageBinary)
        {
            await Task.Run(async () =>
            {
                try
                {
                    Logger.LogInfo(string.Format("Starting SharedReadingTask (ID:{0}) for listen UpdateTransferMessages...", Task.CurrentId));

                    if (SharedDevicePort == null)
                    {
                        await notifyEndFirmwareUpdateTransferDataAsync(false);
                        return;
                    }

                    bool ret = await ListenForUpdateTransferMessages(addr, firmwareImageBinary);

                    await notifyEndFirmwareUpdateTransferDataAsync(ret);
                }
                finally
                {
                    // Set in finally so IsListenThreadFinished becomes true even when listening
                    // throws; the exception still reaches the caller afterwards.
                    IsListenThreadFinished = true;
                    Logger.LogInfo(string.Format("Ending SharedReadingTask (ID:{0}) for listen UpdateTransferMessages...", Task.CurrentId));
                }
            });
        }
    }
}

/*
 * Runs a staged firmware update: it extracts an update package, reads it into a list of update
 * operations, checks the master and client devices, then runs the operations one after another.
 * Each stage is reported through the state callback. ExecuteFirmwareUpdateAsync starts the first
 * operation on a background task and blocks on SignalEvent_FirmwareUpdateFinished. The handler
 * attached to OnEndFirmwareUpdateTransferData then either starts the next operation or stops the
 * run, and sets that event. Both methods share UpdateOperations, CurrentUpdateOperationIndex,
 * failedUpdateOperationsCount and _firmwareUpdateFilePath.
 */
namespace FtdiCommunication
{
    using Helpers;

    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.IO;
    using DorroRix;

    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {

        /// <summary>
        /// Returns -2 when there is no state callback, when extraction, processing or a device
        /// check fails, or on an exception. Returns -1 when a checked Start or processing callback
        /// answers false. Otherwise it returns the number of failed operations.
        /// </summary>
        public async Task<int> ExecuteFirmwareUpdateAsync(string updateFilepathName, UpdateStateChanged updateStateChangedCallback, PercentProgressCallback percentProgressCallback, GetPageStringResourceDelegate getStringResouceHandler)
        {
            _updateStateChanged = updateStateChangedCallback;
            // A null progress callback stays null, so the transfer handler skips progress
            // reporting.
            _percentProgressCallback = percentProgressCallback == null ? null : new VisuPress.PercentProgressCallback(percentProgressCallback);
            _getPageStringResource = getStringResouceHandler;
            // Reset before the run, so a Set left over from an earlier update cannot end the wait
            // below at once.
            SignalEvent_FirmwareUpdateFinished.Reset();

            // This return comes before the try block, so the handler is never attached and nothing
            // needs cleaning up.
            if (_updateStateChanged == null)
                return -2;

            try
            {
                // The handler must be attached before the first operation starts, or that
                // operation's completion would not advance the run.
                PrepareFirmwareUpdate();
                UpdateOperations = new List<UpdateOperation>();
                CurrentUpdateOperationIndex = 0;
                failedUpdateOperationsCount = 0;
                // With an empty path, Directory.Exists is false, so the cleanup deletes nothing
                // unless the path is set during the run.
                _firmwareUpdateFilePath = "";

                if (!await _updateStateChanged(UpdateState.StartExtractUpdatePackage, true, null))
                    return -1;

                List<string> extractedFiles = await ExtractFirmwareZip(updateFilepathName);
                if (extractedFiles == null || extractedFiles.Count == 0)
                {
                    await _updateStateChanged(UpdateState.FinishExtractUpdatePackage, false, null);
                    return -2;
                }
                await _updateStateChanged(UpdateState.FinishExtractUpdatePackage, true, null);

                if (!await _updateStateChanged(UpdateState.StartProcessUpdatePackage, true, null))
                    return -1;

                // A null result marks failure; a non-null result is passed on as the data of
                // FinishProcessUpdatePackage.
                string processResult = await ReadFirmwareUpdate(extractedFiles);
                if (processResult == null)
                {
                    await _updateStateChanged(UpdateState.FinishProcessUpdatePackage, false, null);
                    return -2;
                }
                if (!await _updateStateChanged(UpdateState.FinishProcessUpdatePackage, true, processResult))
                    return -1;

                await _updateStateChanged(UpdateState.StartMasterDeviceCheck, true, null);
                bool masterDeviceReady = await CheckMasterDeviceBeforeFirmwareUpdate();
                if (!masterDeviceReady)
                {
                    await _updateStateChanged(UpdateState.FinishMasterDeviceCheck, false, null);
                    return -2;
                }
                await _updateStateChanged(UpdateState.FinishMasterDeviceCheck, true, null);

                if (!await _updateStateChanged(UpdateState.StartClientDeviceCheck, true, null))
                    return -1;

                bool clientDevicesReady = await CheckClientDevicesBeforeFirmwareUpdate();
                if (!clientDevicesReady)
                {
                    await _updateStateChanged(UpdateState.FinishClientDeviceCheck, false, null);
                    return -2;
                }
                await _updateStateChanged(UpdateState.FinishClientDeviceCheck, true, null);

                // Inform state about current operation!
                await _updateStateChanged(UpdateState.StartUpdateOperation, true, CurrentUpdateOperationIndex.ToString());
                // The task is not awaited; each operation's end is reported through the transfer
                // event, whose handler runs the later operations.
                Task.Run(() => DoFirmwareUpdate(CurrentUpdateOperationIndex));
                // A -1 millisecond span is the infinite timeout value in .NET, so this thread
                // blocks until the handler sets the event.
                EventHandling.WaitForEvent(SignalEvent_FirmwareUpdateFinished, TimeSpan.FromMilliseconds(-1));
            }
            catch (Exception)
            {
                return -2;
            }
            finally
            {
                // Runs on every exit from the try block, early returns included, so extracted
                // files are removed and the handler is detached.
                if (Directory.Exists(_firmwareUpdateFilePath))
                    Directory.Delete(_firmwareUpdateFilePath, true);
                FinishFirmwareUpdate();
            }

            // An exception in the try block returns -2 above.
            return failedUpdateOperationsCount;
        }

        /// <summary>
        /// Attaches the handler that continues the update after each transfer step.
        /// </summary>
        private void PrepareFirmwareUpdate()
        {
            // Removing an unattached handler does nothing; removing first keeps a single
            // subscription, so one completion is never handled twice.
            OnEndFirmwareUpdateTransferData -= ConnectionManager_OnEndUpdateTransferData;
            OnEndFirmwareUpdateTransferData += ConnectionManager_OnEndUpdateTransferData;
        }

        /// <summary>
        /// Detaches the handler attached by PrepareFirmwareUpdate.
        /// </summary>
        private void FinishFirmwareUpdate()
        {
            OnEndFirmwareUpdateTransferData -= ConnectionManager_OnEndUpdateTransferData;
        }

        /// <summary>
        /// Reset at the start of each run and increased by the transfer handler; it becomes the
        /// method's result.
        /// </summary>
        private int failedUpdateOperationsCount = 0;

        /// <summary>
        /// Marks the current operation Done or Failed. After a success it starts the next
        /// operation; after a failure it cancels all later ones. When nothing is left to run, it
        /// sets the finish event.
        /// </summary>
        async private Task ConnectionManager_OnEndUpdateTransferData(ConnectionManagerFtdiBase sender, bool finishedSuccessful)
        {
            try
            {
                if (UpdateOperations[CurrentUpdateOperationIndex] != null)
                {
                    if (_percentProgressCallback != null)
                        await _percentProgressCallback(100);

                    if (finishedSuccessful)
                    {
                        UpdateOperations[CurrentUpdateOperationIndex].State = UpdateOperation.OperationState.Done;
                        int updateDelay = UpdateOperations[CurrentUpdateOperationIndex].AfterFinishDelay;
                        // Inform state about current operation!
                        await _updateStateChanged(UpdateState.RunningUpdateOperation, true, CurrentUpdateOperationIndex.ToString());
                        // Waits the operation's AfterFinishDelay in milliseconds before the next
                        // operation is started.
                        await Task.Delay(updateDelay);

                        // With 3 operations, success at index 2 raises the index to 3, which is
                        // not below 3, so the files are removed and the run ends.
                        if (++CurrentUpdateOperationIndex < UpdateOperations.Count)
                        {
                            // Inform state about current operation!
                            await _updateStateChanged(UpdateState.StartUpdateOperation, true, CurrentUpdateOperationIndex.ToString());
                            Task.Run(() => DoFirmwareUpdate(CurrentUpdateOperationIndex));
                        }
                        else
                        {
                            if (Directory.Exists(_firmwareUpdateFilePath))
                                Directory.Delete(_firmwareUpdateFilePath, true);
                            SignalEvent_FirmwareUpdateFinished.Set();
                        }
                    }
                    else
                    {
                        // An Avoided state is kept rather than overwritten, but the operation
                        // still counts as failed.
                        if (UpdateOperations[CurrentUpdateOperationIndex].State != UpdateOperation.OperationState.Avoided)
                        {
                            UpdateOperations[CurrentUpdateOperationIndex].State = UpdateOperation.OperationState.Failed;
                        }
                        ++failedUpdateOperationsCount;
                        // Inform state about current operation!
                        await _updateStateChanged(UpdateState.RunningUpdateOperation, false, CurrentUpdateOperationIndex.ToString());

                        // No write operations after failed operation without any error! Finish!
                        int finishedIndex = CurrentUpdateOperationIndex + 1;
                        // With 5 operations and a failure at index 1, indices 2, 3 and 4 become
                        // Canceled and the index ends at 4.
                        for (int indexFinish = finishedIndex; indexFinish < UpdateOperations.Count; indexFinish++)
                        {
                            UpdateOperations[indexFinish].State = UpdateOperation.OperationState.Canceled;
                            CurrentUpdateOperationIndex++;
                        }
               
                        if (Directory.Exists(_firmwareUpdateFilePath))
                            Directory.Delete(_firmwareUpdateFilePath, true);
                        SignalEvent_FirmwareUpdateFinished.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches errors such as an index outside the list, so the waiting caller is still
                // released instead of blocking forever.
                await DorroRix.Logging.Logger.LogExceptionAsync($"ConnectionManager_OnEndUpdateTransferData(...) files unexpected!", ex);
                // Setting the index to -1 makes the finally block below remove the extracted
                // files; the finish event releases the waiting ExecuteFirmwareUpdateAsync.
                CurrentUpdateOperationIndex = -1;
                SignalEvent_FirmwareUpdateFinished.Set();
            }
            finally
            {
                // The index equals Count after the last success and is -1 after an exception; in
                // both cases the extraction directory is removed.
                if (CurrentUpdateOperationIndex < 0 || CurrentUpdateOperationIndex >= UpdateOperations.Count)
                {
                    if (Directory.Exists(_firmwareUpdateFilePath))
                        Directory.Delete(_firmwareUpdateFilePath, true);
                }
            }
        }
    }
}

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

        public async Task<int> ExecuteFirmwareUpdateAsync(string updateFilepathName, UpdateStateChanged updateStateChangedCallback, PercentProgressCallback percentProgressCallback, GetPageStringResourceDelegate getStringResouceHandler)
        {
            updateStateChangedHandler = updateStateChangedCallback;
            percentProgressHandler = percentProgressCallback;
            getStringResourceHandler = getStringResouceHandler;
            SignalEvent_FirmwareUpdateFinished.Reset();

            // Negative results mean no step ran. -2 means a missing callback or a failed stage,
            // and -1 means the callback declined to continue. Zero or more is the failed step
            // count.
            if (updateStateChangedHandler == null)
                return -2;

            try
            {
                PrepareFirmwareUpdate();
                UpdateOperations = new List<UpdateOperation>();
                CurrentUpdateOperationIndex = 0;
                failedUpdateOperationsCount = 0;
                UpdateExtractedDirectoryPath = "";

                // Returning false from a Start state callback stops the update before that stage
                // runs. Master check and client check completions are not checked this way.
                if (!await updateStateChangedHandler(UpdateState.StartExtractUpdatePackage, true, null))
                    return -1;

                List<string> extractedFiles = await ExtractFirmwareUpdatePackage(updateFilepathName);
                if (extractedFiles == null || extractedFiles.Count == 0)
                {
                    await updateStateChangedHandler(UpdateState.FinishExtractUpdatePackage, false, null);
                    return -2;
                }
                await updateStateChangedHandler(UpdateState.FinishExtractUpdatePackage, true, null);

                if (!await updateStateChangedHandler(UpdateState.StartProcessUpdatePackage, true, null))
                    return -1;

                string processResult = await ProcessFirmwareUpdatePackage(extractedFiles);
                if (processResult == null)
                {
                    await updateStateChangedHandler(UpdateState.FinishProcessUpdatePackage, false, null);
                    return -2;
                }
                if (!await updateStateChangedHandler(UpdateState.FinishProcessUpdatePackage, true, processResult))
                    return -1;

                await updateStateChangedHandler(UpdateState.StartMasterDeviceCheck, true, null);
                bool masterDeviceReady = await CheckMasterDeviceBeforeFirmwareUpdate();
                if (!masterDeviceReady)
                {
                    await updateStateChangedHandler(UpdateState.FinishMasterDeviceCheck, false, null);
                    return -2;
                }
                await updateStateChangedHandler(UpdateState.FinishMasterDeviceCheck, true, null);

                if (!await updateStateChangedHandler(UpdateState.StartClientDeviceCheck, true, null))
                    return -1;

                bool clientDevicesReady = await CheckClientDevicesBeforeFirmwareUpdate();
                if (!clientDevicesReady)
                {
                    await updateStateChangedHandler(UpdateState.FinishClientDeviceCheck, false, null);
                    return -2;
                }
                await updateStateChangedHandler(UpdateState.FinishClientDeviceCheck, true, null);

                // Inform state about current operation!
                await updateStateChangedHandler(UpdateState.StartUpdateOperation, true, CurrentUpdateOperationIndex.ToString());
                // This is not awaited. The first step runs on the thread pool while this thread
                // waits on the event below.
                Task.Run(ExecuteFirstUpdateOperationAsync);
                // Blocks with no timeout until a transfer handler sets the event. If no step ever
                // reports its end, this call never returns and the finally block never runs.
                EventHandling.WaitForEvent(SignalEvent_FirmwareUpdateFinished, TimeSpan.FromMilliseconds(-1));
            }
            catch (Exception)
            {
            }
            finally
            {
                // The directory may already be gone because the end handler also removes it. The
                // Exists check keeps that from throwing here.
                if (Directory.Exists(UpdateExtractedDirectoryPath))
                    Directory.Delete(UpdateExtractedDirectoryPath, true);
                FinishFirmwareUpdate();
            }

            // An exception in the try block is swallowed, so the count at that moment is returned.
            // That can be 0 even though no step finished.
            return failedUpdateOperationsCount;
        }

        /// <summary>
        /// Runs when a step's data transfer ends. Each success starts the next step on a new task,
        /// so the steps form a chain that ends by setting SignalEvent_FirmwareUpdateFinished, which
        /// releases the waiting ExecuteFirmwareUpdateAsync.
        /// </summary>
        async private Task ConnectionManager_OnEndUpdateTransferData(ConnectionManagerFtdiBase sender, bool finishedSuccessful)
        {
            try
            {
                if (UpdateOperations[CurrentUpdateOperationIndex] != null)
                {
                    if (percentProgressHandler != null)
                        await percentProgressHandler(100);

                    if (finishedSuccessful)
                    {
                        UpdateOperations[CurrentUpdateOperationIndex].State = UpdateOperation.OperationState.Done;
                        // The step's AfterFinishDelay is read before the index moves on, and it is
                        // applied before the next step starts.
                        int updateDelay = UpdateOperations[CurrentUpdateOperationIndex].AfterFinishDelay;
                        // Inform state about current operation!
                        await updateStateChangedHandler(UpdateState.ContinueUpdateOperation, true, CurrentUpdateOperationIndex.ToString());
                        await Task.Delay(updateDelay);

                        // The index moves forward before the next step starts, because that step
                        // and the next end handler both read CurrentUpdateOperationIndex. With
                        // three steps, a success at index 2 makes it 3, so the else branch
                        // finishes the update.
                        if (++CurrentUpdateOperationIndex < UpdateOperations.Count)
                        {
                            // Inform state about current operation!
                            await updateStateChangedHandler(UpdateState.StartUpdateOperation, true, CurrentUpdateOperationIndex.ToString());
                            Task.Run(ExecuteNextUpdateOperationAsync);
                        }
                        else
                        {
                            if (Directory.Exists(UpdateExtractedDirectoryPath))
                                Directory.Delete(UpdateExtractedDirectoryPath, true);
                            SignalEvent_FirmwareUpdateFinished.Set();
                        }
                    }
                    else
                    {
                        // A step already marked Avoided keeps that state, but it still counts
                        // toward failedUpdateOperationsCount.
                        if (UpdateOperations[CurrentUpdateOperationIndex].State != UpdateOperation.OperationState.Avoided)
                        {
                            UpdateOperations[CurrentUpdateOperationIndex].State = UpdateOperation.OperationState.Failed;
                        }
                        ++failedUpdateOperationsCount;
                        // Inform state about current operation!
                        await updateStateChangedHandler(UpdateState.ContinueUpdateOperation, false, CurrentUpdateOperationIndex.ToString());

                        // No write operations after failed operation without any error! Finish!
                        int finishedIndex = CurrentUpdateOperationIndex + 1;
                        // One failure stops the chain. Every later step is marked Canceled and the
                        // index is moved past the last one, so with five steps and a failure at
                        // index 1 the index ends at 4. Canceled steps are not counted as failed.
                        for (int indexFinish = finishedIndex; indexFinish < UpdateOperations.Count; indexFinish++)
                        {
                            UpdateOperations[indexFinish].State = UpdateOperation.OperationState.Canceled;
                            CurrentUpdateOperationIndex++;
                        }
               
                        if (Directory.Exists(UpdateExtractedDirectoryPath))
                            Directory.Delete(UpdateExtractedDirectoryPath, true);
                        SignalEvent_FirmwareUpdateFinished.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                await DorroRix.Logging.Logger.LogExceptionAsync($"ConnectionManager_OnEndUpdateTransferData(...) files unexpected!", ex);
                // Setting the index to -1 makes the finally block below remove the extracted
                // files. The finish event is not set on this path.
                CurrentUpdateOperationIndex = -1;
            }
            finally
            {
                // The extracted directory is removed only once the index has left the list,
                // meaning the update ended or an error occurred.
                if (CurrentUpdateOperationIndex < 0 || CurrentUpdateOperationIndex >= UpdateOperations.Count)
                {
                    if (Directory.Exists(UpdateExtractedDirectoryPath))
                        Directory.Delete(UpdateExtractedDirectoryPath, true);
                }
            }
        }
    }
}

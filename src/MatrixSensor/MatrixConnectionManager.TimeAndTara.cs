/*
 * Keeps connected clients' clocks aligned with the host's UTC clock, writes tare values to one
 * client, and starts live data streaming on compatible clients. Time sync goes through the
 * connections in order. For each client it reads the client time over WifiCommunication, corrects
 * it by half the measured round trip, and writes a new time when the offset is outside a
 * configured tolerance, then reads again to verify. Tare saving and streaming start send
 * per-client commands through WifiCommunication, addressing clients via ClientAddressFromIndex,
 * with 100 ms pauses between retries.
 */
using System;
using System.Threading.Tasks;
using FtdiCommunication.MatrixSensor.Pressure;
using static VisuPress.Logging.Logger;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        /// <summary>
        /// SynchronizeTime()
        /// </summary>
        /// <returns></returns>
        public async Task<bool> SynchronizeTime()
        {
            // Any unexpected exception is logged and turns the overall result into false.
            try
            {
                bool[] bArrSuccessful = ResetArrayForAllConnections(false);
                for (int i = 0; i < ConnectionCount; i++)
                {
                    if (bArrSuccessful[i]) continue;
                    // Clients without a compatible connection count as synchronized, so they
                    // cannot fail the overall result.
                    if (!IsCompatibleClientConnected(i))
                    {
                        bArrSuccessful[i] = true;
                        continue;
                    }
                    // Clients are synchronized one after another, so total time grows with the
                    // connection count and the retry settings.
                    bArrSuccessful[i] = await SynchronizeTimeForClient(i);
                }
                // The overall result is ArrayHelper.IfAll over the per-connection flags.
                return Helpers.ArrayHelper.IfAll(bArrSuccessful, true);
            }
            catch (Exception ex) { await LogExceptionAsync("SynchronizeTime(...) failed unexpected!", ex); }
            return false;
        }

        /// <summary>
        /// SynchronizeTimeForClient(int)
        /// </summary>
        /// <param name="clientIdx"></param>
        /// <returns></returns>
        private async Task<bool> SynchronizeTimeForClient(int clientIdx)
        {
            bool bSuccessful = false;
            try
            {
                if (!IsCompatibleClientConnected(clientIdx)) return true;
                // The retry limit and the tolerance in milliseconds come from application
                // settings.
                int tries = 0; int triesMax = Properties.Settings.Default.SyncTimeCheckRetryLimit; double syncTimeTolerance = Properties.Settings.Default.SyncTimeAllowedToleranceInMs;
                // With a limit of zero or less, the client clock is set once to the current UTC
                // time without measuring or verifying, and that write's result is returned.
                if (triesMax <= 0) return bSuccessful = await WifiCommunication.SetSysTime(CurrentConnectedDeviceSet.PnPDeviceId, ClientAddressFromIndex(clientIdx), DateTime.UtcNow);
                // Each outer pass measures the offset and, if it is out of tolerance, writes a
                // corrected time; the next pass then checks that time again.
                while (tries < triesMax)
                {
                    DateTime? dtMasterBefore = null, dtClient = null, dtMasterAfter = null, dtMasterTransferStop = null; TimeSpan? tsTransport = TimeSpan.FromMilliseconds(0); bool bSyncDone = false; int tries2 = 0, triesMax2 = 5;
                    while (tries2 < triesMax2)
                    {
                        // The read is timed on the host side to estimate the transport delay.
                        dtMasterBefore = DateTime.UtcNow; dtClient = await WifiCommunication.GetSysTime(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx));
                        dtMasterTransferStop = DateTime.UtcNow;
                        // A null or DateTime.MinValue reply counts as a failed read and is retried
                        // up to five times, 100 ms apart.
                        if (dtClient != null && dtClient != DateTime.MinValue)
                        {
                            tsTransport = dtMasterTransferStop - dtMasterBefore;
                            // Half the round trip is taken as the one-way delay: a read started at
                            // 10:00:00.000 and finished at 10:00:00.040 gives 20 ms, so a client
                            // reply of 10:00:00.050 yields 10:00:00.030 on the next line.
                            tsTransport = TimeSpan.FromMilliseconds(tsTransport.Value.TotalMilliseconds / 2);
                            dtMasterAfter = dtClient - tsTransport;
                            bSyncDone = true; break;
                        }
                        tries2++;
                        await Task.Delay(100);
                    }
                    if (!bSyncDone) { await LogErrorAsync(string.Format("SynchronizeTimeForClient({0}) failed because GetSysTime(...) failed {1} times!", clientIdx, triesMax2)); return false; }
                    // The corrected client time must lie strictly within the tolerance on either
                    // side of the host time taken before the read; with 50 ms tolerance the
                    // 10:00:00.030 example passes.
                    if ((dtMasterAfter < (dtMasterBefore + TimeSpan.FromMilliseconds(syncTimeTolerance))) &&
                        (dtMasterAfter > (dtMasterBefore - TimeSpan.FromMilliseconds(syncTimeTolerance))))
                    {
                        bSuccessful = true;
                        await LogInfoAsync(string.Format("SynchronizeTimeForClient({0}) successful!", clientIdx));
                        return bSuccessful;
                    }
                    bool bSyncTimeDone = false; tries2 = 0;
                    while (tries2 < triesMax2)
                    {
                        // The written time is the current host time plus the estimated one-way
                        // delay, so the client clock should be close to host time when the command
                        // arrives.
                        DateTime dtClient2 = DateTime.UtcNow + tsTransport.GetValueOrDefault();
                        bSyncTimeDone = await WifiCommunication.SetSysTime(CurrentConnectedDeviceSet.PnPDeviceId, ClientAddressFromIndex(clientIdx), dtClient2);
                        if (bSyncTimeDone) break;
                        tries2++;
                        await Task.Delay(100);
                    }
                    // A write that fails five times ends the whole sync with false instead of
                    // starting another outer pass.
                    if (!bSyncTimeDone) { await LogErrorAsync(string.Format("SynchronizeTimeForClient({0}) failed because SetSysTime(...) failed {1} times!", clientIdx, triesMax2)); return false; }
                    tries++;
                }
                // Reaching here means every outer pass found the clock out of tolerance.
                bSuccessful = false;
                await LogInfoAsync(string.Format("SynchronizeTimeForClient({0}) failed after {1}th try!", clientIdx, tries + 1));
            }
            catch (Exception ex) { await LogExceptionAsync("SynchronizeTimeForClient(...) failed unexpected!", ex); }
            return bSuccessful;
        }

        /// <summary>
        /// SaveTaraToClient(int, float[])
        /// </summary>
        /// <param name="clientIdx"></param>
        /// <param name="newTaraValues"></param>
        /// <returns></returns>
        public async Task<bool> SaveTaraToClient(int clientIdx, float[] newTaraValues)
        {
            bool bSuccessful = false;
            try
            {
                int tries = 0, triesMax = 5;
                while (tries < triesMax)
                {
                    #region Try
                    var retVal = await WifiCommunication.SetTaraInfo(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx), newTaraValues);
                    switch (retVal)
                    {
                        case 0:
                            return true;
                        default:
                            // A negative status aborts at once with false, while a positive status
                            // is retried after 100 ms.
                            if (retVal < 0) return false;
                            tries++;
                            await Task.Delay(100);
                            break;
                    }
                    #endregion Try
                }
                // After 5 positive statuses in a row, the method reports failure.
                return bSuccessful;
            }
            catch (Exception ex) { LogException("SaveTaraToClient(...) failed!", ex); }
            return bSuccessful;
        }

        /// <summary>
        /// StartStreamingAllClients()
        /// </summary>
        /// <returns></returns>
        public async Task<bool[]> StartStreamingAllClients()
        {
            bool[] bArrStartStreamCommandoTransmitted; int cntThreads = 0;
            bArrStartStreamCommandoTransmitted = new bool[ConnectionCount];
            #region Try
            for (ushort i = 0; i < ConnectionCount; i++)
            {
                // Listening is re-enabled for every index before the check, and clients without a
                // compatible client and sensor are flagged to stop listening and stay false in the
                // result.
                AllowListeningDataFromClient(i);
                if (!IsCompatibleClientAndSensorConnected(i)) { ShallStopListeningDataFromClient[i] = true; continue; }
                // The counter includes compatible clients even when no start command is sent
                // because data is being polled.
                cntThreads++;
                if (IsPollingData) continue;
                // These copies fix the index and address captured by the lambda for this
                // iteration.
                ushort idx = i, addr = ClientAddressFromIndex(idx);
                // The task is awaited before the next iteration, so start commands go out to one
                // client at a time.
                await Task.Run(async () =>
                {
                    bool[] bArrBeforeExecution = DataStreamingStarted;
                    bool bExecSuccessful = await WifiCommunication.StartStreamDataWithIMUData(CurrentUSBMasterInfo.PnPDeviceId, addr, WifiCommunication.IMUDataRequestForStreaming);
                    // The command's success is written into the array obtained from
                    // DataStreamingStarted, while the streaming state and transmitted flag below
                    // are set whether or not it succeeded.
                    bArrBeforeExecution[idx] = bExecSuccessful;
                    ShallStreamingState[idx] = StreamingStatus.StreamingLiveData;
                    bArrStartStreamCommandoTransmitted[idx] = true;
                });
            }
            #endregion Try
            // With no compatible client, a new all-false array of ConnectionCount length is
            // returned.
            if (cntThreads==0) return new bool[ConnectionCount];
            return bArrStartStreamCommandoTransmitted;
        }
    }
}

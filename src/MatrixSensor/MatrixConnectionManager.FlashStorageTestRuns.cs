/*
 * Starts and stops flash-storage (SD card) recordings on the client sensors of a matrix connection
 * and reports whether they took effect. StartExecRecord2FlashStorageTests stamps one record time
 * and one record GUID, then walks the clients in index order. For each plugged, compatible client
 * it polls the flash status, stops any recording already running, and starts a new one through
 * StartExecRecord2FlashStorage, which builds the device file name and a semicolon-separated header
 * and sends it. StopExecRecord2FlashStorageTests stops every reachable client with retries. Both
 * methods share per-client state in clientRecordingActive and FlashStorageStatesOfClients, plus
 * the current record fields, and their device loops try up to five times with 100 ms pauses.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FtdiCommunication.MatrixSensor.Pressure;
using FtdiCommunication.Properties;
using Helpers;
using Helpers.Extensions;
using VisuPress;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManager
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region IMatrixConnectionManager - Sensor Device Test Functions (e.g. Flashstorage Tests)

        /// <summary>
        /// Per client: true while its recording to the flash storage runs.
        /// </summary>
        private bool[] clientRecordingActive;

        /// <summary>
        /// Returns 1 when a plugged client with usable storage is still not recording after the
        /// start attempts; clients processed before it are then stopped. Returns 11 plus the
        /// numeric FlashStorageStatus of the first non-skipped client that is neither recording nor
        /// has usable storage. Otherwise it returns 0.
        /// </summary>
        public async Task<int> StartExecRecord2FlashStorageTests(
            Guid masterDataId,
            TimeSpan? tsRecordingTimeInMs = null,
            string recordDescription = null)
        {
            int getSensorDataFromFlashstorageRequest_ErrorNr = 0;

            // DatasetId is stored before any start, so each client's header uses it as PatientId
            // and the multi-file name includes it.
            this.DatasetId = masterDataId;

            bool[] isClientUnpluggedAndCompatibleButRecording = ArrayHelper.CreateAndInitArray(this.ConnectionCount, false);
            bool[] flashStatusUsable = ArrayHelper.CreateAndInitArray(this.ConnectionCount, false);

            // One UTC start time is shared by all clients; StartExecRecord2FlashStorage reads it
            // through .Value, which cannot be null at that point because it is assigned here.
            this.CurrentRecordTimeStampUtc = DateTime.UtcNow;

            // Global Record Guid
            Guid recordGuid = Guid.NewGuid();

            // Attempt limit for each retry loop below; each failed attempt waits 100 ms, so one
            // loop spends at most about 500 ms in delays plus the device calls.
            int retry_StatusReq_Total = 5;

            // Reset the record 'Id'
            this.CurrentRecordTimestamp = ArrayHelper.CreateAndInitArray(this.ConnectionCount, (string)null);
            // Cleared so that the first client that starts creates a new DeviceFileInfo, and later
            // clients only flag themselves on it.
            this.CurrentRecordDeviceFile = null;

            for (int clientIndex = 0; clientIndex < ConnectionCount; clientIndex++)
            {
                // This counter is used by both loops for this client and is reset between them.
                int retry_StatusReq_Count = 0;

                if (this.CurrentConnectedDeviceSet.IsClientAndSensorCurrentlyPluggedAndCompatible(clientIndex))
                {
                    // Polls the status up to five times and leaves early on a usable status or
                    // when the connection to this client is disturbed; in the latter case
                    // flashStatusUsable stays false.
                    while (retry_StatusReq_Count < retry_StatusReq_Total)
                    {
                        FlashStorageStatesOfClients[clientIndex] = (await WifiCommunication.GetFlashstorageStatus(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIndex)));
                        // flashStatusUsable is set true when the status is anything other
                        // than UNKNOWN, NO_SDCARD, SDCARD_ERROR or SDCARD_FULL. Only such clients
                        // go on to the start loop below.
                        if (FlashStorageStatesOfClients[clientIndex] == FlashStorageStatus.UNKNOWN || FlashStorageStatesOfClients[clientIndex] == FlashStorageStatus.NO_SDCARD
                        || FlashStorageStatesOfClients[clientIndex] == FlashStorageStatus.SDCARD_ERROR || FlashStorageStatesOfClients[clientIndex] == FlashStorageStatus.SDCARD_FULL)
                        {
                            await Logger.LogErrorAsync($"StartRecord2FlashStorage({clientIndex}): SDCard Problem! FlashStorageStatus is {FlashStorageStatesOfClients[clientIndex]}");

                            flashStatusUsable[clientIndex] = false;
                        }
                        else
                        {
                            flashStatusUsable[clientIndex] = true;
                            break;
                        }

                        if (IsConnectionDisturbed(clientIndex))
                        {
                            break;
                        }

                        retry_StatusReq_Count++;
                        await Task.Delay(100);
                    }

                    retry_StatusReq_Count = 0;

                    if (flashStatusUsable[clientIndex])
                    {
                        // FlashStorageStatesOfClients is not read again in this loop, so a client
                        // that reported SDCARD_RECORDING gets a stop attempt on every pass before
                        // the start is tried.
                        while (retry_StatusReq_Count < retry_StatusReq_Total)
                        {
                            if (FlashStorageStatesOfClients[clientIndex] == FlashStorageStatus.SDCARD_RECORDING)
                            {
                                // A true result from StopExecRecord2FlashStorage counts as
                                // stopped, so the flag stays true only while the old recording
                                // could not be stopped, and no start is tried on that pass.
                                clientRecordingActive[clientIndex] = !await StopExecRecord2FlashStorage(clientIndex);
                            }
                            else
                            {
                                clientRecordingActive[clientIndex] = false;
                            }

                            if (!clientRecordingActive[clientIndex])
                            {
                                // All clients receive the same timestamp and record GUID from this
                                // call.
                                clientRecordingActive[clientIndex] = (await StartExecRecord2FlashStorage(clientIndex, CurrentRecordTimeStampUtc.Value, recordGuid, tsRecordingTimeInMs, recordDescription));

                                if (clientRecordingActive[clientIndex])
                                {
                                    break;
                                }
                            }

                            if (IsConnectionDisturbed(clientIndex))
                            {
                                break;
                            }

                            retry_StatusReq_Count++;
                            await Task.Delay(100);
                        }
                    }
                }
                else
                {
                    // The mark makes the rollback loop and the final error check skip this client.
                    isClientUnpluggedAndCompatibleButRecording[clientIndex] = true;//! ignore this Sensor which is unplugged and incapable
                    // avoid starting of any Sensor Flashstorage Recording Process for Clients incapable of Syncing (new Hardware).
                    clientRecordingActive[clientIndex] = false;
                }

                // True only for a plugged client with usable flash storage that the device reports
                // as not recording. A client with unusable storage does not trigger this branch;
                // the final loop reports it instead.
                if (!(isClientUnpluggedAndCompatibleButRecording[clientIndex] || (! flashStatusUsable[clientIndex])
                    || await IsSensorClientRecordingToSdCard(clientIndex)))
                {
                    //! not recording apparently, so reset all clients (if at least one of them was recording)
                    if (clientIndex > 0)
                    {
                        await Task.Delay(100);
                        // Rolls back clients processed before the failing one; clients after it
                        // are not contacted in this call.
                        for (int processedClient = 0; processedClient < clientIndex; processedClient++)
                        {
                            if (isClientUnpluggedAndCompatibleButRecording[processedClient])
                                continue;

                            if (await IsSensorClientRecordingToSdCard(processedClient))
                            {
                                retry_StatusReq_Count = 0;

                                // Stops a recording earlier client with the same attempt limit,
                                // giving up early on success or on a disturbed connection.
                                while (retry_StatusReq_Count < retry_StatusReq_Total)
                                {
                                    clientRecordingActive[processedClient] = !(await StopExecRecord2FlashStorage(processedClient));
                                    if (!clientRecordingActive[processedClient] || IsConnectionDisturbed(processedClient))
                                    {
                                        break;
                                    }

                                    retry_StatusReq_Count++;
                                    await Task.Delay(100);
                                }
                            }
                        }
                    }

                    // Returns 1 for index 0 as well, where there is nothing to roll back.
                    return 1;
                }
            }

            // Runs only when no usable client failed to start, and stops at the first client that
            // is neither recording nor usable.
            for (int sensorIndex = 0; sensorIndex < ConnectionCount; sensorIndex++)
            {
                if (isClientUnpluggedAndCompatibleButRecording[sensorIndex])
                    continue;

                // Check if no error occured while starting
                if (await IsSensorClientRecordingToSdCard(sensorIndex) == false && !flashStatusUsable[sensorIndex])
                {
                    // Example: a last polled status whose numeric value is 3 yields 11 + 3 = 14;
                    // the break keeps later clients from adding to the sum.
                    getSensorDataFromFlashstorageRequest_ErrorNr = getSensorDataFromFlashstorageRequest_ErrorNr + 11;

                    getSensorDataFromFlashstorageRequest_ErrorNr = getSensorDataFromFlashstorageRequest_ErrorNr + (int)this.FlashStorageStatesOfClients[sensorIndex];
                    break;
                }
            }

            return getSensorDataFromFlashstorageRequest_ErrorNr;
        }

        /// <summary>
        /// Returns false at the first non-skipped client that still reports recording, leaving
        /// later clients untouched. It returns true only when every entry of clientRecordingActive
        /// ends up false.
        /// </summary>
        public async Task<bool> StopExecRecord2FlashStorageTests()
        {
            // Attempt limit for stopping one client; each failed stop waits 100 ms.
            const int RETRY_STATUS_REQ_MAX_TOTAL = 5;

            bool[] isClientUnpluggedAndCompatibleButRecording = ArrayHelper.CreateAndInitArray(this.ConnectionCount, false);
            bool[] flashStatusUsable = ArrayHelper.CreateAndInitArray(this.ConnectionCount, false);
            DateTime currTimeStampUtc = DateTime.UtcNow;

            // Get all Connected Client Ids
            List<ushort> allConnectedDevIds = await WifiCommunication.GetConnectedDevices(CurrentUSBMasterInfo.PnPDeviceId);

            // Check which Clients
            for (int clientIndex = 0; clientIndex < ConnectionCount; clientIndex++)
            {
                if (this.CurrentConnectedDeviceSet.IsClientAndSensorCurrentlyPluggedAndCompatible(clientIndex))
                {
                    // A null or empty list counts every client as absent. No stop command is then
                    // sent, and the method can return true without contacting any client.
                    if (allConnectedDevIds == null || allConnectedDevIds.Count == 0
                        || !allConnectedDevIds.Contains(ClientAddressFromIndex(clientIndex)))
                    {
                        isClientUnpluggedAndCompatibleButRecording[clientIndex] = true;
                        clientRecordingActive[clientIndex] = false;
                        continue;
                    }

                    int retry_StatusReq_Count = 0;

                    while (retry_StatusReq_Count < RETRY_STATUS_REQ_MAX_TOTAL)
                    {
                        // A true stop result clears the flag. This loop does not check
                        // IsConnectionDisturbed, so it makes up to five attempts while stops fail.
                        clientRecordingActive[clientIndex] = !(await StopExecRecord2FlashStorage(clientIndex));

                        // exit while-loop
                        if (!clientRecordingActive[clientIndex])
                        {
                            break;
                        }
                        retry_StatusReq_Count++;
                        await Task.Delay(100);
                    }
                }
                else
                {
                    isClientUnpluggedAndCompatibleButRecording[clientIndex] = true;//! ignore this Sensor which is unplugged and incapable
                    //! We have to avoid stopping of any Sensor Flashstorage Recording Process for Clients incapable of Syncing (new Hardware).
                    clientRecordingActive[clientIndex] = false;
                }

                // Because of the short-circuit, skipped clients are not queried.
                bool bIsSensorClientRecordingToSdCard = !isClientUnpluggedAndCompatibleButRecording[clientIndex] && (await IsSensorClientRecordingToSdCard(clientIndex));

                // abort if a client is still recording
                if (bIsSensorClientRecordingToSdCard)
                {
                    return false;
                }
            }

            // check if all clients are NOT recording
            if (ArrayHelper.IfAll(clientRecordingActive, false))
            {
                // The record start time is cleared only on success; it is kept whenever the method
                // returns false.
                this.CurrentRecordTimeStampUtc = null;
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Returns false without contacting the device when IsSensorConnected is false; otherwise
        /// it returns the result of the start command. The client's record timestamp and the shared
        /// CurrentRecordDeviceFile are updated before the command is sent.
        /// </summary>
        async Task<bool> StartExecRecord2FlashStorage(int clientIndex,
            DateTime dtTimestamp,
            Guid recordGuid,
            TimeSpan? tsRecordingTimeInMs = null,
            string recordDescription = null)
        {
            const string FileEnd = ".bin";

            bool bRes = false;

            if (IsSensorConnected(clientIndex))
            {
                // Fixed name used when UseMultiFileRecording is off; the ".bin" ending is appended
                // in both modes.
                string internalSdCardDeviceFileName = "currentrecord";

                string sRecordDescription = "";

                if (recordDescription != null)
                {
                    // Semicolons separate header fields below, so they become spaces; a negative
                    // MaxRecordDescriptionLength disables truncation. Example: " a;b " becomes "a
                    // b", and with a limit of 2 it is cut to "a ".
                    sRecordDescription = recordDescription.Replace(";", " ").Trim(' ');

                    if(Settings.Default.MaxRecordDescriptionLength >= 0)
                    {
                        if(sRecordDescription.Length > Settings.Default.MaxRecordDescriptionLength)
                            sRecordDescription = sRecordDescription.Substring(0, Settings.Default.MaxRecordDescriptionLength);
                    }
                }


                if (UseMultiFileRecording)
                {
                    string strRecordFileNamePrefixDelim = "";
                    string strRecordFileNameSuffixDelim = "";
                    // Prefix and suffix are added when their length settings are positive; those
                    // lengths are not applied to the strings themselves.
                    if (Settings.Default.CustomRecordFileNamePrefixLength > 0)
                        strRecordFileNamePrefixDelim = Settings.Default.CustomFileNamePrefix + Settings.Default.CustomPrefixAndSuffixDelimeter;

                    if (Settings.Default.CustomRecordFileNameSuffixLength > 0)
                        strRecordFileNameSuffixDelim = Settings.Default.CustomPrefixAndSuffixDelimeter + Settings.Default.CustomFileNameSuffix;

                    string strRecordDescriptionFilename = "";
                    // check if description isn't empty, otherwise default filename will be used;
                    // only accept filenames valid for Windows
                    if (sRecordDescription != "")
                    {
                        strRecordDescriptionFilename = sRecordDescription;
                        strRecordDescriptionFilename = Helpers.RegexUtil.RgxFilterInvalidFileName.Replace(strRecordDescriptionFilename, "");
                    }

                    // The delimiter is added even when the description is empty or fully filtered
                    // out, leaving a delimiter with nothing after it before the suffix.
                    strRecordDescriptionFilename = Settings.Default.CustomPrefixAndSuffixDelimeter + strRecordDescriptionFilename;

                    string strCustomTimestamp = DatasetId.ToString() + Settings.Default.CustomPrefixAndSuffixDelimeter +
                        dtTimestamp.AsExactUtcTimestampString(
                            bShort: true);

                    // Name order: folder, internal prefix, optional custom prefix and delimiter,
                    // DatasetId, delimiter, short UTC timestamp, delimiter, filtered description,
                    // optional delimiter and custom suffix. These inputs are identical for all
                    // clients in one start call, so every client gets the same file name.
                    internalSdCardDeviceFileName = RecordsFolderOnDevice + InternalRecordFileNamePrefix +
                        strRecordFileNamePrefixDelim + strCustomTimestamp + strRecordDescriptionFilename + strRecordFileNameSuffixDelim;
                }

                string sTmp = "Version;" + Version.ToString();
                string s1 = sTmp;
                byte[] timeStampBytes = GetUnixTimeStampBytes(dtTimestamp);
                // The same hex timestamp is stored for this client in CurrentRecordTimestamp
                // below.
                string s2 = "TimeStamp;" + ByteArrayToHexString(timeStampBytes);

                // The first started client creates the record's DeviceFileInfo; later clients only
                // mark that the record also exists on them.
                if (CurrentRecordDeviceFile == null)
                    CurrentRecordDeviceFile = new DeviceFileInfo(internalSdCardDeviceFileName + FileEnd, dtTimestamp, clientIndex);
                else
                    CurrentRecordDeviceFile.SetRecordExistOnClient(clientIndex, true);

                string s3 = "Filename;" + internalSdCardDeviceFileName + FileEnd;

                string sRecordingTimeInMs = "";

                // Example: a 2 second span gives "RecordingTimeInMs;2000;". The field is left out
                // when no duration is given.
                if (tsRecordingTimeInMs.HasValue)
                    sRecordingTimeInMs = "RecordingTimeInMs;" + tsRecordingTimeInMs.Value.TotalMilliseconds.ToString() + ";";

                string sRecordDescriptionTag = "";

                // A non-null description that is empty after cleanup, such as ";;", still adds the
                // tag with an empty value: "RecordDescription;;".
                if (recordDescription != null)
                    sRecordDescriptionTag = "RecordDescription;" + sRecordDescription + ";";


                string s4 = "RecordGuid;" + recordGuid.ToString().ToUpper();

                string s5 = "SensorId;" + clientIndex.ToString();

                string s6 = "PositionId;" + CurrentConnectedDeviceSet.GetVisualizationPos(clientIndex).ToString();

                string s7 = "PatientId;" + this.DatasetId.ToString();

                string s8 = "";
                string s9 = "";
                int cDesired_ScanFrequency = -1;
                int cActual_ScanFrequency = -1;

                // Each frequency field is added only when the properties can be read and that
                // value is non-negative; -1 stands for a value that was not read.
                if (TryGetScanFrequenciesFromWiFiComClientProperties(clientIndex, out cDesired_ScanFrequency, out cActual_ScanFrequency) == true)
                {
                    if (cDesired_ScanFrequency >= 0)
                        s8 = string.Format("DesiredScanFreq;{0};", cDesired_ScanFrequency.ToString());

                    if (cActual_ScanFrequency >= 0)
                        s9 = string.Format("UsedScanFreq;{0};", cActual_ScanFrequency.ToString());
                }

                // Fields go out in this order: Version, TimeStamp, RecordGuid, optional
                // RecordingTimeInMs, Filename, optional RecordDescription, SensorId, PositionId,
                // optional DesiredScanFreq and UsedScanFreq, then PatientId with no trailing
                // semicolon. Each optional part carries its own trailing separator.
                string strToSend = s1 + ";";
                strToSend = strToSend + s2 + ";";
                strToSend = strToSend + s4 + ";";
                strToSend = strToSend + sRecordingTimeInMs;
                strToSend = strToSend + s3 + ";";
                strToSend = strToSend + sRecordDescriptionTag;
                strToSend = strToSend + s5 + ";";
                strToSend = strToSend + s6 + ";";
                strToSend = strToSend + s8;
                strToSend = strToSend + s9;
                strToSend = strToSend + s7;


                // Nothing is stored when CurrentRecordTimestamp is null or has no slot for this
                // client index.
                if (CurrentRecordTimestamp != null && CurrentRecordTimestamp.Length > clientIndex)
                    CurrentRecordTimestamp[clientIndex] = ByteArrayToHexString(timeStampBytes);

                // IMU data are requested together with the flash recording; the returned flag
                // becomes this method's result.
                bRes = await WifiCommunication.StartRecord2FlashstorageWithIMUData(
                    this.CurrentConnectedDeviceSet.PnPDeviceId, ClientAddressFromIndex(clientIndex), strToSend,
                    WifiCommunication.IMUDataRequestForStreaming);

                // reset
                strToSend = null;
            }
            return bRes;
        }
    }
}

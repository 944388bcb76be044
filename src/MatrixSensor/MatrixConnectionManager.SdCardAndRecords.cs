using FtdiCommunication.MatrixSensor.IMU;
using FtdiCommunication.MatrixSensor.Pressure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region General Connection interface implementation

        /// <summary>
        /// Checks if a client has sucessfully connected to the host
        /// </summary>
        /// <param name="clientIdx">index of the client connection to check</param>
        /// <returns>true - client sucessfully connected to the host</returns>
        public override bool IsCompatibleClientConnected(int clientIdx)
        {
            if (!IsValidConnectionIndex(clientIdx))
                return false;

            bool bResult = false;

            if (CurrentConnectedDeviceSet != null)
            {
                bResult = CurrentConnectedDeviceSet.IsClientIsCurrentlyPluggedAndCompatible(clientIdx);
            }

            if (bResult == false)
            {
                bResult = WifiCommunication.CompatibleClients[clientIdx];
            }

            return bResult;
        }

        /// <summary>
        /// Checks if all compatible client have connected to the current host connection
        /// </summary>
        public bool AreAllCompatibleClientsConnected
        {
            get
            {
                for (int i = 0; i < ConnectionCount; i++)
                    if (!IsCompatibleClientConnected(i))
                        return false;

                return true;
            }
        }

        #endregion

        #region Client SD card management

        public async Task<FlashStorageStatus[]> CheckSDCardStatusCurrentDeviceSet()
        {
            var result = new FlashStorageStatus[ConnectionCount];

            for (int sensorConnectionIndex = 0; sensorConnectionIndex < ConnectionCount; sensorConnectionIndex++)
                result[sensorConnectionIndex] = await WifiCommunication.GetFlashstorageStatus(CurrentConnectedDeviceSet.PnPDeviceId, ClientAddressFromIndex(sensorConnectionIndex));

            return result;
        }

        public async Task<bool> CheckSDCardStatusDeviceSet(MatrixDeviceSetInfo deviceSet)
        {
            if (deviceSet == null)
                return false;

            bool bResult = true;

            for (int clientIdx = 0; clientIdx < deviceSet.SensorConnectionCount; clientIdx++)
                if (await WifiCommunication.GetFlashstorageStatus(deviceSet.PnPDeviceId, ClientAddressFromIndex(clientIdx)) == FlashStorageStatus.NO_SDCARD)
                    bResult = false;

            return bResult;
        }

        /// <summary>
        /// Does any client has an SD card memory connected
        /// Hint: Since SENSOR v4.6 all SD card connected modes are handled as client property bits.
        /// For not updated SENSOR SW <= v4.5 this property is set by the host to manage all old cards as beeing one of this types
        /// </summary>
        protected bool HasAtLeastOneSensorSdCardMounted
        {
            get
            {
                // check all
                for (int index = 0; index < ConnectionCount; index++)
                {
                    if (IsClientSdCardMounted(index))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Check if a sensor has an SD card memory connected
        /// Hint: Since SENSOR v4.6 all SD card connected modes are handled as client property bits.
        /// For not updated SENSOR SW <= v4.5 this property is set by the host to manage all old cards as beeing one of this types
        /// </summary>
        /// <param name="nSensorConnectionIndex"></param>
        /// <returns></returns>
        protected bool IsClientSdCardMounted(int nSensorConnectionIndex)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return false;

            if (FlashStorageStatesOfClients[nSensorConnectionIndex] == FlashStorageStatus.SDCARD_IN ||
                FlashStorageStatesOfClients[nSensorConnectionIndex] == FlashStorageStatus.SDCARD_RECORDING)
                return true;

            return false;
        }

        protected bool IsAtLeastOneSensorSdCardInvalid
        {
            get
            {
                // check all
                for (int index = 0; index < ConnectionCount; index++)
                {
                    if (IsClientSdCardInvalid(index))
                        return true;
                }

                return false;
            }
        }

        protected bool IsClientSdCardInvalid(int nSensorConnectionIndex)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return true;

            if (FlashStorageStatesOfClients[nSensorConnectionIndex] == FlashStorageStatus.NO_SDCARD ||
                FlashStorageStatesOfClients[nSensorConnectionIndex] == FlashStorageStatus.SDCARD_ERROR)
                return true;

            return false;
        }


        #endregion

        #region Record management

        /// <summary>
        /// Store current record timestamp whenever a record is started
        /// </summary>
        public DateTime? CurrentRecordTimeStampUtc
        {
            get { return p_DateTimeStartRecording; }
            set { p_DateTimeStartRecording = value; }
        }

        public async Task<int> StartRemoteRecord(Guid masterDataId, TimeSpan? tsRecordingTimeInMs = null, string? recordDescription = null)
        {
            return await StartExecRecord2FlashStorageTests(masterDataId, tsRecordingTimeInMs, recordDescription);
        }

        public async Task<bool> StopRemoteRecord()
        {
            if (CurrentConnectedDeviceSet == null)
                return false;

            return await StopExecRecord2FlashStorageTests();
        }

        public string[] CurrentRecordTimestamp
        {
            get { return p_strFileCreationDate; }
            private set { p_strFileCreationDate = value; }
        }

        public DeviceFileInfo? CurrentRecordDeviceFile
        {
            get { return p_RecordingDeviceFileInfo; }
            private set { p_RecordingDeviceFileInfo = value; }
        }

        public virtual string RecordsFolderOnDevice
        {
            get { return p_strRecordingFolder; }
            protected set { p_strRecordingFolder = value; }
        }

        public virtual string InternalRecordFileNamePrefix
        {
            get { return p_strRecordingFilePrefix; }
            protected set { p_strRecordingFilePrefix = value; }
        }


        public virtual bool UseMultiFileRecording
        {
            get { return p_bUseMultiFileRecording; }
            set { p_bUseMultiFileRecording = value; }
        }

        /// <summary>
        /// Scan frequency in Hz and scan cycle in ms last set on each client.
        /// </summary>
        private int[] m_clientScanFrequenciesInHz;
        private int[] m_clientScanCycleTimesMs;

        /// <summary>
        /// Currently set Scan Frequency in Hz for each client 
        /// </summary>
        public int[] CurrentlySetScanFrequencyInHz { get => m_clientScanFrequenciesInHz; }
        /// <summary>
        /// Currently set Scan Cycle in ms for each client 
        /// </summary>
        public int[] CurrentlySetScanCycleInMs { get => m_clientScanCycleTimesMs; }


        public async Task<bool[]> SetIMUDataRequest(string supportedIMUVersion, IMUDataRequest imuDataRequest)
        {
            return await SetIMUDataRequestForDeviceSet(supportedIMUVersion, imuDataRequest);
        }


        public async Task<bool[]> SetScanRate(int newScanFrequencyInHz)
        {
            return await SetScanRateForDeviceSet(newScanFrequencyInHz, CurrentConnectedDeviceSet, true);
        }


        public bool TryGetScanFrequenciesFromWiFiComClientProperties(int clientIdx, out int desiredFreq, out int usedFreq)
        {
            bool bResult = false;
            desiredFreq = -1;
            usedFreq = -1;

            // update configuration from host properties
            try
            {
                if (WifiCommunication.ClientPropertyDictionaries[clientIdx].TryGetValue(BaseConstants.PROP_DEVICE_DESIREDSCANFREQ, out byte[] desiredFreqBytes))
                {
                    desiredFreq = TransferData.ConvertBytesTo<ushort>(desiredFreqBytes, 0, CommunicationIsBigEndian);
                }

                if (WifiCommunication.ClientPropertyDictionaries[clientIdx].TryGetValue(BaseConstants.PROP_DEVICE_USEDSCANFREQ, out byte[] usedFreqBytes))
                {
                    usedFreq = TransferData.ConvertBytesTo<ushort>(usedFreqBytes, 0, CommunicationIsBigEndian);
                }

                bResult = desiredFreq != -1 && usedFreq != -1;
            }
            catch (Exception ex)
            {
                Logger.LogException("TryGetScanFrequenciesFromWiFiComClientProperties(): Unexpected error!", ex);
            }

            return bResult;
        }


        public bool TrySetScanFrequenciesToWiFiComClientProperties(int clientIdx, ushort desiredFreq, ushort usedFreq)
        {
            bool bResult = false;

            // update configuration from host properties
            try
            {
                if (WifiCommunication.ClientPropertyDictionaries != null &&
                    WifiCommunication.ClientPropertyDictionaries[clientIdx] != null)
                {
                    if (WifiCommunication.ClientPropertyDictionaries[clientIdx].ContainsKey(BaseConstants.PROP_DEVICE_USEDSCANFREQ))
                    {
                        WifiCommunication.ClientPropertyDictionaries[clientIdx][BaseConstants.PROP_DEVICE_USEDSCANFREQ] = TransferData.ConvertToBytesFrom<ushort>(usedFreq, CommunicationIsBigEndian);
                    }
                    else
                    {
                        WifiCommunication.ClientPropertyDictionaries[clientIdx].Add(BaseConstants.PROP_DEVICE_USEDSCANFREQ, TransferData.ConvertToBytesFrom<ushort>(usedFreq, CommunicationIsBigEndian));
                    }

                    if (WifiCommunication.ClientPropertyDictionaries[clientIdx].ContainsKey(BaseConstants.PROP_DEVICE_DESIREDSCANFREQ))
                    {
                        WifiCommunication.ClientPropertyDictionaries[clientIdx][BaseConstants.PROP_DEVICE_DESIREDSCANFREQ] = TransferData.ConvertToBytesFrom<ushort>(desiredFreq, CommunicationIsBigEndian);
                    }
                    else
                    {
                        WifiCommunication.ClientPropertyDictionaries[clientIdx].Add(BaseConstants.PROP_DEVICE_DESIREDSCANFREQ, TransferData.ConvertToBytesFrom<ushort>(desiredFreq, CommunicationIsBigEndian));
                    }

                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("TrySetScanFrequenciesToWiFiComClientProperties(): Unexpected error!", ex);
            }

            return bResult;
        }

        public bool TrySetScanFrequenciesToCurrentConnectedDeviceSetClientProperties(int clientIdx, ushort desiredFreq, ushort usedFreq)
        {
            bool bResult = false;

            // update configuration from host properties
            try
            {
                if (CurrentConnectedDeviceSet != null &&
                    CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx) != null)
                {
                    if (CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties.ContainsKey(BaseConstants.PROP_DEVICE_USEDSCANFREQ))
                    {
                        CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties[BaseConstants.PROP_DEVICE_USEDSCANFREQ] = TransferData.ConvertToBytesFrom<ushort>(usedFreq, CommunicationIsBigEndian);
                    }
                    else
                    {
                        CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties.Add(BaseConstants.PROP_DEVICE_USEDSCANFREQ, TransferData.ConvertToBytesFrom<ushort>(usedFreq, CommunicationIsBigEndian));
                    }

                    if (CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties.ContainsKey(BaseConstants.PROP_DEVICE_DESIREDSCANFREQ))
                    {
                        CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties[BaseConstants.PROP_DEVICE_DESIREDSCANFREQ] = TransferData.ConvertToBytesFrom<ushort>(desiredFreq, CommunicationIsBigEndian);
                    }
                    else
                    {
                        CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties.Add(BaseConstants.PROP_DEVICE_DESIREDSCANFREQ, TransferData.ConvertToBytesFrom<ushort>(desiredFreq, CommunicationIsBigEndian));
                    }

                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("TrySetScanFrequenciesToCurrentConnectedDeviceSetClientProperties(): Unexpected error!", ex);
            }

            return bResult; 
        }

        public async Task<Dictionary<string, string>?> GetRecordInfo(int clientIdx, string? recordFilePath = null)
        {
            // without a record file path the default record of the client is meant
            string recordFileOnDevice = recordFilePath ?? "currentrecord.bin";

            // get record id
            try
            {
                Logger.LogInformation(string.Format("Request Info of a record from sensor {0}.", clientIdx + 1));
                var result = await WifiCommunication.GetRecordInfo(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx), recordFileOnDevice);
                if (result == null || result.Count == 0)
                {
                    Logger.LogInformation("Info of Record not valid!");
                    return null;
                }

                // start download
                // init with sensor link
                Dictionary<string, string> recordInfo = new Dictionary<string, string>(result);

                // Update RecordStart to current DateTime if not available
                if (!recordInfo.ContainsKey(BaseConstants.PROP_RECORD_START))
                {
                    DateTime dtTimeStampUtc = DateTime.UtcNow;
                    // We use the force update to be able to handle the case if the host did not update this record info for some reason
                    string strRecordStartTimestamp = dtTimeStampUtc.ToString(BaseConstants.DATE_TIME_FORMAT_UTC);
                    recordInfo.Add(BaseConstants.PROP_RECORD_START, strRecordStartTimestamp);
                }

                // do download
                byte[] arrClientRecordDataFile;

                arrClientRecordDataFile = await DoFileTransfer(clientIdx, recordFileOnDevice);

                if (arrClientRecordDataFile != null)
                {
                    // decompress and split record content for all records
                    Logger.LogDebug($"New Data File length for client {clientIdx} = {arrClientRecordDataFile.Length}");

                    // fetch all required matrix value calibration parameters
                    float[] sensorCalibParameters_C0 = CurrentConnectedDeviceSet?.GetSensorDataByIndex(clientIdx).SensorCalibParameters_C0;
                    float[] sensorCalibParameters_C1 = CurrentConnectedDeviceSet?.GetSensorDataByIndex(clientIdx).SensorCalibParameters_C1;
                    float[] sensorCalibParameters_C2 = CurrentConnectedDeviceSet?.GetSensorDataByIndex(clientIdx).SensorCalibParameters_C2;
                    float[] sensorCalibParameters_C3 = CurrentConnectedDeviceSet?.GetSensorDataByIndex(clientIdx).SensorCalibParameters_C3;
                    float[] sensorCalibParameters_C4 = CurrentConnectedDeviceSet?.GetSensorDataByIndex(clientIdx).SensorCalibParameters_C4;
                    float[] sensorGainFactors = CurrentConnectedDeviceSet?.GetSensorDataByIndex(clientIdx).CalibGainFactors;
                    float[] sensorGainOffsets = CurrentConnectedDeviceSet?.GetSensorDataByIndex(clientIdx).CalibGainOffsets;

                    var bResult = await DecodeRecordDataFile(clientIdx, arrClientRecordDataFile, (ushort)CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).MatrixSize, true,
                        sensorCalibParameters_C0, sensorCalibParameters_C1, sensorCalibParameters_C2, sensorCalibParameters_C3, sensorCalibParameters_C4,
                        sensorGainFactors, sensorGainOffsets);

                    if (true == bResult)
                        NewDownloadedRecordInfo[clientIdx] = recordInfo;

                    return recordInfo;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("GetRecordInfo() failed unexpected!", ex);
            }

            return null;
        }

        /// <summary>
        /// Get the recorded file information on expected recorded data size in bytes per client. 
        /// Attention: This value is updated when any record is started! 
        /// </summary>
        /// <returns>OverAll record data size in bytes</returns>
        public long GetExpectedRecordDataByteLengthAllClients()
        {
            long expectedSize = 0;

            for (int i = 0; i < ConnectionCount; i++)
                expectedSize += ExpectedOverallRecordDataByteLength[i];

            return expectedSize;
        }

        /// <summary>
        /// Get the recorded file information on expected recorded data size in bytes for a specific client. 
        /// Attention: This value is updated when any record is started! 
        /// </summary>
        /// <returns>OverAll record data size in bytes</returns>
        public long GetExpectedRecordDataByteLengthClient(int nSensorConnectionIndex)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return 0;

            return ExpectedOverallRecordDataByteLength[nSensorConnectionIndex];
        }

        /// <summary>
        /// Set the recorded file information on expected recorded data size in bytes for a specific client. 
        /// Attention: This value is updated when any record is started normally. For overriding this value you have to use internal host commands! 
        /// </summary>
        private void SetExpectedRecordDataByteLengthClient(int clientIdx, int expectedRecordDataByteLength)
        {
            if (!IsValidConnectionIndex(clientIdx))
                return;

            ExpectedOverallRecordDataByteLength[clientIdx] = expectedRecordDataByteLength;
        }

        protected virtual bool CleanTempFolderForRecordFiles()
        {
            string tempFolderInstance = null;

            try
            {
                var tempDir = System.IO.Path.GetTempPath();
                var tempRecordSubDir = "VisuPress Download Tmp";
                tempFolderInstance = Path.GetFullPath(System.IO.Path.Combine(tempDir, tempRecordSubDir));

                // add path seperator at the end of path to use it for file names later
                if (!tempFolderInstance.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    tempFolderInstance = tempFolderInstance + System.IO.Path.DirectorySeparatorChar;

                if (System.IO.Directory.Exists(tempFolderInstance))
                {
                    System.IO.Directory.Delete(tempFolderInstance, true);
                }

                return !System.IO.Directory.Exists(tempFolderInstance);
            }
            catch (Exception ex)
            {
                Logger.LogException("CleanTempFolderForRecordFiles() failed unexpected!", ex);
            }

            return false;
        }

        protected virtual string GetTempFolderForRecordFiles(int clientIdx)
        {
            string tempFolderInstance = null;

            try
            {
                var tempDir = System.IO.Path.GetTempPath();
                var tempRecordSubDir = "VisuPress Download Tmp";
                tempFolderInstance = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempDir, tempRecordSubDir));
                tempFolderInstance = Path.Combine(tempFolderInstance, "Client_" + clientIdx);

                // add path seperator at the end of path to use it for file names later
                if (!tempFolderInstance.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    tempFolderInstance = tempFolderInstance + System.IO.Path.DirectorySeparatorChar;

                System.IO.Directory.CreateDirectory(tempFolderInstance);
            }
            catch (Exception ex)
            {
                Logger.LogException("GetTempFolderForRecordFiles() failed unexpected!", ex);
                return null;
            }

            return tempFolderInstance;
        }

        /// <summary>
        /// Store the local paths of for all clients the last downloaded temporary record file path
        /// </summary>
        public string[] NewDownloadedTmpRecordFilePath { get { return p_strRecordingFileName; } }

        /// <summary>
        /// Store the last downloaded record data per client 
        /// </summary>
        public SortedDictionary<DateTime, float[]>[] NewDownloadedRecordData { get { return p_pressure_DataBuffer; } }

        /// <summary>
        /// Store the last downloaded sensor info per client 
        /// </summary>
        public Dictionary<ushort, byte[]>[] NewDownloadedSensorInfo { get { return p_dictRecordFileParts; } }

        /// <summary>
        /// Store the last downloaded tara settings per client 
        /// </summary>
        public float[][] NewDownloadedSensorTara { get { return p_dData_Pressure; } }

        /// <summary>
        /// Store the last downloaded record info per client 
        /// </summary>
        public Dictionary<string, string>[] NewDownloadedRecordInfo { get { return p_hmHeaderVariables; } }
        /// <summary>
        /// Store the last downloaded record imu data per client 
        /// </summary>
        public SortedDictionary<DateTime, MatrixIMUData>[] NewDownloadedRecordIMUData { get { return p_imu_DataBuffer; } }



        /// <summary>
        /// Download and import the record data from a record file on SD card of the client
        /// </summary>
        /// <param name="deviceFileInfo">The device file information</param>
        /// <param name="callBackFinishedDownload">Callback function when download is finished called asynchronous</param>
        /// <param name="callbackDownloadProgessInfo">[optional] Callback on download progess states for UI progress bar</param>
        /// <returns></returns>
        public override async Task<bool> DownloadRecordData(DeviceFileInfo deviceFileInfo, FinishedDownloadRecordData callBackFinishedDownload, NotifyProgressFileTransferData? callbackDownloadProgessInfo = null)
        {
            return await HandleRecordDataReading(callBackFinishedDownload, callbackDownloadProgessInfo, deviceFileInfo);
        }

        private async Task<bool> DecodeRecordDataFile(int clientIdx, byte[] arrClientRecordDataFile, ushort recordMatrixSize, bool needDecodingRawValues,
                                                    float[] sensorCalibParameters_C0, float[] sensorCalibParameters_C1, float[] sensorCalibParameters_C2, float[] sensorCalibParameters_C3, float[] sensorCalibParameters_C4,
                                                    float[] gainFactors, float[] gainOffsets)
        {
            // reset all old arrays
            p_hmHeaderVariables ??= new Dictionary<string, string>[ConnectionCount];
            p_pressure_DataBuffer ??= new SortedDictionary<DateTime, float[]>[ConnectionCount];
            p_imu_DataBuffer ??= new SortedDictionary<DateTime, MatrixIMUData>[ConnectionCount];
            NewDownloadedRecordData[clientIdx] = new SortedDictionary<DateTime, float[]>();
            NewDownloadedRecordIMUData[clientIdx] = new SortedDictionary<DateTime, MatrixIMUData>();

            return await HandleRecordDataReading(clientIdx, recordMatrixSize, needDecodingRawValues,
                sensorCalibParameters_C0, sensorCalibParameters_C1, sensorCalibParameters_C2, sensorCalibParameters_C3, sensorCalibParameters_C4,
                gainFactors, gainOffsets, arrClientRecordDataFile);
        }

        private async Task<byte[]> DownloadRecordFileData(int clientIdx, string strRecordFileName, NotifyProgressFileTransferData? progressEventHandler = null)
        {
            Logger.LogInformation($"DownloadRecordDataSdCard: RecordFileName = {strRecordFileName}");

            byte[]? byteData = null;

            Logger.LogInformation(string.Format("Download from file {0} of SD cards of Sensor{1}.", strRecordFileName, clientIdx + 1));

            byteData = await DoFileTransfer(clientIdx, strRecordFileName, null, progressEventHandler, true);

            // file error 
            if (null == byteData)
                return null;

            // copy file for device safe
            string tempFolder = GetTempFolderForRecordFiles(clientIdx);
            string tempFilePathName = Path.GetFullPath(Path.Combine(tempFolder, $"Client_{clientIdx}_{strRecordFileName}"));
            if (!tempFilePathName.StartsWith(Path.GetFullPath(tempFolder), StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogError($"DownloadRecordFileData(): record file name {strRecordFileName} resolves outside of the temp download folder");
                return null;
            }

            using (FileStream fs = File.Create(tempFilePathName))
            {
                try
                {
                    fs.Write(byteData, 0, byteData.Length);
                }
                catch (Exception ex)
                {
                    Logger.LogException("Writing fs failed: ", ex);
                    return null;
                }
            }

            return byteData;
        }

        private async Task<bool> DownloadRecordFileToPath(int clientIdx, string strRecordFileName, string strTmpFilePathName, NotifyProgressFileTransferData? progressEventHandler = null)
        {
            Logger.LogInformation($"DownloadRecordDataSdCard: RecordFileName = {strRecordFileName}, SensorConnectIndex = {clientIdx}");

            return await DoPackageAssemblyFileTransfer(clientIdx, strRecordFileName, strTmpFilePathName, progressEventHandler);
        }
        #endregion

        #region Tara handling


        #endregion
    }
}

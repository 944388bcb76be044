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
                result[sensorConnectionIndex] = await ComService_CheckSdCard(sensorConnectionIndex);

            return result;
        }

        public async Task<bool> CheckSDCardStatusDeviceSet(MatrixDeviceSetInfo deviceSet)
        {
            if (deviceSet == null)
                return false;

            bool bResult = true;

            for (int clientIdx = 0; clientIdx < deviceSet.SensorConnectionCount; clientIdx++)
                if (await ComService_CheckSdCard(clientIdx) == FlashStorageStatus.NO_SDCARD)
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
            if (IsMasterConnected == false)
                return -1;

            int iRunningSensorRecordingCounter = 0;

            // store current timestamp
            DateTime dtCurrentTimeStampUtc = DateTime.UtcNow;

            // store record timestamp 
            CurrentRecordTimeStampUtc = dtCurrentTimeStampUtc;

            bool bRecordResult;
            for (int i = 0; i < ConnectionCount; i++)
            {
                if (IsCompatibleClientConnected(i))
                {
                    bRecordResult = await StartRemoteRecordOnClient(i, dtCurrentTimeStampUtc, masterDataId, tsRecordingTimeInMs, recordDescription);

                    if (bRecordResult)
                        iRunningSensorRecordingCounter++;
                }
            }

            // inform gui
            FireOnChangedConnectedSensorsAndRecordingState();

            return iRunningSensorRecordingCounter;
        }

        public async Task<bool> StopRemoteRecord()
        {
            if (CurrentConnectedDeviceSet == null)
                return false;

            Task<bool> task;
            var sensorCount = CurrentConnectedDeviceSet.SensorConnectionCount;

            for (int i = 0; i < sensorCount; i++)
            {
                task = ComService_RecordStop(i);
            }

            await Task.Delay(100);
            for (int i = 0; i < sensorCount; i++)
            {
                await ComService_RecordStop(i);
            }

            // inform gui
            FireOnChangedConnectedSensorsAndRecordingState();

            return true;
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
            if (HasValidConnectionSetup == false)
                return default;

            ushort imuDataRequestValue = IMUDataRequestConverter.ConvertFrom(DeviceTypeName, supportedIMUVersion, imuDataRequest);

            if (imuDataRequestValue == ushort.MaxValue)
            {
                Logger.LogWarning($"SetIMUDataRequest({supportedIMUVersion}) cancelled because SensorConnectivityIssues!");
                return default;
            }

            bool[] bResult = new bool[ConnectionCount];

            // update record config setting in memory
            WifiCommunication.UpdateRecordConfigInMemory(imuDataRequestValue);

            for (int i = 0; i < ConnectionCount; i++)
                if (IsCompatibleClientConnected(i))
                    bResult[i] = await ComService_SetIMUDataMode(i, imuDataRequestValue);

            return bResult;
        }


        public async Task<bool[]> SetScanRate(int newScanFrequencyInHz)
        {
            if (HasValidConnectionSetup == false)
                return default;

            bool[] bResult = new bool[ConnectionCount];

            // storr as new default in record settings
            WifiCommunication.UpdateRecordConfigInMemory((ushort)newScanFrequencyInHz);

            for (int i = 0; i < ConnectionCount; i++)
                if (IsCompatibleClientConnected(i))
                    bResult[i] = await ComService_SetScanRate(i, (ushort)newScanFrequencyInHz);

            return bResult;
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

        private async Task<bool> IsTaraFactorMultipliedOnClient(int clientIdx)
        {
            var result = await SendRequest(CBUSClientFunctionErweitert.GET_TARA_FACTORS_CONFIG, null, null, true, clientIdx);

            if (result == null || result.bDataOk == false || result.data == null || result.data.Length != 2)
            {
                Logger.LogInformation($"Tara Factor Setting of Client {clientIdx} not valid!");
                return false;
            }

            Logger.LogInformation($"Tara Factor Setting of Client {clientIdx} is {result.data[1]}");
            return result.data[1] == 1 ? true : false;
        }

        public async Task<Dictionary<string, string>?> GetRecordInfo(int clientIdx, string? recordFilePath = null)
        {
            // Optional for use of host local file path
            if (strDownloadPath != null && (Directory.Exists(strDownloadPath)) == false)
            {
                Logger.LogError("GetRecordInfo(): Download Dir does not exist");
                return null;
            }

            // get record id
            try
            {
                Logger.LogInformation(string.Format("Request Info of a record from sensor {0}.", clientIdx + 1));
                var result = await SendRequest(CBUSClientFunctionErweitert.GET_INFO_RECORD, null, null, true, clientIdx);
                if (result == null || result.bDataOk == false || result.data == null || result.data.Length != 2)
                {
                    Logger.LogInformation("Info of Record not valid!");
                    return null;
                }

                // start download
                // init with sensor link
                Dictionary<string, string> recordInfo = new Dictionary<string, string>();

                // Update RecordStart to current DateTime if not available
                if (result.data[1] == 0)
                {
                    DateTime dtTimeStampUtc = DateTime.UtcNow.AddMilliseconds(result.data[0]);
                    // We use the force update to be able to handle the case if the host did not update this record info for some reason
                    string strRecordStartTimestamp = dtTimeStampUtc.ToString(BaseConstants.DATE_TIME_FORMAT_UTC);
                    recordInfo.Add(BaseConstants.PROP_RECORD_START, strRecordStartTimestamp);
                }

                // do download
                byte[] arrClientRecordDataFile;

                arrClientRecordDataFile = await GetFileContent(true, FileIDRecordData, out long dwNumSectors, default, recordFilePath, true, clientIdx);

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

                    var bResult = await DecodeRecordDataFile(clientIdx, arrClientRecordDataFile, ushort.Parse(recordInfo["MatrixSize"]), true,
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

                return System.IO.Directory.Exists(tempFolderInstance);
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
            // Optional for use of host local file path
            if (strDownloadPath != null && (Directory.Exists(strDownloadPath)) == false)
            {
                Logger.LogError("DownloadRecordData(): Download Dir does not exist");
                return false;
            }

            int nSensorConnectionIndex = deviceFileInfo.FirstFoundOnClientIndex;
            p_FinishedDownloadRecordData = callBackFinishedDownload;
            p_ProgressFileTransferData = callbackDownloadProgessInfo;
            p_nDownloadConnectionIndex = nSensorConnectionIndex;

            Logger.LogDebug($"DownloadRecordData(ClientIdx={nSensorConnectionIndex},RecordFileName={deviceFileInfo.FilePathDevice})");

            try
            {
                // cleanup on each new attempt
                CleanTempFolderForRecordFiles();

                // create clean temp folder for new transfer
                // may be problematic when started in parallel
                string pathToRecordFileToImportTempDir = GetTempFolderForRecordFiles(nSensorConnectionIndex);
                if (String.IsNullOrEmpty(pathToRecordFileToImportTempDir))
                {
                    Logger.LogDebug("DownloadRecordData(): creating new temp download folder failed");
                    FinishDownloadRecordData(nSensorConnectionIndex, false);
                    return false;
                }

                byte[] recordFileData = await DownloadRecordFileData(nSensorConnectionIndex, deviceFileInfo.FilePathDevice, NotifyForProgressRecordTransferData);
                if (recordFileData == null)
                {
                    FinishDownloadRecordData(nSensorConnectionIndex, false);
                    return false;
                }

                string strTmpFilePath = Path.Combine(pathToRecordFileToImportTempDir, $"Client_{nSensorConnectionIndex}_{deviceFileInfo.FilePathDevice}");
                NewDownloadedTmpRecordFilePath[nSensorConnectionIndex] = strTmpFilePath;

                // notify download end with success
                FinishDownloadRecordData(nSensorConnectionIndex, true);

                Logger.LogDebug($"DownloadRecordData for clientIdx={nSensorConnectionIndex} finished. File is avaible at {strTmpFilePath}");
            }
            catch (Exception ex)
            {
                Logger.LogException($"DownloadRecordData(ClientIdx={nSensorConnectionIndex},RecordFileName={deviceFileInfo.FilePathDevice}) favored an Exception!", ex);
                return false;
            }

            return true;
        }

        private async Task<bool> DecodeRecordDataFile(int clientIdx, byte[] arrClientRecordDataFile, ushort recordMatrixSize, bool needDecodingRawValues,
                                                    float[] sensorCalibParameters_C0, float[] sensorCalibParameters_C1, float[] sensorCalibParameters_C2, float[] sensorCalibParameters_C3, float[] sensorCalibParameters_C4,
                                                    float[] gainFactors, float[] gainOffsets)
        {
            if (arrClientRecordDataFile == null || recordMatrixSize <= 0)
                return false;

            if (needDecodingRawValues)
            {
                var uncompressedRecordData = arrClientRecordDataFile;

                // reset all old arrays
                NewDownloadedRecordData[clientIdx] = new SortedDictionary<DateTime, float[]>();
                NewDownloadedRecordIMUData[clientIdx] = new SortedDictionary<DateTime, MatrixIMUData>();

                int recordFileOffset = 0;
                int nSensorRawCnt0;

                var recordDataLength = BitConverter.ToInt32(uncompressedRecordData, recordFileOffset);
                if (recordDataLength > 0)
                {
                    recordFileOffset += sizeof(Int32);

                    // Client data block holds user data
                    while (recordFileOffset < recordDataLength)
                    {
                        // 1) copy record time box 
                        var recordTimeBox = new byte[24]; // 24 bytes for DateTime

                        // notice system endianness!
                        if (BitConverter.IsLittleEndian)
                        {
                            for (int i = 0; i < 24; i++)
                            {
                                recordTimeBox[i] = uncompressedRecordData[recordFileOffset];
                                recordFileOffset++;
                            }
                        }
                        else
                        {
                            for (int i = 23; i >= 0; i--)
                            {
                                recordTimeBox[i] = uncompressedRecordData[recordFileOffset];
                                recordFileOffset++;
                            }
                        }

                        DateTime dtCreatedUtc = DateTime.FromBinary(BitConverter.ToInt64(recordTimeBox, 0));


                        // 2) copy record raw matrix data
                        var recordRawData = new ushort[recordMatrixSize * recordMatrixSize];

                        // copy matrix raw value block from sensor from data stream
                        for (nSensorRawCnt0 = 0; nSensorRawCnt0 < recordMatrixSize * recordMatrixSize; nSensorRawCnt0++)
                        {
                            // still within data?
                            if (recordDataLength <= recordFileOffset)
                                break;

                            // import sensor raw data value
                            recordRawData[nSensorRawCnt0] = BitConverter.ToUInt16(uncompressedRecordData, recordFileOffset);
                            recordFileOffset += sizeof(ushort);
                        }

                        float[] recordRealMatrixData = new float[recordMatrixSize * recordMatrixSize];

                        // do not decode sensor values with general parameters on host! we use instead the raw values with sensor specific calibration
                        MatrixHelper.ConvertSensorDataToMatrixData(DeviceTypeName, DeviceVersion, recordRawData, sensorCalibParameters_C0, sensorCalibParameters_C1, sensorCalibParameters_C2, sensorCalibParameters_C3, sensorCalibParameters_C4, gainFactors, gainOffsets, ref recordRealMatrixData, false);

                        // store the result for the client 
                        NewDownloadedRecordData[clientIdx].Add(dtCreatedUtc, recordRealMatrixData);


                        // 3) copy imu data block if available
                        int recordImuDataLen = 0;
                        var recordImuData = new byte[45];
                        Array.Copy(uncompressedRecordData, recordFileOffset, recordImuData, 0, sizeof(int) * 3);
                        recordFileOffset += sizeof(int) * 3;

                        MatrixIMUData matrixImuData = MatrixIMUData.ConvertFromBytes(recordImuData, out recordImuDataLen);

                        if (recordImuDataLen > 0)
                        {
                            Array.Copy(uncompressedRecordData, recordFileOffset, recordImuData, 24, recordImuDataLen - 24);
                            recordFileOffset += recordImuDataLen - 24;

                            matrixImuData = MatrixIMUData.ConvertFromBytes(recordImuData, out int dummyVariable);

                            // store the result for the client 
                            NewDownloadedRecordIMUData[clientIdx].Add(dtCreatedUtc, matrixImuData!);
                        }
                    }
                }
            }

            return true;
        }

        private async Task<byte[]> DownloadRecordFileData(int clientIdx, string strRecordFileName, NotifyProgressFileTransferData? progressEventHandler = null)
        {
            Logger.LogInformation($"DownloadRecordDataSdCard: RecordFileName = {strRecordFileName}");

            byte[]? byteData = null;

            ushort fileId;
            try
            {

                Logger.LogInformation(string.Format("Download from file {0} of SD cards of Sensor{1}.", strRecordFileName, clientIdx + 1));

                // add data file to device file list first
                fileId = await ComService_DataFileAdd(strRecordFileName, clientIdx);

            }
            catch (InvalidRecordFileAccessException)
            {
                throw;
            }

            // sanity check of id: cast for range error detection
            if (fileId >= ushort.MaxValue || fileId < 0)
                return null;

            byteData = await GetFileContent(true, fileId, out long fileSizeInBytes, progressEventHandler, default, false, clientIdx);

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

            // delte file from SD card after read (after copying is finished because of CompareFile())
            await ComService_DataFileDelete(fileId, clientIdx);

            return byteData;
        }

        private async Task<bool> DownloadRecordFileToPath(int clientIdx, string strRecordFileName, string strTmpFilePathName, NotifyProgressFileTransferData? progressEventHandler = null)
        {
            Logger.LogInformation($"DownloadRecordDataSdCard: RecordFileName = {strRecordFileName}, SensorConnectIndex = {clientIdx}");

            ushort fileId;
            try
            {
                // add data file to device file list first
                fileId = await ComService_DataFileAdd(strRecordFileName);

            }
            catch (InvalidRecordFileAccessException)
            {
                throw;
            }

            // sanity check of id: cast for range error detection
            if (fileId >= ushort.MaxValue || fileId < 0)
                return false;

            var success = await GetFileContent(false, fileId, out long numSectors, progressEventHandler, strTmpFilePathName) != null;

            // delte file from SD card after read (after copying is finished because of CompareFile())
            await ComService_DataFileDelete(fileId);

            return success;
        }
        #endregion

        #region Tara handling


        #endregion
    }
}

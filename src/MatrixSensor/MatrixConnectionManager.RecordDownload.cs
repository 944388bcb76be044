/*
 * Downloads a recording from every matrix sensor client and prepares it for decoding, taking the
 * files either over the link or from files the user picks. A first pass handles one client at a
 * time. It reads the sensor-info file for properties, calibration and matrix size, then the tara
 * file for zero-offset values, then fetches the binary record file into memory or into a temporary
 * file. A second pass starts one long-running worker per processed client, giving it that client's
 * size, calibration and record bytes, then awaits all workers and reports each client's outcome
 * through the end-of-transfer notification. The header, property, pressure and IMU fields are
 * indexed by client and rebuilt on each call.
 */
using FtdiCommunication.MatrixSensor.Pressure;
using Helpers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FtdiCommunication.Properties;
using FtdiCommunication.MatrixSensor.IMU;
using VisuPress.CoreTypes;
using VisuPress.Logging;
using VisuPress.DataTransfer;

namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Matrixsensor Connection Manager
    /// Manage data transfer with Sensor, Client and Master via Ftdi interface
    /// </summary>
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region Record Data

        #region Get Record Data

        /// <summary>
        /// Process the reading and download of the RecordDataFiles (binary record file and info file)
        /// After reading the files the data are held per client
        /// and can also be written into separated record files for later offline reconstruction.
        /// </summary>
        /// <param name="callBackFinishedDownload">This method will be executed when all required data are received</param>
        /// <param name="callbackDownloadProgessInfo">This method will be executed repeatedly while the downloads are in progress</param>
        /// <param name="deviceFileInfo">the file info source to use in case of offline download</param>
        /// <remarks> Because of the large amount of data, the downloaded data are processed in parallel</remarks>
        public async Task<bool> HandleRecordDataReading(FinishedDownloadRecordData? callBackFinishedDownload = null, NotifyProgressFileTransferData? callbackDownloadProgessInfo = null,
            DeviceFileInfo? deviceFileInfo = null)
        {
            // The callbacks are kept in fields so the progress and end handlers subscribed below
            // can forward to them. Removing each handler before adding it keeps it subscribed
            // once, even when this method runs again.
            this.p_FinishedDownloadRecordData = callBackFinishedDownload;
            this.p_ProgressFileTransferData = callbackDownloadProgessInfo;
            this.OnProgressRecordTransferData -= Handle_OnProgressRecordTransferData;
            this.OnProgressRecordTransferData += Handle_OnProgressRecordTransferData;
            this.OnEndRecordTransferData -= Handle_OnEndRecordTransferData;
            this.OnEndRecordTransferData += Handle_OnEndRecordTransferData;

            // All three flag arrays start true, so a skipped client never lowers the combined
            // result. A flag is set false only right before that client's transfer and is set true
            // again on success.
            bool[] arrProcessDone = ArrayHelper.CreateAndInitArray<bool>(ConnectionCount, true);
            bool[] arrRecordInfoOk = ArrayHelper.CreateAndInitArray<bool>(ConnectionCount, true);
            bool[] arrRecordDataOk = ArrayHelper.CreateAndInitArray<bool>(ConnectionCount, true);

            // Reset on every call, with one expected byte length per connection.
            this.ExpectedOverallRecordDataByteLength = new long[ConnectionCount];
            // These fields are cleared before the try, so a failure during setup never leaves
            // buffers from an earlier download in place.
            this.p_strRecordingFileName = null;
            this.p_dictRecordFileParts = null;

            this.p_pressure_DataBuffer = null;
            this.p_imu_DataBuffer = null;
            this.p_dData_Pressure = null;

            try
            {
                // clean current temp folder
                if (!this.CleanTempFolderForRecordFiles())
                    await Logger.LogWarnAsync("HandleRecordDataReading(): Unexpected error cleaning temp folder for record files");

                // Without device file info, these fixed names are requested from each client:
                // currentrecord.bin, currentrecord.info and currentrecord.tara.
                string defaultFileDataName = "currentrecord";
                string defaultFileDataExtension = ".bin";
                string defaultFileInfoName = "currentrecord";
                string defaultFileInfoExtension = ".info";
                string defaultFileTaraName = "currentrecord";
                string defaultFileTaraExtension = ".tara";

                string matrixRecordFile = defaultFileDataName + defaultFileDataExtension;
                string matrixRecordFileInfo = defaultFileInfoName + defaultFileInfoExtension;
                string matrixRecordFileTara = defaultFileTaraName + defaultFileTaraExtension;
                
                if (deviceFileInfo != null)
                {
                    // For an offline download the three names come from the device path with its
                    // extension swapped, so a device path of rec7.dat gives rec7.bin, rec7.info
                    // and rec7.tara.
                    matrixRecordFile = deviceFileInfo.FilePathDevice.Replace(System.IO.Path.GetExtension(deviceFileInfo.FilePathDevice), defaultFileDataExtension);
                    matrixRecordFileInfo = deviceFileInfo.FilePathDevice.Replace(System.IO.Path.GetExtension(deviceFileInfo.FilePathDevice), defaultFileInfoExtension);
                    matrixRecordFileTara = deviceFileInfo.FilePathDevice.Replace(System.IO.Path.GetExtension(deviceFileInfo.FilePathDevice), defaultFileTaraExtension);
                }
                
                // initialize the download objects for all connected client
                this.p_hmHeaderVariables = new Dictionary<string, string>[ConnectionCount];
                // Every array here has one slot per connection. The header-dictionary slot stays
                // null for a skipped client, and the task loop further down tests that slot to
                // decide whether a worker is started.
                this.p_dictRecordFileParts = new Dictionary<ushort, byte[]>[ConnectionCount];
                this.p_dData_Pressure = new float[ConnectionCount][];
                this.p_pressure_DataBuffer = new SortedDictionary<DateTime, float[]>[ConnectionCount];
                this.p_strRecordingFileName = new string[ConnectionCount];
                this.p_imu_DataBuffer = new SortedDictionary<DateTime, IMU.MatrixIMUData>[ConnectionCount];
                byte[]?[] clientRecordDataFile = new byte[]?[ConnectionCount];
                byte[]?[] clientRecordDataFileTara = new byte[]?[ConnectionCount];
                ushort[] clientRecordMatrixSize = new ushort[ConnectionCount];
                bool[] clientNeedDecodingRawValues = new bool[ConnectionCount];
                float[]?[] clientC0 = new float[ConnectionCount][];
                float[]?[] clientC1 = new float[ConnectionCount][];
                float[]?[] clientC2 = new float[ConnectionCount][];
                float[]?[] clientC3 = new float[ConnectionCount][];
                float[]?[] clientC4 = new float[ConnectionCount][];
                float[]?[] clientGainFactors = new float[ConnectionCount][];
                float[]?[] clientGainOffsets = new float[ConnectionCount][];
                // Called before the per-client loop, so the cancellation source is fresh for the
                // transfers and decoding started in this call.
                ResetProcessingDownloadDataCancellationTokenSource();

                // self start for each connected client
                for (int clientIdx = 0; clientIdx < this.ConnectionCount; clientIdx++)
                {
                    // Only an offline download filters clients here. Without device file info
                    // every index enters the else branch, and the connection checks further down
                    // decide what is actually fetched.
                    if (deviceFileInfo != null && (!this.IsCompatibleClientConnected(clientIdx) || !deviceFileInfo.GetRecordExistOnClient(clientIdx)))
                        await Logger.LogInfoAsync($"Client {clientIdx} is not connected, ignore downloads from this client ...");
                    else
                    {
                        await Logger.LogInfoAsync($"Start download files from Client {clientIdx} ...");

                        // The per-client temp folder becomes the prefix of that client's temporary
                        // record file name.
                        string fileNameAppendix = GetTempFolderForRecordFiles(clientIdx);
                        string fileSerialNoThisDevice = "";
                        // This default comes from the connected device set. The sensor-info
                        // version check below can force it to true.
                        clientNeedDecodingRawValues[clientIdx] = this.CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).NeedDecodingRawValues;
                        clientC0[clientIdx] = null;
                        clientC1[clientIdx] = null;
                        clientC2[clientIdx] = null;
                        clientC3[clientIdx] = null;
                        clientC4[clientIdx] = null;
                        clientGainFactors[clientIdx] = null;
                        // Gain factors and offsets come from the client properties already held
                        // for the connected set, not from the downloaded info file.
                        MatrixDeviceSetInfo.MatrixSensorData.GetCalibGainFactors(this.CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties, out clientGainFactors[clientIdx]);
                        clientGainOffsets[clientIdx] = null;
                        MatrixDeviceSetInfo.MatrixSensorData.GetCalibGainOffsets(this.CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).ClientProperties, out clientGainOffsets[clientIdx]);
                        // Giving this client a header dictionary marks it as processed, so a
                        // worker task is started for it later.
                        this.p_hmHeaderVariables[clientIdx] = new Dictionary<string, string>();
                        this.p_dictRecordFileParts[clientIdx] = new Dictionary<ushort, byte[]>();

                        // matrix size
                        clientRecordMatrixSize[clientIdx] = 0;

                        // we need to read the information file to get the matrix-size
                        byte[]? fileDataInfoBytes = null;
                        byte[]? fileDataTaraBytes = null;
                        // In dialog mode nothing is requested from the client. Cancelling either
                        // dialog leaves that file's bytes null, and the info flag keeps its
                        // initial true.
                        if (Settings.Default.PlantaPress_ShowOpenDialogForRecordFile) // if we have to select a file using an OpenDialog
                        {
                            OpenFileDialog openInfoFileDialog = new OpenFileDialog();
                            openInfoFileDialog.FileName = matrixRecordFileInfo;
                            openInfoFileDialog.Title = "Load SensorInfo Device " + (clientIdx + 1);
                            if (openInfoFileDialog.ShowDialog() == true)
                            {
                                fileDataInfoBytes = File.ReadAllBytes(openInfoFileDialog.FileName);
                            }
                            // The same dialog object is reused for the tara file, starting from
                            // the tara default name.
                            openInfoFileDialog.FileName = matrixRecordFileTara;
                            openInfoFileDialog.Title = "Load Tara Info Device " + (clientIdx + 1);
                            if (openInfoFileDialog.ShowDialog() == true)
                            {
                                fileDataTaraBytes = File.ReadAllBytes(openInfoFileDialog.FileName);
                            }
                            openInfoFileDialog = null;
                        }
                        else // request data from client
                        {
                            // Each transfer is attempted only while the client is still compatibly
                            // connected. A null info result leaves the info flag false, so the
                            // abort check below ends the whole download.
                            if (this.IsCompatibleClientConnected(clientIdx))
                            {
                                await Logger.LogInfoAsync("Try download sensor-info file ...");
                                // will be set later in this method
                                arrRecordInfoOk[clientIdx] = false;
                                fileDataInfoBytes = await this.DoFileTransfer(clientIdx, matrixRecordFileInfo, null, NotifyForProgressRecordTransferData, true);
                                if (fileDataInfoBytes == null)
                                {
                                    await Logger.LogErrorAsync("Error while download sensor-info file!");
                                    arrRecordInfoOk[clientIdx] = false;
                                }
                            }
                            if (this.IsCompatibleClientConnected(clientIdx))
                            {
                                await Logger.LogInfoAsync("Try download sensor-tara file ...");
                                // will be set later in this method
                                arrRecordDataOk[clientIdx] = false;
                                fileDataTaraBytes = await this.DoFileTransfer(clientIdx, matrixRecordFileTara, null, NotifyForProgressRecordTransferData, true);
                                // A missing tara file is only logged as info, and the download
                                // carries on without offsets for this client.
                                if (fileDataTaraBytes == null)
                                {
                                    await Logger.LogInfoAsync("Error or no file found while download sensor-tara file!");
                                }
                            }
                        }

                        await Logger.LogInfoAsync("Try process sensor-info file ...");
                        // A missing or empty info file skips this block entirely. The matrix size
                        // then stays 0 and the info flag keeps whatever value it already has.
                        if (fileDataInfoBytes != null && fileDataInfoBytes.Length > 0)
                        {
                            bool writeDevicePropsToClient = false;
                            // The info bytes are parsed into a dictionary from property id to raw
                            // bytes. If the result is empty while a link exists, or any mandatory
                            // sensor property is missing, the properties are read from the client
                            // instead.
                            var devicePropsReceived = this.ConvertByteArrayToDevicePropertyDictonary(fileDataInfoBytes);
                            if ((devicePropsReceived == null || devicePropsReceived.Count == 0) &&
                                Communication != null)
                                writeDevicePropsToClient = true;
                            else
                            {
                                // check content
                                foreach (var item in BaseConstants.ARR_PROP_SENSOR_MANDATORY)
                                {
                                    if (!devicePropsReceived.ContainsKey(item))
                                    {
                                        writeDevicePropsToClient = true;
                                        break;
                                    }
                                }
                            }
                            if (writeDevicePropsToClient)
                            {
                                // read from client and save file
                                devicePropsReceived = new Dictionary<ushort, byte[]>();
                                // The parsed dictionary is replaced by properties read one at a
                                // time from the client at this index's address.
                                devicePropsReceived = await this.Communication!.GetSensorPropertiesOneByOne(this.CurrentConnectedDeviceSet.PnPDeviceId, ClientAddressFromIndex(clientIdx));
                            }
                            string? sensorPropertyFileVersion = null;
                            // A null dictionary skips the version check, so decoding is not forced
                            // in that case.
                            if (devicePropsReceived != null &&
                                !TransferData.GetDeviceProperty(devicePropsReceived, BaseConstants.PROP_SENSOR_SPFVERSION, out sensorPropertyFileVersion))
                            {
                                // sensor-info before V1.2.0 file version definition is wrong and did not express the correct structure of sensor-info file
                                // => sensor-info V1.2.0 and higher also contains sensor property file version
                                clientNeedDecodingRawValues[clientIdx] = true;
                            }
                            // When decoding is needed, the calibration data must first pass the
                            // validity check, which takes the dictionary by reference. The info
                            // flag then takes the result of extracting the C0 to C4 coefficient
                            // arrays.
                            if (clientNeedDecodingRawValues[clientIdx] &&
                                devicePropsReceived != null && devicePropsReceived.Count > 0 && WifiCommunication.CheckSensorCalibrationDataValidity(ref devicePropsReceived))
                            {
                                arrRecordInfoOk[clientIdx] = MatrixDeviceSetInfo.MatrixSensorData.GetCalibrationParameters(devicePropsReceived,
                                    out clientC0[clientIdx], out clientC1[clientIdx], out clientC2[clientIdx], out clientC3[clientIdx], out clientC4[clientIdx]);
                            }
                            else if (!clientNeedDecodingRawValues[clientIdx] &&
                                devicePropsReceived != null && devicePropsReceived.Count > 0)
                            {
                                // When no decoding is needed, any non-empty property set is
                                // enough. No calibration coefficients are read, and they stay null
                                // for this client's worker.
                                arrRecordInfoOk[clientIdx] = true;
                                await Logger.LogInfoAsync("Finishing process sensor-info file successful.");
                            }
                            // The property dictionary is kept per client as the record file parts.
                            // It is also the source of the cell count and the serial number read
                            // next.
                            this.p_dictRecordFileParts[clientIdx] = devicePropsReceived!;
                            byte[] numberOfCellsArr = new byte[0];
                            // The cell count is read only when stored as exactly two bytes, in the
                            // link's byte order. In every other case the matrix size stays 0 and
                            // the tara array below is empty.
                            if (this.p_dictRecordFileParts[clientIdx].TryGetValue(BaseConstants.PROP_SENSOR_NUMOFCELLS, out numberOfCellsArr) && numberOfCellsArr.Length == 2)
                            {
                                clientRecordMatrixSize[clientIdx] = TransferData.ConvertBytesTo<UInt16>(numberOfCellsArr,0, CommunicationIsBigEndian);
                            }

                            byte[] serialNoDataArr = new byte[0];
                            // The serial number read here is compared later with the serial stored
                            // in the tara file.
                            if (this.p_dictRecordFileParts[clientIdx].TryGetValue(BaseConstants.PROP_SENSOR_SERIALNUMBER, out serialNoDataArr))
                            {
                                if (serialNoDataArr.Length > 0)
                                    fileSerialNoThisDevice = TransferData.ByteArrayToString(serialNoDataArr, true, CommunicationIsBigEndian);
                            }

                            devicePropsReceived = null;
                            sensorPropertyFileVersion = null;
                            numberOfCellsArr = null;
                            serialNoDataArr = null;
                        }
                        // check if we have to abort the processing because of wrong/invalid data
                        if (!arrRecordInfoOk[clientIdx])
                        {
                            // A bad info file from any client stops everything. Every connection,
                            // including clients already downloaded, is told the transfer failed,
                            // and no decoding task is started.
                            await Logger.LogInfoAsync("Could not process sensor-info file, abort download operation!");
                            arrRecordInfoOk[clientIdx] = false;
                            for (int conIdx = 0; conIdx < this.ConnectionCount; conIdx++)
                            {
                                await NotifyForEndRecordTransferData(conIdx, false);
                            }
                            await Logger.LogErrorAsync($"DownloadRecordData() failed unexpected on reading and processing sensor information file from client {clientIdx} !");
                            return false;
                        }

                        // sensor-info is now read and processed successful
                        this.p_dData_Pressure[clientIdx] = new float[clientRecordMatrixSize[clientIdx]];

                        await Logger.LogInfoAsync("Try process sensor-tara file ...");
                        if (fileDataTaraBytes != null && fileDataTaraBytes.Length > 0)
                        {
                            // tara serialno
                            string? taraFileSerialNoThisDevice = null;
                            // tara data
                            float[] taraArray = new float[clientRecordMatrixSize[clientIdx]];

                            // The tara layout is a 2-byte serial length, the serial bytes, a
                            // 2-byte data length, then one 4-byte float per cell, all in the
                            // link's byte order. For example, with a 10-byte serial the floats
                            // start at offset 14.
                            int taraFileRPointer = 0;
                            ushort taraSerialLength = TransferData.ConvertBytesTo<ushort>(fileDataTaraBytes, taraFileRPointer, CommunicationIsBigEndian);
                            taraFileRPointer += 2;
                            byte[] taraSNBytes = new byte[taraSerialLength];
                            // The serial bytes are copied out using the length just read. The
                            // pointer stays at the start of the serial until the two serials have
                            // been compared.
                            Buffer.BlockCopy(fileDataTaraBytes!, taraFileRPointer, taraSNBytes, 0, (int)taraSNBytes.Length);
                            taraFileSerialNoThisDevice = TransferData.ByteArrayToString(taraSNBytes, true, CommunicationIsBigEndian);
                            // Tara values are copied only when the tara file's serial equals the
                            // info file's serial. On a mismatch nothing more is read and the
                            // pressure array keeps its zeros.
                            if (taraFileSerialNoThisDevice == fileSerialNoThisDevice)
                            {
                                // serials are identical
                                taraFileRPointer += taraSerialLength;
                                ushort rawTaraLength = TransferData.ConvertBytesTo<ushort>(fileDataTaraBytes, taraFileRPointer, CommunicationIsBigEndian);
                                taraFileRPointer += 2;
                                // The count read comes from the matrix size, not from
                                // rawTaraLength. A file shorter than matrixSize*4 bytes after the
                                // header throws.
                                for (int i = 0 ; i < taraArray.Length ; i++)
                                {
                                    // Values go straight into the pressure array, and taraArray
                                    // only supplies the loop count. Cell i starts four bytes per
                                    // cell after the data length field, so with the 10-byte serial
                                    // example cell 3 starts at offset 26.
                                    this.p_dData_Pressure[clientIdx][i] = TransferData.ConvertBytesTo<Single>(fileDataTaraBytes, taraFileRPointer + i * 4, CommunicationIsBigEndian);
                                }
                                arrRecordDataOk[clientIdx] = true;
                                await Logger.LogInfoAsync("Finish process sensor-tara file successful.");
                            }
                            taraFileSerialNoThisDevice = null;
                            taraArray = null;
                            taraSNBytes = null;
                        }
                        else
                        {
                            await Logger.LogInfoAsync("Could not process sensor-tara file, continue download operation...");
                        }
                        // The data flag ends true whatever happened to the tara file, so a missing
                        // or mismatched tara never stops the download.
                        arrRecordDataOk[clientIdx] = true;

                        this.p_pressure_DataBuffer[clientIdx] = new SortedDictionary<DateTime, float[]>();
                        // With the default names this is the client's temp folder followed by
                        // currentrecord.bin.
                        this.p_strRecordingFileName[clientIdx] = fileNameAppendix + Path.GetFileName(matrixRecordFile);
                        this.p_imu_DataBuffer[clientIdx] = new SortedDictionary<DateTime, MatrixIMUData>();
                        clientRecordDataFile[clientIdx] = null;
                        // In dialog mode the record comes from a file the user picks. Cancelling
                        // leaves the in-memory record null and writes no temporary file.
                        if (Settings.Default.PlantaPress_ShowOpenDialogForRecordFile)
                        {
                            OpenFileDialog openDataFileDialog = new OpenFileDialog();
                            openDataFileDialog.FileName = matrixRecordFile;
                            openDataFileDialog.Title = "Load Record Data Device " + (clientIdx + 1);
                            if (openDataFileDialog.ShowDialog() == true)
                            {
                                if (Settings.Default.PlantaPress_UseTmpFilesForRecord) // write available file into temp record files
                                {
                                    byte[] fileDataContentBytes = File.ReadAllBytes(openDataFileDialog.FileName);
                                    // CreateNew throws if the temporary file already exists. The
                                    // temp folder cleanup at the start of the call runs before
                                    // this, and any such IOException lands in the general catch,
                                    // so the call returns false.
                                    using (FileStream fsDest = new FileStream(this.p_strRecordingFileName[clientIdx], FileMode.CreateNew))
                                    {
                                        await Logger.LogInfoAsync($"Write record file to temporary file {this.p_strRecordingFileName[clientIdx]} ...");
                                        await fsDest.WriteAsync(fileDataContentBytes, 0, fileDataContentBytes.Length);
                                    }
                                }
                                else  // write available file into static byte array - caution: could possibly lead to out-of-memory exception
                                {
                                    // The whole file is read into memory here and later handed to
                                    // this client's worker task.
                                    clientRecordDataFile[clientIdx] = File.ReadAllBytes(openDataFileDialog.FileName);
                                }
                            }
                            openDataFileDialog = null;
                        }
                        else
                        {
                            if (this.IsCompatibleClientConnected(clientIdx))
                            {
                                await Logger.LogInfoAsync("Try download record file ...");
                                // will be set later in this method
                                arrProcessDone[clientIdx] = false;
                                if (Settings.Default.PlantaPress_UseTmpFilesForRecord)
                                {
                                    // A failed stream to disk throws OperationCanceledException.
                                    // The matching catch reports failure for every client and
                                    // rethrows, so the caller sees an exception rather than a
                                    // false result.
                                    bool isTransferOk = await DownloadRecordFileToPath(clientIdx, matrixRecordFile, this.p_strRecordingFileName[clientIdx], NotifyForProgressRecordTransferData);
                                    if (isTransferOk)
                                    {
                                        await Logger.LogInfoAsync($"Stream record file to temporary file {this.p_strRecordingFileName[clientIdx]} ...");
                                    }
                                    else
                                        throw new System.OperationCanceledException($"Stream record file to temporary file {this.p_strRecordingFileName[clientIdx]} failed!");
                                }
                                else
                                {
                                    // In memory mode the whole record file is held as one array
                                    // and passed to the worker task below.
                                    clientRecordDataFile[clientIdx] = await StreamRecordFile(clientIdx, matrixRecordFile, NotifyForProgressRecordTransferData);
                                    await Logger.LogInfoAsync($"Write record file into memory...");
                                }
                            }
                            // In temp-file mode the record array stays null, so saving through
                            // this dialog copies the temporary record file instead.
                            if (Settings.Default.PlantaPress_ShowSaveDialogForRecordFile)
                            {
                                SaveFileDialog saveDataFileDialog = new SaveFileDialog();
                                saveDataFileDialog.FileName = matrixRecordFile;
                                saveDataFileDialog.Title = "Save Record Data Device " + (clientIdx + 1);
                                if (saveDataFileDialog.ShowDialog() == true)
                                {
                                    // The chosen file receives either a copy of the temporary
                                    // record file or the in-memory bytes, matching the storage
                                    // mode used above.
                                    using (Stream fs = saveDataFileDialog.OpenFile())
                                    {
                                        if (Settings.Default.PlantaPress_UseTmpFilesForRecord)
                                        {
                                            using (FileStream fsSrc = File.OpenRead(this.p_strRecordingFileName[clientIdx]))
                                                await fsSrc.CopyToAsync(fs);
                                        }
                                        else
                                            await fs.WriteAsync(clientRecordDataFile[clientIdx]!, 0, clientRecordDataFile[clientIdx]!.Length);
                                    }
                                }
                                saveDataFileDialog = null;
                            }
                        }

                        fileNameAppendix = null;
                        fileSerialNoThisDevice = null;
                        fileDataInfoBytes = null;
                        fileDataTaraBytes = null;
                    }
                }

                // process record information from client
                Task<bool>[] tasks = new Task<bool>[ConnectionCount];

                // self start task for each connected client
                for (int clientIdx = 0; clientIdx < this.ConnectionCount; clientIdx++)
                {
                    // Skipped clients (no header dictionary set above) get a task that succeeds at
                    // once, whether they are connected or not.
                    var task = new
                    {
                        tskClientIdx = clientIdx,
                        tskrArrClientRecordDataFile = clientRecordDataFile[clientIdx],
                        tskRecordMatrixSize = clientRecordMatrixSize[clientIdx],
                        tskNeedDecodingRawValues = clientNeedDecodingRawValues[clientIdx],
                        tskSensorCalibParameters_C0 = clientC0[clientIdx],
                        tskSensorCalibParameters_C1 = clientC1[clientIdx],
                        tskSensorCalibParameters_C2 = clientC2[clientIdx],
                        tskSensorCalibParameters_C3 = clientC3[clientIdx],
                        tskSensorCalibParameters_C4 = clientC4[clientIdx],
                        tskGainFactors = clientGainFactors[clientIdx],
                        tskGainOffsets = clientGainOffsets[clientIdx]
                    };
                    // Each processed client gets a long-running task that calls the per-client
                    // overload with these values and blocks on its result. This lets the decoding
                    // of several clients run on separate threads at the same time.
                    tasks[clientIdx] = this.p_hmHeaderVariables[clientIdx] == null ? Task.FromResult(true) : Task<bool>.Factory.StartNew(() =>
                        HandleRecordDataReading(task.tskClientIdx, task.tskRecordMatrixSize, task.tskNeedDecodingRawValues,
                            task.tskSensorCalibParameters_C0, task.tskSensorCalibParameters_C1, task.tskSensorCalibParameters_C2, task.tskSensorCalibParameters_C3,
                            task.tskSensorCalibParameters_C4, task.tskGainFactors, task.tskGainOffsets, task.tskrArrClientRecordDataFile).Result, TaskCreationOptions.LongRunning);
                }

                // wait all tasks done
                bool[] arrDoneProcess = await Task.WhenAll(tasks);
                // If any worker throws, the awaited WhenAll rethrows and the catch blocks report
                // failure for every client. Otherwise each result overwrites the process flag,
                // which was false for a downloaded client and true for a skipped one.
                for (int clientIdx = 0; clientIdx < this.ConnectionCount; clientIdx++)
                {
                    arrProcessDone[clientIdx] = tasks[clientIdx].Result;
                    // Every client is told its own result; a false one also makes the overall
                    // result false.
                    await NotifyForEndRecordTransferData(clientIdx, arrProcessDone[clientIdx]);
                    // Spaces the end notifications 100 ms apart.
                    await Task.Delay(100);
                }
                matrixRecordFile = null;
                matrixRecordFileInfo = null;
                matrixRecordFileTara = null;
                clientRecordDataFile = null;
                clientRecordDataFileTara = null;
                clientRecordMatrixSize = null;
                clientNeedDecodingRawValues = null; 
                clientC0 = null;
                clientC1 = null; 
                clientC2 = null;
                clientC3 = null;
                clientC4 = null;
                clientGainFactors = null;
                clientGainOffsets = null;
                tasks = null;
            }
            catch (System.OperationCanceledException ex1)
            {
                // A cancellation reports failure for every client and then propagates to the
                // caller.
                for (int clientIdx = 0; clientIdx < this.ConnectionCount; clientIdx++)
                {
                    await NotifyForEndRecordTransferData(clientIdx, false);
                }
                throw ex1;
            }
            catch (Exception ex2)
            {
                // Any other error reports failure for every client, is logged, and becomes a false
                // result rather than an exception.
                for (int clientIdx = 0; clientIdx < this.ConnectionCount; clientIdx++)
                {
                    await NotifyForEndRecordTransferData(clientIdx, false);
                }
                await Logger.LogExceptionAsync("HandleRecordDataReading() failed unexpected!", ex2);
                return false ; 
            }
            finally
            {
                // Runs on every exit, including the early return after a bad info file, and leaves
                // one null timestamp per connection.
                this.CurrentRecordTimestamp = ArrayHelper.CreateAndInitArray<string>(ConnectionCount, null) ;
            }

            // Success needs every process flag and every info flag to be true; the data flag does
            // not count. For example, with two clients where one was skipped and the other's
            // worker returned false, the result is false.
            bool isSuccessful = ArrayHelper.IfAll(arrProcessDone, true) && ArrayHelper.IfAll(arrRecordInfoOk, true);
            return isSuccessful;
        }

        #endregion

        #endregion

    }
}

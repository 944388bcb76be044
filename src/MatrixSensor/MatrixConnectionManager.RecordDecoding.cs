/*
 * Decodes one client's downloaded recording, which starts with a 2-byte header length and a header
 * of streaming properties, followed by fixed-length frames laid out as an 8-byte timestamp, the
 * raw sensor matrix values and optional IMU bytes. When temporary files are enabled and a file
 * name is set for the client, frames are read from that file and rewritten into a .pressure file
 * and an .imu file next to it. Otherwise frames come from the passed byte array and go into the
 * client's pressure and IMU buffers, keyed by timestamp. Both paths check for cancellation before
 * each frame, rethrow OperationCanceledException, report progress through
 * NotifyForProgressRecordTransferData, and log other errors and return false.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using TransferData = VisuPress.DataTransfer.TransferData;
using FtdiCommunication.MatrixSensor.Pressure;
using FtdiCommunication.MatrixSensor.IMU;
using Logger = VisuPress.Logging.Logger;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx, IDisposable where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        /// <summary>
        /// Process downloaded record data of a client device, either from its temporary file or from memory
        /// </summary>
        private async Task<bool> HandleRecordDataReading(int clientIdx, ushort recordMatrixSize, bool needDecodingRawValues,
            float[] sensorCalibParameters_C0, float[] sensorCalibParameters_C1, float[] sensorCalibParameters_C2, float[] sensorCalibParameters_C3, float[] sensorCalibParameters_C4,
            float[] gainFactors, float[] gainOffsets, byte[] arrClientRecordDataFile = null)
        {
            // Starts as true; only the failures handled below set it to false, so paths that
            // process nothing return true.
            bool bRet = true;

            await Logger.LogInfoAsync("Start procession record files from Client " + clientIdx + " ...");

            // Called before any reading, so each frame's cancellation check below sees the state
            // set up for this run.
            ResetProcessingDownloadDataCancellationTokenSource();

            // The file path is taken only when the setting is on and this client has a non-empty
            // recording file name; in every other case the in-memory array is used.
            if (FtdiCommunication.Properties.Settings.Default.PlantaPress_UseTmpFilesForRecord && p_strRecordingFileName != null && p_strRecordingFileName[clientIdx] != null && p_strRecordingFileName[clientIdx] != String.Empty)
            {
                // ***
                // *** Read record file from temporary file ***
                // ***

                if (File.Exists(p_strRecordingFileName[clientIdx]))
                {
                    // The stream stays open for the whole decode and is closed when this block
                    // ends, including when an exception leaves it.
                    using (FileStream sr = File.Open(p_strRecordingFileName[clientIdx], FileMode.Open))
                    {
                        await Logger.LogInfoAsync("Read record file from temporary file " + p_strRecordingFileName[clientIdx] + " ...");

                        // *** Read header ***

                        ushort wHeaderLength = 0;
                        // The first two bytes of the file hold the length of the header that
                        // follows them.
                        byte[] arrHeaderLength = new byte[2];

                        // If fewer than two bytes come back, only an error is logged and no frames
                        // are read.
                        if (arrHeaderLength.Length == await sr.ReadAsync(arrHeaderLength, 0, arrHeaderLength.Length))
                        {
                            wHeaderLength = ConvertBytesTo<ushort>(arrHeaderLength, 0);

                            byte[] arrHeader = new byte[wHeaderLength];

                            // The header must be read in full; a short read logs an error and
                            // skips frame decoding.
                            if (sr.Read(arrHeader, 0, arrHeader.Length) == wHeaderLength)
                            {
                                await Logger.LogInfoAsync("Read header infos:");

                                // Streaming properties from connected device
                                p_hmHeaderVariables[clientIdx] = TransferData.GetStringDictionaryFromBytes(arrHeader, CommunicationIsBigEndian);
                                // The same header bytes are turned both into the client's header
                                // dictionary and into a string, and that string builds the IMU
                                // request that sets how many IMU bytes each frame has.
                                string strRecordStreamingProperties = TransferData.ByteArrayToString(arrHeader, false, CommunicationIsBigEndian);
                                await Logger.LogInfoAsync(strRecordStreamingProperties);

                                IMUDataRequest IMUDataRequestHeader = new IMUDataRequest(strRecordStreamingProperties);

                                // The frame data starts after the 2-byte length prefix and the
                                // header itself.
                                int iRecordDataStartPosition = 2 + wHeaderLength;
                                int iTimestampLength = 8;
                                // Sensor bytes per frame are the per-value raw byte length of this
                                // client's sensor times the number of matrix values.
                                int iSensorDataBufferSize = (int)CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).SensorRawValueByteLength * recordMatrixSize;
                                // A result of zero means the frames carry no IMU part.
                                int iIMUDataBufferSize = (int)MatrixIMUData.GetIMURawDataByteLength(IMUDataRequestHeader);
                                // Example: 2 raw bytes per value, a 64-value matrix and no IMU
                                // give 8 + 128 + 0 = 136 bytes per frame.
                                int iRecordFrameLength = iTimestampLength + iSensorDataBufferSize + iIMUDataBufferSize;

                                int iLoopCount = 0;
                                // Example: a 50-byte header and ten 136-byte frames give a
                                // 1412-byte file, and (1412 - 50) / 136 = 10 frames.
                                long nMaxLoops = (sr.Length - wHeaderLength) / iRecordFrameLength;
                                int nLastFireProgresValue = 0;
                                // One frame buffer is reused for every read; the stream is already
                                // positioned at the first frame after the header reads.
                                byte[] arrRecordDataFrame = new byte[iRecordFrameLength];
                                // Tracks the file offset of the next frame; it is used for the end
                                // check and in the error log.
                                long lBufferPos = iRecordDataStartPosition;
                                int iNumberOfBytesRead = 0;
                                bool bFinished = false;

                                await Logger.LogInfoAsync("Read sensor values...");

                                // The output files sit in the temporary file's folder and reuse
                                // its base name with the .pressure and .imu extensions.
                                string strTmpDirectory = Path.GetDirectoryName(p_strRecordingFileName[clientIdx]);
                                string strPressureFileName = Path.GetFileNameWithoutExtension(p_strRecordingFileName[clientIdx]) + ".pressure";
                                string strIMUFileName = Path.GetFileNameWithoutExtension(p_strRecordingFileName[clientIdx]) + ".imu";
                                string strPressureFilePath = Path.Combine(strTmpDirectory, strPressureFileName);
                                string strIMUFilePath = Path.Combine(strTmpDirectory, strIMUFileName);

                                // The output paths are stored in this client's header variables,
                                // the IMU path only when frames carry IMU bytes.
                                p_hmHeaderVariables[clientIdx].Add("TmpPressureFileClient" + clientIdx, strPressureFilePath);
                                if (iIMUDataBufferSize > 0)
                                    p_hmHeaderVariables[clientIdx].Add("TmpIMUFileClient" + clientIdx, strIMUFilePath);

                                // FileMode.Create replaces any file left from an earlier run with
                                // the same name.
                                using (BinaryWriter bwPressure = new BinaryWriter(File.Open(strPressureFilePath, FileMode.Create)))
                                {
                                    using (BinaryWriter bwIMU = new BinaryWriter(File.Open(strIMUFilePath, FileMode.Create)))
                                    {
                                        // *** [Timestamp][SensorValues][IMUValues] ***

                                        bwPressure.Write((int)recordMatrixSize);
                                        // The IMU file begins with the bit mask byte of the
                                        // request parsed out of this file's header.
                                        if (iIMUDataBufferSize > 0)
                                            bwIMU.Write(IMUDataRequestHeader.GetAsBitMaskByte());

                                        // Each pass handles one frame; the loop ends through
                                        // bFinished or a break.
                                        while (!bFinished)
                                        {
                                            byte[] arrTimestamp = new byte[iTimestampLength];
                                            byte[] arrSensorValues = new byte[iSensorDataBufferSize];
                                            byte[] arrIMUValues = new byte[iIMUDataBufferSize];
                                            // Progress is computed before this frame is read, so
                                            // it runs from 0 up to just below 100. The final 100
                                            // is sent separately once the last frame is done. If
                                            // nMaxLoops is zero the progress stays at 0.
                                            int iProgressInPercent = nMaxLoops > 0 ? (int)(100 * iLoopCount / nMaxLoops) : 0;

                                            try
                                            {
                                                if (ProcessDownloadDataCancellationTokenSource != null)
                                                    ProcessDownloadDataCancellationTokenSource.Token.ThrowIfCancellationRequested();

                                                // Frames are read one after another from the current
                                                // stream position.
                                                iNumberOfBytesRead = await sr.ReadAsync(arrRecordDataFrame, 0, iRecordFrameLength);

                                                // A short read ends the loop. It counts as success
                                                // only when all expected frames are done and the
                                                // tracked position has reached the end of the file;
                                                // otherwise leftover bytes are treated as a read
                                                // error and the result is false.
                                                if (iNumberOfBytesRead != iRecordFrameLength)
                                                {
                                                    bFinished = true;

                                                    if (iLoopCount < nMaxLoops || lBufferPos < sr.Length)
                                                    {
                                                        // Read error while proccess download file
                                                        await Logger.LogErrorAsync("Finish reading sensor values caused by an error!");
                                                        await Logger.LogInfoAsync("Finish reading sensor values successful.");
                                                        bRet = false;
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // Everything seems to be OK (temporary file processed)
                                                        await Logger.LogInfoAsync("Finish reading sensor values successful.");
                                                        bRet = true;
                                                        break;
                                                    }
                                                }

                                                Buffer.BlockCopy(arrRecordDataFrame, 0, arrTimestamp, 0, arrTimestamp.Length);
                                                // A timestamp that cannot be decoded aborts the
                                                // whole decode after reporting the progress reached
                                                // so far.
                                                DateTime? oDateTimestamp = GetTimestampFromBytes(arrTimestamp);

                                                if (!oDateTimestamp.HasValue)
                                                {
                                                    await Logger.LogErrorAsync("Timestamp error found!, abort download operation...");

                                                    await NotifyForProgressRecordTransferData(this, clientIdx, ".vprec", iProgressInPercent);
                                                    bFinished = true;
                                                    bRet = false;
                                                    break;
                                                }

                                                DateTime oTimestamp = oDateTimestamp.Value;

                                                // *** Accumulate sensor values ***
                                                Buffer.BlockCopy(arrRecordDataFrame, iTimestampLength, arrSensorValues, 0, arrSensorValues.Length);

                                                // The decoder's result replaces this array, so the
                                                // length of the decoded array sets how many bytes
                                                // are written below.
                                                float[] fSensorData = new float[recordMatrixSize];
                                                // Raw values are decoded with the per-sensor
                                                // calibration parameters and gain factors and
                                                // offsets; otherwise a fixed factor of 0.1 and
                                                // offset of 0 are passed.
                                                if (needDecodingRawValues)
                                                    fSensorData = MatrixDeviceSetInfo.MatrixSensorData.DecodeRawSensorValues(arrSensorValues, sensorCalibParameters_C0, sensorCalibParameters_C1, sensorCalibParameters_C2, sensorCalibParameters_C3, sensorCalibParameters_C4, gainFactors, gainOffsets);
                                                else
                                                    fSensorData = MatrixDeviceSetInfo.MatrixSensorData.DecodeSensorValues(arrSensorValues, 0.1f, 0f);

                                                // Buffer.BlockCopy copies the floats' raw memory, 4
                                                // bytes each, in the machine's byte order.
                                                byte[] arrSensorData = new byte[fSensorData.Length * 4];
                                                Buffer.BlockCopy(fSensorData, 0, arrSensorData, 0, arrSensorData.Length);

                                                // ***
                                                // *** Write data in temorary files ****
                                                // ***

                                                // 1. Sensor Data
                                                bwPressure.Write(oTimestamp.ToBinary());
                                                // Each pressure record is the timestamp's ToBinary
                                                // value followed by the decoded floats as bytes.
                                                bwPressure.Write(arrSensorData);

                                                // 2. IMU Data
                                                byte[] arrIMURecordData = null;
                                                if (iIMUDataBufferSize > 0)
                                                {
                                                    arrIMURecordData = new byte[iIMUDataBufferSize];

                                                    // *** [Timestamp][SensorValues][IMUValues] ***
                                                    Buffer.BlockCopy(arrRecordDataFrame, iTimestampLength + iSensorDataBufferSize, arrIMURecordData, 0, iIMUDataBufferSize);

                                                    // Accumulate IMU values
                                                    if (arrIMURecordData != null && arrIMURecordData.Length > 0)
                                                    {
                                                        // The IMU file receives the raw IMU bytes, not this
                                                        // decoded object.
                                                        MatrixIMUData oMatrixIMUData = new MatrixIMUData(arrIMURecordData, IMUDataRequestHeader);

                                                        // Each IMU record is the timestamp's ToBinary value
                                                        // followed by the raw IMU bytes of the frame.
                                                        bwIMU.Write(oTimestamp.ToBinary());
                                                        bwIMU.Write(arrIMURecordData);
                                                    }
                                                }

                                                // This advances only after a frame has been fully
                                                // written, so the offset in the error log points at
                                                // the frame that failed.
                                                lBufferPos += iRecordFrameLength;

                                                // ***
                                                // *** Fire progress data event
                                                // ***
                                                if (nLastFireProgresValue != iProgressInPercent || iProgressInPercent == 100)
                                                {
                                                    await NotifyForProgressRecordTransferData(this, clientIdx, ".vprec", iProgressInPercent);
                                                }

                                                nLastFireProgresValue = iProgressInPercent;

                                                iLoopCount++;
                                                // In the 1412-byte example the offset starts at 52
                                                // and reaches 1412 after ten frames, which matches
                                                // nMaxLoops, so 100 is sent and the loop stops
                                                // before any further read.
                                                if (iLoopCount >= nMaxLoops || lBufferPos >= sr.Length)
                                                {
                                                    // Everything seems to be OK (temporary file processed)
                                                    await NotifyForProgressRecordTransferData(this, clientIdx, ".vprec", 100);
                                                    bFinished = true;
                                                }
                                            }
                                            catch (OperationCanceledException)
                                            {
                                                // User had interrupted download operation or sensor board is disconnected!
                                                bRet = false;
                                                // Cancellation is passed on to the caller instead of
                                                // being turned into a false result.
                                                throw;
                                            }
                                            catch (Exception ex)
                                            {
                                                bRet = false;
                                                // Any other error ends the loop, and the log names
                                                // the file and the byte offset of the failing frame.
                                                await Logger.LogExceptionAsync("HandleRecordDataReading(): Unexpected error while reading temporary record file " + p_strRecordingFileName[clientIdx] + " on byte index " + lBufferPos + "!", ex);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                await Logger.LogErrorAsync("Could not read header from temporary sensor values file!");
                            }
                        }
                        else
                        {
                            // Only a log entry is written here; no frames are processed.
                            await Logger.LogErrorAsync("Could not read headerlength from of temporary sensor values file!");
                        }
                    }
                }
                else
                {
                    // This is only an appropriate failure case if the device is still connected and no file is present.
                    // Otherwise no problem, it means the device was disconnected, that is the reason process data finished without any file!
                    if (IsCompatibleClientConnected(clientIdx) && !File.Exists(p_strRecordingFileName[clientIdx]))
                    {
                        // A missing file while the client is still connected counts as a failure.
                        // Cancelling first makes the following check throw
                        // OperationCanceledException to the caller; a disconnected client instead
                        // returns true with nothing processed.
                        CancelProcessingDownloadData();
                        ProcessDownloadDataCancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                }
            }
            else
            {
                // ***
                // *** Read record data directly from memory ***
                // ***

                if (arrClientRecordDataFile != null)
                {
                    await Logger.LogInfoAsync("Read record file from memory...");

                    // *** Read header ***

                    ushort wHeaderLength = ConvertBytesTo<ushort>(arrClientRecordDataFile, 0);

                    // The first two bytes of the array give the header length, and the header is
                    // copied from offset 2.
                    byte[] arrHeader = new byte[wHeaderLength];
                    Buffer.BlockCopy(arrClientRecordDataFile, 2, arrHeader, 0, arrHeader.Length);

                    await Logger.LogInfoAsync("Read header infos:");

                    // Streaming properties from connected device
                    p_hmHeaderVariables[clientIdx] = TransferData.GetStringDictionaryFromBytes(arrHeader, CommunicationIsBigEndian);
                    string strRecordStreamingProperties = TransferData.ByteArrayToString(arrHeader, false, CommunicationIsBigEndian);
                    await Logger.LogInfoAsync(strRecordStreamingProperties);

                    IMUDataRequest IMUDataRequestHeader = new IMUDataRequest(strRecordStreamingProperties);

                    // The frame layout and sizes are worked out the same way as in the file path.
                    int iRecordDataStartPosition = 2 + wHeaderLength;
                    int iTimestampLength = 8;
                    int iSensorDataBufferSize = (int)CurrentConnectedDeviceSet.GetSensorDataByIndex(clientIdx).SensorRawValueByteLength * recordMatrixSize;
                    int iIMUDataBufferSize = (int)MatrixIMUData.GetIMURawDataByteLength(IMUDataRequestHeader);
                    int iRecordFrameLength = iTimestampLength + iSensorDataBufferSize + iIMUDataBufferSize;

                    // Example: a 1412-byte array with a 50-byte header starts frames at 52, and
                    // (1412 - 52) / 136 = 10.
                    int iLoopCount = 0;
                    // This count covers the whole frames after the header.
                    int nMaxLoops = (arrClientRecordDataFile.Length - iRecordDataStartPosition) / iRecordFrameLength;
                    int nLastFireProgresValue = 0;

                    await Logger.LogInfoAsync("Read sensor values...");

                    // The loop steps one frame length at a time from the end of the header. A
                    // trailing partial frame still enters the loop; copying it throws or its
                    // timestamp fails, and the method ends with false.
                    for (int wBufferPos = iRecordDataStartPosition; wBufferPos < arrClientRecordDataFile.Length; wBufferPos += iRecordFrameLength)
                    {
                        byte[] arrTimestamp = new byte[iTimestampLength];
                        byte[] arrSensorValues = new byte[iSensorDataBufferSize];
                        byte[] arrIMUValues = new byte[iIMUDataBufferSize];
                        // If nMaxLoops is zero (less than one frame after the header) the progress
                        // stays at 0.
                        int iProgressInPercent = nMaxLoops > 0 ? 100 * iLoopCount / nMaxLoops : 0;

                        try
                        {
                            if (ProcessDownloadDataCancellationTokenSource != null)
                                ProcessDownloadDataCancellationTokenSource.Token.ThrowIfCancellationRequested();

                            // Each frame starts with its 8-byte timestamp, followed at offset 8 by
                            // the sensor bytes.
                            Buffer.BlockCopy(arrClientRecordDataFile, wBufferPos, arrTimestamp, 0, arrTimestamp.Length);
                            DateTime? oDateTimestamp = GetTimestampFromBytes(arrTimestamp);

                            if (!oDateTimestamp.HasValue)
                            {
                                await Logger.LogErrorAsync("Timestamp error found!, abort download operation...");

                                // A bad timestamp reports the current progress, sets false and
                                // leaves the loop; frames already added to the buffers stay there.
                                await NotifyForProgressRecordTransferData(this, clientIdx, ".vprec", iProgressInPercent);
                                bRet = false;
                                iLoopCount++;
                                break;
                            }

                            DateTime oTimestamp = oDateTimestamp.Value;

                            // *** Accumulate sensor values ***
                            Buffer.BlockCopy(arrClientRecordDataFile, wBufferPos + arrTimestamp.Length, arrSensorValues, 0, arrSensorValues.Length);

                            // Decoding uses the same rules as in the file path, but the decoded
                            // floats are kept in memory instead of being written out.
                            float[] fSensorData = new float[recordMatrixSize];
                            if (needDecodingRawValues)
                                fSensorData = MatrixDeviceSetInfo.MatrixSensorData.DecodeRawSensorValues(arrSensorValues, sensorCalibParameters_C0, sensorCalibParameters_C1, sensorCalibParameters_C2, sensorCalibParameters_C3, sensorCalibParameters_C4, gainFactors, gainOffsets);
                            else
                                fSensorData = MatrixDeviceSetInfo.MatrixSensorData.DecodeSensorValues(arrSensorValues, 0.1f, 0f);

                            // Sensor data container with timestamp

                            p_pressure_DataBuffer[clientIdx].Add(oTimestamp, fSensorData);

                            // ***
                            // *** Accumulate IMU  data ***
                            // ***

                            byte[] arrIMURecordData = null;
                            if (iIMUDataBufferSize > 0)
                            {
                                arrIMURecordData = new byte[iIMUDataBufferSize];

                                // *** [Timestamp][SensorValues][IMUValues] ***
                                Buffer.BlockCopy(arrClientRecordDataFile, wBufferPos + iTimestampLength + iSensorDataBufferSize, arrIMURecordData, 0, iIMUDataBufferSize);

                                // Accumulate IMU values
                                if (arrIMURecordData != null && arrIMURecordData.Length > 0)
                                {
                                    MatrixIMUData oMatrixIMUData = new MatrixIMUData(arrIMURecordData, IMUDataRequestHeader);

                                    // The IMU part starts after the timestamp and sensor bytes and
                                    // is stored as a decoded object under the same timestamp as
                                    // the pressure values.
                                    p_imu_DataBuffer[clientIdx].Add(oTimestamp, oMatrixIMUData);
                                }
                            }

                            // ***
                            // *** Fire progress data event
                            // ***
                            if (nLastFireProgresValue != iProgressInPercent || iProgressInPercent == 100)
                            {
                                await NotifyForProgressRecordTransferData(this, clientIdx, ".vprec", iProgressInPercent);
                            }

                            nLastFireProgresValue = iProgressInPercent;

                            iLoopCount++;
                            // After the last whole frame, 100 is reported and the result is set to
                            // true; the loop goes on only if trailing bytes remain.
                            if (iLoopCount >= nMaxLoops)
                            {
                                await NotifyForProgressRecordTransferData(this, clientIdx, ".vprec", 100);

                                // Everything seems to be OK
                                await Logger.LogInfoAsync("Finish reading sensor values successful.");
                                bRet = true;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // User had interrupted download operation or sensor board is disconnected!
                            bRet = false;
                            throw;
                        }
                        catch (Exception ex)
                        {
                            bRet = false;
                            // This logs the exception and ends the loop, so frames after the
                            // failing one are not decoded.
                            await Logger.LogExceptionAsync("HandleRecordDataReading(): Unexpected error while reading sensor values from record file for Client0!", ex);
                            break;
                        }
                    }
                }
                else //(arrClientRecordDataFile == null)
                {
                    // This is only an appropriate failure case if the device is still connected and no data is present.
                    // Otherwise no problem, it means the device was disconnected, that is the reason process data finished without any data!
                    if (IsCompatibleClientConnected(clientIdx))
                    {
                        // With no data while the client is still connected, the download is
                        // cancelled and the check throws OperationCanceledException; a
                        // disconnected client returns true.
                        CancelProcessingDownloadData();
                        ProcessDownloadDataCancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                }
            }

            // One summary line is logged for any false result, in addition to the specific error
            // logged where it happened.
            if (!bRet)
                await Logger.LogInfoAsync("HandleRecordDataReading(): DoRecordTransfer() failed for Client" + clientIdx + "!");

            // The caller gets true when decoding finished or when the client had disconnected
            // without data, and false after a frame-level failure.
            return bRet;
        }
    }
}

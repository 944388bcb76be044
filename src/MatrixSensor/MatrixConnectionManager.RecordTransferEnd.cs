using FtdiCommunication.MatrixSensor.Pressure;
using System;
using System.Threading.Tasks;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        /// <summary>
        /// Runs when a client's record transfer ends: hands that client's downloaded buffers to the
        /// subscriber, then drops them so the next transfer starts from null.
        /// </summary>
        private async Task Handle_OnEndRecordTransferData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, bool finishedSuccessful)
        {
            // execute the callbakc the user wants to have:
            try
            {
                if (p_FinishedDownloadRecordData != null)
                {
                    // Every buffer is indexed by nSensorConnectionIndex, so the handler only sees
                    // the data of the client whose transfer ended.
                    await p_FinishedDownloadRecordData(sender, nSensorConnectionIndex, NewDownloadedRecordData[nSensorConnectionIndex], NewDownloadedRecordIMUData[nSensorConnectionIndex], NewDownloadedRecordInfo[nSensorConnectionIndex], NewDownloadedSensorInfo[nSensorConnectionIndex], NewDownloadedSensorTara[nSensorConnectionIndex], finishedSuccessful);
                }
                // reset the prepared download data: (we need to do it after the hanlding by service layer, becaus the hanlding code may need these information!)
                NewDownloadedRecordData[nSensorConnectionIndex] = null;
                // If the handler throws, the catch is reached before this point and the buffers
                // for this client are left in place.
                NewDownloadedRecordIMUData[nSensorConnectionIndex] = null;
                NewDownloadedRecordInfo[nSensorConnectionIndex] = null;
                NewDownloadedSensorInfo[nSensorConnectionIndex] = null;
                NewDownloadedSensorTara[nSensorConnectionIndex] = null;
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, so a failing handler does not fault
                // the transfer that raised the event.
                await VisuPress.Logging.Logger.LogExceptionAsync("Handle_OnEndRecordTransferData() failed unexpected!", ex);
            }
        }
        /// <summary>
        /// Sends the record to both clients in parallel. The result reflects only client 0; a
        /// failure on client 1 does not change it.
        /// </summary>
        public async Task<bool> SendRecordFileToClients(DeviceFileInfo deviceFileInfo, FinishedDownloadRecordData callBackFinishedDownload, NotifyProgressFileTransferData? callbackDownloadProgessInfo)
        {
            // friendly names:
            // per client: the record exists on that client only
            bool[] aRecordExistMasterOnly = { deviceFileInfo.GetRecordExistOnClient(0) && !deviceFileInfo.GetRecordExistOnClient(1), deviceFileInfo.GetRecordExistOnClient(1) && !deviceFileInfo.GetRecordExistOnClient(0) };
            bool aRecordExistClient1AndClient2 = deviceFileInfo.GetRecordExistOnClient(0) && deviceFileInfo.GetRecordExistOnClient(1); // if true this will allow to download to both clients the records, otherwise only the specific client, from which the download was requested, will be updated!
            string? FileName = System.IO.Path.GetFileNameWithoutExtension(deviceFileInfo.FilePathDevice);
            string pressFileMasterOnlyFileName = FileName + ".press";
            string pressFileClient1FileName = FileName + "_C[0].press";
            string pressFileClient2FileName = FileName + "_C[1].press";
            string binFileMasterOnlyFileName = FileName + ".cpub";
            string binFileClient1FileName = FileName + "_C[0].cpub";
            string binFileClient2FileName = FileName + "_C[1].cpub";
            string psxFileFileName = FileName + ".psx";

            // Narrowed to ushort, so the total sensor size must fit in 0..65535 or it wraps.
            ushort tmpRecordMatrixSize = (ushort)CurrentConnectedDeviceSet.GetSensorDataByIndex(0).MatrixSize;

            // Read once so that both tasks use the same decoding mode even if the property changes
            // while they run.
            bool tmpNeedDecodingRawValues = CurrentConnectedDeviceSet.GetSensorDataByIndex(0).NeedDecodingRawValues;
            float[] tmpSensorCalibParameters_C0, tmpSensorCalibParameters_C1, tmpSensorCalibParameters_C2, tmpSensorCalibParameters_C3, tmpSensorCalibParameters_C4, tmpGainFactors, tmpGainOffsets;
            // The calibration and gain arrays stay null unless raw values need decoding, so
            // HandleRecordDataReading gets nulls in that case.
            tmpSensorCalibParameters_C0 = tmpSensorCalibParameters_C1 = tmpSensorCalibParameters_C2 = tmpSensorCalibParameters_C3 = tmpSensorCalibParameters_C4 = tmpGainFactors = tmpGainOffsets = null;
            if (tmpNeedDecodingRawValues)
            {
                // we need the sensor calibration data to calculate to heights from the cHeetah raw values:
                var tmpDeviceSetInfo = CurrentConnectedDeviceSet.GetSensorDataByIndex(0);
                tmpSensorCalibParameters_C0 = tmpDeviceSetInfo.SensorCalibParameters_C0;
                tmpSensorCalibParameters_C1 = tmpDeviceSetInfo.SensorCalibParameters_C1;
                tmpSensorCalibParameters_C2 = tmpDeviceSetInfo.SensorCalibParameters_C2;
                tmpSensorCalibParameters_C3 = tmpDeviceSetInfo.SensorCalibParameters_C3;
                tmpSensorCalibParameters_C4 = tmpDeviceSetInfo.SensorCalibParameters_C4;
                tmpGainFactors = tmpDeviceSetInfo.CalibGainFactors;
                tmpGainOffsets = tmpDeviceSetInfo.CalibGainOffsets;
            }

            // Both slots start as null, so each task receives a null buffer.
            byte[][] arrClientRecordDataFile = new byte[2][];
            var tskDownloadRecordsTasks = new Task<bool>[2];
            for (int i = 0; i < 2; i++)
            {
                // Copies taken inside the loop body so each lambda captures its own client index
                // and values instead of the shared loop variable.
                int tskClientIdx = i;
                byte[] tskrArrClientRecordDataFile = arrClientRecordDataFile[i];
                ushort tskRecordMatrixSize = tmpRecordMatrixSize;
                bool tskNeedDecodingRawValues = tmpNeedDecodingRawValues;
                float[] tskSensorCalibParameters_C0 = tmpSensorCalibParameters_C0;
                float[] tskSensorCalibParameters_C1 = tmpSensorCalibParameters_C1;
                float[] tskSensorCalibParameters_C2 = tmpSensorCalibParameters_C2;
                float[] tskSensorCalibParameters_C3 = tmpSensorCalibParameters_C3;
                float[] tskSensorCalibParameters_C4 = tmpSensorCalibParameters_C4;
                float[] tskGainFactors = tmpGainFactors;
                float[] tskGainOffsets = tmpGainOffsets;
                tskDownloadRecordsTasks[i] = Task.Run(() =>
                {
                    if (deviceFileInfo != null)
                    {
                        // A client that is not connected, or has no record, counts as success, so
                        // a missing client 0 makes the method return true.
                        if (!IsCompatibleClientConnected(tskClientIdx) || !deviceFileInfo.GetRecordExistOnClient(tskClientIdx))
                        {
                            VisuPress.Logging.Logger.LogInfo("Client " + tskClientIdx.ToString() + " is not connected, ignore processing download from this client ...");
                            return true; // client is not connected, that means no download is necessary!
                        }
                    }
                    // Blocks a pool thread on .Result until the async send finishes. The outer
                    // Task.Run needs a plain bool to return.
                    return Task.Run(async () =>
                    {
                        return await HandleRecordDataReading(tskClientIdx, tskRecordMatrixSize, tskNeedDecodingRawValues, tskSensorCalibParameters_C0, tskSensorCalibParameters_C1, tskSensorCalibParameters_C2, tskSensorCalibParameters_C3, tskSensorCalibParameters_C4, tskGainFactors, tskGainOffsets, tskrArrClientRecordDataFile);
                    }).Result;
                });
            }
            // wait for all tasks to complete: https://referencesource.microsoft.com/#mscorlib/system/threading/Tasks/Task.cs,1099:
            var aRecordDownloadSuccess = await Task.WhenAll(tskDownloadRecordsTasks);
            // Only client 0 decides the outcome; client 1's result is awaited but otherwise
            // ignored.
            if (!aRecordDownloadSuccess[0]) // if the download from the first client is false => return false => downloads was canceled!
            {
                return false; // i think we have to return false, the caller of this method has to be informed that download was not finished successfull, so must not save record to database and so on ...
            }
            return true; // the downloads all has been sucessful!
        }
    }
}

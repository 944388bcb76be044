/*
 * Pushes per-client settings to the clients of a matrix device set, stops flash recording, reads
 * record info and forwards record-transfer progress. The two set-methods walk every index below
 * ConnectionCount, each inside its own try/catch, and return one bool per client. A failure clears
 * only that client's entry, while unplugged or incompatible clients count as success. Each
 * overload without a device set passes CurrentConnectedDeviceSet to the full version. Scan-rate
 * changes read the client's current cycle, may lengthen it to what the matrix can reach, write it,
 * then store the requested and effective frequencies in the WiFi client properties and optionally
 * in the connected set.
 */
using FtdiCommunication.MatrixSensor.IMU;
using FtdiCommunication.MatrixSensor.Pressure;
using FtdiCommunication.Properties;
using Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> :
        ConnectionManagerFtdiBase,
        IMatrixConnectionManager,
        IMatrixConnectionManagerEx,
        IConnectionSession<TMatrixDeviceSetInfo>
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {

        /// <summary>
        /// Uses CurrentConnectedDeviceSet as the target, so results cover the set that is connected
        /// now.
        /// </summary>
        public async Task<bool[]> SetIMUDataRequestForDeviceSet(string supportedIMUVersion, IMUDataRequest imuDataRequest)
        {
            return await SetIMUDataRequestForDeviceSet(CurrentConnectedDeviceSet, supportedIMUVersion, imuDataRequest);
        }


        public virtual async Task<bool[]> SetIMUDataRequestForDeviceSet(MatrixDeviceSetInfo matrixDeviceSet, string supportedIMUVersion, IMUDataRequest imuDataRequest)
        {
            // Every entry starts false, so a null device set returns an all-false array of
            // ConnectionCount entries.
            bool[] rc = ArrayHelper.CreateAndInitArray<bool>((int)ConnectionCount, false);
            try
            {
                if (matrixDeviceSet != null)
                {
                    for (int i = 0; i < (int)ConnectionCount; i++)
                    {
                        // Clients that are not plugged in or not compatible are skipped and
                        // reported as true, so false only means a real per-client failure.
                        if (matrixDeviceSet.IsClientAndSensorCurrentlyPluggedAndCompatible(i))
                        {
                            try
                            {
                                byte[] supportedVersionAsByteArray = null;
                                string sIMUSupportedVersion = "";
                                // If the dictionaries, the client's entry or the version property
                                // are missing, sIMUSupportedVersion stays empty and streaming is
                                // cleared below.
                                if (WifiCommunication.ClientPropertyDictionaries != null &&
                                    WifiCommunication.ClientPropertyDictionaries[i] != null &&
                                    WifiCommunication.ClientPropertyDictionaries[i].TryGetValue(BaseConstants.PROP_DEVICE_IMUSUPPORTEDVERSION, out supportedVersionAsByteArray))
                                {
                                    // The device reports its version as bytes, which are turned
                                    // into a string in the communication byte order, and '?'
                                    // characters are removed before comparing.
                                    sIMUSupportedVersion = TransferData.ByteArrayToString(supportedVersionAsByteArray, true, BaseConstants.CommunicationIsBigEndian);
                                    sIMUSupportedVersion = sIMUSupportedVersion.Replace("?", "");
                                }
                                // Streaming is enabled only when both versions are non-empty,
                                // match exactly and a request was given; any other case clears it.
                                if (supportedIMUVersion != "" &&
                                    sIMUSupportedVersion != "" &&
                                    sIMUSupportedVersion == supportedIMUVersion &&
                                    imuDataRequest != null)
                                {
                                    // IMUDataRequestForStreaming is one shared property that is
                                    // written again for each compatible client, so the last
                                    // compatible client in index order decides its final value. It
                                    // gets a new object built from the bitmask byte rather than
                                    // the caller's instance.
                                    WifiCommunication.IMUDataRequestForStreaming = new IMUDataRequest(imuDataRequest.GetAsBitMaskByte());
                                }
                                else
                                {
                                    WifiCommunication.IMUDataRequestForStreaming = null;
                                }
                                rc[i] = true;
                            }
                            catch (Exception exp)
                            {
                                await Logger.LogExceptionAsync("SetIMUDataRequestForDeviceSet() failed unexpected for client with id=" + i.ToString() + "!", exp);
                                rc[i] = false;
                            }
                        }
                        else
                        {
                            rc[i] = true;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Any error outside the per-client try returns the array as filled so far, with
                // untouched entries still false.
                await Logger.LogExceptionAsync("SetIMUDataRequestForDeviceSet() failed!", exp);
                return rc;
            }
            return rc;
        }


        /// <summary>
        /// Uses CurrentConnectedDeviceSet as the target. The flag also decides whether that set's
        /// client properties get the new frequencies.
        /// </summary>
        public async Task<bool[]> SetScanRateForDeviceSet(int newScanFrequencyInHz, bool bSetAlsoForCurrentConnectedDeviceSet)
        {
            return await SetScanRateForDeviceSet(newScanFrequencyInHz, CurrentConnectedDeviceSet, bSetAlsoForCurrentConnectedDeviceSet);
        }

        public virtual async Task<bool[]> SetScanRateForDeviceSet(int newScanFrequencyInHz, MatrixDeviceSetInfo matrixDeviceSet, bool bSetAlsoForCurrentConnectedDeviceSet)
        {            
            // Every entry starts false, so a null device set returns an all-false array.
            bool[] rc = ArrayHelper.CreateAndInitArray<bool>((int)ConnectionCount, false);
            try
            {
                if (matrixDeviceSet != null)
                {
                    for (int i = 0; i < (int)ConnectionCount; i++)
                    {
                        if (matrixDeviceSet.IsClientAndSensorCurrentlyPluggedAndCompatible(i))
                        {
                            try
                            {
                                // calc basic sampletime for whole scan cycle (with minimum convdelay with "value == 1ms")
                                ushort basicSampleTimeMs = (ushort)Math.Round(1000.0d / newScanFrequencyInHz, MidpointRounding.AwayFromZero);
                                // Keeps the requested frequency, which is stored as the "desired"
                                // value in every branch. Example: 200 Hz gives basicSampleTimeMs =
                                // round(1000/200) = 5.
                                ushort CurrentClientScanFrequencyInHz = (ushort)newScanFrequencyInHz;
                                // The client's current cycle decides the path. If it is 0 or
                                // already equals the basic sample time, the hardware-based
                                // recalculation is skipped.
                                ushort currentScanCycleInMs = await WifiCommunication.GetScanCycle(matrixDeviceSet.PnPDeviceId, ClientAddressFromIndex(i));
                                // basicSampleTimeMs becomes 0 above 2000 Hz (1000/2001 rounds to
                                // 0, while 1000/2000 = 0.5 rounds away from zero to 1), which also
                                // takes the plain path below.
                                if (currentScanCycleInMs != 0 && basicSampleTimeMs != 0 && currentScanCycleInMs != basicSampleTimeMs)
                                {
                                    ushort sampletimeMs = basicSampleTimeMs;
                                    ushort freqInHz = CurrentClientScanFrequencyInHz;

                                    // this means the clients current convdelay is set > 1ms,
                                    // so we have to take this into account to achieve the 
                                    // requested scan frequency
                                    ushort realconvdelayMs = await WifiCommunication.GetAdcConvDelay(matrixDeviceSet.PnPDeviceId, ClientAddressFromIndex(i));
                                    // The matrix size of this client's sensor scales the minimum
                                    // time one full scan needs.
                                    uint numberOfSensorCells = matrixDeviceSet.GetSensorDataByIndex(i).MatrixSize;
                                    // Each cell costs the conversion delay plus the configured
                                    // cell sample time. Example: if their sum is 10 and the matrix
                                    // has 1024 cells, 10*1024/1000 = 10.24, which rounds to 10.
                                    double newSampletimeDoubleMs = ((double)realconvdelayMs + Settings.Default.SensorCellSampleTime) * numberOfSensorCells / 1000.0d;
                                    ushort newSampletimeMs = (ushort)Math.Round(newSampletimeDoubleMs, MidpointRounding.AwayFromZero);
                                    // The cycle is only ever lengthened. Example: 200 Hz asks for
                                    // 5 ms, the matrix needs 10 ms, so 10 ms is written and the
                                    // effective frequency becomes round(1000/10) = 100 Hz. If the
                                    // matrix needed only 4 ms, the 5 ms would be kept.
                                    if (basicSampleTimeMs < newSampletimeMs)
                                    {
                                        freqInHz = (ushort)Math.Round(1000.0d / newSampletimeMs, MidpointRounding.AwayFromZero);
                                        sampletimeMs = newSampletimeMs;
                                    }
                                    // Only this path writes a new cycle to the device. The plain
                                    // branch below never sends one.
                                    bool bSetScanCycleOk = await WifiCommunication.SetScanCycle(matrixDeviceSet.PnPDeviceId, ClientAddressFromIndex(i), sampletimeMs);
                                    if (bSetScanCycleOk)
                                    {
                                        // The per-client caches are updated only after the device
                                        // accepted the cycle. They keep their previous values on
                                        // the failure and plain paths.
                                        m_clientScanFrequenciesInHz[i] = freqInHz;
                                        m_clientScanCycleTimesMs[i] = sampletimeMs;
                                        // The stored properties take the requested (desired)
                                        // frequency first and the effective (used) one second, so
                                        // both stay available. The connected set is only updated
                                        // when the WiFi properties update succeeded.
                                        if (TrySetScanFrequenciesToWiFiComClientProperties(i, CurrentClientScanFrequencyInHz, freqInHz))
                                        {
                                            if (bSetAlsoForCurrentConnectedDeviceSet)
                                            {
                                                TrySetScanFrequenciesToCurrentConnectedDeviceSetClientProperties(i, CurrentClientScanFrequencyInHz, freqInHz);
                                            }
                                        }
                                        // Success here reflects only the device write; a failed
                                        // property update does not change it.
                                        rc[i] = true;
                                    }
                                    else
                                    {
                                        // When setting the cycle fails, the device keeps its old
                                        // cycle, so the properties record that cycle's frequency as
                                        // the used one, and the client reports failure.
                                        freqInHz = (ushort)Math.Round(1000.0d / currentScanCycleInMs, MidpointRounding.AwayFromZero);
                                        // currentScanCycleInMs is non-zero here because of the
                                        // guard above, so computing the old cycle's frequency
                                        // cannot divide by zero.
                                        if (TrySetScanFrequenciesToWiFiComClientProperties(i, CurrentClientScanFrequencyInHz, freqInHz))
                                        {
                                            if (bSetAlsoForCurrentConnectedDeviceSet)
                                            {
                                                TrySetScanFrequenciesToCurrentConnectedDeviceSetClientProperties(i, CurrentClientScanFrequencyInHz, freqInHz);
                                            }
                                        }
                                        rc[i] = false;
                                    }
                                }
                                else
                                {
                                    // The plain path records the requested frequency as both
                                    // desired and used, and reports success without sending
                                    // anything to the device.
                                    if (TrySetScanFrequenciesToWiFiComClientProperties(i, CurrentClientScanFrequencyInHz, CurrentClientScanFrequencyInHz))
                                    {
                                        if (bSetAlsoForCurrentConnectedDeviceSet)
                                        {
                                            TrySetScanFrequenciesToCurrentConnectedDeviceSetClientProperties(i, CurrentClientScanFrequencyInHz, CurrentClientScanFrequencyInHz);
                                        }
                                    }
                                    rc[i] = true;
                                }
                            }
                            catch (Exception exp)
                            {
                                // Exceptions from reading or writing the cycle or the conversion
                                // delay land here and fail only this client.
                                await Logger.LogExceptionAsync("SetScanRateForDeviceSet() failed unexpected: GetScanCycle() or SetScanCycle() failed for client with id=" + i.ToString() + "!", exp);
                                rc[i] = false;
                            }
                        }
                        else
                        {
                            // Clients that are not plugged in or not compatible count as success,
                            // as in the IMU method.
                            rc[i] = true;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                await Logger.LogExceptionAsync("SetScanRateForDeviceSet() failed!", exp);
                return rc;
            }
            return rc;
        }

        /// <summary>
        /// An invalid index returns false without contacting the device. Valid indexes address the
        /// client inside CurrentConnectedDeviceSet.
        /// </summary>
        public virtual async Task<bool> StopExecRecord2FlashStorage(int clientIdx)
        {
            if(!IsValidConnectionIndex(clientIdx))
            {
                return false;
            }
            bool bretval = false;
            bretval = await WifiCommunication.StopRecord2Flashstorage(CurrentConnectedDeviceSet.PnPDeviceId, ClientAddressFromIndex(clientIdx));
            return bretval;
        }
        
        /// <summary>
        /// Returns null when no compatible client is at the index. In multi-file mode the caller's
        /// path is queried. Otherwise recordFilePath is ignored and the fixed name
        /// "currentrecord.bin" is used. Both modes address the device through
        /// WifiCommunication.CurrentUSBDevice.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCurrentClientRecordInfo(string recordFilePath, int clientIdx)
        {
            Dictionary<string, string> recordInfo = null;
            if(UseMultiFileRecording)
            {
                if (IsCompatibleClientConnected(clientIdx))
                {
                    recordInfo = await WifiCommunication.GetRecordInfo(WifiCommunication.CurrentUSBDevice.PnPDeviceId, ClientAddressFromIndex(clientIdx), recordFilePath);
                }
            }
            else
            {
                string fileExtension = ".bin";
                string recordFileNameWithoutExt = "currentrecord";
                if (IsCompatibleClientConnected(clientIdx))
                {
                    recordInfo = await WifiCommunication.GetRecordInfo(WifiCommunication.CurrentUSBDevice.PnPDeviceId, ClientAddressFromIndex(clientIdx), recordFileNameWithoutExt + fileExtension);
                }
            }
            return recordInfo;
        }
        
        /// <summary>
        /// Forwards progress to the registered p_ProgressFileTransferData callback, if any, and
        /// awaits it. Exceptions thrown by that callback are logged and not passed on to the code
        /// that raised the progress event.
        /// </summary>
        protected virtual async Task Handle_OnProgressRecordTransferData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, string filename, int percentDone)
        {
            try
            {
                if (p_ProgressFileTransferData != null)
                {
                    await p_ProgressFileTransferData(sender, nSensorConnectionIndex, filename, percentDone);
                }
            }
            catch (Exception exp)
            {
                await Logger.LogExceptionAsync("Handle_OnProgressRecordTransferData() failed unexpected!", exp);
            }
        }
    }
}

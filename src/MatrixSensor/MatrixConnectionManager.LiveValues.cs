/*
 * Receives live sensor frames, splits each byte buffer into a pressure block and an optional
 * trailing IMU block, and hands each part to the application dispatcher so it is applied on that
 * thread. HandleNewLiveSensorValueResult is the entry point: it checks the connection, signals
 * that streaming started, then runs HandleNewLiveSensorValue on the dispatcher, which decodes the
 * frame and passes results to fire-and-forget helpers. HandleReceiveIMUDataAsync lets IMU data be
 * pushed in directly. StopStreamDataAllSensors stops streaming on each connection, then clears
 * buffers and cancels listeners.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using FtdiCommunication.MatrixSensor.IMU;
using FtdiCommunication.MatrixSensor.Pressure;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
                                                                where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {

        #region HandleReceiveData

        /// <summary>
        /// Queues SetNewPressureData at Render priority; any exception is swallowed, because
        /// callers discard the returned task and would never observe it.
        /// </summary>
        private async Task HandleReceiveDataFromAllSensors(int nSensorConnectionIndex, float[] newRawSensorValues, DateTime timeStamp) 
        {
            try
            {
                 await Helpers.CurrentAppDispatcher.InvokeAsync(() =>
                 {
                     SetNewPressureData(nSensorConnectionIndex, newRawSensorValues, timeStamp);
                 }, DispatcherPriority.Render);
            }
            catch { }                                          
        }

        private async Task HandleReceiveIMUDataFromAllSensors(int nSensorConnectionIndex, MatrixIMUData newValues, DateTime timeStamp)
        {
            try
            {
                await Helpers.CurrentAppDispatcher.InvokeAsync(() =>
                {
                    // The subscription check runs inside the dispatcher callback, so it reflects
                    // the state when the callback executes, not when it was queued.
                    if (this.IsNotifyForNewIMUDataSubscribed)
                        SetNewIMUData(nSensorConnectionIndex, newValues, timeStamp);
                }, DispatcherPriority.Normal);
            }
            catch { }
        }

        #endregion


        #region IMatrixConnectionManagerEx

        /// <summary>
        /// Returns true whether or not anyone is subscribed; when nobody is, nothing is queued.
        /// </summary>
        public async Task<bool> HandleReceiveIMUDataAsync(int nSensorConnectionIndex, MatrixIMUData newIMUValues, DateTime timeStamp)
        {
            if (this.IsNotifyForNewIMUDataSubscribed)
                await Helpers.CurrentAppDispatcher.InvokeAsync(async () =>
                {
                    await NotifyForNewIMUData(nSensorConnectionIndex, newIMUValues, timeStamp);
                }, DispatcherPriority.Normal);
            return true;
        }

        #endregion Handle NotifyForNewLiveSensorValue
        #region Handle NotifyForNewLiveSensorValue

        public async Task HandleNewLiveSensorValueResult(int nConnectionIndex, byte[] buffer)
        {
            if (IsCompatibleClientAndSensorConnected(nConnectionIndex))
            {
                // The per-connection stream-started event is set on every frame for as long as
                // DataStreamingStarted is still false for that index.
                if (!DataStreamingStarted[nConnectionIndex])
                    WifiCommunication.SignalEvents_StreamStarted[nConnectionIndex].Set();

                // All decoding below runs on the dispatcher thread, not the caller's thread.
                await Helpers.CurrentAppDispatcher.InvokeAsync(async () => await HandleNewLiveSensorValue(nConnectionIndex, buffer), DispatcherPriority.Normal);
            }
        }//end public Task HandleNewLiveSensorValueResult

        private async Task HandleNewLiveSensorValue(int nConnectionIndex, byte[] buffer)
        {
            if (IsValidConnectionIndex(nConnectionIndex))
            {
                bool decodeRequired = CurrentConnectedDeviceSet.GetSensorDataByIndex(nConnectionIndex).NeedDecodingRawValues;

                // Pressure bytes begin after an 8-byte prefix, and each matrix cell takes two
                // bytes.
                const int nSensorDataStart = 8;

                int matrixSize = (int)CurrentConnectedDeviceSet.GetSensorDataByIndex(nConnectionIndex).MatrixSize;
                int numSensorDataRaw = matrixSize * 2;
                // Example: with MatrixSize 256 the pressure block is 512 bytes, so the buffer
                // needs at least 520 bytes; a shorter buffer is logged and the frame is dropped.
                if (buffer.Length - nSensorDataStart < numSensorDataRaw)
                {
                    await Logger.LogErrorAsync($"HandleNewLiveSensorValueResult() failed! Unexpected (to small) SensorData size: {buffer.Length} byte from client{nConnectionIndex}!");
                    return;
                }
                #region if valid
                int offsetToIMU_Data = numSensorDataRaw;
                // When no timestamp can be read, the whole frame is skipped without logging.
                DateTime? timeStamp = GetTimestampFromBytes(buffer);
                if (timeStamp != null)
                {
                    // Keeps the same ticks and only marks them as UTC; no time zone conversion
                    // happens.
                    DateTime timeStampUtc = new DateTime(timeStamp.Value.Ticks, DateTimeKind.Utc);

                    byte[] rawSensorData = new byte[offsetToIMU_Data];
                    //Copy Tail to Buffer variable
                    Buffer.BlockCopy(buffer, nSensorDataStart, rawSensorData, 0, offsetToIMU_Data);

                    float[] newRawSensorValues = new float[matrixSize];
                    // Sensors that report NeedDecodingRawValues use their own decoder; all others
                    // go through the shared static decoder with fixed arguments.
                    if (decodeRequired)
                    {
                        newRawSensorValues = CurrentConnectedDeviceSet.GetSensorDataByIndex(nConnectionIndex).DecodeRawSensorValues(rawSensorData);
                    }
                    else
                    {
                        newRawSensorValues = MatrixDeviceSetInfo.MatrixSensorData.DecodeSensorValues(rawSensorData, 0.1f, 0f);
                    }


                    if (newRawSensorValues != null)
                    {
                        // Discarded on purpose so IMU handling below does not wait for the
                        // pressure update to be applied.
                        _ = HandleReceiveDataFromAllSensors(nConnectionIndex, newRawSensorValues, timeStampUtc);
                    }
                    else
                    {
                        await Logger.LogErrorAsync($"HandleNewLiveSensorValueResult({nConnectionIndex}," +
                            $"buffer) failed! Input buffer is NULL!");
                    }


                    // Whatever follows the pressure block is treated as IMU data, e.g. a 530-byte
                    // buffer with a 512-byte pressure block leaves 10 IMU bytes; with none, IMU
                    // handling is skipped.
                    var NumIMU = buffer.Length - nSensorDataStart - offsetToIMU_Data;
                    byte[] imuData = null;
                    if (NumIMU > 0)
                    {
                        imuData = new byte[NumIMU];
                        //Copy Tail to Buffer variable
                        Buffer.BlockCopy(buffer, nSensorDataStart + numSensorDataRaw, imuData, 0, NumIMU);

                        if ((imuData != null) && (imuData.Length > 0))
                        {
                            // The IMU bytes are interpreted with the IMU request settings
                            // currently configured for streaming.
                            MatrixIMUData newIMUValues = new MatrixIMUData(imuData, WifiCommunication.IMUDataRequestForStreaming);

                            if (newIMUValues != null)
                            {
                                _ = HandleReceiveIMUDataFromAllSensors(nConnectionIndex, newIMUValues, timeStampUtc);
                            }
                            else
                            {
                                await Logger.LogErrorAsync($"HandleNewLiveSensorValueResult({nConnectionIndex}," +
                                        $"buffer) failed for IMU data!");
                            }
                        }
                    }
                    
                    timeStamp = null;
                    rawSensorData = null;
                    newRawSensorValues = null;
                    imuData = null;

                }
                #endregion if valid
            }
            else
            {
                // An invalid connection index is only logged; nothing is dispatched.
                await Logger.LogErrorAsync($"HandleNewLiveSensorValueResult({nConnectionIndex}," + $"buffer) failed! Invalid SensorConnectionIndex!");
            }
        }//end private Task HandleNewLiveSensorValue

        #endregion



        
        #region StopStreamDataAllSensors

        /// <inheritdoc/>
        public virtual async Task StopStreamDataAllSensors()
        {
            // Without a connection object or master info this method does nothing.
            if ((WifiCommunication != null) && (CurrentUSBMasterInfo != null))
            {
                bool listeningRequiredLoop = true;
                // Stop commands go to each connection index in turn, sent after clearing stale
                // input.
                CleanInputBuffer();
                //Note: Need Send StopStreamData command separately for C1 and C2!
                for (int i = 0; i < ConnectionCount; i++)
                    await WifiCommunication.StopStreamData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(i), listeningRequiredLoop);
                // Waiting 100 ms before clearing both buffers again means data arriving in that
                // window is discarded.
                await Task.Delay(100);
                CleanInputBuffer();
                CleanOutputBuffer();
                // Listeners are cancelled only after the buffers are cleared.
                CancelListeningAsyncCommunication();
                CancelListeningData();
            }
        }

        #endregion
    }

    
}

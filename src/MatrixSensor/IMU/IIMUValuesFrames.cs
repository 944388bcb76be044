using System;
using System.Collections.Generic;

namespace FtdiCommunication.MatrixSensor.IMU
{
    /// <summary>
    /// Interface to get the supported IMU versions
    /// </summary>
    public interface IIMUInfo
    {
        /// <summary>
        /// Gets the supported IMU versions.
        /// </summary>
        string[] IMUSupportedVersion { get; }
    }

    /// <summary>
    /// Interface for the IMU value framesets
    /// </summary>
    public interface IIMUValuesFrames
    {
        /// <summary>
        /// Gets the time stamp.
        /// </summary>
        DateTime TimeStamp { get; }

        /// <summary>
        /// Gets the stream count.
        /// </summary>
        uint StreamCount { get; }

        /// <summary>
        /// Gets the IMU data request of a frameset.
        /// </summary>
        /// <param name="imuFramesetIndex">Index of the imu frameset.</param>
        IMUDataRequest GetIMUDataRequest(int imuFramesetIndex);

        /// <summary>
        /// Gets the byte length of the IMU raw data of a frameset.
        /// </summary>
        /// <param name="imuFramesetIndex">Index of the imu frameset.</param>
        int GetIMURawDataByteLength(int imuFramesetIndex);

        /// <summary>
        /// Sets the raw frames as complete.
        /// </summary>
        /// <param name="imuFramesetIndex">Index of the imu frameset.</param>
        /// <param name="imuValuesFramesetRaw">The raw IMU frameset</param>
        /// <param name="bSensorDataFound">Flag if sensor was available at frameset generation</param>
        bool SetCompleteIMURawFrames(int imuFramesetIndex, SortedDictionary<DateTime, MatrixIMUData> imuValuesFramesetRaw, bool bSensorDataFound);

        /// <summary>
        /// Gets the complete raw IMU frames.
        /// </summary>
        /// <param name="imuFramesetIndex">Index of the imu frameset.</param>
        SortedDictionary<DateTime, MatrixIMUData> GetCompleteIMURawFrames(int imuFramesetIndex);

        /// <summary>
        /// Sets the IMU filtered frames.
        /// </summary>
        /// <param name="imuFramesetIndex">Index of the imu frameset.</param>
        /// <param name="imuValuesFramesetRaw">The complete IMU frame</param>
        bool SetCompleteIMUFrames(int imuFramesetIndex, SortedDictionary<TimeSpan, MatrixIMUData> imuValuesFramesetRaw);

        /// <summary>
        /// Gets the IMU frames collection.
        /// </summary>
        /// <param name="imuFramesetIndex">Index of the imu frameset.</param>
        SortedDictionary<TimeSpan, MatrixIMUData> GetCompleteIMUFrames(int imuFramesetIndex);

        /// <summary>
        /// The bitmask by request
        /// </summary>
        byte[] IMUDataRequestBitMaskByte { get; set; }
    }
}

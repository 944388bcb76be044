using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary>
    /// The states of a firmware update.
    /// </summary>
    [DataContract]
    public enum UpdateState
    {
        /// <summary>
        /// Each update phase runs as Start, then the running state, then Finish, with values
        /// increasing by one. Keep this order, because the values are also exchanged as integers.
        /// </summary>
        [EnumMember, Description("StartExtractUpdatePackage")]
        StartExtractUpdatePackage = 0,
        [EnumMember, Description("ExtractingUpdatePackage")]
        ExtractingUpdatePackage = 1,
        [EnumMember, Description("FinishExtractUpdatePackage")]
        FinishExtractUpdatePackage = 2,
        /// <summary>
        /// Processing the package follows extracting it.
        /// </summary>
        [EnumMember, Description("StartProcessUpdatePackage")]
        StartProcessUpdatePackage = 3,
        [EnumMember, Description("ProcessingUpdatePackage")]
        ProcessingUpdatePackage = 4,
        [EnumMember, Description("FinishProcessUpdatePackage")]
        FinishProcessUpdatePackage = 5,
        /// <summary>
        /// The master check precedes the client check.
        /// </summary>
        [EnumMember, Description("StartMasterDeviceCheck")]
        StartMasterDeviceCheck = 6,
        [EnumMember, Description("CheckingMasterDevice")]
        CheckingMasterDevice = 7,
        [EnumMember, Description("FinishMasterDeviceCheck")]
        FinishMasterDeviceCheck = 8,
        [EnumMember, Description("StartClientDeviceCheck")]
        StartClientDeviceCheck = 9,
        [EnumMember, Description("CheckingClientDevice")]
        CheckingClientDevice = 10,
        [EnumMember, Description("FinishClientDeviceCheck")]
        FinishClientDeviceCheck = 11,
        /// <summary>
        /// The update operation itself is the last phase. FinishUpdateOperation (14) is the final
        /// state.
        /// </summary>
        [EnumMember, Description("StartUpdateOperation")]
        StartUpdateOperation = 12,
        [EnumMember, Description("RunningUpdateOperation")]
        RunningUpdateOperation = 13,
        [EnumMember, Description("FinishUpdateOperation")]
        FinishUpdateOperation = 14
    }

    /// <summary>
    /// Delegate to report a changed update state.
    /// </summary>
    /// <param name="eUpdateState">The new update state.</param>
    /// <param name="successState">The success state.</param>
    /// <param name="result">An optional result text.</param>
    public delegate Task<bool> UpdateStateChanged(UpdateState eUpdateState, bool successState = true, string result = null);
}

namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Delegate to report a changed connection stage.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="eConnectionStage">The new connection stage.</param>
    /// <param name="nConnectedClients">The number of connected clients.</param>
    /// <param name="nConnectedSensors">The number of connected sensors.</param>
    public delegate void ConnectionStageChanged(object sender, ConnectionStages eConnectionStage, int nConnectedClients, int nConnectedSensors);

    /// <summary>
    /// The stages of a connection.
    /// </summary>
    [DataContract]
    public enum ConnectionStages
    {
        /// <summary>
        /// Zero means nothing is connected. This is also the default value of the enum.
        /// </summary>
        [EnumMember, Description("NothingConnected")]
        NothingConnected = 0,
        /// <summary>
        /// The values come in pairs. Read-records and live-view stages exist both for the first
        /// connect (1, 2) and for a reconnect (3, 4).
        /// </summary>
        [EnumMember, Description("ConnectForReadDeviceRecords")]
        ConnectForReadDeviceRecords = 1,
        [EnumMember, Description("ConnectForLiveView")]
        ConnectForLiveView = 2,
        /// <summary>
        /// Reconnect stages are separate so that handlers can tell a recovery apart from a first
        /// connect.
        /// </summary>
        [EnumMember, Description("ReconnectForReadDeviceRecords")]
        ReconnectForReadDeviceRecords = 3,
        [EnumMember, Description("ReconnectForLiveView")]
        ReconnectForLiveView = 4
    }

    /// <summary>
    /// Delegate for IMU data handling
    /// </summary>
    /// <param name="clientIdx">The client index of the received data.</param>
    /// <param name="values">Received IMU values.</param>
    /// <param name="timeStamp">The TimeStamp.</param>
    /// <returns>
    /// Returns the result of storing. True if ok else false.
    /// </returns>
    public delegate Task<bool> NotifyNewIMUData(int clientIdx, FtdiCommunication.MatrixSensor.IMU.MatrixIMUData values, DateTime timeStamp);

    /// <summary>
    /// Delegate for pressure data handling
    /// </summary>
    /// <param name="clientIdx">The client index of the received data.</param>
    /// <param name="values">Received sensor values.</param>
    /// <param name="sensorDataLength">Length of the received sensor data.</param>
    /// <param name="timeStamp">The TimeStamp.</param>
    /// <returns>
    /// Returns the result of storing. True if ok else false.
    /// </returns>
    public delegate Task<bool> NotifyNewPressureData(int clientIdx, float[] values, int sensorDataLength, DateTime timeStamp);
}

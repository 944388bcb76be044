/*
 * Shared delegate and enum types for the FTDI connection code. The buffer delegates report success
 * or failure through their bool return and pass counts and sizes back through ref parameters. The
 * handshake and download-finished callbacks return Task so that callers can await them. Every enum
 * marked [DataContract] serializes its members by name through [EnumMember], and each Description
 * string repeats the member name.
 */
using FtdiCommunication.MatrixSensor.IMU;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Runtime.Serialization;

namespace FtdiCommunication
{
    /// <summary>
    /// Passes a device name with its active and blinking flags.
    /// </summary>
    public delegate void DeviceClickedEvent(string deviceName, bool isActive, bool isBlinking);
    public delegate string GetPageStringResourceDelegate(string resourceId);

    /// <summary>
    /// Carries the device type, its master id, the client and sensor keys, and whether the device
    /// is connected and compatible.
    /// </summary>
    public delegate Task HandshakeInfoEventHandler(DeviceType devType, int masterId, string clientKey, string sensorKey, bool bIsConnected, bool bIsCompatible);
    public delegate bool CleanReadBuffer();
    public delegate bool CleanWriteBuffer();
    /// <summary>
    /// The size comes back through the ref parameter; the bool only reports whether the query
    /// succeeded.
    /// </summary>
    public delegate bool GetBufferSize(ref UInt32 bufferSize);
    /// <summary>
    /// The buffer is passed by ref, so an implementation may replace the array; bytesRead reports
    /// how many bytes were actually read.
    /// </summary>
    public delegate bool ReadBytesFromBuffer(ref byte[] buffer, UInt32 bytesToRead, ref UInt32 bytesRead);
    public delegate bool WriteBytesToBuffer(byte[] buffer, ref UInt32 bytesWritten);

    /// <summary>
    /// The SortedDictionary keys are timestamps, so pressure and IMU samples enumerate in time
    /// order; finishedSuccessful marks whether the download completed.
    /// </summary>
    public delegate Task FinishedDownloadRecordData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, SortedDictionary<DateTime, float[]> newDownloadedRecordPressureData, SortedDictionary<DateTime, MatrixIMUData> newDownloadedRecordIMUData, Dictionary<string, string> newDownloadedRecordInfo, Dictionary<ushort, byte[]> newDownloadedSensorInfo, float[] newDownloadedSensorTara, bool finishedSuccessful);

    [DataContract]
    public enum HandshakeState
    {
        [EnumMember, Description("FoundCompatibleDevice")]
        FoundCompatibleDevice,

        [EnumMember, Description("LostDevice")]
        LostDevice,

        [EnumMember, Description("DeviceBlocked")]
        DeviceBlocked,

        [EnumMember, Description("DeviceResetted")]
        DeviceResetted,

    }

    /// <summary>
    /// Only Master has an explicit value, so Client is 1 and Sensor is 2.
    /// </summary>
    [DataContract]
    public enum DeviceType
    {
        [EnumMember, Description("Master")]
        Master = 0,
        [EnumMember, Description("Client")]
        Client,
        [EnumMember, Description("Sensor")]
        Sensor
    }

    [DataContract]
    public enum EGetEventsFilter
    {
        [EnumMember, Description("SupportedEvents")]
        SupportedEvents = 0,
        [EnumMember, Description("SubscribedEvents")]
        SubscribedEvents = 1,
    }

    /// <summary>
    /// UNKNOWN uses -1, so it stays apart from every explicit status from 0 to 6.
    /// </summary>
    [DataContract]
    public enum FlashStorageStatus
    {
        [EnumMember, Description("UNKNOWN")]
        UNKNOWN = -1,
        [EnumMember, Description("NO_SDCARD")]
        NO_SDCARD = 0,
        [EnumMember, Description("SDCARD_IN")]
        SDCARD_IN = 1,
        [EnumMember, Description("SDCARD_RECORDING")]
        SDCARD_RECORDING = 2,
        [EnumMember, Description("READING_FROM_SDCARD")]
        READING_FROM_SDCARD = 3,
        [EnumMember, Description("SDCARD_ERROR")]
        SDCARD_ERROR = 4,
        [EnumMember, Description("SDCARD_FULL")]
        SDCARD_FULL = 5,
        [EnumMember, Description("DownloadRecordDataSucceeded")]
        DownloadRecordDataSucceeded = 6
    }

    /// <summary>
    /// The stage names are one lower than their values: Stage0 is 1 and Stage3 is 4, because Auto
    /// takes 0.
    /// </summary>
    [DataContract]
    public enum GainMode
    {
        [EnumMember, Description("Unknown")]
        Unknown = -1,
        [EnumMember, Description("Auto")]
        Auto = 0,
        [EnumMember, Description("Stage0")]
        Stage0 = 1,
        [EnumMember, Description("Stage1")]
        Stage1 = 2,
        [EnumMember, Description("Stage2")]
        Stage2 = 3,
        [EnumMember, Description("Stage3")]
        Stage3 = 4,
    }

    [DataContract]
    public enum CommunicationMode
    {
        [EnumMember, Description("SyncRead")]
        SyncRead = 0,
        [EnumMember, Description("AsyncListen")]
        AsyncListen = 1,
        [EnumMember, Description("LiveStream")]
        LiveStream = 2,
        [EnumMember, Description("RecordStream")]
        RecordStream = 3
    }

    /// <summary>
    /// Only the first two members are numbered explicitly, so TransactionTimeout is 2 and each
    /// later member counts up to MasterDisconnected at 8.
    /// </summary>
    [DataContract]
    public enum CommunicationInterruptionType
    {
        [EnumMember, Description("NotDisturbed")]
        NotDisturbed = 0,
        [EnumMember, Description("Unknown")]
        Unknown = 1,
        [EnumMember, Description("TransactionTimeout")]
        TransactionTimeout,
        [EnumMember, Description("SensorDisconnected")]
        SensorDisconnected,
        [EnumMember, Description("SensorNotValidated")]
        SensorNotValidated,
        [EnumMember, Description("ClientDisconnected")]
        ClientDisconnected,
        [EnumMember, Description("BadSignalAbort")]
        BadSignalAbort,
        [EnumMember, Description("AllClientsDisconnected")]
        AllClientsDisconnected,
        [EnumMember, Description("MasterDisconnected")]
        MasterDisconnected
    }

    /// <summary>
    /// The enum is backed by a byte and has a single named member at 0.
    /// </summary>
    public enum DeviceIDBase : byte
    {
        SensorColor_Red_Plate_Green_Laser_Or_Master = 0
    }

    /// <summary>
    /// Unknown is 0, which is also default(SensorState).
    /// </summary>
    public enum SensorState
    {
        Unknown = 0
    }

    public enum ReturnOpenUSB
    {
        Unknown = 0
    }
}

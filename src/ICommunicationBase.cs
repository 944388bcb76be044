/*
 * Declares the device-level operations that a communication backend offers: reading and writing
 * properties, file and record management on flash storage, live and calibration streaming,
 * firmware transfer, time, gain, reference and scan settings, and client and sensor handshakes.
 * Almost every asynchronous call takes a PnP device id string that picks the USB device and a
 * 16-bit device address that picks the target behind it. State about clients and sensors is
 * exposed as arrays of flags, property dictionaries and stream-start events rather than as single
 * values. The backend also exposes its connection manager and a replaceable cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace FtdiCommunication
{
    internal interface ICommunicationBase
    {
        /// <summary>
        /// Settable, so a new source can be assigned; tokens already taken from the old source are
        /// not cancelled by cancelling the new one.
        /// </summary>
        CancellationTokenSource CancelOperationTokenSource { get; set; }

        /// <summary>
        /// Each dictionary maps a 16-bit property id to raw bytes, the same shape
        /// GetDeviceProperties returns for one device.
        /// </summary>
        Dictionary<ushort, byte[]>[] ClientPropertyDictionaries { get; }

        /// <summary>
        /// Read-only here, while the connection manager interface declares the same flag settable.
        /// </summary>
        bool CommunicationIsBigEndian { get; }

        bool[] CompatibleClients { get; }

        bool[] CompatibleSensors { get; }

        /// <summary>
        /// Typed as the concrete ConnectionManagerFtdiBase, not as the manager interface.
        /// </summary>
        ConnectionManagerFtdiBase ConnectionManager { get; set; }

        bool[] PluggedSensors { get; }

        bool[] ReadyClients { get; }

        bool[] ReadySensors { get; }

        Dictionary<ushort, byte[]>[] SensorPropertyDictionaries { get; }

        bool ShowConnectionViewForRecordDownload { get; set; }

        /// <summary>
        /// A ManualResetEvent stays signaled after Set until Reset is called, so every wait made in
        /// between returns at once.
        /// </summary>
        ManualResetEvent[] SignalEvents_StreamStarted { get; }

        /// <summary>
        /// The four timeouts are plain integers in milliseconds, and each one can be changed at run
        /// time.
        /// </summary>
        int TimeOutStreamingKeepAliveSignalInMs { get; set; }

        int TimeOutStreamingLiveDataInMs { get; set; }

        int TimeOutStreamingRecordDataInMs { get; set; }

        int TimeOutTransferFirmwareUpdateInMs { get; set; }


        /// <summary>
        /// Returns a 32-bit value and is paired by name with EndFileDownload; GetFileTransferData
        /// reads between these calls.
        /// </summary>
        Task<uint> BeginFileDownload(string pnpDeviceId, ushort devAddr, string filename);

        /// <summary>
        /// The dictionary is passed by ref, so the implementation may replace the caller's
        /// dictionary reference as well as read it.
        /// </summary>
        bool CheckSensorCalibrationDataValidity(ref Dictionary<ushort, byte[]> sensorProperties);

        Task<bool> DeleteFile(string pnpDeviceId, ushort devAddr, string filePath);

        Task<bool> DeleteRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, string recFilename);

        Task<bool> EndFileDownload(string pnpDeviceId, ushort devAddr);

        Task<bool> FactoryReset(string pnpDeviceId, ushort devAddr);

        Task<ushort> GetAdcConvDelay(string pnpDeviceId, ushort devAddr);

        Task<List<ushort>> GetConnectedDevices(string pnpDeviceId);

        Task<Dictionary<ushort, byte[]>> GetDeviceProperties(string pnpDeviceId, ushort devAddr);

        Task<byte[]> GetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId);

        Task<string> GetDirectoryNameByIndex(string pnpDeviceId, ushort devAddr, string path, int dirIndex);

        Task<string> GetFilenameByIndex(string pnpDeviceId, ushort devAddr, string path, int fileIndex);

        /// <summary>
        /// The offset is 32-bit but the length is a ushort, so one call can ask for at most 65535
        /// bytes.
        /// </summary>
        Task<byte[]> GetFileTransferData(string pnpDeviceId, ushort devAddr, uint byteOffset, ushort dataByteLength);

        Task<FlashStorageStatus> GetFlashstorageStatus(string pnpDeviceId, ushort devAddr);

        Task<GainMode> GetGainMode(string pnpDeviceId, ushort clientAdress);

        Task<List<ushort>> GetKnownDevices(string pnpDeviceId);

        Task<int> GetNumberOfDirectories(string pnpDeviceId, ushort devAddr, string path);

        Task<int> GetNumberOfFiles(string pnpDeviceId, ushort devAddr, string path);

        Task<bool> GetRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, string recFilename);

        Task<Dictionary<string, string>> GetRecordInfo(string pnpDeviceId, ushort devAddr, string recFilename);

        Task<ushort> GetScanCycle(string pnpDeviceId, ushort devAddr);

        /// <summary>
        /// Every out value must be assigned before the method returns, even when it returns false.
        /// </summary>
        bool GetSensorIdentifiersFromSensorProperties(ref Dictionary<ushort, byte[]> sensorProperties, out ushort sensorTypeId, out ushort sensorSubTypeId, out ushort sensorVariantId, out ushort sensorCellCount);

        /// <summary>
        /// Same as the previous overload, plus the hardware version as a string.
        /// </summary>
        bool GetSensorIdentifiersFromSensorProperties(ref Dictionary<ushort, byte[]> sensorProperties, out ushort sensorTypeId, out ushort sensorSubTypeId, out ushort sensorVariantId, out ushort sensorCellCount, out string sensorHWdVersion);

        /// <summary>
        /// compatibleClientsOnly defaults to true, so callers must pass false to read from any
        /// other client.
        /// </summary>
        Task<Dictionary<ushort, byte[]>> GetSensorProperties(string pnpDeviceId, ushort devAddr, bool compatibleClientsOnly = true);

        Task<byte[]> GetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId);

        /// <summary>
        /// Nullable, so a failed read can return null instead of a made-up time.
        /// </summary>
        Task<DateTime?> GetSysTime(string pnpDeviceId, ushort devAddr);

        /// <summary>
        /// Nullable pair of a name and an array of floats; SetTaraInfo takes just the float array.
        /// </summary>
        Task<KeyValuePair<string, float[]>?> GetTaraInfo(string pnpDeviceId, ushort devAddr);

        Task<ushort> GetURef(string pnpDeviceId, ushort devAddr);

        FTDI_USBDeviceInfo GetUSBDevice(int nUsbMasterDeviceIndex);

        Task<bool> HandleClientSensorHandshake();

        Task<bool> HandleUpdateTransfer(string pnpDeviceId, ushort devAddr, byte[] firmwareImageBinary);

        Task<bool> HandleUsbDeviceRemoved(string pnpDeviceId);

        void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl);

        void InitDeviceConnectionTopology(bool resetDescription = true);
        bool IsUSBDeviceSet(int sensorConnectionIndex);

        Task<byte[]> PollData(string pnpDeviceId, ushort devAddr);

        /// <summary>
        /// Nullable pair of raw data bytes and a 16-bit signed value.
        /// </summary>
        Task<KeyValuePair<byte[], short>?> PollDataCalibration(string pnpDeviceId, ushort devAddr);

        void RemoveEventHandler();

        Task<bool> SaveConfig(string pnpDeviceId, ushort devAddr);

        Task<bool> SetAdcConvDelay(string pnpDeviceId, ushort devAddr, ushort nAdcConvDelay);

        Task<bool> SetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId, byte[] propValue);

        Task<ushort[]> SubscribeEvents(string pnpDeviceId, ushort devAddr, ushort[] arrEventsToSubscribe);

        Task<ushort[]> UnsubscribeEvents(string pnpDeviceId, ushort devAddr, ushort[] arrEventsToUnsubscribe);

        Task<ushort[]> GetEvents(string pnpDeviceId, ushort devAddr, EGetEventsFilter requestedEvents);

        /// <summary>
        /// Synchronous and takes only an address, with no PnP device id.
        /// </summary>
        bool AreHandshakeEventsSubscribed(ushort devAddr);

        Task<bool> SetGainMode(string pnpDeviceId, ushort devAddr, GainMode eGainMode);

        Task<bool> SetScanCycle(string pnpDeviceId, ushort devAddr, ushort nScanCycleInMs);

        Task<bool> SetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId, byte[] propValue);

        Task<bool> SetSysTime(string pnpDeviceId, ushort devAddr, DateTime dtTimestamp);

        /// <summary>
        /// Returns an int, unlike the other setters here, which return bool.
        /// </summary>
        Task<int> SetTaraInfo(string pnpDeviceId, ushort devAddr, float[] taraValues);

        Task<bool> SetURef(string pnpDeviceId, ushort devAddr, ushort nURef);

        Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int nUsbMasterDeviceIndex);

        /// <summary>
        /// The colour defaults to null because an optional Brush parameter can have no other
        /// compile-time default.
        /// </summary>
        void ShowDescription(string newDescription, Brush newDescriptionColor = null);

        Task<bool> StartRecord2Flashstorage(string pnpDeviceId, ushort devAddr, string recFileheader);

        Task<bool> StartStreamData(string pnpDeviceId, ushort devAddr);


        Task<bool> StartStreamDataCalibration(string pnpDeviceId, ushort devAddr);

        Task<bool> StartUpdateTransfer(string pnpDeviceId, ushort devAddr, string operationalInfos);

        /// <summary>
        /// The USB master argument is optional and defaults to null.
        /// </summary>
        Task<bool> StopCurrentCommunication(FTDI_USBDeviceInfo usbMasterDeviceInformation = null);

        Task<bool> StopCurrentRecordings(FTDI_USBDeviceInfo usbMasterDeviceInformation = null);

        /// <summary>
        /// fireAndForget defaults to false; StopStreamData takes the same flag.
        /// </summary>
        Task<bool> StopGetRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, bool fireAndForget = false);

        Task<bool> StopRecord2Flashstorage(string pnpDeviceId, ushort devAddr);

        Task<bool> StopStreamData(string pnpDeviceId, ushort devAddr, bool fireAndForget = false);

        /// <summary>
        /// Client and sensor connection attempts both take a CancellationToken, so a caller can
        /// stop a pending attempt.
        /// </summary>
        Task<bool> TryConnectCompatibleClient(string pnpDeviceId, ushort clientAdress, CancellationToken cancelToken);

        Task<bool> TryConnectCompatibleSensor(string pnpDeviceId, ushort clientAdress, CancellationToken cancelToken);

        Task<bool> SetSDLogFlag(string pnpDeviceId, ushort devAddr, bool enabledState);
        /// <summary>
        /// Returns a short, while SetSDLogFlag takes a bool, so the result is not a plain flag.
        /// </summary>
        Task<short> GetSDLogFlag(string pnpDeviceId, ushort devAddr);

    }
}

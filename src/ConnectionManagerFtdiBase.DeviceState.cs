using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace FtdiCommunication;


/// Base interface for Ftdi communication managers.
public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
{

    #region <====---- Abstract DeviceIDBase region ----====>

    /// Represent the 'Sensor device color' and text, can also be 'MASTER'.
    public string SensorColor_Red_Plate_Green_Laser_Or_Master => nameof(DeviceIDBase.SensorColor_Red_Plate_Green_Laser_Or_Master);

    /// Represent the 'Sensor device color' as byte, can also be 'MASTER'.
    public byte SensorColor_Red_Plate_Green_Laser_Or_Master_byte => (byte)DeviceIDBase.SensorColor_Red_Plate_Green_Laser_Or_Master;

    #endregion <====---- DeviceIDBase region ----====>

    #region <====---- Abstract ConnectionManagerFtdiBase region ----====>

    /// <inheritdoc cref="IConnectionManagerFtdiBase.SetCurrentState"/>
    public abstract bool SetCurrentState(DeviceType devType, SensorState newState);

    /// <inheritdoc cref="IConnectionManagerFtdiBase.GetCurrentState"/>
    public abstract SensorState GetCurrentState(DeviceType devType);

    /// <inheritdoc cref="IConnectionManagerFtdiBase.ProcessDeviceAfterConnected"/>
    public abstract ReturnOpenUSB ProcessDeviceAfterConnected(DeviceType devType);

    /// <inheritdoc cref="IConnectionManagerFtdiBase.ProcessDeviceAfterDisconnected"/>
    public abstract ReturnOpenUSB ProcessDeviceAfterDisconnected(DeviceType devType);

    /// <summary>
    /// Send a command to the device defined with 'DeviceType'.
    /// </summary>
    /// <param name="msgToSend">Message to send</param>
    /// <param name="devType">Device to send message</param>
    /// <param name="waitForMsgRespond">if true, wait for the message to be transferred</param>
    /// <returns>Returns true if Message transferred</returns>
    protected abstract bool WriteMessageTo(byte[] msgToSend, DeviceType devType, bool waitForMsgRespond);

    #endregion <====---- ConnectionManagerFtdiBase region ----====>

    #region <====---- IConnectionManagerFtdiBase region ----====>

    /// use 'BaseMgr.NotifyNewHandshakeState' to get the notification 
    public event NotifyNewHandshakeState NotifyNewHandshakeState;
    /// <summary>
    /// Raises one handshake state change on the UI thread: first to event subscribers, then to the
    /// callback that matches devType.
    /// </summary>
    private async Task Raise_NotifyNewHandshakeState(int deviceId, DeviceType devType, HandshakeState handshakeState)
    {
        // Each dispatch is awaited before the next is queued, so event subscribers are always
        // reached before the device callbacks, and in this fixed order.
        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(
            async () =>
            {
                // The guard keeps await from receiving a null task when nobody has subscribed.
                if (IsNotifyNewHandshakeStateSubscribed)
                    await NotifyNewHandshakeState?.Invoke(deviceId, devType, handshakeState);
            }, DispatcherPriority.Normal);
        // The master callback runs only for DeviceType.Master, even if other callbacks are set.
        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(
            async () =>
            {
                // The null check is needed because awaiting a null result of ?.Invoke would throw.
                if (CallbackMasterHandshakeState is not null && devType == DeviceType.Master)
                    await CallbackMasterHandshakeState?.Invoke(deviceId, devType, handshakeState);
            }, DispatcherPriority.Normal);
        // The client callback runs only for DeviceType.Client.
        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(
            async () =>
            {
                if (CallbackClientHandshakeState is not null && devType == DeviceType.Client)
                    await CallbackClientHandshakeState?.Invoke(deviceId, devType, handshakeState);
            }, DispatcherPriority.Normal);
        // The sensor callback runs only for DeviceType.Sensor. Any other device type reaches only
        // the event subscribers.
        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(
            async () =>
            {
                if (CallbackSensorHandshakeState is not null && devType == DeviceType.Sensor)
                    await CallbackSensorHandshakeState?.Invoke(deviceId, devType, handshakeState);
            }, DispatcherPriority.Normal);
    }

    /// Checks if the 'NotifyNewHandshakeState' event subscribed to fire.
    public bool IsNotifyNewHandshakeStateSubscribed => NotifyNewHandshakeState is not null;

    /// Checks the first valid connectionIndex from 'nSensorConnectionIndex' and sets the callsign (byte array) to the device.
    public bool SetCallSignToSensorDevice(int nSensorConnectionIndex, string newCallSign, bool waitForMsgRespond)
    {
        // If the text cannot be turned into a callsign buffer, nothing is sent to the device and
        // false is returned.
        if (!HelperFtdi.GetCallSign(newCallSign, out byte[] newCallsignBuffer))
            return false;
        // The byte array overload does the index check and the write.
        return SetCallSignToSensorDevice(nSensorConnectionIndex, newCallsignBuffer, waitForMsgRespond);
    }

    /// <summary>
    /// Writes the callsign buffer to the sensor device; an invalid connection index sends nothing
    /// and returns false.
    /// </summary>
    public bool SetCallSignToSensorDevice(int nSensorConnectionIndex, byte[] newCallSign, bool waitForMsgRespond)
    {
        if (!IsValidConnectionIndex(nSensorConnectionIndex))
            return false;
        return WriteMessageTo(newCallSign, DeviceType.Sensor, waitForMsgRespond);
    }

    /// use 'BaseMgr.NotifyEndStreamLiveData' to get the notification
    public event NotifyEndStreamLiveData NotifyEndStreamLiveData;
    /// <summary>
    /// Reports the end of a live data stream for one sensor connection. An invalid index raises
    /// nothing.
    /// </summary>
    private async Task Raise_NotifyEndStreamLiveData(int nSensorConnectionIndex, bool finishedSuccessful)
    {
        // The index is checked before dispatching, so subscribers never receive an invalid
        // connection index.
        if (!IsValidConnectionIndex(nSensorConnectionIndex))
            return;
        // Marshalled to the UI thread so handlers can touch WPF objects directly.
        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(
            async () =>
            {
                if (IsNotifyEndStreamLiveDataSubscribed)
                    await NotifyEndStreamLiveData?.Invoke(this, nSensorConnectionIndex, finishedSuccessful);
            }, DispatcherPriority.Normal);
    }

    /// Checks if the 'NotifyEndStreamLiveData' event subscribed to fire.
    public bool IsNotifyEndStreamLiveDataSubscribed => NotifyEndStreamLiveData is not null;

    /// use 'BaseMgr.NotifyNewConnectionStateInfo' to get the notification
    public event NotifyNewConnectionStateInfo NotifyNewConnectionStateInfo;
    /// <summary>
    /// eOnHaveData and bOnSpecialType are passed through unchanged, so their meaning is set by the
    /// caller.
    /// </summary>
    private async Task Raise_NotifyNewConnectionStateInfo(int nSensorConnectionIndex, long deviceSerialNumberSensor, sbyte eOnHaveData, byte bOnSpecialType)
    {
        // Runs on the UI thread, like the other Raise_ methods.
        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(
            async () =>
            {
                if (IsNotifyNewConnectionStateInfoSubscribed)
                    await NotifyNewConnectionStateInfo?.Invoke(this, nSensorConnectionIndex, deviceSerialNumberSensor, eOnHaveData, bOnSpecialType);
            }, DispatcherPriority.Normal);
    }

    /// Checks if the 'NotifyNewConnectionStateInfo' event subscribed to fire.
    public bool IsNotifyNewConnectionStateInfoSubscribed => NotifyNewConnectionStateInfo is not null;

    /// use 'BaseMgr.NotifyNewHandshakeInfo' to get the notification
    public event HandshakeInfoEventHandler NotifyNewHandshakeInfo;
    /// <summary>
    /// Forwards the handshake info, including connection and compatibility flags, to subscribers on
    /// the UI thread.
    /// </summary>
    private async Task Raise_NotifyNewHandshakeInfo(DeviceType devType, int masterId, string clientKey, string sensorKey, bool bIsConnected, bool bIsCompatible)
    {
        await Helpers.CurrentAppDispatcher.InvokeAsync<Task>(
            async () =>
            {
                if (IsNotifyNewHandshakeInfoSubscribed)
                    await NotifyNewHandshakeInfo?.Invoke(devType, masterId, clientKey, sensorKey, bIsConnected, bIsCompatible);
            }, DispatcherPriority.Normal);
    }

    /// Checks if the 'NotifyNewHandshakeInfo' event subscribed to fire.
    public bool IsNotifyNewHandshakeInfoSubscribed => NotifyNewHandshakeInfo is not null;

    #endregion <====---- IConnectionManagerFtdiBase region ----====>


}

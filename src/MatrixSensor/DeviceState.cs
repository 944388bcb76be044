namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// What the connection manager is doing with its devices.
    /// </summary>
    public enum DeviceState
    {
        PairingClient
    }
}

namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Connection state of the current device set.
    /// </summary>
    public enum SlimConnectionState
    {
        DISCONNECTED,
        CONNECTING,
        CONNECTED
    }
}

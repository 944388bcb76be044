namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Kind of live data a client sends.
    /// </summary>
    public enum LiveDataType
    {
        PRESSURE
    }
}

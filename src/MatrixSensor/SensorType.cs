namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Type of a sensor; Unknown until it is learned from the sensor.
    /// </summary>
    public enum SensorType
    {
        Unknown = 0
    }
}

namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Constants of the matrix sensor devices.
    /// </summary>
    public static class MatrixBaseConstants
    {
        /// <summary>
        /// Name given to each client connection of a matrix sensor.
        /// </summary>
        public const string SensorDeviceDescription = "Matrix Sensor";
    }
}

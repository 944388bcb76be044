/*
 * Fixed texts for the connection screen. There is an error prefix and, for pausing and for
 * stopping pressure streaming and for stopping recording, one message each for trying, for success
 * and for failure.
 */
namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Connection info and error messages of the sensor communication.
    /// </summary>
    public static class SensorCommunicationConstants
    {
        /// <summary>
        /// Only a prefix with no message of its own, ending in a space so the text can follow it
        /// directly.
        /// </summary>
        public const string CONNECTION_INFO_AND_ERROR_PREFIX = "Error: ";
        public const string TRY_TO_GET_PRESSURE_DATA_STREAMING_PAUSED_MESSAGE = "Trying to pause pressure data streaming ...";
        public const string PRESSURE_DATA_STREAMING_PAUSED_MESSAGE = "Pressure data streaming paused.";
        public const string PRESSURE_DATA_STREAMING_PAUSING_FAILED_MESSAGE = "Pausing pressure data streaming failed!";
        public const string TRY_TO_GET_PRESSURE_DATA_STREAMING_STOPPED_MESSAGE = "Trying to stop pressure data streaming ...";
        public const string PRESSURE_DATA_STREAMING_STOPPED_MESSAGE = "Pressure data streaming stopped.";
        public const string PRESSURE_DATA_STREAMING_STOPPING_FAILED_MESSAGE = "Stopping pressure data streaming failed!";
        public const string TRY_TO_GET_RECORDING_DATA_STREAMING_STOPPED_MESSAGE = "Trying to stop recording ...";
        public const string RECORDING_DATA_STREAMING_STOPPED_MESSAGE = "Recording stopped.";
        public const string RECORDING_DATA_STREAMING_STOPPING_FAILED_MESSAGE = "Stopping recording failed!";
    }
}

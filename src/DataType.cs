namespace FtdiCommunication
{
    /// <summary> Type of the data a client set carries, sent as one byte in the save request. </summary>
    public enum DataType : byte
    {
        /// <summary> Raw bytes (the settings as a string dictionary). </summary>
        BYTE_ARRAY = 0
    }
}

namespace FtdiCommunication
{
    /// <summary> Universal interface for a transaction (both recieved and sent). </summary>
    public interface ITransaction
    {
        /// <summary> Gets the communication address of the sensor/client. </summary>
        ushort Address { get; }

        /// <summary> Gets the command. </summary>
        ushort Command { get; }

        /// <summary> Gets the message ID (increments with every new message). </summary>
        ushort MessageId { get; }

        /// <summary> Gets the RSSI (quality of the connection) indication. </summary>
        sbyte RSSI { get; }

        /// <summary> Gets the SOCI (quality of the connection) indication. </summary>
        byte SOCI { get; }

        /// <summary> Gets the status flags 1. </summary>
        byte StatusFlags1 { get; }

        /// <summary> Gets the reserved bytes. </summary>
        byte[] ReservedBytes { get; }

        /// <summary> Returns true when the received transaction shows an error on communication errors.</summary>
        bool IsCommunicationError { get; }

        /// <summary>Returns true when the received transaction shows an error on CRC32 mismatch.</summary>
        bool IsCRC32Error { get; }

        /// <summary>Returns true when the received transaction is valid.</summary>
        bool IsValid { get; }

        /// <summary>
        /// Gets the payload data.
        /// </summary>
        byte[] PayloadData { get; }
    }
}

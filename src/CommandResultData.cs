namespace FtdiCommunication
{
    /// <summary>
    /// Result of a command executed on a device: the reply payload and an error code
    /// (0 = success, else one of the CommunicationBase error codes).
    /// </summary>
    public class CommandResultData
    {
        /// <summary> Payload of the reply (null without a valid reply). </summary>
        public byte[] CmdData { get; set; }

        /// <summary> 0 on success, else CommunicationBase.ERROR_TASK_ST_TIMEOUT, USER_ABORT_OPERATION, DATA_TRANSMISSION_CANCELED or DATA_TRANSMISSION_FAILED. </summary>
        public int ErrorCode { get; set; }
    }
}

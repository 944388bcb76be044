namespace FtdiCommunication
{
    /// <summary>
    /// Result of a finished server operation: a message, its details and an error text (empty when none).
    /// </summary>
    public class NotifyErrorReceivedData
    {
        /// <summary>
        /// Creates a result report.
        /// </summary>
        public NotifyErrorReceivedData(string message, string details, string errorMessage)
        {
            Message = message;
            Details = details;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Message for the user.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Details of the message.
        /// </summary>
        public string Details { get; }

        /// <summary>
        /// Error text, empty when the operation succeeded.
        /// </summary>
        public string ErrorMessage { get; }
    }
}

namespace FtdiCommunication
{
    /// <summary>
    /// Progress report of a firmware update, with a message for the user.
    /// </summary>
    public class NotifyFwUpdateProgress
    {
        /// <summary>
        /// Creates a progress report.
        /// </summary>
        public NotifyFwUpdateProgress(string message, int percent, int totalPercent)
        {
            Message = message;
            Percent = percent;
            TotalPercent = totalPercent;
        }

        /// <summary>
        /// Message for the user.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Progress of the current transfer in percent.
        /// </summary>
        public int Percent { get; }

        /// <summary>
        /// Progress of the whole update in percent.
        /// </summary>
        public int TotalPercent { get; }
    }
}

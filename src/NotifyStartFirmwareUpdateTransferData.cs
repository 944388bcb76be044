namespace FtdiCommunication
{
    /// <summary>
    /// Data sent when a firmware update transfer starts.
    /// </summary>
    public class NotifyStartFirmwareUpdateTransferData
    {
        /// <summary>
        /// Download state before the update transfer starts.
        /// </summary>
        public FileDownloadState DownloadStateBeforeUpdate { get; set; }

        /// <summary>
        /// Progress of the current transfer in percent.
        /// </summary>
        public int Percent { get; set; }

        /// <summary>
        /// Progress of the whole update in percent.
        /// </summary>
        public int TotalPercent { get; set; }
    }
}

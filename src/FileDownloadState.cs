namespace FtdiCommunication
{
    /// <summary>
    /// Kind of transfer a download state notification refers to.
    /// </summary>
    public enum FileDownloadState
    {
        /// <summary>
        /// Transfer of a firmware image to a device.
        /// </summary>
        FirmwareUpdate
    }
}

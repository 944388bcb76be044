namespace FtdiCommunication
{
    /// <summary>
    /// Detailed flash storage status: validity, size and CRC of the application data and code
    /// areas, as GetFlashStorageStatus reads them from the device.
    /// </summary>
    public class FlashStorageStatusInfo
    {
        public bool IsApplicationDataValid { get; set; }
        public uint ApplicationDataSize { get; set; }
        public uint ApplicationDataCrc { get; set; }
        public bool IsApplicationCodeValid { get; set; }
        public uint ApplicationCodeSize { get; set; }
        public uint FlashErrorCode { get; set; }
    }
}

using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary>Delegate NotifyEndFirmwareUpdateTransferData</summary>
    public delegate Task NotifyEndFirmwareUpdateTransferData(ConnectionManagerFtdiBase sender, bool finishedSuccessful);
}

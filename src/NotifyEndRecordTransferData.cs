using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notfies subscriber about the fact that recording has ended. </summary>
    public delegate Task NotifyEndRecordTransferData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, bool finishedSuccessful);
}

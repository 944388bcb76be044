using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notifies the subscriber whether a communication finished successfully or was aborted by error. </summary>
    public delegate Task NotifyCommunicationResult(ConnectionManagerFtdiBase sender, bool finishedSuccessful);
}

using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notifies the subscriber about possible interruption of the communication to a client. </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="clientIdx">Index of the client.</param>
    /// <param name="interuptionType">Type of the interuption.</param>
    public delegate Task NotifyDisturbedCommunication(ConnectionManagerFtdiBase sender, int clientIdx, CommunicationInterruptionType interuptionType);
}

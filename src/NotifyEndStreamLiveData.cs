using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notfies subscriber about the fact that streaming has ended. </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="nSensorConnectionIndex">The client connection index.</param>
    /// <param name="finishedSuccessful">If set to <c>true</c> when finished successful.</param>
    public delegate Task NotifyEndStreamLiveData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, bool finishedSuccessful);
}

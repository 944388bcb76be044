using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary>
    /// Notifies the subscriber about new live data
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="nSensorConnectionIndex">Index of the client connection.</param>
    /// <param name="buffer"></param>
    public delegate Task NotifyNewLiveData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, byte[] buffer);
}

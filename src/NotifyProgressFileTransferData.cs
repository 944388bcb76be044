using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notifies the subscriber about the progress info for a requested file transfer.</summary>
    /// <param name="sender"></param>
    /// <param name="nSensorConnectionIndex">Index of the client connection.</param>
    /// <param name="filename">The filename of the device file.</param>
    /// <param name="percent">The percent of the finished file transfer.</param>
    public delegate Task NotifyProgressFileTransferData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, string filename, int percent);
}

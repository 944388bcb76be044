using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notify about new record data.</summary>
    /// <param name="sender"></param>
    /// <param name="nSensorConnectionIndex">Index of the client connection.</param>
    /// <param name="buffer"></param>
    public delegate Task NotifyNewRecordData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, byte[] buffer);
}

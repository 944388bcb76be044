using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notifies subscriber about new state about the connection between the client and the sensor(s). </summary>
    public delegate Task NotifyNewConnectionStateInfo(ConnectionManagerFtdiBase sender, int clientIdx, long inputBufferSize = -1, sbyte rssi = sbyte.MaxValue, byte soci = 0);
}

using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notify subscriber about a new state of the handshake between master and client. </summary>
    public delegate Task NotifyNewHandshakeState(int deviceId, DeviceType devType, HandshakeState handshakeState);
}

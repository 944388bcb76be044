
namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
    }
}


namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region BasicTransfer

        #endregion
    }
}


namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region Measurement functions

        #endregion

        #region Measurement helper function

        #endregion
    }
}


namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region Sensor functions

        #endregion

        #region Sensor helper function
        #endregion
    }
}

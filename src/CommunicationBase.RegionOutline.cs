
namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region Helper methods for data (de)serialization and checksum
        #endregion

        #region Device functions
        #endregion

        #region Measurement functions

        #endregion

        #region Power file functions
        #endregion

        #region Data handling helper method

        #endregion

        #region Query command methods
        #endregion

        #region Command sender methods

        #endregion

        #region Helper methods
        #endregion
    }
}

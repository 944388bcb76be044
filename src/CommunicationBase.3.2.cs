using System.Runtime.CompilerServices;
using TT_FTD2XX_NET;
using Crc32;
using VisuPress;
using VisuPress.Logging;
using VisuPress.DataTransfer;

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

using System.Collections.Concurrent;
using TT_FTD2XX_NET;
using VisuPress;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
    }
}

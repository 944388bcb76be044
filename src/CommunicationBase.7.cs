using Crc32;
using VisuPress;
using VisuPress.DataTransfer;
using VisuMed.Core;

namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
    }
}

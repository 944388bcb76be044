using FtdiCommunication.Extensions;
using System;
using System.Runtime.InteropServices;
using TTFTDI = FTD2XX_NET;

namespace FtdiCommunication
{
    /// <summary>
    /// Main class to provide USB communication interface handling. The communication instance's can be added, benefited of, and removed with this class.
    /// </summary>
    [Guid ("BC317B32-1A8E-4571-AAB7-ADDACFE31CB2")]
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {

    }
}

#region


#endregion

namespace FtdiCommunication;

/// <summary>
///     Klasse verwaltet den Gerätezugriff per FTDI FT4222H und mehreren Sensoren oder Clients
/// </summary>
public abstract partial class ConnectionManagerFtdi : ConnectionManagerFtdiBase
{
    protected ConnectionManagerFtdi(uint nConnectionCount) : base(nConnectionCount)
    {
    }
} // public class ConnectionManagerFtdi : ConnectionManagerFtdiBase 

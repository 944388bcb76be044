#region


#endregion

namespace FtdiCommunication;

/// <summary>
///     Klasse verwaltet den Gerätezugriff per FTDI FT4222H und mehreren Sensoren oder Clients
/// </summary>
public partial class ConnectionManagerFtdi : ConnectionManagerFtdiBase
{
} // public class ConnectionManagerFtdi : ConnectionManagerFtdiBase 

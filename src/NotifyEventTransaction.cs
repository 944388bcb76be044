using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notify when an event (pub) transaction has been received.</summary>
    public delegate Task NotifyEventTransaction(ConnectionManagerFtdiBase sender, TransactionEvent evtTransaction);
}

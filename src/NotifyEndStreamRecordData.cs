using System.Threading.Tasks;

namespace FtdiCommunication
{
    /// <summary> Notifies the subscriber about ending streaming of record data.. </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="nSensorConnectionIndex">Index of the client connected to the sensor (shared device).</param>
    /// <param name="finishedSuccessful">If set to <c>true</c> processing the downloaded record data was finished successfully.</param>
    public delegate Task NotifyEndStreamRecordData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, bool finishedSuccessful);
}


namespace FtdiCommunication.MatrixSensor.Pressure
{
    /// <summary>
    /// Interface extension to get render parameter informations for matrix sensors
    /// </summary>
    /// <remarks>
    /// This interface is used to define some extensions to the base api
    /// <code><see cref="IRenderParameters"/></code> interface.
    /// </remarks>
    public interface IRenderParametersExt
    {
        /// <summary>
        /// Gets the file prefix.
        /// </summary>
        string FilePrefix { get; }

        /// <summary>
        /// Gets the file suffix.
        /// </summary>
        string FileSuffix { get; }

        /// <summary>
        /// Gets the file extension.
        /// </summary>
        string FileExtension { get; }
    }

    /// <summary>
    /// Interface extension to get render parameter informations for matrix sensors
    /// with contour and taxel positions...
    /// </summary>
    public interface IRenderParametersExt2
    {
        /// <summary>
        /// Gets the file name of the sensor conture file.
        /// </summary>
        string ContourFile { get; }

        /// <summary>
        /// Gets the file name of the sensor taxel positions file.
        /// </summary>
        string TaxelPositionsFile { get; }
    }
}

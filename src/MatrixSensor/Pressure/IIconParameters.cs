using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    /// <summary>
    /// Interface to get icon informations for matrix sensors
    /// </summary>
    public interface IIconParameters
    {
        /// <summary>
        /// Gets the sensor icon.
        /// </summary>
        BitmapSource IconSensor { get; }

        /// <summary>
        /// Gets the sensor icon for unknown device
        /// </summary>
        BitmapSource IconSensorUnknown { get; }

        /// <summary>
        /// Gets the sensor icon for compatible device. This icon is used, if a 
        /// fully compatible set of master, client and sensor could be established.
        /// </summary>
        BitmapSource IconSensorCompatible { get; }

        /// <summary>
        /// Gets the device client icon.
        /// </summary>
        BitmapSource IconClient { get; }

        /// <summary>
        /// Gets the device client icon for unknown device
        /// </summary>
        BitmapSource IconClientUnknown { get; }

        /// <summary>
        /// Gets the device client icon for compatible device. This icon is used, if a 
        /// fully compatible set of master, client and sensor could be established.
        /// </summary>
        BitmapSource IconClientCompatible { get; }

        /// <summary>
        /// Gets the icon of a device client which has been connected with a sensor 
        /// and in this case, the client icon capabiliies are compatible when a fully 
        /// compatible set of master, client and sensor could be established.
        /// </summary>
        BitmapSource IconClientCompatibleWithSensor { get; }

        /// <summary>
        /// Gets the label text for the sensor icon.
        /// </summary>
        string SensorIconLabelText { get; }

        /// <summary>
        /// Gets the sensor font size in pixels. It is advised to scale the font size according to
        /// the visualization render size in the client code.
        /// </summary>
        /// <value>
        /// The sensor label font size.
        /// </value>
        double SensorIconLabelFontSize { get; }

        /// <summary>
        /// Gets the label color for the sensor icon.
        /// </summary>
        Color SensorIconLabelColor { get; }

        /// <summary>
        /// Gets the y offset in pixels of the sensor icon label relative to the icon
        /// </summary>
        /// <value>
        /// The sensor icon label offset y.
        /// </value>
        double SensorIconLabelOffsetY { get; }

        /// <summary>
        /// Gets the x offset in pixels of the sensor icon label relative to the icon
        /// </summary>
        /// <value>
        /// The sensor icon label offset x.
        /// </value>
        double SensorIconLabelOffsetX { get; }
    }
}

using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    /// <summary>
    /// Fills in per-client sensor data of a device set from the sensor property dictionaries. The
    /// dictionaries are passed by ref, so the callee may change or replace the caller's instance.
    /// </summary>
    public interface IGenericMatrixDeviceSetInfo
    {
        /// <summary>
        /// Sets the sensor by the index. The index of 0 is the first connected sensor.
        /// </summary>
        /// <param name="pnpDeviceId">The PnP device identifier.</param>
        /// <param name="clientIndex">The client index.</param>
        /// <param name="sensorProperties">The sensor's properties dictionary to be used to set up sensor</param>
        void SetSensorDataByIndex(string pnpDeviceId, int clientIndex, ref Dictionary<ushort, byte[]> sensorProperties);

        /// <summary>
        /// Sets the sensor given by <paramref name="clientIndex"/>, using the
        /// sensor properties passed by <paramref name="sensorProperties"/>;
        /// Replaces all sensor-specific render parameters at once.
        /// </summary>
        /// <param name="clientIndex">The client index.</param>
        /// <param name="sensorProperties">The sensor properties dictionary.</param>
        void SetGenericSensorRenderParametersForConnectedSensor(int clientIndex, ref Dictionary<ushort, byte[]> sensorProperties);
        /// <summary>
        /// Determines if the current device set has support for generic render parameters,
        /// based on the sensor properties passed in by <paramref name="sensorProperties"/>.
        /// </summary>
        /// <param name="sensorProperties">The sensor properties dictionary.</param>
        /// <returns>
        ///   <c>true</c> if this instance has generic render parameters; otherwise, <c>false</c>.
        /// </returns>
        bool HasGenericRenderParameterSupport(ref Dictionary<ushort, byte[]> sensorProperties);
    }

    /// <summary>
    /// Interface to get and set current render parameter informations
    /// </summary>
    public interface IRenderParameters
    {
        /// <summary>
        /// Gets the file name of equalized grid (EqualizedGrid.txt)
        /// </summary>
        string EqualizedGridFile { get; }

        /// <summary>
        /// Gets the file name of quadrangle file (Quadrangles_16x16_PlantaPress.txt)
        /// </summary>
        string QuadrangleFile { get; }

        /// <summary>
        /// Gets the file name of pixel coordinates file (Pixel_Coordinates_16x16.txt)
        /// </summary>
        string PixelCoordinatesFile { get; }

        /// <summary>
        /// Gets the file name of virtual sensors file (VirtualSensors.txt)
        /// </summary>
        string VirtualSensorsFile { get; }

        /// <summary>
        /// Gets the file name of sensor coordinates file (SensorQuadrangle.xml)
        /// </summary>
        string SensorCoordinatesFile { get; }

        /// <summary>
        /// Gets the number of quadrangles
        /// </summary>
        int QuadrangleCount { get; }

        /// <summary>
        /// Gets number of sensor cells
        /// </summary>
        uint SensorCellCount { get; }

        /// <summary>
        /// Gets number of virtual sensor cells
        /// </summary>
        uint VirtualSensorCellCount { get; }

        /// <summary>
        /// Gets the size of visualization
        /// </summary>
        System.Windows.Size VisualizationRenderSize { get; }

        /// <summary>
        /// Gets or sets a value indicating whether [mirror horizontal].
        /// </summary>
        bool MirrorHorizontal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [mirror vertical].
        /// </summary>
        bool MirrorVertical { get; set; }
    }

    /// <summary>
    /// Render description of a sensor built from its properties. Point arrays hold x, y pairs one
    /// after another, so their length is twice the number of points. For example, six floats
    /// describe three points.
    /// </summary>
    public interface IGenericRenderParameters
    {
        /// <summary>
        /// Gets the size of visualization
        /// </summary>
        Size VisualizationRenderSize { get; }

        /// <summary>
        /// Gets number of sensor cells
        /// </summary>
        ushort SensorCellCount { get; }

        /// <summary>
        /// Gets the mirror mode, horizontal
        /// </summary>
        bool MirrorHorizontal { get; }

        /// <summary>
        /// Gets the mirror mode, vertical
        /// </summary>
        bool MirrorVertical { get; }

        /// <summary>
        /// Gets the angle for rendering the grid belonging to the sensor, given in degrees.
        /// </summary>
        float RotationAngle { get; }

        /// <summary>
        /// Gets the contour of the sensor visualization. The pairs (x, y) of points are given series-wise
        /// in a list of float values.
        /// </summary>
        float[] ContourPointArray { get; }

        /// <summary>
        /// Gets the position points in the frame of the sensor. The pairs (x, y) of points are given series-wise
        /// in a list of float values.
        /// </summary>
        float[] TaxelPointArray { get; }

        /// <summary>
        /// Gets a list of points by the taxel position, which has been scaled, using the
        /// DPI information provided by (<see cref="VisualizationRenderSize"/>).
        /// </summary>
        List<PointF> TaxelPointListScaled { get; }

        /// <summary>
        /// Gets a list of points contour, which has been scaled, using the
        /// DPI information provided by (<see cref="VisualizationRenderSize"/>).
        /// </summary>
        List<PointF> ContourPointListScaled { get; }

        /// <summary>
        /// Gets a list of unscaled, scaled points by the taxel position.
        /// </summary>
        List<PointF> TaxelPointListUnscaled { get; }

        /// <summary>
        /// Gets a list of unscaled, scaled points contour.
        /// </summary>
        List<PointF> ContourPointListUnscaled { get; }

        /// <summary>
        /// Gets a string that gives the sensor type.
        /// </summary>
        string SensorTypeString { get; }

        /// <summary>
        /// Gets a string that gives a sensor subtype, if any.
        /// </summary>
        string SensorSubTypeString { get; }

        /// <summary>
        /// Gets a string that gives the sensor variant, if any.
        /// </summary>
        string SensorVariantString { get; }

        /// <summary>
        /// Gets a string that gives a hardware revision of the sensor, if any.
        /// </summary>
        string SensorHWString { get; }

        /// <summary>
        /// Gets a key that can be used to identify a pair of render parameters.
        /// </summary>
        string RenderParamKey { get; }

        /// <summary>
        /// Gets the renderer parameter as object of type <see cref="RenderParameter_FromGenericSensor"/>.
        /// </summary>
        /// <returns>Renderer parameter as object</returns>         
        RenderParameter_FromGenericSensor AsRenderParameter();
    }

    /// <summary>
    /// Interface to get render parameter informations for matrix sensors
    /// with contour and taxel positions...
    /// </summary>
    public interface IContourAndTaxelSupport
    {
        /// <summary>
        /// Gets a value indicating if the contour and taxel file is supported by the api version
        /// </summary>
        bool ContourAndTaxelFileSupported { get; }

        /// <summary>
        /// Gets a value indicating if the contour and taxel sensor property (10042) is supported.
        /// This property is only supported if the device instance has a connected sensor.
        /// </summary>
        bool GenericContourAndTaxelSensorPropertySupported { get; }

        /// <summary>
        /// Checks, if two sets of render parameters belong to the same device, which means
        /// the representation is equal.
        /// </summary>
        /// <param name="otherRenderParameters">The other render parameters to be compared with current set. UOperand
        /// can either be of type <see cref="IRenderParameters"/> or <see cref="RenderParameter_FromGenericSensor"/>.
        /// </param>
        /// <returns>
        /// Returns the true if render parameter sets are equal; otherwise false.
        /// </returns>
        bool RenderParametersAreEqual(object otherRenderParameters);
    }

    /// <summary>
    /// Used to select the active legs of a <code>PlantaPress</code> device.
    /// </summary>
    [DataContract]
    public enum HorizontalPosition
    {
        /// <summary>
        /// The none state
        /// </summary>
        [EnumMember, Description("None")]
        None = -1,
        /// <summary>
        /// The left leg only.
        /// </summary>
        [EnumMember, Description("Left")]
        Left = 0,
        /// <summary>
        /// The right leg only.
        /// </summary>
        [EnumMember, Description("Right")]
        Right,
        /// <summary>
        /// Both legs.
        /// </summary>
        [EnumMember, Description("Both")]
        Both
    }

    /// <summary>
    /// Used to define or select a position of a <code>PlantaPress</code> device.
    /// </summary>
    [DataContract]
    public enum PlantaPressPosition
    {
        /// <summary>
        /// The left position.
        /// </summary>
        [EnumMember, Description("Left")]
        Left = 0,
        /// <summary>
        /// The right position.
        /// </summary>
        [EnumMember, Description("Right")]
        Right = 1,
        /// <summary>
        /// No position.
        /// </summary>
        [EnumMember, Description("None")]
        None = 2
    }

    /// <summary>
    /// Used to define or select the prototype type of a matrix device.
    /// </summary>
    [DataContract]
    public enum PrototypeModel
    {
        /// <summary>
        /// FlexGrip5x10
        /// </summary>
        [EnumMember, Description("FlexGrip5x10")]
        FlexGrip5x10 = 0,

        /// <summary>
        /// MotoAFO
        /// </summary>
        [EnumMember, Description("MotoAFO")]
        MotoAFO = 1,

        /// <summary>
        /// Unknown
        /// </summary>
        [EnumMember, Description("Unknown")]
        Unknown = 65535
    }
}

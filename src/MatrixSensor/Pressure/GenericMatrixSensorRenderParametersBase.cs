using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    /// <summary>
    /// This class can be used to render visualization of pressure sensors. This renderer needs information about
    /// sensor Taxel and Contour point coordinates which are encapsulated within received sensor properties.
    /// For making sure that sensor Taxel and Ccontour points are available, following must be ensured:
    /// -> SendPropertyReadCommand(...) method must be called with SensorProperties.PROP_SENSOR_CONTOURPOINTS when wanting to receive specific sensor contour point coordinates
    /// -> SendPropertyReadCommand(...) method must be called for SensorProperties.PROP_SENSOR_CELLPOSITIONPOINTS when wanting to receive specific sensor taxel coordinates
    /// </summary>
    public class GenericMatrixSensorRenderParametersBase : IGenericRenderParameters, IContourAndTaxelSupport, INotifyPropertyChanged
    {
        #region Class_Members

        /// <summary>
        /// See https://learn.microsoft.com/en-us/dotnet/api/system.componentmodel.inotifypropertychanged?view=net-9.0
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// See https://learn.microsoft.com/en-us/dotnet/api/system.componentmodel.inotifypropertychanged?view=net-9.0
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is read twice, so a subscriber removed between the check and the call
            // can cause a null reference on another thread.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }



        /// <summary>
        /// Specifies whether or not initialization of all taxel and contour coordinates was successful.
        /// </summary>
        private bool m_IsInitialized = false;

        /// <summary>
        /// Defines the width of the final rendering.
        /// </summary>
        protected int XDim = 0;

        /// <summary>
        /// Defines the height of the final rendering.
        /// </summary>
        protected int YDim = 0;

        /// <summary>
        /// Defines the amount of sensor cells (taxels) of a pressure sensor.
        /// </summary>
        private ushort m_SensorCellCount = 0;

        /// <summary>
        /// Hold information about mirroring horizontal.
        /// </summary>
        private bool m_MirrorHorizontal = false;

        /// <summary>
        /// Hold information about mirroring vertical.
        /// </summary>
        private bool m_MirrorVertical = false;

        /// <summary>
        /// Hold information about rotation angle.
        /// </summary>
        private float m_RotationAngle = 0f;

        private float[] m_ContourPointArray = new float[] { };

        private float[] m_TaxelPointArray = new float[] { };

        private List<PointF> m_TaxelPointListScaled = new List<PointF>();

        private List<PointF> m_ContourPointListScaled = new List<PointF>();

        private List<PointF> m_TaxelPointListUnscaled = new List<PointF>();

        private List<PointF> m_ContourPointListUnscaled = new List<PointF>();

        /// <summary>
        /// Holds information if communiction is bigendian
        /// </summary>
        private bool m_CommunicationIsBigEndian = BaseConstants.CommunicationIsBigEndian;

        /// <summary>
        /// Holds the received contour point property bytes
        /// </summary>
        private byte[] m_MemberDatFileBytes_CONTOURPOINTS = null;

        /// <summary>
        /// Holds the received cell position point property bytes
        /// </summary>
        private byte[] m_MemberDatFileBytes_CELLPOSITIONPOINTS = null;

        /// <summary>
        /// Holds information about the max taxel Value of sensor
        /// </summary>
        private float m_MaxTaxel_X = float.MinValue;

        /// <summary>
        /// Holds information about the min taxel Value of sensor
        /// </summary>
        private float m_MinTaxel_X = float.MaxValue;

        /// <summary>
        /// Holds information about the max taxel Value of sensor
        /// </summary>
        private float m_MaxTaxel_Y = float.MinValue;

        /// <summary>
        /// Holds information about the min taxel Value of sensor
        /// </summary>
        private float m_MinTaxel_Y = float.MaxValue;

        /// <summary>
        /// Field initialize with value "0" - this value change by Method "ReadContourPointCoordinatesArrayFromSensorProperty"
        /// </summary>
        private float m_Taxel_Width = 0;

        /// <summary>
        /// Field initialize with value "0" - this value change by Method "ReadContourPointCoordinatesArrayFromSensorProperty"
        /// </summary>
        private float m_Taxel_Height = 0;

        /// <summary>
        /// Holds the SensorType
        /// </summary>
        protected ushort m_SensorTypeId = 0;

        /// <summary>
        /// Holds the SensorSubType
        /// </summary>
        protected ushort m_SensorSubTypeId = 0;

        /// <summary>
        /// Holds the SensorVariante
        /// </summary>
        protected ushort m_SensorVariantId = 0;

        /// <summary>
        /// Holds the SensorHWVersion
        /// </summary>
        protected string m_SensorHWVersion = "";

        /// <summary>
        /// Holds the cell indices at the sensor RIGHT side
        /// </summary>
        protected int m_RightCellsStartIndex = 0;

        /// <summary>
        /// Holds the cell indices at the sensor FRONT side
        /// </summary>
        protected int m_FrontCellsStartIndex = 0;



        #endregion Class_Members






























        #region Constructors

        /// <summary>
        /// Constructor.
        /// Is used to instantiate this class without rendering information.
        /// </summary>
        public GenericMatrixSensorRenderParametersBase() : base()
        {
            // Resets every field to the same values as their declarations.
            m_IsInitialized = false;
            XDim = 0;
            YDim = 0;
            m_SensorCellCount = 0;
            m_MirrorHorizontal = false;
            m_MirrorVertical = false;
            m_RotationAngle = 0f;
            m_ContourPointArray = new float[] { };
            m_TaxelPointArray = new float[] { };
            m_TaxelPointListScaled = new List<PointF>();
            m_ContourPointListScaled = new List<PointF>();
            m_TaxelPointListUnscaled = new List<PointF>();
            m_ContourPointListUnscaled = new List<PointF>();
            m_CommunicationIsBigEndian = BaseConstants.CommunicationIsBigEndian;
            m_MemberDatFileBytes_CONTOURPOINTS = null;
            m_MemberDatFileBytes_CELLPOSITIONPOINTS = null;
            m_MaxTaxel_X = float.MinValue;
            m_MinTaxel_X = float.MaxValue;
            m_MaxTaxel_Y = float.MinValue;
            m_MinTaxel_Y = float.MaxValue;
            m_Taxel_Width = 0f;
            m_Taxel_Height = 0f;
            m_SensorHWVersion = "";
        }

        /// <summary>
        /// Constructor.
        /// Is used for making a deep copy of another instance of GenericMatrixSensorRenderParametersBase.
        /// </summary>
        public GenericMatrixSensorRenderParametersBase(GenericMatrixSensorRenderParametersBase other)
            : base()
        {
            m_IsInitialized = false;
            XDim = 0;
            YDim = 0;
            m_SensorCellCount = 0;
            m_MirrorHorizontal = false;
            m_MirrorVertical = false;
            m_RotationAngle = 0f;
            m_ContourPointArray = new float[] { };
            m_TaxelPointArray = new float[] { };
            m_TaxelPointListScaled = new List<PointF>();
            m_ContourPointListScaled = new List<PointF>();
            m_TaxelPointListUnscaled = new List<PointF>();
            m_ContourPointListUnscaled = new List<PointF>();
            m_CommunicationIsBigEndian = BaseConstants.CommunicationIsBigEndian;
            m_MemberDatFileBytes_CONTOURPOINTS = null;
            m_MemberDatFileBytes_CELLPOSITIONPOINTS = null;
            m_MaxTaxel_X = float.MinValue;
            m_MinTaxel_X = float.MaxValue;
            m_MaxTaxel_Y = float.MinValue;
            m_MinTaxel_Y = float.MaxValue;
            m_Taxel_Width = 0f;
            m_Taxel_Height = 0f;
            m_SensorHWVersion = "";

            // Dimensions are copied before the points are rebuilt, because the scaled lists are
            // derived from YDim.
            XDim = other.XDim;
            YDim = other.YDim;
            m_IsInitialized = other.m_IsInitialized;
            m_SensorTypeId = other.m_SensorTypeId;
            m_SensorSubTypeId = other.m_SensorSubTypeId;
            m_SensorVariantId = other.m_SensorVariantId;
            m_SensorHWVersion = other.m_SensorHWVersion;
            // Assigning through the setters raises PropertyChanged, but no handler can be attached
            // yet inside the constructor.
            SensorCellCount = other.SensorCellCount;
            MirrorHorizontal = other.MirrorHorizontal;
            MirrorVertical = other.MirrorVertical;
            RotationAngle = other.RotationAngle;
            CommunicationIsBigEndian = other.CommunicationIsBigEndian;

            // The byte array is shared by reference with the other instance, not copied, and the
            // point lists are rebuilt from it with this instance's endianness.
            m_MemberDatFileBytes_CONTOURPOINTS = other.m_MemberDatFileBytes_CONTOURPOINTS;
            // Again contour before taxels, so that the shared bounds are set from the contour.
            ContourPointArray = ReadContourPointCoordinatesArrayFromSensorProperty(m_MemberDatFileBytes_CONTOURPOINTS);
            // The readers return null for missing or empty bytes; the property then holds null
            // rather than an empty array.
            if (ContourPointArray != null)
            {
                ContourPointListScaled = ReadScaledContourPointListFromCoordinates(ref m_ContourPointArray, YDim);
                ContourPointListUnscaled = ReadRealContourPointListFromCoordinates(ref m_ContourPointArray);
            }

            m_MemberDatFileBytes_CELLPOSITIONPOINTS = other.m_MemberDatFileBytes_CELLPOSITIONPOINTS;
            TaxelPointArray = ReadTaxelPointCoordinatesArrayFromSensorProperty(m_MemberDatFileBytes_CELLPOSITIONPOINTS);
            if (TaxelPointArray != null)
            {
                TaxelPointListScaled = ReadScaledTaxelPointListFromCoordinates(ref m_TaxelPointArray, YDim);
                TaxelPointListUnscaled = ReadRealTaxelPointListFromCoordinates(ref m_TaxelPointArray);
            }
        }

        /// <summary>
        /// Constructor.
        /// Used for instantiating this class depending on sensor properties.
        /// </summary>
        /// <param name="sensorProperties">
        /// The properties of the sensor, which is attached to this FTDI device.
        /// Can be received by sending a property request after device connection took place.
        /// </param>
        public GenericMatrixSensorRenderParametersBase(Dictionary<ushort, byte[]> sensorProperties)
            : base()
        {
            m_IsInitialized = false;
            XDim = 0;
            YDim = 0;
            m_SensorCellCount = 0;
            m_MirrorHorizontal = false;
            m_MirrorVertical = false;
            m_RotationAngle = 0f;
            m_ContourPointArray = new float[] { };
            m_TaxelPointArray = new float[] { };
            m_TaxelPointListScaled = new List<PointF>();
            m_ContourPointListScaled = new List<PointF>();
            m_TaxelPointListUnscaled = new List<PointF>();
            m_ContourPointListUnscaled = new List<PointF>();
            m_CommunicationIsBigEndian = BaseConstants.CommunicationIsBigEndian;
            m_MemberDatFileBytes_CONTOURPOINTS = null;
            m_MemberDatFileBytes_CELLPOSITIONPOINTS = null;
            m_MaxTaxel_X = float.MinValue;
            m_MinTaxel_X = float.MaxValue;
            m_MaxTaxel_Y = float.MinValue;
            m_MinTaxel_Y = float.MaxValue;
            m_Taxel_Width = 0f;
            m_Taxel_Height = 0f;
            m_SensorHWVersion = "";

            #region Determine_Default VisualizationRenderSize

            float width = 200.0F;
            float height = 600.0F;

            float sensorWidthInMM;
            float sensorHeightInMM;
            if (TransferData.GetDeviceProperty<float>(
                sensorProperties,
                BaseConstants.PROP_SENSOR_WIDTH_IN_MM,
                out sensorWidthInMM,
                logIfFailed: false) &&
                TransferData.GetDeviceProperty<float>(
                sensorProperties,
                BaseConstants.PROP_SENSOR_HEIGHT_IN_MM,
                out sensorHeightInMM,
                logIfFailed: false))
            {
            
                // Determine the greater dimension
                float maxDimension = Math.Max(sensorWidthInMM, sensorHeightInMM);
            
                // Scale to 600 pixels for the greater dimension
                if (maxDimension == sensorHeightInMM)
                {
                    // Height is greater, scale height to 600
                    height = 600.0F;
                    // Aspect ratio is kept; e.g. 100 x 300 mm gives a 200 x 600 render. A height
                    // of zero is also the maximum when the width is negative, and then this
                    // division yields infinity or NaN.
                    width = height * sensorWidthInMM / sensorHeightInMM;
                }
                else
                {
                    // Width is greater, scale width to 500
                    width = 500.0F;
                    // The wider side is scaled to 500 instead of 600; e.g. 400 x 200 mm gives 500
                    // x 250.
                    height = width * sensorHeightInMM / sensorWidthInMM;
                }
            
                // The float-to-int cast truncates, so 166.67 becomes 166.
                m_IsInitialized = Init(sensorProperties, (int)width, (int)height);
            }
            else
            {
                // If sensor dimensions are not available, use the default render size
                m_IsInitialized = Init(sensorProperties, (int)width, (int)height);
            }


            #endregion Determine_Default VisualizationRenderSize
        }

        /// <summary>
        /// Constructor.
        /// Used for instantiating this class depending on sensor properties.
        /// </summary>
        /// <param name="sensorProperties">
        /// The properties of the sensor, which is attached to this FTDI device.
        /// Can be received by sending a property request after device connection took place.
        /// </param>
        public GenericMatrixSensorRenderParametersBase(
            Dictionary<ushort, byte[]> sensorProperties, 
            Size visualizationRenderSize) : 
            base()
        {
            m_IsInitialized = false;
            XDim = 0;
            YDim = 0;
            m_SensorCellCount = 0;
            m_MirrorHorizontal = false;
            m_MirrorVertical = false;
            m_RotationAngle = 0f;
            m_ContourPointArray = new float[] { };
            m_TaxelPointArray = new float[] { };
            m_TaxelPointListScaled = new List<PointF>();
            m_ContourPointListScaled = new List<PointF>();
            m_TaxelPointListUnscaled = new List<PointF>();
            m_ContourPointListUnscaled = new List<PointF>();
            m_CommunicationIsBigEndian = BaseConstants.CommunicationIsBigEndian;
            m_MemberDatFileBytes_CONTOURPOINTS = null;
            m_MemberDatFileBytes_CELLPOSITIONPOINTS = null;
            m_MaxTaxel_X = float.MinValue;
            m_MinTaxel_X = float.MaxValue;
            m_MaxTaxel_Y = float.MinValue;
            m_MinTaxel_Y = float.MaxValue;
            m_Taxel_Width = 0f;
            m_Taxel_Height = 0f;
            m_SensorHWVersion = "";


            m_IsInitialized = Init(sensorProperties, visualizationRenderSize.Width, visualizationRenderSize.Height);
        }

        /// <summary>
        /// Initialize this render data based on device properties and visualization render size input.
        /// </summary>
        protected bool Init(
            Dictionary<ushort, byte[]> sensorProperties,
            int renderSizeX = 192,
            int renderSizeY = 600)
        {
            // An empty or missing dictionary leaves the instance uninitialized and XDim and YDim
            // at zero.
            if (sensorProperties is null) { return false; }
            else if (sensorProperties.Count < 1) { return false; }

            try
            {
                this.XDim = renderSizeX;
                this.YDim = renderSizeY;

                byte[] readPropertyBytes = new byte[] { };
                // The cell count is read again further down through GetDeviceProperty, and that
                // later read is the value kept.
                if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_NUMOFCELLS, out readPropertyBytes))
                {
                    if (readPropertyBytes.Length == sizeof(UInt16))
                    {
                        m_SensorCellCount = TransferData.ConvertBytesTo<UInt16>(readPropertyBytes, 0, this.CommunicationEndianess);
                    }
                }

                readPropertyBytes = new byte[] { };
                if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_MIRRORH, out readPropertyBytes))
                {
                    if (readPropertyBytes.Length == sizeof(Byte))
                    {
                        byte MirrorHorizontal = TransferData.ConvertBytesTo<Byte>(readPropertyBytes, 0, this.CommunicationEndianess);
                        // Any nonzero byte counts as true.
                        this.MirrorHorizontal = MirrorHorizontal == 0 ? false : true;
                    }
                }

                readPropertyBytes = new byte[] { };
                if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_MIRRORV, out readPropertyBytes))
                {
                    if (readPropertyBytes.Length == sizeof(Byte))
                    {
                        byte MirrorVertical = TransferData.ConvertBytesTo<Byte>(readPropertyBytes, 0, this.CommunicationEndianess);
                        this.MirrorVertical = MirrorVertical == 0 ? false : true;
                    }
                }

                readPropertyBytes = new byte[] { };
                if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_ROTATIONANGLE, out readPropertyBytes))
                {
                    if (readPropertyBytes.Length == sizeof(float))
                    {
                        this.RotationAngle = (float)TransferData.ConvertBytesTo<float>(readPropertyBytes, 0, this.CommunicationEndianess);
                    }
                }


                bool bProperty1 = TransferData.GetDeviceProperty<UInt16>(sensorProperties, BaseConstants.PROP_SENSOR_TYPE, out m_SensorTypeId, false);
                bool bProperty2 = TransferData.GetDeviceProperty<UInt16>(sensorProperties, BaseConstants.PROP_SENSOR_SUBTYPE, out m_SensorSubTypeId, false);
                bool bProperty3 = TransferData.GetDeviceProperty<UInt16>(sensorProperties, BaseConstants.PROP_SENSOR_MODEL, out m_SensorVariantId, false);
                bool bProperty4 = TransferData.GetDeviceProperty<UInt16>(sensorProperties, BaseConstants.PROP_SENSOR_NUMOFCELLS, out m_SensorCellCount, false);
                bool bProperty5 = TransferData.GetDeviceProperty<string>(sensorProperties, BaseConstants.PROP_SENSOR_HWVERSION, out m_SensorHWVersion, false);
                // Contour and taxel points are read only when all five identity properties are
                // present; otherwise Init still returns true, just with empty point lists.
                if (bProperty1 && bProperty2 && bProperty3 && bProperty4 && bProperty5)
                {

                    // This out argument replaces the stored contour bytes with null when the key
                    // is missing; the copy constructor and equality check both depend on these
                    // bytes.
                    if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CONTOURPOINTS, out m_MemberDatFileBytes_CONTOURPOINTS))
                    {
                        // Contour must come first: it sets the bounds and extent the taxel scaling
                        // below uses.
                        ContourPointArray = ReadContourPointCoordinatesArrayFromSensorProperty(m_MemberDatFileBytes_CONTOURPOINTS);
                        if (ContourPointArray != null)
                        {
                            ContourPointListScaled = ReadScaledContourPointListFromCoordinates(ref m_ContourPointArray, YDim);
                            ContourPointListUnscaled = ReadRealContourPointListFromCoordinates(ref m_ContourPointArray);
                        }
                    }

                    if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CELLPOSITIONPOINTS, out m_MemberDatFileBytes_CELLPOSITIONPOINTS))
                    {
                        TaxelPointArray = ReadTaxelPointCoordinatesArrayFromSensorProperty(m_MemberDatFileBytes_CELLPOSITIONPOINTS);
                        if (TaxelPointArray != null)
                        {
                            TaxelPointListScaled = ReadScaledTaxelPointListFromCoordinates(ref m_TaxelPointArray, YDim);
                            TaxelPointListUnscaled = ReadRealTaxelPointListFromCoordinates(ref m_TaxelPointArray);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Only exceptions thrown directly here end up false; the readers catch their own
                // exceptions and log them.
                return false;
            }

            return true;
        }

        #endregion Constructors


































        #region Properties

        /// <summary>
        /// Specifies whether or not initialization of all taxel and contour coordinates was successful.
        /// </summary>
        public virtual bool IsInitialized
        {
            get { return m_IsInitialized; }
        }

        /// <summary>
        /// Gets whether or not contour and taxel files are supported.
        /// </summary>
        public bool ContourAndTaxelFileSupported
        {
            get
            {
                // Fixed: this type only takes points from sensor properties and never from
                // separate files.
                return false;
            }
        }

        /// <summary>
        /// Is the sensor property list mandatory for this type of sensor?
        /// </summary>
        public bool GenericContourAndTaxelSensorPropertySupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Compares two instances of IGenericRenderParameters for equality.
        /// Same as implementing the IEquatable for IGenericRenderParameters and comparing both instances.
        /// </summary>
        public bool RenderParametersAreEqual(object otherRenderParameters)
        {
            if (otherRenderParameters is null) { return false; }

            if (!otherRenderParameters.GetType().Equals(typeof(GenericMatrixSensorRenderParametersBase))) { return false; }

            // The check requires the exact base type, so derived instances never compare equal.
            // A missing byte array is equal only to another missing byte array.
            return BytesAreEqual(m_MemberDatFileBytes_CONTOURPOINTS, ((GenericMatrixSensorRenderParametersBase)otherRenderParameters).m_MemberDatFileBytes_CONTOURPOINTS) &&
                BytesAreEqual(m_MemberDatFileBytes_CELLPOSITIONPOINTS, ((GenericMatrixSensorRenderParametersBase)otherRenderParameters).m_MemberDatFileBytes_CELLPOSITIONPOINTS);
        }

        private static bool BytesAreEqual(byte[] first, byte[] second)
        {
            if (first is null || second is null) { return first is null && second is null; }
            return first.SequenceEqual(second);
        }

        /// <summary>
        /// The size of the visualization.
        /// </summary>
        public virtual Size VisualizationRenderSize
        {
            get
            {
                return new Size(XDim, YDim);
            }
        }

        /// <summary>
        /// Gets the amount of cells, the pressure sensor is made up of.
        /// </summary>
        public virtual ushort SensorCellCount
        {
            get { return m_SensorCellCount; }
            protected set
            {
                m_SensorCellCount = value;
                NotifyPropertyChanged(nameof(SensorCellCount));
            }
        }

        /// <summary>
        /// Gets mirroring horizontal.
        /// </summary>
        public virtual bool MirrorHorizontal
        {
            get { return m_MirrorHorizontal; }
            protected set
            {
                m_MirrorHorizontal = value;
                NotifyPropertyChanged(nameof(MirrorHorizontal));
            }
        }

        /// <summary>
        /// Gets mirroring vertical.
        /// </summary>
        public virtual bool MirrorVertical
        {
            get { return m_MirrorVertical; }
            protected set
            {
                m_MirrorVertical = value;
                NotifyPropertyChanged(nameof(MirrorVertical));
            }
        }

        /// <summary>
        /// Gets rotation angle.
        /// </summary>
        public virtual float RotationAngle
        {
            get { return m_RotationAngle; }
            protected set
            {
                m_RotationAngle = value;
                NotifyPropertyChanged(nameof(RotationAngle));
            }
        }

        public virtual float[] ContourPointArray
        {
            get { return m_ContourPointArray; }
            protected set
            {
                m_ContourPointArray = value;
                NotifyPropertyChanged(nameof(ContourPointArray));
            }
        }

        public virtual float[] TaxelPointArray
        {
            get { return m_TaxelPointArray; }
            protected set
            {
                m_TaxelPointArray = value;
                NotifyPropertyChanged(nameof(TaxelPointArray));
            }
        }

        public virtual List<PointF> TaxelPointListScaled
        {
            get { return m_TaxelPointListScaled; }
            protected set
            {
                m_TaxelPointListScaled = value;
                NotifyPropertyChanged(nameof(TaxelPointListScaled));
            }
        }

        public virtual List<PointF> ContourPointListScaled
        {
            get { return m_ContourPointListScaled; }
            protected set
            {
                m_ContourPointListScaled = value;
                NotifyPropertyChanged(nameof(ContourPointListScaled));
            }
        }

        public virtual List<PointF> TaxelPointListUnscaled
        {
            get { return m_TaxelPointListUnscaled; }
            protected set
            {
                m_TaxelPointListUnscaled = value;
                NotifyPropertyChanged(nameof(TaxelPointListUnscaled));
            }
        }

        public virtual List<PointF> ContourPointListUnscaled
        {
            get { return m_ContourPointListUnscaled; }
            protected set
            {
                m_ContourPointListUnscaled = value;
                NotifyPropertyChanged(nameof(ContourPointListUnscaled));
            }
        }


        /// <summary>
        /// Gets or sets whether or not the received FTDI stream is encoded with Big Endian or Little Endian.
        /// true = Big Endian; false = Little Endian;
        /// </summary>
        public virtual bool CommunicationIsBigEndian
        {
            get { return m_CommunicationIsBigEndian; }
            // Changing this does not re-read the stored points; it only affects later conversions.
            set { m_CommunicationIsBigEndian = value; }
        }

        /// <summary>
        /// Get's the endianess the communication path is currently set to.
        /// </summary>
        public Endianess CommunicationEndianess
        {
            get
            {
                if (CommunicationIsBigEndian)
                {
                    return Endianess.BigEndian;
                }
                else
                {
                    return Endianess.LittleEndian;
                }
            }
        }

        #endregion Properties
        






















        #region Methods

        private float[] ReadContourPointCoordinatesArrayFromSensorProperty(
            byte[] sensorProperty)
        {
            if (!GenericContourAndTaxelSensorPropertySupported) { return null; }
            else if (sensorProperty is null) { return null; }
            else if (sensorProperty.Length.Equals(0)) { return null; }

            float[] result = null;
            try
            {
                // identify array length
                result = new float[sensorProperty.Length / sizeof(float)];

                // reset min/max point values
                m_MaxTaxel_X = float.MinValue;
                m_MinTaxel_X = float.MaxValue;
                m_MaxTaxel_Y = float.MinValue;
                m_MinTaxel_Y = float.MaxValue;
                m_Taxel_Width = 0.0f;
                m_Taxel_Height = 0.0f;

                // transfer coordinates and determine min/max coordinates
                int datFileIndex = 0;
                // The loop counts floats while datFileIndex counts bytes, so each pass consumes 8
                // bytes and writes one X,Y pair to result[i] and result[i + 1].
                for (int i = 0; i < result.Length; i += 2)
                {
                    // read taxel coordinate X value and move read index accordingly
                    var currentCoordinateValueX = TransferData.ConvertBytesTo<float>(sensorProperty, datFileIndex, this.CommunicationIsBigEndian);
                    datFileIndex += sizeof(Single);

                    // read taxel coordinate Y value and move read index accordingly
                    var currentCoordinateValueY = TransferData.ConvertBytesTo<float>(sensorProperty, datFileIndex, this.CommunicationIsBigEndian);
                    datFileIndex += sizeof(Single);

                    // detect minimum and maximum coordinate point values
                    if (currentCoordinateValueX > m_MaxTaxel_X) { m_MaxTaxel_X = currentCoordinateValueX; }
                    if (currentCoordinateValueX < m_MinTaxel_X) { m_MinTaxel_X = currentCoordinateValueX; }
                    if (currentCoordinateValueY > m_MaxTaxel_Y) { m_MaxTaxel_Y = currentCoordinateValueY; }
                    if (currentCoordinateValueY < m_MinTaxel_Y) { m_MinTaxel_Y = currentCoordinateValueY; }

                    // write out the read coordinate values
                    result[i] = currentCoordinateValueX;
                    result[i + 1] = currentCoordinateValueY;
                }

                // Width and height are the extent of the contour, not of a single cell; e.g. X
                // from 10 to 70 gives a width of 60. Both stay 0 when every point shares one X or
                // one Y, which makes the later divisions produce infinity or NaN.
                m_Taxel_Width = Math.Abs(m_MaxTaxel_X - m_MinTaxel_X);
                m_Taxel_Height = Math.Abs(m_MaxTaxel_Y - m_MinTaxel_Y);
            }
            catch (Exception ex)
            {
                Logger.LogException($"{nameof(ReadContourPointCoordinatesArrayFromSensorProperty)}(..) failed!", ex);
            }
            return result;
        }

        /// <summary>
        /// Unlike the contour reader, this leaves the min/max bounds untouched, so taxel points are
        /// placed relative to the contour outline.
        /// </summary>
        private float[] ReadTaxelPointCoordinatesArrayFromSensorProperty(
            byte[] sensorProperty)
        {
            if (!GenericContourAndTaxelSensorPropertySupported) { return null; }
            else if (sensorProperty is null) { return null; }
            else if (sensorProperty.Length.Equals(0)) { return null; }

            float[] result = null;
            try
            {
                // identify array length
                result = new float[sensorProperty.Length / sizeof(float)];

                // transfer coordinates
                int datFileIndex = 0;
                for (int i = 0; i < result.Length; i += 2)
                {
                    // read taxel coordinate X value and move read index accordingly
                    var currentCoordinateValueX = TransferData.ConvertBytesTo<float>(sensorProperty, datFileIndex, this.CommunicationIsBigEndian);
                    datFileIndex += sizeof(Single);

                    // read taxel coordinate Y value and move read index accordingly
                    var currentCoordinateValueY = TransferData.ConvertBytesTo<float>(sensorProperty, datFileIndex, this.CommunicationIsBigEndian);
                    datFileIndex += sizeof(Single);


                    // write out the read coordinate values
                    result[i] = currentCoordinateValueX;
                    result[i + 1] = currentCoordinateValueY;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"{nameof(ReadTaxelPointCoordinatesArrayFromSensorProperty)}(...) failed!", ex);
            }
            return result;
        }




        private List<PointF> ReadScaledTaxelPointListFromCoordinates(
            ref float[] taxelPointCoordinateArray,
            int yDim)
        {
            if (!GenericContourAndTaxelSensorPropertySupported) { return null; }
            else if (taxelPointCoordinateArray is null) { return null; }
            else if (taxelPointCoordinateArray.Length.Equals(0)) { return null; }

            var pointList = new List<PointF>();
            // The contour's midpoint, compared against raw coordinates.
            float xRightCellVal = m_MinTaxel_X + m_Taxel_Width / 2.0f;
            float yFrontCellVal = m_MinTaxel_Y + m_Taxel_Height / 2.0f;
            try
            {
                // The X span in pixels keeps the contour's aspect ratio against yDim; e.g. yDim
                // 600, width 60 and height 120 give xFactor 300. The cast truncates, so the result
                // can fall up to one pixel short of the exact ratio.
                var xFactor = (int)(yDim * m_Taxel_Width / m_Taxel_Height);
                for (int i = 0; i < taxelPointCoordinateArray.Length; i += 2)
                {
                    // Process each coordinate pair in the array
                    float xRaw = taxelPointCoordinateArray[i];
                    float yRaw = taxelPointCoordinateArray[i + 1];

                    // Maps each raw coordinate into 0..xFactor and 0..yDim; with the numbers
                    // above, xRaw 40 and min X 10 give 300 * 30 / 60 = 150.
                    var xAdvanced = (float)xFactor * (xRaw - m_MinTaxel_X) / m_Taxel_Width;
                    var yAdvanced = (float)yDim    * (yRaw - m_MinTaxel_Y) / m_Taxel_Height;

                    // Only the vertical flip is applied, against YDim, regardless of the sensor's
                    // MirrorHorizontal and MirrorVertical settings; with yDim 600 a scaled Y of 0
                    // becomes 599.
                    PointF point = Transform(false, true, new PointF(xAdvanced, yAdvanced));
                    pointList.Add(new PointF(point.X, point.Y));

                    // Each match overwrites the index, so the value kept is the last taxel, in
                    // input order, whose raw X lies below the threshold; if none does, the
                    // previous value stays.
                    if(xRaw < xRightCellVal)
                    {
                        m_RightCellsStartIndex = pointList.Count - 1;
                    }

                    // Same rule as above for Y: the last taxel in input order below the Y
                    // threshold wins.
                    if (yRaw < yFrontCellVal)
                    {
                        m_FrontCellsStartIndex = pointList.Count - 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"{nameof(ReadScaledTaxelPointListFromCoordinates)}(...) failed!", ex);
            }
            return pointList;
        }

        private List<PointF> ReadScaledContourPointListFromCoordinates(
            ref float[] contourPointCoordinateArray,
            int yDim)
        {
            if (!GenericContourAndTaxelSensorPropertySupported) { return null; }
            else if (contourPointCoordinateArray is null) { return null; }
            else if (contourPointCoordinateArray.Length.Equals(0)) { return null; }

            var pointList = new List<PointF>();
            try
            {
                // Contour points use the same scaling as taxels, so both line up in the drawing as
                // long as both use the same yDim and bounds.
                var xFactor = (int)(yDim * m_Taxel_Width / m_Taxel_Height);
                for (int i = 0; i < contourPointCoordinateArray.Length; i += 2)
                {
                    // Process each coordinate pair in the array
                    float xRaw = contourPointCoordinateArray[i];
                    float yRaw = contourPointCoordinateArray[i + 1];
            
                    var xAdvanced = (float)xFactor * (xRaw - m_MinTaxel_X) / m_Taxel_Width;
                    var yAdvanced = (float)yDim    * (yRaw - m_MinTaxel_Y) / m_Taxel_Height;

                    PointF point = Transform(false, true, new PointF(xAdvanced, yAdvanced));
                    pointList.Add(new PointF(point.X, point.Y));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"{nameof(ReadScaledContourPointListFromCoordinates)}(...) failed!", ex);
            }
            return pointList;
        }

        private List<PointF> ReadRealTaxelPointListFromCoordinates(
            ref float[] taxelPointCoordinateArray)
        {
            if (!GenericContourAndTaxelSensorPropertySupported) { return null; }
            else if (taxelPointCoordinateArray is null) { return null; }
            else if (taxelPointCoordinateArray.Length.Equals(0)) { return null; }

            var pointList = new List<PointF>();
            try
            {
                for (int i = 0; i < taxelPointCoordinateArray.Length; i += 2)
                {
                    // Process each coordinate pair in the array
                    float xRaw = taxelPointCoordinateArray[i];
                    float yRaw = taxelPointCoordinateArray[i + 1];

                    // The same vertical flip as the unscaled contour points below, so the taxels
                    // stay inside their contour.
                    PointF point = Transform(false, true, new PointF(xRaw, yRaw), new SizeF(m_Taxel_Width, m_Taxel_Height));

                    pointList.Add(new PointF(point.X, point.Y));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"{nameof(ReadRealTaxelPointListFromCoordinates)}(...) failed!", ex);
            }
            return pointList;
        }

        private List<PointF> ReadRealContourPointListFromCoordinates(
            ref float[] contourPointCoordinateArray)
        {
            if (!GenericContourAndTaxelSensorPropertySupported) { return null; }
            else if (contourPointCoordinateArray is null) { return null; }
            else if (contourPointCoordinateArray.Length.Equals(0)) { return null; }

            var pointList = new List<PointF>();
            try
            {
                for (int i = 0; i < contourPointCoordinateArray.Length; i += 2)
                {
                    // Process each coordinate pair in the array
                    float xRaw = contourPointCoordinateArray[i];
                    float yRaw = contourPointCoordinateArray[i + 1];

                    // Always a vertical flip only, independent of MirrorHorizontal and
                    // MirrorVertical.
                    PointF point = Transform(false, true, new PointF(xRaw, yRaw), new SizeF(m_Taxel_Width, m_Taxel_Height));

                    pointList.Add(new PointF(point.X, point.Y));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"{nameof(ReadRealContourPointListFromCoordinates)}(...) failed!", ex);
            }
            return pointList;
        }

        /// <summary>
        /// Mirrors X and Y points.
        /// </summary>
        private PointF Transform(bool mirrorHorizontal, bool mirrorVertical, PointF originalPoint, SizeF taxelSize)
        {
            PointF newPoints = new PointF(originalPoint.X, originalPoint.Y);
            if (mirrorHorizontal)
            {
                // Mirrors about the extent rather than about the min/max bounds, so for
                // coordinates that don't start at 0 the result is shifted; e.g. width 60 turns X
                // 10 into 49.
                newPoints.X = taxelSize.Width - 1 - originalPoint.X;
            }
            if (mirrorVertical)
            {
                newPoints.Y = taxelSize.Height - 1 - originalPoint.Y;
            }

            return newPoints;
        }

        /// <summary>
        /// Mirrors X and Y points.
        /// </summary>
        private PointF Transform(bool mirrorHorizontal, bool mirrorVertical, PointF originalPoint)
        {
            PointF newPoints = new PointF(originalPoint.X, originalPoint.Y);
            if (mirrorHorizontal)
            {
                // Pixel mirror: with XDim 300, X 0 becomes 299, keeping results inside 0..XDim-1
                // for inputs in that range.
                newPoints.X = XDim - 1 - originalPoint.X;
            }
            if (mirrorVertical)
            {
                newPoints.Y = YDim - 1 - originalPoint.Y;
            }

            return newPoints;
        }

        #endregion Methods

































        #region IGenericRenderParameters
        public string SensorTypeString
        {
            get
            {
                return $"T{SensorTypeId}";
            }
        }

        public string SensorSubTypeString
        {
            get
            {
                return $"ST{SensorSubTypeId}";
            }
        }

        public string SensorVariantString
        {
            get
            {
                return $"VK{SensorVariantId}";
            }
        }

        public string SensorHWString
        {
            get
            {
                return $"HW{SensorHWVersion}";
            }
        }

        public virtual ushort SensorTypeId
        {
            get
            {
                return m_SensorTypeId;
            }
        }

        public virtual ushort SensorSubTypeId
        {
            get
            {
                return m_SensorSubTypeId;
            }
        }

        public virtual ushort SensorVariantId
        {
            get
            {
                return m_SensorVariantId;
            }
        }

        public string SensorHWVersion
        {
            get
            {
                return m_SensorHWVersion;
            }
        }

        public string RenderParamKey
        {
            get
            {
                // The key the device set registers this sensor's variant under.
                return MatrixDeviceSetInfo.RenderParamKey(SensorTypeId, SensorSubTypeId, SensorVariantId, SensorHWVersion ?? "Unknown");
            }
        }

        public virtual int RightCellsStartIndex
        {
            get
            {
                return m_RightCellsStartIndex;
            }
        }

        public virtual int FrontCellsStartIndex
        {
            get
            {
                return m_FrontCellsStartIndex;
            }
        }

        public RenderParameter_FromGenericSensor AsRenderParameter()
        {
            return new RenderParameter_FromGenericSensor(this);
        }

        #endregion IGenericRenderParameters
    }
}


namespace FtdiCommunication.MatrixSensor.Pressure
{
    public class RenderParameter_FromGenericSensor : MatrixSensorRenderParametersBase
    {
        public RenderParameter_FromGenericSensor() : base()
        {            
        }

        protected override void Initialize()
        {
            //not used
        }

        public RenderParameter_FromGenericSensor(GenericMatrixSensorRenderParametersBase genericSensor)
        {
            // Width and height of the visualization render size become x and y.
            x = genericSensor.VisualizationRenderSize.Width;
            y = genericSensor.VisualizationRenderSize.Height;
            n = genericSensor.SensorCellCount;
            // A generic sensor has no virtual cells, so m equals n; q is zero because a generic
            // sensor description supplies no quadrangles.
            m = n;
            q = 0;
            SensorTypeString = genericSensor.SensorTypeString;
            SensorSubTypeString = genericSensor.SensorSubTypeString;
            SensorVariantString = genericSensor.SensorVariantString;
            MirrorHorizontal = genericSensor.MirrorHorizontal;
            MirrorVertical = genericSensor.MirrorVertical;
        }

        /// <summary>
        /// The copy constructor also copies MirrorHorizontal and MirrorVertical, so a copy keeps
        /// the mirroring of the original.
        /// </summary>
        public RenderParameter_FromGenericSensor(RenderParameter_FromGenericSensor other)
        {
            x = other.x;
            y = other.y;
            n = other.n;
            m = other.m;
            q = other.q;
            SensorTypeString = other.SensorTypeString;
            SensorSubTypeString = other.SensorSubTypeString;
            SensorVariantString = other.SensorVariantString;
            MirrorHorizontal = other.MirrorHorizontal;
            MirrorVertical = other.MirrorVertical;
        }

		public override object Clone()
		{
            // A Clone goes through the copy constructor, so it carries the same mirroring settings
            // as a copy.
            RenderParameter_FromGenericSensor clone = new RenderParameter_FromGenericSensor(this);
            return clone;
        }

		/// <summary>
		/// Empty prefix, suffix and extension mean this sensor takes part in no preset file naming.
		/// </summary>
		public override string FilePrefix { get { return ""; } }
		public override string FileSuffix { get { return ""; } }
		public override string FileExtension { get { return ""; } }
		public override bool MirrorHorizontal { get; set; } = false;
		public override bool MirrorVertical { get; set; } = false;

        public override string SensorTypeString { get; set; } = null;
        public override string SensorSubTypeString { get; set; } = null;
        public override string SensorVariantString { get; set; } = null;

        /// <summary>
        /// Contour and cell positions come from the generic sensor properties, so both file paths
        /// stay null.
        /// </summary>
        public override string ContourFile { get { return null; } }
        public override string TaxelPositionsFile { get { return null; } }

        //from MatrixSensorRenderParametersBase (currently not either supported for _FromGenericSensor)
        public override bool PreCalculationFilesSupported { get { return false; } }
        public override bool ContourAndTaxelFileSupported { get { return false; } }
        public override bool GenericContourAndTaxelSensorPropertySupported { get { return true; } }


    }
}

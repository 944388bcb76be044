/*
 * Base for sensor render parameters that derives grid sizes and precalculation file names from a
 * file suffix supplied by the derived type. The constructor calls Initialize, which parses the x,
 * y, n, m and q values out of FileSuffix through FindValueInSuffix; the count and size properties
 * then return those fields. File-name properties join FilePrefix, a fixed kind word, FileSuffix
 * and FileExtension, and two flags report whether those names or the contour and taxel files are
 * set.
 */
using System.Windows;
using System.Text.RegularExpressions;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    public abstract class MatrixSensorRenderParametersBase : System.ICloneable, IRenderParameters, IRenderParametersExt, IRenderParametersExt2, IContourAndTaxelSupport
    {        
        protected int x; //render size
        protected int y; //render size
        protected int n; //sensor cells
        protected int m; //sensor + virtual cells
        protected int q; //quadrangle count

        public abstract object Clone();

        public abstract bool MirrorHorizontal { get; set; }
        public abstract bool MirrorVertical { get; set; }

        public abstract string FilePrefix { get; }
        public abstract string FileSuffix { get; }
        public abstract string FileExtension { get; }

        public abstract string SensorTypeString { get; set; }
        public abstract string SensorSubTypeString { get; set; }
        public abstract string SensorVariantString { get; set; }
        public abstract string ContourFile { get; }
        public abstract string TaxelPositionsFile { get; }
        /// <summary>
        /// Finds the first occurrence of marker, takes the text up to the next splitter (or to the
        /// end) and parses the first run of digits in it. Example: suffix "_x640_y480" with marker
        /// "y" gives start 7, no further "_", length 3, slice "480", result 480. A missing marker,
        /// an empty slice, a slice with no digits or a number too large for int all throw, wrapped
        /// in an outer exception whose InnerException holds the cause.
        /// </summary>
        protected int FindValueInSuffix(string searchString, string marker, string splitter = "_")
        {
            int retVal = -1;

            try
            {
                int FindValImgX = searchString.IndexOf(marker);
                if (FindValImgX == -1)
                    throw new System.Exception(string.Format("Error parsing render parameter filenames! Can't found: '{0}' value in {1}", marker, searchString));

                int FindValImgXStart = FindValImgX + marker.Length;
                int FindValImgXEnd = searchString.IndexOf(splitter, FindValImgXStart);
                int FindValImgXLength = searchString.Length - FindValImgXStart;
                if (FindValImgXEnd != -1)
                    FindValImgXLength = FindValImgXEnd - FindValImgXStart;
                // Zero length occurs when the marker is the last character or is directly followed
                // by the splitter.
                if (FindValImgXLength <= 0)
                    throw new System.Exception(string.Format("Error parsing render parameter filenames! Can't found: '{0}' value in {1}", marker, searchString));

                string ValStr = searchString.Substring(FindValImgXStart, FindValImgXLength);
                // Only digits are kept, so a slice like "640px" parses as 640 and the result is
                // never negative.
                string ValStrNoChars = Regex.Match(ValStr, @"\d+").Value;
                retVal = int.Parse(ValStrNoChars);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Error parsing render parameter filenames!", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Two render parameter sets count as equal when their taxel-position and contour files
        /// match, ignoring case. Any argument that is not a MatrixSensorRenderParametersBase is
        /// unequal; a missing file name is equal only to another missing one.
        /// </summary>
        public bool RenderParametersAreEqual(object otherRenderParameters)
        {
            return otherRenderParameters is MatrixSensorRenderParametersBase other &&
                    TaxelPositionsFile?.ToLower() == other.TaxelPositionsFile?.ToLower() &&
                    ContourFile?.ToLower() == other.ContourFile?.ToLower();
        }
        /// <summary>
        /// Initialize runs from the base constructor, before any derived constructor body, so a
        /// derived FileSuffix must already return a value containing every marker, or construction
        /// throws.
        /// </summary>
        public MatrixSensorRenderParametersBase()
        {
            x = 0;
            y = 0;
            n = 0;
            m = 0;
            q = 0;

            Initialize();
        }

        /// <summary>
        /// Overridable; the base version parses all five values from FileSuffix and throws on the
        /// first one that is missing.
        /// </summary>
        protected virtual void Initialize()
        {
            x = FindValueInSuffix(FileSuffix, "x", "_");
            y = FindValueInSuffix(FileSuffix, "y", "_");
            n = FindValueInSuffix(FileSuffix, "n", "_");
            m = FindValueInSuffix(FileSuffix, "m", "_");
            q = FindValueInSuffix(FileSuffix, "q", "_");
        }

        /// <summary>
        /// Example: prefix "p_", suffix "_x640_y480" and extension ".bin" give
        /// "p_xy_x640_y480.bin"; the other file-name properties differ only in the middle word.
        /// </summary>
        public virtual string EqualizedGridFile
        {
            get { return FilePrefix + "xy" + FileSuffix + FileExtension; }
        }

        public virtual string QuadrangleFile
        {
            get { return FilePrefix + "quadrangle" + FileSuffix + FileExtension; }
        }

        public virtual string PixelCoordinatesFile
        {
            get { return FilePrefix + "pixel_coordinate" + FileSuffix + FileExtension; }
        }

        public virtual string VirtualSensorsFile
        {
            get { return FilePrefix + "sensor_interpolation" + FileSuffix + FileExtension; }
        }

        public virtual string SensorCoordinatesFile
        {
            get { return FilePrefix + "sensor_coordinates" + FileSuffix + FileExtension; }
        }

        public virtual int QuadrangleCount
        {
            get { return q; }
        }

        public virtual uint SensorCellCount
        {
            get { return (uint)n; }
        }

        /// <summary>
        /// Total cells minus the real cells. Example: m=200 and n=100 give 100.
        /// </summary>
        public virtual uint VirtualSensorCellCount
        {
            get { return (uint)m - (uint)n; }
        }

        public virtual Size VisualizationRenderSize
        {
            get { return new Size(x, y); }
        }

        /// <summary>
        /// True only when prefix, suffix and extension are all non-null and non-empty.
        /// </summary>
        public virtual bool PreCalculationFilesSupported
        {
            get {
                return FilePrefix != null && FilePrefix != "" && FileSuffix != null && FileSuffix != "" && FileExtension != null && FileExtension != "";
            }
        }

        /// <summary>
        /// True only when the contour file name and the taxel positions file name are both non-null
        /// and non-empty.
        /// </summary>
        public virtual bool ContourAndTaxelFileSupported
        {
            get
            {
                return ContourFile != null && ContourFile != "" && TaxelPositionsFile != null && TaxelPositionsFile != "";
            }
        }

        /// <summary>
        /// Always false in this base; derived types may override it.
        /// </summary>
        public virtual bool GenericContourAndTaxelSensorPropertySupported
        {
            get { return false; }
        }
    }
}

/*
 * Holds the icons, tooltips, not-compatible message and icon label styling for a sensor, plus its
 * render parameters. Render parameters come from two sources, an assigned
 * MatrixSensorRenderParametersBase and an optional GenericRenderParameter, and the RenderParameter
 * getter prefers the generic one. The parameterless constructor starts from DefaultSensorParameter
 * values with no render parameters, and the copy constructor duplicates render parameters, icons
 * and label settings.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    public class SensorParameterBase
    {

        /// <summary>
        /// Both render parameter sources start null, so RenderParameter returns null until one is
        /// assigned.
        /// </summary>
        public SensorParameterBase()
        {
            m_RenderParameter = null;
            IconLabelText = DefaultSensorParameter.IconLabelText;
            IconLabelFontSize = DefaultSensorParameter.IconLabelFontSize;
            IconLabelColor = DefaultSensorParameter.IconLabelColor;
            IconLabelOffsetY = DefaultSensorParameter.IconLabelOffsetY;
            IconLabelOffsetX = DefaultSensorParameter.IconLabelOffsetX;
            Icon = DefaultSensorParameter.Icon;
            IconUnknown = DefaultSensorParameter.IconUnknown;
            IconCompatible = DefaultSensorParameter.IconCompatible;
            Tooltip = DefaultSensorParameter.Tooltip;
            TooltipUnknown = DefaultSensorParameter.TooltipUnknown;
            TooltipCompatible = DefaultSensorParameter.TooltipCompatible;
            MessageUnknown = DefaultSensorParameter.MessageUnknown;
        }

        public SensorParameterBase(SensorParameterBase other)
        {
            // Render parameters and GenericRenderParameter are copied through their own Clone and
            // copy constructor.
            m_RenderParameter = (MatrixSensorRenderParametersBase)other.m_RenderParameter?.Clone();
            GenericRenderParameter = other.GenericRenderParameter == null ? null : new GenericMatrixSensorRenderParametersBase(other.GenericRenderParameter);
            IconLabelText = other.IconLabelText;
            IconLabelFontSize = other.IconLabelFontSize;
            // Rebuilds the label color from its alpha, red, green and blue bytes.
            IconLabelColor = System.Windows.Media.Color.FromArgb(other.IconLabelColor.A, other.IconLabelColor.R, other.IconLabelColor.G, other.IconLabelColor.B);
            IconLabelOffsetY = other.IconLabelOffsetY;
            IconLabelOffsetX = other.IconLabelOffsetX;
            // Icons are cloned rather than shared; a null icon in other throws
            // NullReferenceException here.
            Icon = other.Icon.Clone();
            IconUnknown = other.IconUnknown.Clone();
            IconCompatible = other.IconCompatible.Clone();
            Tooltip = other.Tooltip;
            TooltipUnknown = other.TooltipUnknown;
            TooltipCompatible = other.TooltipCompatible;
            MessageUnknown = other.MessageUnknown;
        }


        public virtual string IconLabelText { get; set; }
        public virtual double IconLabelFontSize { get; set; }
        public virtual Color IconLabelColor { get; set; }
        public virtual double IconLabelOffsetY { get; set; }
        public virtual double IconLabelOffsetX { get; set; }
        public virtual BitmapSource Icon { get; set; }
        public virtual BitmapSource IconUnknown { get; set; }
        public virtual BitmapSource IconCompatible { get; set; }

        public virtual string Tooltip { get; set; }
        public virtual string TooltipUnknown { get; set; }
        public virtual string TooltipCompatible { get; set; }
        public virtual string MessageUnknown { get; set; }
        /// <summary>
        /// While GenericRenderParameter is set, the getter returns its AsRenderParameter result and
        /// ignores m_RenderParameter. The setter only writes m_RenderParameter, so an assigned
        /// value is returned only while GenericRenderParameter is null.
        /// </summary>
        public virtual MatrixSensorRenderParametersBase RenderParameter
        {
            get
            {
                if (GenericRenderParameter == null)
                {
                    return m_RenderParameter;
                }
                else
                {
                    return GenericRenderParameter.AsRenderParameter();
                }
            }
            set
            {
                m_RenderParameter = value;
            }
        }
        public virtual GenericMatrixSensorRenderParametersBase GenericRenderParameter { get; set; }

        /// <summary>
        /// Holds the render parameters assigned through the RenderParameter setter; null after the
        /// parameterless constructor.
        /// </summary>
        MatrixSensorRenderParametersBase m_RenderParameter = null;
    }
}

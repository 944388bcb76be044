/*
 * Holds four bitmaps and four strings for a client device: icons for the plain, unknown,
 * compatible and compatible-with-sensor states, plus tooltips and a not-compatible message. The
 * parameterless constructor fills every property from DefaultClientParameter, and the copy
 * constructor makes an independent copy for MatrixSensorDeviceParametersBase.
 */
using System.Windows.Media.Imaging;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    public class ClientParameterBase
    {

        /// <summary>
        /// Each read of a DefaultClientParameter icon property calls
        /// ImageUtil.GetImageSourceFromResource again, so each new instance gets its own bitmap
        /// objects.
        /// </summary>
        public ClientParameterBase()
        {
            Icon = DefaultClientParameter.Icon;
            IconUnknown = DefaultClientParameter.IconUnknown;
            IconCompatible = DefaultClientParameter.IconCompatible;
            IconCompatibleWithSensor = DefaultClientParameter.IconCompatibleWithSensor;
            Tooltip = DefaultClientParameter.Tooltip;
            TooltipUnknown = DefaultClientParameter.TooltipUnknown;
            TooltipCompatible = DefaultClientParameter.TooltipCompatible;
            MessageUnknown = DefaultClientParameter.MessageUnknown;
        }

        /// <summary>
        /// Bitmaps are cloned, so the two instances do not share image objects; strings are
        /// immutable and are shared. Every icon of other must be non-null, or the Clone call throws
        /// NullReferenceException.
        /// </summary>
        public ClientParameterBase(ClientParameterBase other)
        {
            Icon = other.Icon.Clone();
            IconUnknown = other.IconUnknown.Clone();
            IconCompatible = other.IconCompatible.Clone();
            IconCompatibleWithSensor = other.IconCompatibleWithSensor.Clone();
            Tooltip = other.Tooltip;
            TooltipUnknown = other.TooltipUnknown;
            TooltipCompatible = other.TooltipCompatible;
            MessageUnknown = other.MessageUnknown;
        }


        public virtual BitmapSource Icon { get; set; }
        public virtual BitmapSource IconUnknown { get; set; }
        public virtual BitmapSource IconCompatible { get; set; }
        public virtual BitmapSource IconCompatibleWithSensor { get; set; }

        public virtual string Tooltip { get; set; }
        public virtual string TooltipUnknown { get; set; }
        public virtual string TooltipCompatible { get; set; }
        public virtual string MessageUnknown { get; set; }
    }
}

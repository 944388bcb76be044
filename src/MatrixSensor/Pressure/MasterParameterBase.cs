/*
 * Holds the icons, tooltips and not-compatible message for a master device in three states: plain,
 * unknown and compatible. The parameterless constructor takes every value from
 * DefaultMasterParameter, and the copy constructor makes an independent copy for
 * MatrixSensorDeviceParametersBase.
 */
using System.Windows.Media.Imaging;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    public class MasterParameterBase
    {

        public MasterParameterBase()
        {
            Icon = DefaultMasterParameter.Icon;
            IconUnknown = DefaultMasterParameter.IconUnknown;
            IconCompatible = DefaultMasterParameter.IconCompatible;
            Tooltip = DefaultMasterParameter.Tooltip;
            TooltipUnknown = DefaultMasterParameter.TooltipUnknown;
            TooltipCompatible = DefaultMasterParameter.TooltipCompatible;
            MessageUnknown = DefaultMasterParameter.MessageUnknown;
        }

        /// <summary>
        /// Bitmaps are cloned so the two instances do not share image objects; strings are shared
        /// because they are immutable. A null icon in other makes Clone throw
        /// NullReferenceException.
        /// </summary>
        public MasterParameterBase(MasterParameterBase other)
        {
            Icon = other.Icon.Clone();
            IconUnknown = other.IconUnknown.Clone();
            IconCompatible = other.IconCompatible.Clone();
            Tooltip = other.Tooltip;
            TooltipUnknown = other.TooltipUnknown;
            TooltipCompatible = other.TooltipCompatible;
            MessageUnknown = other.MessageUnknown;
        }


        public virtual BitmapSource Icon { get; set; }
        public virtual BitmapSource IconUnknown { get; set; }
        public virtual BitmapSource IconCompatible { get; set; }

        public virtual string Tooltip { get; set; }
        public virtual string TooltipUnknown { get; set; }
        public virtual string TooltipCompatible { get; set; }
        public virtual string MessageUnknown { get; set; }
    }
}

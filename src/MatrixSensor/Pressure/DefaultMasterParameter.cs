/*
 * Supplies the default master-device tooltips, not-compatible message and three icons from
 * Resources, which the MasterParameterBase parameterless constructor reads. As with the client
 * defaults, each property read repeats the resource lookup, and there is no compatible-with-sensor
 * icon.
 */
using System.Windows.Media.Imaging;
using Helpers;
using FtdiCommunication.Properties;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    public static class DefaultMasterParameter
    {
        public static string Tooltip => Resources.ConnectionScreenMasterTooltip_NotFound_Text;
        public static string TooltipUnknown => Resources.ConnectionScreenMasterTooltip_UnknownFound_Text;
        public static string TooltipCompatible => Resources.ConnectionScreenMasterTooltip_Found_Text;
        public static string MessageUnknown => Resources.ConnectionScreenMsg_MasterNotCompatible;
        public static BitmapSource Icon => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.MasterPng);
        public static BitmapSource IconUnknown => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.MasterUnknownPng);
        public static BitmapSource IconCompatible => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.MasterCompatiblePng);
    }
}

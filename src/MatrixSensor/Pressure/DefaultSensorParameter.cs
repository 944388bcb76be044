/*
 * Supplies the sensor defaults that SensorParameterBase copies in its parameterless constructor:
 * tooltips, the not-compatible message, three icons and the icon label settings. The label starts
 * with empty text, font size 8, white color and zero X and Y offsets. Icons are rebuilt through
 * ImageUtil on every read, and the BitmapSource cast throws if another image type comes back.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Helpers;
using FtdiCommunication.Properties;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    public static class DefaultSensorParameter
    {
        public static string Tooltip => Resources.ConnectionScreenSensorTooltip_NotFound_Text;
        public static string TooltipUnknown => Resources.ConnectionScreenSensorTooltip_UnknownFound_Text;
        public static string TooltipCompatible => Resources.ConnectionScreenSensorTooltip_Found_Text;
        public static string MessageUnknown => Resources.ConnectionScreenMsg_SensorNotCompatible;
        public static string IconLabelText => "";
        public static double IconLabelFontSize => 8d;
        public static Color IconLabelColor => Colors.White;
        public static double IconLabelOffsetY => 0d;
        public static double IconLabelOffsetX => 0d;
        public static BitmapSource Icon => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.SensorPng);
        public static BitmapSource IconUnknown => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.SensorUnknownPng);
        public static BitmapSource IconCompatible => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.SensorCompatiblePng);
    }
}

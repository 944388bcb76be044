/*
 * Supplies the default tooltip texts, not-compatible message and four icons for a client device,
 * read from the project's Resources. Every property is expression-bodied, so each access repeats
 * the resource lookup and, for icons, builds a new image through ImageUtil. The cast to
 * BitmapSource throws InvalidCastException if ImageUtil returns another ImageSource type.
 */
using System.Windows.Media.Imaging;
using Helpers;
using FtdiCommunication.Properties;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    public static class DefaultClientParameter
    {
        public static string Tooltip => Resources.ConnectionScreenClientTooltip_NotFound_Text;
        public static string TooltipUnknown => Resources.ConnectionScreenClientTooltip_UnknownFound_Text;
        public static string TooltipCompatible => Resources.ConnectionScreenClientTooltip_Found_Text_Wifi;
        public static string MessageUnknown => Resources.ConnectionScreenMsg_ClientNotCompatible;
        public static BitmapSource Icon => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.ClientPng);
        public static BitmapSource IconUnknown => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.ClientUnknownPng);
        public static BitmapSource IconCompatible => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.ClientCompatiblePng);
        public static BitmapSource IconCompatibleWithSensor => (BitmapSource)ImageUtil.GetImageSourceFromResource(Resources.ClientCompatibleWithSensorPng);
    }
}

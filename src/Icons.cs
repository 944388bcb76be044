using System.Windows.Media;

namespace FtdiCommunication
{
    /// <summary>
    /// Colours for the messages shown on the connection screen.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Colour of a failed or cancelled connection message.
        /// </summary>
        public static Brush GetRedBrush()
        {
            return Brushes.Red;
        }
    }
}

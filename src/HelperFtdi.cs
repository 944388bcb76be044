using System.Linq;
using System.Text;

namespace FtdiCommunication
{
    /// <summary> Conversions for values written to the FTDI-connected devices. </summary>
    public static class HelperFtdi
    {
        /// <summary>
        /// Turns a callsign text into its ASCII buffer; false (and a null buffer) for a null or empty
        /// text or one with characters outside ASCII.
        /// </summary>
        public static bool GetCallSign(string callSign, out byte[] callSignBuffer)
        {
            callSignBuffer = null;
            if (string.IsNullOrEmpty(callSign) || callSign.Any(c => c > 127))
                return false;
            callSignBuffer = Encoding.ASCII.GetBytes(callSign);
            return true;
        }
    }
}

// Stand-in for the maker's VisuPressBaseComponentsNS library (pairing screen state and debug
// output): only what FtdiCommunication calls.
using System;

namespace VisuPressBaseComponentsNS
{
    public static class DevicePairingsScreenCtrl
    {
        public static bool IsDevicePairingButtonStopped { get; set; }
        public static bool IsUsePairedDeviceEnabled { get; set; }
    }

    public static class Logging
    {
        public static void OutputDebug(string message) => global::VisuPress.Logging.Logger.LogDebug(message);
        public static void OutputError(string message, Exception ex) => global::VisuPress.Logging.Logger.LogException(message, ex);
    }
}

// Stand-in for the maker's VisuPressBaseComponentsNS library (the host's main window, message box,
// pairing screen state, debug output and device command codes): only what FtdiCommunication calls.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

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

    public enum MessageType { OK }

    public class VisuPressMsgBox
    {
        public Task Show(string caption, string message, MessageType type)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK);
            return Task.CompletedTask;
        }
    }

    // The host's main window: its UI dispatcher, and the window itself once the host sets it.
    public class MainWindow
    {
        public static Dispatcher CurrentUiDisp => Application.Current?.Dispatcher;
        public static MainWindow CurrentWindow { get; set; }
        public VisuPressMsgBox VisuPressMsgBox { get; } = new VisuPressMsgBox();
    }

    public static class TranslationOf
    {
        public static class Devices
        {
            public static class Received
            {
                public static class Instrument
                {
                    public static class Command
                    {
                        public const byte CLEAR = 0x00;
                        public const byte SET = 0x01;
                    }
                }
            }
        }
    }
}

// Stand-in for the maker's DorroRix libraries (DorroRix, DorroRix.CoreTypes, DorroRix.DataTransfer,
// DorroRix.Logging): the same things as the VisuPress ones, so every member forwards to those.
using System;
using System.Threading.Tasks;
using V = VisuPress;

namespace DorroRix
{
    public delegate Task PercentProgressCallback(int percent);
}

namespace DorroRix.CoreTypes
{
    public static class BaseConstants
    {
        public static bool UseCRC32ForTransactions => V.CoreTypes.BaseConstants.UseCRC32ForTransactions;
        public const ushort PROP_DEVICE_FWVERSION_COMMMODULE = V.CoreTypes.BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE;
        public const ushort PROP_DEVICE_FWVERSION_MICROPROC = V.CoreTypes.BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC;
        public const ushort PROP_DEVICE_HWVERSION = V.CoreTypes.BaseConstants.PROP_DEVICE_HWVERSION;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C0 = V.CoreTypes.BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C0;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C1 = V.CoreTypes.BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C1;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C2 = V.CoreTypes.BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C2;
        public const ushort PROP_SENSOR_HWVERSION = V.CoreTypes.BaseConstants.PROP_SENSOR_HWVERSION;
        public const ushort PROP_SENSOR_NUMOFCELLS = V.CoreTypes.BaseConstants.PROP_SENSOR_NUMOFCELLS;
    }
}

namespace DorroRix.DataTransfer
{
    public static class TransferData
    {
        public static T ConvertBytesTo<T>(byte[] bytesInput, int startAtByteIndex, bool bEndianBig) =>
            V.DataTransfer.TransferData.ConvertBytesTo<T>(bytesInput, startAtByteIndex, bEndianBig);
        public static byte[] ConvertToBytesFrom<T>(T valueInput, bool bEndianBig) =>
            V.DataTransfer.TransferData.ConvertToBytesFrom(valueInput, bEndianBig);
        public static byte[] StringToByteArray(string strInput, bool bEndianBig) =>
            V.DataTransfer.TransferData.StringToByteArray(strInput, bEndianBig);
        public static byte[] Utf8StringToByteArray(string strInput, bool bEndianBig = false) =>
            V.DataTransfer.TransferData.Utf8StringToByteArray(strInput, bEndianBig);
        public static string ByteArrayToString(byte[] bytesInput, bool nullTerminated, bool bEndianBig) =>
            V.DataTransfer.TransferData.ByteArrayToString(bytesInput, nullTerminated, bEndianBig);
        public static string ByteArrayToHexString(byte[] bytesInput, bool bEndianBig = false) =>
            V.DataTransfer.TransferData.ByteArrayToHexString(bytesInput, bEndianBig);
        public static byte[] HexStringToByteArray(string hex, bool bEndianBig = false) =>
            V.DataTransfer.TransferData.HexStringToByteArray(hex, bEndianBig);
        public static int SearchBytes(byte[] haystack, byte[] needle) =>
            V.DataTransfer.TransferData.SearchBytes(haystack, needle);
        public static byte[] GetUnixTimeStampBytes(DateTime timestamp, bool bEndianBig) =>
            V.DataTransfer.TransferData.GetUnixTimeStampBytes(timestamp, bEndianBig);
        public static DateTime? GetTimestampFromBytes(byte[] bytesInput, bool bEndianBig) =>
            V.DataTransfer.TransferData.GetTimestampFromBytes(bytesInput, bEndianBig);
    }
}

namespace DorroRix.Logging
{
    public static class Logger
    {
        public static void LogInfo(string message) => V.Logging.Logger.LogInfo(message);
        public static void LogWarn(string message) => V.Logging.Logger.LogWarn(message);
        public static void LogError(string message) => V.Logging.Logger.LogError(message);
        public static void LogException(string message, Exception ex) => V.Logging.Logger.LogException(message, ex);
        public static Task LogInfoAsync(string message) => V.Logging.Logger.LogInfoAsync(message);
        public static Task LogDebugAsync(string message) => V.Logging.Logger.LogDebugAsync(message);
        public static Task LogWarnAsync(string message) => V.Logging.Logger.LogWarnAsync(message);
        public static Task LogExceptionAsync(string message, Exception ex) => V.Logging.Logger.LogExceptionAsync(message, ex);
    }
}

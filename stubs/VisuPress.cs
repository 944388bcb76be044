// Stand-in for the maker's VisuPress core libraries (VisuPress, VisuPress.Logging,
// VisuPress.CoreTypes, VisuPress.DataTransfer): only the members FtdiCommunication calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using VisuPress.CoreTypes;
using VisuPress.Logging;

namespace VisuPress
{
    public delegate Task PercentProgressCallback(int percent);
}

namespace VisuPress.Logging
{
    // Writes every entry to System.Diagnostics.Trace (Debug output by default).
    public static class Logger
    {
        public static bool IsLoggedTrace { get; set; }

        public static void LogTrace(Func<string> message) { if (IsLoggedTrace) Write("TRACE", message()); }
        public static void LogDebug(string message) => Write("DEBUG", message);
        public static void LogInfo(string message) => Write("INFO", message);
        public static void LogInformation(string message) => LogInfo(message);
        public static void LogWarn(string message) => Write("WARN", message);
        public static void LogWarning(string message) => LogWarn(message);
        public static void LogError(string message) => Write("ERROR", message);
        public static void LogException(string message, Exception ex) => Write("ERROR", message + Environment.NewLine + ex);

        public static Task LogDebugAsync(string message) { LogDebug(message); return Task.CompletedTask; }
        public static Task LogInfoAsync(string message) { LogInfo(message); return Task.CompletedTask; }
        public static Task LogWarnAsync(string message) { LogWarn(message); return Task.CompletedTask; }
        public static Task LogHardwareAsync(string message) { Write("HARDWARE", message); return Task.CompletedTask; }
        public static Task<bool> LogErrorAsync(string message) { LogError(message); return Task.FromResult(true); }
        public static Task LogExceptionAsync(string message, Exception ex) { LogException(message, ex); return Task.CompletedTask; }

        private static void Write(string level, string message) =>
            Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}", level);
    }
}

namespace VisuPress.CoreTypes
{
    public static class BaseConstants
    {
        // Byte order of every value on the wire, and whether 4 CRC32 bytes follow each payload.
        public static readonly bool CommunicationIsBigEndian = false;
        public static readonly bool UseCRC32ForTransactions = true;

        public const int GENERAL_ADDRESS_UPDATE = 0xFFFF;
        public const string DATE_TIME_FORMAT_UTC = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
        public const string PROP_RECORD_START = "RecordStart";
        public const float TaraValuesOffset = 0f;

        // Property ids (keys of the Dictionary<ushort, byte[]> property maps): device ...
        public const ushort PROP_DEVICE_TYPE = 0x0001;
        public const ushort PROP_DEVICE_SUBTYPE = 0x0002;
        public const ushort PROP_DEVICE_PRODUCTVERSION = 0x0003;
        public const ushort PROP_DEVICE_HWVERSION = 0x0004;
        public const ushort PROP_DEVICE_SERIALNUMBER = 0x0005;
        public const ushort PROP_DEVICE_FWVERSION_MICROPROC = 0x0006;
        public const ushort PROP_DEVICE_FWVERSION_MICROPROC_BUILDHASH = 0x0007;
        public const ushort PROP_DEVICE_FWVERSION_MICROPROC_BUILDDESCRIPTION = 0x0008;
        public const ushort PROP_DEVICE_FWVERSION_COMMMODULE = 0x0009;
        public const ushort PROP_DEVICE_FWVERSION_COMMMODULE_BUILDHASH = 0x000A;
        public const ushort PROP_DEVICE_FWVERSION_COMMMODULE_BUILDDESCRIPTION = 0x000B;
        public const ushort PROP_DEVICE_IMUSUPPORTEDVERSION = 0x000C;
        public const ushort PROP_DEVICE_DESIREDSCANFREQ = 0x0010;
        public const ushort PROP_DEVICE_USEDSCANFREQ = 0x0011;
        public const ushort PROP_DEVICE_AMPLIFIER_GAIN = 0x0012;
        public const ushort PROP_DEVICE_AMPLIFIER_OFFSET = 0x0013;
        // ... and sensor.
        public const ushort PROP_SENSOR_TYPE = 0x0101;
        public const ushort PROP_SENSOR_SUBTYPE = 0x0102;
        public const ushort PROP_SENSOR_MODEL = 0x0103;
        public const ushort PROP_SENSOR_HWVERSION = 0x0104;
        public const ushort PROP_SENSOR_SERIALNUMBER = 0x0105;
        public const ushort PROP_SENSOR_NUMOFCELLS = 0x0106;
        public const ushort PROP_SENSOR_SPFVERSION = 0x0107;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C0 = 0x0110;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C1 = 0x0111;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C2 = 0x0112;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C3 = 0x0113;
        public const ushort PROP_SENSOR_CALIBRATIONDATA_C4 = 0x0114;
        public const ushort PROP_SENSOR_WIDTH_IN_MM = 0x0120;
        public const ushort PROP_SENSOR_HEIGHT_IN_MM = 0x0121;
        public const ushort PROP_SENSOR_SENSORSURFACEAREA = 0x0122;
        public const ushort PROP_SENSOR_ROTATIONANGLE = 0x0123;
        public const ushort PROP_SENSOR_MIRRORH = 0x0124;
        public const ushort PROP_SENSOR_MIRRORV = 0x0125;
        public const ushort PROP_SENSOR_CONTOURPOINTS = 0x0126;
        public const ushort PROP_SENSOR_CELLPOSITIONPOINTS = 0x0127;

        public static readonly ushort[] ARR_PROP_SENSOR_MANDATORY =
        {
            PROP_SENSOR_TYPE, PROP_SENSOR_SUBTYPE, PROP_SENSOR_MODEL, PROP_SENSOR_NUMOFCELLS, PROP_SENSOR_HWVERSION,
            PROP_SENSOR_CALIBRATIONDATA_C0, PROP_SENSOR_CALIBRATIONDATA_C1, PROP_SENSOR_CALIBRATIONDATA_C2,
            PROP_SENSOR_CALIBRATIONDATA_C3, PROP_SENSOR_CALIBRATIONDATA_C4,
        };

        public static readonly ushort[] ARR_PROP_SENSOR_OPTIONAL =
        {
            PROP_SENSOR_SERIALNUMBER, PROP_SENSOR_SPFVERSION, PROP_SENSOR_WIDTH_IN_MM, PROP_SENSOR_HEIGHT_IN_MM,
            PROP_SENSOR_SENSORSURFACEAREA, PROP_SENSOR_ROTATIONANGLE, PROP_SENSOR_MIRRORH, PROP_SENSOR_MIRRORV,
            PROP_SENSOR_CONTOURPOINTS, PROP_SENSOR_CELLPOSITIONPOINTS,
        };
    }

    public static class CloneHelper
    {
        // Deep copy by a JSON round trip of the object's runtime type (public properties).
        public static T DeepCloneObject<T>(object source)
        {
            if (source == null)
                return default;
            Type type = source.GetType();
            return (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(source, type), type);
        }
    }

    public enum LockState : byte { Unlocked = 0, Locked = 1 }

    // A device set configuration as stored on a client: its id, flags and named settings.
    [DataContract(Name = "DeviceSetConfigCore")]
    public class DeviceSetConfigCore
    {
        private const string Delimiter = ";";

        public DeviceSetConfigCore() { }

        // Reads the form written by GetAsStringDictionary(";").
        public DeviceSetConfigCore(string stringDictionary)
        {
            string[] parts = (stringDictionary ?? "").Split(Delimiter);
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                switch (parts[i])
                {
                    case nameof(DeviceSetCfgId): DeviceSetCfgId = parts[i + 1]; break;
                    case nameof(IsActive): IsActive = parts[i + 1] == "1"; break;
                    case nameof(LockState): LockState = (LockState)byte.Parse(parts[i + 1]); break;
                    default: Settings[parts[i]] = parts[i + 1]; break;
                }
            }
        }

        [DataMember] public string DeviceSetCfgId { get; set; }
        [DataMember] public bool IsActive { get; set; }
        [DataMember] public LockState LockState { get; set; }
        [DataMember] public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

        // The id as 16 ANSI bytes, zero padded; null without an id.
        [JsonIgnore]
        public byte[] Id_AnsiStringAsByteArray
        {
            get
            {
                if (DeviceSetCfgId == null)
                    return null;
                byte[] id = new byte[16];
                byte[] text = Encoding.ASCII.GetBytes(DeviceSetCfgId);
                Array.Copy(text, id, Math.Min(text.Length, id.Length));
                return id;
            }
        }

        // "key;value;key;value...", the string-dictionary form used on the wire.
        public string GetAsStringDictionary(string delimiter)
        {
            var pairs = new List<string>
            {
                nameof(DeviceSetCfgId), DeviceSetCfgId ?? "",
                nameof(IsActive), IsActive ? "1" : "0",
                nameof(LockState), ((byte)LockState).ToString(),
            };
            foreach (KeyValuePair<string, string> setting in Settings ?? new Dictionary<string, string>())
            {
                pairs.Add(setting.Key);
                pairs.Add(setting.Value);
            }
            return string.Join(delimiter, pairs);
        }

        // JSON of the core members only (declared type, so derived members stay out).
        public string GetDeviceSetAsJson() => JsonSerializer.Serialize(this, typeof(DeviceSetConfigCore));

        public void SetDeviceSetFromJson(string json)
        {
            DeviceSetConfigCore read = JsonSerializer.Deserialize<DeviceSetConfigCore>(json);
            DeviceSetCfgId = read.DeviceSetCfgId;
            IsActive = read.IsActive;
            LockState = read.LockState;
            Settings = read.Settings ?? new Dictionary<string, string>();
        }
    }
}

namespace VisuPress.DataTransfer
{
    public enum Endianess
    {
        LittleEndian = 0,
        BigEndian = 1,
        LITTLE_ENDIAN = LittleEndian,
        BIG_ENDIAN = BigEndian,
    }

    // Conversions between values and wire bytes. The bool argument (bEndianBig) or the Endianess
    // says whether numbers are big endian on the wire. Strings and hex strings keep array order:
    // strings as ASCII or UTF-8 bytes without terminator, hex as two upper-case digits per byte.
    public static class TransferData
    {
        private static bool IsBig(Endianess endianess) => endianess == Endianess.BigEndian;

        public static T ConvertBytesTo<T>(byte[] bytesInput, int startAtByteIndex, Endianess endianess) =>
            ConvertBytesTo<T>(bytesInput, startAtByteIndex, IsBig(endianess));

        public static T ConvertBytesTo<T>(byte[] bytesInput, int startAtByteIndex, bool bEndianBig)
        {
            TypeCode code = Type.GetTypeCode(typeof(T));
            if (code == TypeCode.String)
                return (T)(object)ByteArrayToString(bytesInput.Skip(startAtByteIndex).ToArray(), true, bEndianBig);

            byte[] b = new byte[SizeOf(code)];
            Array.Copy(bytesInput, startAtByteIndex, b, 0, b.Length);
            if (bEndianBig == BitConverter.IsLittleEndian)
                Array.Reverse(b);
            object value = code switch
            {
                TypeCode.Boolean => b[0] != 0,
                TypeCode.Byte => b[0],
                TypeCode.SByte => (sbyte)b[0],
                TypeCode.Int16 => BitConverter.ToInt16(b, 0),
                TypeCode.UInt16 => BitConverter.ToUInt16(b, 0),
                TypeCode.Int32 => BitConverter.ToInt32(b, 0),
                TypeCode.UInt32 => BitConverter.ToUInt32(b, 0),
                TypeCode.Int64 => BitConverter.ToInt64(b, 0),
                TypeCode.UInt64 => BitConverter.ToUInt64(b, 0),
                TypeCode.Single => BitConverter.ToSingle(b, 0),
                _ => BitConverter.ToDouble(b, 0),
            };
            return (T)value;
        }

        public static byte[] ConvertToBytesFrom<T>(T valueInput, Endianess endianess) =>
            ConvertToBytesFrom(valueInput, IsBig(endianess));

        public static byte[] ConvertToBytesFrom<T>(T valueInput, bool bEndianBig)
        {
            byte[] b = valueInput switch
            {
                string s => StringToByteArray(s, bEndianBig),
                bool v => new[] { (byte)(v ? 1 : 0) },
                byte v => new[] { v },
                sbyte v => new[] { (byte)v },
                short v => BitConverter.GetBytes(v),
                ushort v => BitConverter.GetBytes(v),
                int v => BitConverter.GetBytes(v),
                uint v => BitConverter.GetBytes(v),
                long v => BitConverter.GetBytes(v),
                ulong v => BitConverter.GetBytes(v),
                float v => BitConverter.GetBytes(v),
                double v => BitConverter.GetBytes(v),
                _ => throw new NotSupportedException($"ConvertToBytesFrom: type {typeof(T)} is not supported"),
            };
            if (!(valueInput is string) && bEndianBig == BitConverter.IsLittleEndian)
                Array.Reverse(b);
            return b;
        }

        private static int SizeOf(TypeCode code) => code switch
        {
            TypeCode.Boolean or TypeCode.Byte or TypeCode.SByte => 1,
            TypeCode.Int16 or TypeCode.UInt16 => 2,
            TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => 4,
            TypeCode.Int64 or TypeCode.UInt64 or TypeCode.Double => 8,
            _ => throw new NotSupportedException($"ConvertBytesTo: type code {code} is not supported"),
        };

        public static string ByteArrayToHexString(byte[] bytesInput, bool bEndianBig = false) =>
            bytesInput == null ? "" : Convert.ToHexString(bytesInput);

        // Accepts the digits with or without ' ', '-' or ':' between the bytes.
        public static byte[] HexStringToByteArray(string hex, bool bEndianBig = false)
        {
            if (string.IsNullOrEmpty(hex))
                return new byte[0];
            return Convert.FromHexString(hex.Replace(" ", "").Replace("-", "").Replace(":", ""));
        }

        public static string ByteArrayToString(byte[] bytesInput, bool nullTerminated, Endianess endianess) =>
            ByteArrayToString(bytesInput, nullTerminated, IsBig(endianess));

        public static string ByteArrayToString(byte[] bytesInput, bool nullTerminated, bool bEndianBig) =>
            Decode(Encoding.ASCII, bytesInput, nullTerminated);

        public static string ByteArrayToUtf8String(byte[] bytesInput, bool nullTerminated, bool bEndianBig) =>
            Decode(Encoding.UTF8, bytesInput, nullTerminated);

        private static string Decode(Encoding encoding, byte[] bytes, bool nullTerminated)
        {
            if (bytes == null)
                return null;
            int end = nullTerminated ? Array.IndexOf(bytes, (byte)0) : -1;
            return encoding.GetString(bytes, 0, end >= 0 ? end : bytes.Length);
        }

        public static byte[] StringToByteArray(string strInput, Endianess endianess) =>
            StringToByteArray(strInput, IsBig(endianess));

        public static byte[] StringToByteArray(string strInput, bool bEndianBig) =>
            Encoding.ASCII.GetBytes(strInput ?? "");

        public static byte[] Utf8StringToByteArray(string strInput, bool bEndianBig = false) =>
            Encoding.UTF8.GetBytes(strInput ?? "");

        public static bool GetBitFromByte(byte value, int bitIndex) => (value & (1 << bitIndex)) != 0;

        public static byte SetBitInByte(byte value, int bitIndex, bool bitValue) =>
            bitValue ? (byte)(value | (1 << bitIndex)) : (byte)(value & ~(1 << bitIndex));

        // Reads one property of a property map (T = string reads a null-terminated string).
        public static bool GetDeviceProperty<T>(Dictionary<ushort, byte[]> properties, ushort propertyId, out T value, bool logIfFailed = true)
        {
            value = default;
            if (properties == null || !properties.TryGetValue(propertyId, out byte[] bytes) || bytes == null || bytes.Length == 0)
            {
                if (logIfFailed)
                    Logger.LogWarn($"GetDeviceProperty(0x{propertyId:X4}): property not found");
                return false;
            }
            try
            {
                value = ConvertBytesTo<T>(bytes, 0, BaseConstants.CommunicationIsBigEndian);
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                if (logIfFailed)
                    Logger.LogException($"GetDeviceProperty(0x{propertyId:X4}): {bytes.Length} bytes do not hold a {typeof(T).Name}", ex);
                return false;
            }
        }

        // "key;value;key;value" as UTF-8 (up to the first 0 byte) into a dictionary.
        public static Dictionary<string, string> GetStringDictionaryFromBytes(byte[] bytesInput, bool bEndianBig)
        {
            var dictionary = new Dictionary<string, string>();
            string[] parts = (ByteArrayToUtf8String(bytesInput, true, bEndianBig) ?? "").Split(';');
            for (int i = 0; i < parts.Length; i += 2)
            {
                if (i + 1 == parts.Length && parts[i].Length == 0)
                    break; // empty input or trailing delimiter
                dictionary[parts[i]] = i + 1 < parts.Length ? parts[i + 1] : "";
            }
            return dictionary;
        }

        // Timestamps are 8 bytes: milliseconds since 1970-01-01 UTC (signed 64 bit).
        public static byte[] GetUnixTimeStampBytes(DateTime timestamp, bool bEndianBig) =>
            ConvertToBytesFrom(new DateTimeOffset(timestamp.ToUniversalTime()).ToUnixTimeMilliseconds(), bEndianBig);

        public static DateTime? GetTimestampFromBytes(byte[] bytesInput, bool bEndianBig)
        {
            if (bytesInput == null || bytesInput.Length < 8)
                return null;
            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(ConvertBytesTo<long>(bytesInput, 0, bEndianBig)).UtcDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        public static int SearchBytes(byte[] haystack, byte[] needle)
        {
            if (haystack == null || needle == null || needle.Length == 0)
                return -1;
            return haystack.AsSpan().IndexOf(needle);
        }
    }
}

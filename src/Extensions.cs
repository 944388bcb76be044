using System;
using System.ComponentModel;
using System.Reflection;

namespace FtdiCommunication.Extensions
{
    public static class EnumExtensions
    {
        /// <summary> The enum value's Description attribute, or its name when it has none. </summary>
        public static string Stringified(this Enum value)
        {
            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name);
            DescriptionAttribute description = field?.GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? name;
        }
    }
}

namespace FtdiCommunication.FirmwareStorageBinary
{
    public static class FirmwareSpecs
    {
        /// <summary> Retries of a command to the master. </summary>
        public const int RETRYCOUNT = 3;
    }
}

/*
 * Defines two serializable enums for the pressure matrix sensor: shoe sizes and a sole coefficient
 * matrix size. Each member carries a display label in its Description attribute and an EnumMember
 * mark so DataContractSerializer writes it by member name. Shoe size values follow a fixed numeric
 * pattern, which lets the integer value and the label be derived from each other by the examples
 * below.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

//This file contains all enums essential for Matrix Sensor function. 

//ENUMS FOR MEMBER Shoesize
namespace FtdiCommunication.MatrixSensor.Pressure
{
    /// <summary>
    /// Plain sizes use their own number as the value, so Size33 is 33 and Size55 is 55. The values
    /// are sparse rather than contiguous, so an arbitrary int cast to ShoeSize may match no member,
    /// for example 56 or 236. DataContractSerializer rejects enum values that lack EnumMember, so
    /// any new member needs the attribute.
    /// </summary>
    [DataContract]
    public enum ShoeSize
    {
        [EnumMember]
        [Description("33")]
        Size33 = 33,
        [EnumMember]
        [Description("34")]
        Size34 = 34,
        [EnumMember]
        [Description("35")]
        Size35 = 35,
        [EnumMember]
        [Description("36")]
        Size36 = 36,
        [EnumMember]
        [Description("37")]
        Size37 = 37,
        [EnumMember]
        [Description("38")]
        Size38 = 38,
        [EnumMember]
        [Description("39")]
        Size39 = 39,
        [EnumMember]
        [Description("40")]
        Size40 = 40,
        [EnumMember]
        [Description("41")]
        Size41 = 41,
        [EnumMember]
        [Description("42")]
        Size42 = 42,
        [EnumMember]
        [Description("43")]
        Size43 = 43,
        [EnumMember]
        [Description("44")]
        Size44 = 44,
        [EnumMember]
        [Description("45")]
        Size45 = 45,
        [EnumMember]
        [Description("46")]
        Size46 = 46,
        [EnumMember]
        [Description("47")]
        Size47 = 47,
        [EnumMember]
        [Description("48")]
        Size48 = 48,
        [EnumMember]
        [Description("49")]
        Size49 = 49,
        [EnumMember]
        [Description("50")]
        Size50 = 50,
        [EnumMember]
        [Description("51")]
        Size51 = 51,
        [EnumMember]
        [Description("52")]
        Size52 = 52,
        [EnumMember]
        [Description("53")]
        Size53 = 53,
        [EnumMember]
        [Description("54")]
        Size54 = 54,
        [EnumMember]
        [Description("55")]
        Size55 = 55,
        /// <summary>
        /// Paired sizes add 200 to the lower size of the pair. For example, 37-38 is 200 + 37 =
        /// 237, and 45-46 is 245.
        /// </summary>
        [EnumMember]
        [Description("37-38")]
        Size37_38 = 237,
        [EnumMember]
        [Description("39-40")]
        Size39_40 = 239,
        [EnumMember]
        [Description("41-42")]
        Size41_42 = 241,
        [EnumMember]
        [Description("43-44")]
        Size43_44 = 243,
        [EnumMember]
        [Description("45-46")]
        Size45_46 = 245,
        /// <summary>
        /// Sizes labelled with "w" add 1000 to the value of the matching plain size. For example,
        /// 33w is 1000 + 33 = 1033.
        /// </summary>
        [EnumMember]
        [Description("33w")]
        Size33w = 1033,
        [EnumMember]
        [Description("34w")]
        Size34w = 1034,
        [EnumMember]
        [Description("35w")]
        Size35w = 1035,
        [EnumMember]
        [Description("36w")]
        Size36w = 1036,
        [EnumMember]
        [Description("37w")]
        Size37w = 1037,
        [EnumMember]
        [Description("38w")]
        Size38w = 1038,
        [EnumMember]
        [Description("39w")]
        Size39w = 1039,
        [EnumMember]
        [Description("40w")]
        Size40w = 1040,
        [EnumMember]
        [Description("41w")]
        Size41w = 1041,
        [EnumMember]
        [Description("42w")]
        Size42w = 1042,
        [EnumMember]
        [Description("43w")]
        Size43w = 1043,
        [EnumMember]
        [Description("44w")]
        Size44w = 1044,
        [EnumMember]
        [Description("45w")]
        Size45w = 1045,
        [EnumMember]
        [Description("46w")]
        Size46w = 1046,
        [EnumMember]
        [Description("47w")]
        Size47w = 1047,
        [EnumMember]
        [Description("48w")]
        Size48w = 1048,
        [EnumMember]
        [Description("49w")]
        Size49w = 1049,
        [EnumMember]
        [Description("50w")]
        Size50w = 1050,
        [EnumMember]
        [Description("51w")]
        Size51w = 1051,
        [EnumMember]
        [Description("52w")]
        Size52w = 1052,
        [EnumMember]
        [Description("53w")]
        Size53w = 1053,
        [EnumMember]
        [Description("54w")]
        Size54w = 1054,
        [EnumMember]
        [Description("55w")]
        Size55w = 1055,
        /// <summary>
        /// Paired "w" sizes combine both offsets. For example, 37-38w is 1000 + 200 + 37 = 1237,
        /// which is Size37_38 plus 1000.
        /// </summary>
        [EnumMember]
        [Description("37-38w")]
        Size37_38w = 1237,
        [EnumMember]
        [Description("39-40w")]
        Size39_40w = 1239,
        [EnumMember]
        [Description("41-42w")]
        Size41_42w = 1241,
        [EnumMember]
        [Description("43-44w")]
        Size43_44w = 1243,
        [EnumMember]
        [Description("45-46w")]
        Size45_46w = 1245,
    }
    /// <summary>
    /// This enum has a single member, and its value 0 is also the enum's default. A field of this
    /// type that is never assigned, or that is omitted during deserialization, therefore reads as
    /// Y600.
    /// </summary>
    [DataContract]
    public enum SoleCoeffMatrixSize
    {
        [EnumMember]
        [Description("Y600")]
        Y600 = 0,
    }
}

/*
 * Defines serial-line settings (parity, stop bits, handshake), streaming states and connection
 * kinds as int-backed enums marked for data-contract serialization, and gives each member a
 * Description string.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace FtdiCommunication
{
    /// <summary>
    /// Every value is set explicitly, so reordering members keeps the stored integers; EnumMember
    /// with no Value serializes by member name, so renaming a member changes the serialized form.
    /// </summary>
    [DataContract]
    public enum Parity : int
    {
        [Description("NoParity")]
        [EnumMember]
        None = 0,

        [Description("OddParity")]
        [EnumMember]
        Odd = 1,

        [Description("EvenParity")]
        [EnumMember]
        Even = 2,

        [Description("MarkParity")]
        [EnumMember]
        Mark = 3,

        [Description("SpaceParity")]
        [EnumMember]
        Space = 4
    }

    [DataContract]
    public enum StopBits : int
    {
        [Description("OneStopBit")]
        [EnumMember]
        One = 0,

        /// <summary>
        /// One5 stands for one and a half stop bits, as its Description string shows.
        /// </summary>
        [Description("1.5StopBits")]
        [EnumMember]
        One5 = 1,

        [Description("TwoStopBits")]
        [EnumMember]
        Two = 2,
    }

    /// <summary> States of streaming. </summary>
    [DataContract]
    public enum StreamingStatus : int
    {
        /// <summary>
        /// Unknown is -1 so that 0 stays NotStreaming, which means a default(StreamingStatus) reads
        /// as NotStreaming and not as Unknown.
        /// </summary>
        [Description("Unknown")]
        [EnumMember]
        Unknown = -1,

        [Description("NotStreaming")]
        [EnumMember]
        NotStreaming = 0,

        [Description("StreamingLiveData")]
        [EnumMember]
        StreamingLiveData = 1,

        [Description("StreamingRecordData")]
        [EnumMember]
        StreamingRecordData = 2,
    }

    [DataContract]
    public enum TypeOfConnection : Int32
    {
        [Description("Wireless")]
        [EnumMember]
        Wireless = 0,

        [Description("Cable")]
        [EnumMember]
        Cable = 1
    }

    [DataContract]
    public enum Handshake : int
    {
        [Description("None")]
        [EnumMember]
        None = 0,

        [Description("RequestToSend")]
        [EnumMember]
        Rts = 1,

        /// <summary>
        /// XOn covers software flow control, with the Description XOnXOff.
        /// </summary>
        [Description("XOnXOff")]
        [EnumMember]
        XOn = 2
    }
}

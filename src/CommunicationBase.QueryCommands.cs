/*
 * Builds device query frames as byte arrays without sending them. Each frame holds a 2-byte length
 * (low byte first), a command byte, a 2-byte message id (low byte first), optional parameter
 * bytes, and one CRC8 byte over everything before it. Every builder fills a fresh array in that
 * order and computes the checksum last, once all other bytes are in place. The two message-id
 * getters share _nFrameMessageId, so a frame must read the low byte before the high byte. The
 * length field is written from DataLength in every builder, including those whose frames carry
 * parameters.
 */
using System;
using Crc32;

namespace FtdiCommunication
{
    public partial class CommunicationBase
    {
        #region Query command constants
        /// <summary>
        /// Bytes of a query frame before its CRC8: 2-byte length, command byte, 2-byte message id.
        /// </summary>
        private const int CMD_COMMON_QUERYLEN = 5;
        /// <summary>
        /// Value of the length field: the length of a query frame, CRC8 included.
        /// </summary>
        private const int DataLength = CMD_COMMON_QUERYLEN + 1;
        /// <summary>
        /// Parameter byte written by CmdSetBluetooth and CmdSetDebug: 0x01 for true, 0x00 for
        /// false.
        /// </summary>
        private const byte ENABLE_FLAG = 0x01;
        private const byte DISABLE_FLAG = 0x00;

        /// <summary>
        /// Each command code is a one-byte array. Most builders read element 0, while CmdSetVoltage
        /// copies the whole array.
        /// </summary>
        private static readonly byte[] CMD_CLEARUSERDATA = { 0x01 };
        private static readonly byte[] CMD_LOADUSERDATA = { 0x02 };
        private static readonly byte[] CMD_SAVEUSERDATA = { 0x03 };
        private static readonly byte[] CMD_OVERWRITEFACTORYDEFAULTS = { 0x04 };
        private static readonly byte[] CMD_READSENSORAVG = { 0x05 };
        private static readonly byte[] CMD_READSENSORRAW = { 0x06 };
        private static readonly byte[] CMD_SETVOLTAGE = { 0x07 };
        private static readonly byte[] CMD_SETDISPLAYBRIGHTNESS = { 0x08 };
        private static readonly byte[] CMD_GETDISPLAYBRIGHTNESS = { 0x09 };
        private static readonly byte[] CMD_READAMBIENTSENSORRAW = { 0x0A };
        private static readonly byte[] CMD_SETBLUETOOTH = { 0x0B };
        private static readonly byte[] CMD_GETBLUETOOTH = { 0x0C };
        private static readonly byte[] CMD_SETDEBUG = { 0x0D };
        private static readonly byte[] CMD_GETDEBUG = { 0x0E };

        /// <summary>
        /// Holds the id captured by MessageIdLowByte until MessageIdHighByte reads it. Reading the
        /// high byte without a preceding low-byte read returns the high byte of the previously
        /// captured id.
        /// </summary>
        private ushort _nFrameMessageId;
        /// <summary>
        /// Takes the next message id for a frame and gives its low byte; MessageIdHighByte then
        /// gives the high byte of the same id, so the low byte must be read first.
        /// </summary>
        private byte MessageIdLowByte
        {
            // The cast keeps the low 8 bits. For id 0x1234 this getter gives 0x34, and
            // MessageIdHighByte then gives 0x12.
            get { _nFrameMessageId = MessageId; return (byte)_nFrameMessageId; }
        }
        private byte MessageIdHighByte
        {
            get { return (byte)(_nFrameMessageId >> 8); }
        }
        #endregion

        #region Query command methods
        /// <summary>
        /// Parameterless frame of 6 bytes: length at 0 to 1, command at 2, id at 3 to 4, checksum
        /// at 5.
        /// </summary>
        private byte[] CmdClearUserData()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            // DataLength is 6, so the length field is written as 0x06 then 0x00.
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_CLEARUSERDATA[0];
            // The low byte must be assigned before the high byte, because only this getter stores
            // the id the high-byte getter reads.
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            // The CRC8 is computed over bytes 0 to 4 (length minus one), and the first byte of the
            // returned array goes into the final slot.
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Same 6-byte layout as CmdClearUserData, differing only in the command byte.
        /// </summary>
        private byte[] CmdLoadUserData()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_LOADUSERDATA[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        private byte[] CmdSaveUserData()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_SAVEUSERDATA[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Same 6-byte layout. The command byte comes from casting CMD_GETFLASHSTORAGESTATUS, the
        /// constant GetFlashstorageStatus passes to TransactionRequest.
        /// </summary>
        private byte[] CmdGetFlashStorageStatus()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = (byte)CMD_GETFLASHSTORAGESTATUS;
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Same 6-byte parameterless layout, with the overwrite-factory-defaults command byte.
        /// </summary>
        private byte[] CmdOverwriteFactoryDefaults()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_OVERWRITEFACTORYDEFAULTS[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Same 6-byte parameterless layout as the other read commands.
        /// </summary>
        private byte[] CmdReadSensorAvg()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_READSENSORAVG[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        private byte[] CmdReadSensorRaw()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_READSENSORRAW[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Unlike the other builders, the whole CMD_SETVOLTAGE array is copied; its one byte is
        /// already counted in CMD_COMMON_QUERYLEN.
        /// </summary>
        private byte[] CmdSetVoltage(ushort voltage, ushort delay)
        {
            // Size is 5 + 1 + 2 + 2 = 10 bytes: voltage at 5 to 6, delay at 7 to 8, checksum at 9.
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1 + sizeof(ushort) + sizeof(ushort)];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            // Copies the single command byte into index 2, the same slot the other builders assign
            // directly.
            Buffer.BlockCopy(CMD_SETVOLTAGE, 0, cmdData, 2, CMD_SETVOLTAGE.Length);
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            // Both parameters are written low byte first. For example, voltage 5000 (0x1388)
            // becomes 0x88, 0x13.
            cmdData[5] = (byte)voltage;
            cmdData[6] = (byte)(voltage >> 8);
            cmdData[7] = (byte)delay;
            cmdData[8] = (byte)(delay >> 8);

            // Evaluates to 9, which is both the checksum's index and the number of bytes it covers
            // (0 to 8).
            int cmdPartCRC = CMD_COMMON_QUERYLEN + sizeof(ushort) + sizeof(ushort);

            cmdData[cmdPartCRC] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdPartCRC)[0];

            return cmdData;
        }

        private byte[] CmdSetDisplayBrightness(byte brightnessPercentage)
        {
            // One parameter byte makes a 7-byte frame: the brightness sits at 5 and the checksum
            // at 6. The value is copied unchecked, so any 0 to 255 is sent.
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1 + sizeof(byte)];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_SETDISPLAYBRIGHTNESS[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = brightnessPercentage;

            // The checksum covers bytes 0 to 5, so it includes the brightness parameter.
            cmdData[6] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Parameterless 6-byte frame that reads back the brightness.
        /// </summary>
        private byte[] CmdGetDisplayBrightness()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_GETDISPLAYBRIGHTNESS[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Parameterless 6-byte frame for the raw ambient sensor read.
        /// </summary>
        private byte[] CmdReadAmbientSensorRaw()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_READAMBIENTSENSORRAW[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        private byte[] CmdSetBluetooth(bool enable)
        {
            // Seven-byte frame: the bool becomes ENABLE_FLAG or DISABLE_FLAG at index 5, and the
            // checksum at 6 covers it.
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1 + sizeof(byte)];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_SETBLUETOOTH[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = enable ? ENABLE_FLAG : DISABLE_FLAG;

            cmdData[6] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Parameterless 6-byte frame that queries the Bluetooth setting.
        /// </summary>
        private byte[] CmdGetBluetooth()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_GETBLUETOOTH[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Same 7-byte flag layout as CmdSetBluetooth, with the debug command byte.
        /// </summary>
        private byte[] CmdSetDebug(bool enable)
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1 + sizeof(byte)];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_SETDEBUG[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = enable ? ENABLE_FLAG : DISABLE_FLAG;

            cmdData[6] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        /// <summary>
        /// Parameterless 6-byte frame that queries the debug setting, with its checksum at index 5.
        /// </summary>
        private byte[] CmdGetDebug()
        {
            var cmdData = new byte[CMD_COMMON_QUERYLEN + 1];
            cmdData[0] = (byte)DataLength;
            cmdData[1] = (byte)(DataLength >> 8);
            cmdData[2] = CMD_GETDEBUG[0];
            cmdData[3] = MessageIdLowByte;
            cmdData[4] = MessageIdHighByte;
            cmdData[5] = CRC8.ComputeChecksumBytes(cmdData, 0, cmdData.Length - 1)[0];

            return cmdData;
        }

        #endregion

        #region Command sender methods
        #endregion
    }
}

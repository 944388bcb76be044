/*
 * Describes the layout of a fixed transaction header, and builds, checks and parses byte sequences
 * that follow it. Each field has a slot index, used as its position in a list of hex strings while
 * building, and a byte length. The ByteIndex properties chain those lengths into byte offsets. The
 * builders format each value as hex text of its field width, join the texts and convert them back
 * to bytes. CheckAckPattern compares a received prefix with a freshly built ack pattern, and
 * GetContentLength reads the trailing length field. Every layout member is virtual, so subclasses
 * can replace the layout.
 */
using System;
using System.Diagnostics;
using VisuPress.Logging;
using VisuPress.DataTransfer;
using System.Linq;

namespace FtdiCommunication
{
    public class TransactionHeaderInfo
    {
        private bool m_CommunicationIsBigEndian;

        /// <summary>
        /// This is read on every build and parse call, so changing it affects later headers and
        /// GetContentLength, not bytes already built.
        /// </summary>
        public bool CommunicationIsBigEndian
        {
            get { return m_CommunicationIsBigEndian; }
            set { m_CommunicationIsBigEndian = value; }
        }

        
        /// <summary>
        /// Default layout: token FF FF, then address, command, message id, RSSI, SOCI, status
        /// flags, three reserved bytes and a two-byte length, in slots 0 to 8. Their lengths give a
        /// HeaderByteLength of 2+2+2+2+1+1+1+3+2 = 16.
        /// </summary>
        public TransactionHeaderInfo(bool bCommunicationIsBigEndian = false)
        {
            m_CommunicationIsBigEndian = false;
            TransactionToken = new byte[] { 0xff, 0xff };
            TransactionTokenIndex = 0;
            // Here the token length is taken from the array, so the two agree; the other
            // constructor takes them separately.
            TransactionTokenLength = TransactionToken.Length;

            // Index values are slot numbers, not byte offsets; the byte offsets come from the
            // ByteIndex properties.
            HeaderAddrIndex = 1;
            HeaderAddrLength = 2;

            HeaderCmdIndex = 2;
            HeaderCmdLength = 2;

            HeaderMsgIdIndex = 3;
            HeaderMsgIdLength = 2;

            HeaderRSSIIndex = 4;
            HeaderRSSILength = 1;

            HeaderSOCIIndex = 5;
            HeaderSOCILength = 1;

            HeaderStatusFlags1Index = 6;
            HeaderStatusFlags1Length = 1;

            HeaderResBytesIndex = 7;
            HeaderResBytesLength = 3;

            HeaderLenIndex = 8;
            HeaderLenLength = 2;
            // Assigned last, so the parameter decides the final value over the earlier false.
            m_CommunicationIsBigEndian = bCommunicationIsBigEndian;
        }

        
        /// <summary>
        /// Stores every value as given, with no checks. transactionToken is kept by reference, so
        /// later changes to the caller's array change this header. transactionTokenLength is never
        /// compared with the array's length.
        /// </summary>
        public TransactionHeaderInfo(
            byte[] transactionToken,
            int transactionTokenIndex, int transactionTokenLength,
            int headerAddrIndex, int headerAddrLength,
            int headerCmdIndex, int headerCmdLength,
            int headerMsgIdIndex, int headerMsgIdLength,
            int headerRSSIIndex, int headerRSSILength,
            int headerSOCIIndex, int headerSOCILength,
            int headerStatusFlags1Index, int headerStatusFlags1Length,
            int headerResBytesIndex, int headerResBytesLength,
            int headerLenIndex, int headerLenLength,
            bool bCommunicationIsBigEndian = false)
        {
            this.m_CommunicationIsBigEndian = false;
            TransactionToken = transactionToken;
            TransactionTokenIndex = transactionTokenIndex;
            TransactionTokenLength = transactionTokenLength;
            HeaderAddrIndex = headerAddrIndex;
            HeaderAddrLength = headerAddrLength;
            HeaderCmdIndex = headerCmdIndex;
            HeaderCmdLength = headerCmdLength;
            HeaderMsgIdIndex = headerMsgIdIndex;
            HeaderMsgIdLength = headerMsgIdLength;
            HeaderRSSIIndex = headerRSSIIndex;
            HeaderRSSILength = headerRSSILength;
            HeaderSOCIIndex = headerSOCIIndex;
            HeaderSOCILength = headerSOCILength;
            HeaderStatusFlags1Index = headerStatusFlags1Index;
            HeaderStatusFlags1Length = headerStatusFlags1Length;
            HeaderResBytesIndex = headerResBytesIndex;
            HeaderResBytesLength = headerResBytesLength;
            HeaderLenIndex = headerLenIndex;
            HeaderLenLength = headerLenLength;
            m_CommunicationIsBigEndian = bCommunicationIsBigEndian;
        }

        
        /// <summary>
        /// The builders size their lists from this sum, and CheckAckPattern and GetContentLength
        /// derive their offsets from it.
        /// </summary>
        public virtual int HeaderByteLength
        {
            get
            {
                return TransactionTokenLength + HeaderAddrLength + HeaderCmdLength + HeaderMsgIdLength + HeaderRSSILength + HeaderSOCILength + HeaderStatusFlags1Length +  HeaderResBytesLength + HeaderLenLength;
            }
        }

        /// <summary>
        /// The backing fields are hidden in the debugger, so only the properties are shown.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte[] transactionToken;
        public virtual byte[] TransactionToken
        {
            get => transactionToken;
            set => transactionToken = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int transactionTokenIndex;
        public virtual int TransactionTokenIndex
        {
            get => transactionTokenIndex;
            set => transactionTokenIndex = value;
        }
        /// <summary>
        /// This is the only offset that uses a slot index: slot times token length. So the default
        /// slot 0 gives 0, while slot 1 with a two-byte token would give 2.
        /// </summary>
        public virtual int TransactionTokenByteIndex
        {
            get
            {
                return TransactionTokenIndex * TransactionTokenLength;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int transactionTokenLength;
        public virtual int TransactionTokenLength
        {
            get => transactionTokenLength;
            set => transactionTokenLength = value;
        }



        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerAddrIndex;
        public virtual int HeaderAddrIndex
        {
            get => headerAddrIndex;
            set => headerAddrIndex = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerAddrLength; // 2 byte
        public virtual int HeaderAddrLength
        {
            get => headerAddrLength;
            set => headerAddrLength = value;
        }
        /// <summary>
        /// Each later ByteIndex is the previous field's offset plus its length, whatever that
        /// field's own Index is. The defaults give address 2, command 4, message id 6, RSSI 8, SOCI
        /// 9, status flags 10, reserved 11 and length 14.
        /// </summary>
        public virtual int HeaderAddrByteIndex
        {
            get
            {
                return TransactionTokenByteIndex + TransactionTokenLength;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerCmdIndex;
        public virtual int HeaderCmdIndex
        {
            get => headerCmdIndex;
            set => headerCmdIndex = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerCmdLength; // 2 byte
        public virtual int HeaderCmdLength
        {
            get => headerCmdLength;
            set => headerCmdLength = value;
        }
        public virtual int HeaderCmdByteIndex
        {
            get
            {
                return HeaderAddrByteIndex + HeaderAddrLength;
            }
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerMsgIdIndex;
        public virtual int HeaderMsgIdIndex
        {
            get => headerMsgIdIndex;
            set => headerMsgIdIndex = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerMsgIdLength; // 2 bytes
        public virtual int HeaderMsgIdLength
        {
            get => headerMsgIdLength;
            set => headerMsgIdLength = value;
        }
        public virtual int HeaderMsgIdByteIndex
        {
            get
            {
                return HeaderCmdByteIndex + HeaderCmdLength;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerRSSIIndex;
        public virtual int HeaderRSSIIndex
        {
            get => headerRSSIIndex;
            set => headerRSSIIndex = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerRSSILength; // 1 byte
        public virtual int HeaderRSSILength
        {
            get => headerRSSILength;
            set => headerRSSILength = value;
        }
        public virtual int HeaderRSSIByteIndex
        {
            get
            {
                return HeaderMsgIdByteIndex + HeaderMsgIdLength;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerSOCIIndex;
        public virtual int HeaderSOCIIndex
        {
            get => headerSOCIIndex;
            set => headerSOCIIndex = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerSOCILength; // 1 byte
        public virtual int HeaderSOCILength
        {
            get => headerSOCILength;
            set => headerSOCILength = value;
        }
        public virtual int HeaderSOCIByteIndex
        {
            get
            {
                return HeaderRSSIByteIndex + HeaderRSSILength;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerStatusFlags1Index;
        public virtual int HeaderStatusFlags1Index
        {
            get => headerStatusFlags1Index;
            set => headerStatusFlags1Index = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerStatusFlags1Length; // 1 byte
        public virtual int HeaderStatusFlags1Length
        {
            get => headerStatusFlags1Length;
            set => headerStatusFlags1Length = value;
        }
        public virtual int HeaderStatusFlags1ByteIndex
        {
            get
            {
                return HeaderSOCIByteIndex + HeaderSOCILength;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerResBytesIndex;
        public virtual int HeaderResBytesIndex
        {
            get => headerResBytesIndex;
            set => headerResBytesIndex = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerResBytesLength;
        public virtual int HeaderResBytesLength
        {
            get => headerResBytesLength;
            set => headerResBytesLength = value;
        }
        public virtual int HeaderResBytesByteIndex
        {
            get
            {
                return HeaderStatusFlags1ByteIndex + HeaderStatusFlags1Length;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerLenIndex;
        public virtual int HeaderLenIndex
        {
            get => headerLenIndex;
            set => headerLenIndex = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int headerLenLength; // 2 byte
        public virtual int HeaderLenLength
        {
            get => headerLenLength;
            set => headerLenLength = value;
        }
        public virtual int HeaderLenByteIndex
        {
            get
            {
                return HeaderResBytesByteIndex + HeaderResBytesLength;
            }
        }

        /// <summary>
        /// List.Insert throws unless a slot is at most the number of strings already inserted, so
        /// the slots must allow insertion in this call order, such as 0 to 8 in sequence. The
        /// capacity argument only reserves room and adds no items.
        /// </summary>
        public virtual byte[] BuildTransactionHeader(
            ushort address,
            ushort cmd,
            ushort msgId,
            sbyte rssi,
            byte soci,
            byte statusFlags1,
            byte[] reservedBytes,
            int length)
        {

            var byArrHeaderList = new System.Collections.Generic.List<string>(this.HeaderByteLength);
            // The token text covers the whole TransactionToken array, so its width is the array's
            // length, not TransactionTokenLength.
            string hexTransactionToken = TransferData.ByteArrayToHexString(this.TransactionToken, this.CommunicationIsBigEndian);
            byArrHeaderList.Insert(this.TransactionTokenIndex, hexTransactionToken);

            string hexString_Address = Int2HexString(address, this.HeaderAddrLength);
            byArrHeaderList.Insert(this.HeaderAddrIndex, hexString_Address);

            string hexString_Cmd = Int2HexString(cmd, this.HeaderCmdLength);
            byArrHeaderList.Insert(this.HeaderCmdIndex, hexString_Cmd);

            string hexString_MsgId = Int2HexString(msgId, this.HeaderMsgIdLength);
            byArrHeaderList.Insert(this.HeaderMsgIdIndex, hexString_MsgId);

            // The sbyte widens to int and, for a one-byte field, is cast to byte, so -50 is
            // written as CE.
            string hexString_RSSI = Int2HexString(rssi, this.HeaderRSSILength);
            byArrHeaderList.Insert(this.HeaderRSSIIndex, hexString_RSSI);
            
            string hexString_SOCI = Int2HexString(soci, this.HeaderSOCILength);
            byArrHeaderList.Insert(this.HeaderSOCIIndex, hexString_SOCI);
            
            string hexString_StatusFlags1 = Int2HexString(statusFlags1, this.HeaderStatusFlags1Length);
            byArrHeaderList.Insert(this.HeaderStatusFlags1Index, hexString_StatusFlags1);

            // Reserved bytes are written as passed, one hex pair each, so their width comes from
            // reservedBytes.Length, not HeaderResBytesLength. With the default layout, only
            // exactly three bytes put the length field at offset 14, where GetContentLength reads
            // it. A null array throws here, outside any handler.
            string hexString_ResBytes = "";
            foreach (var resByte in reservedBytes)
            {
                hexString_ResBytes += resByte.ToString("X2");
            }
            byArrHeaderList.Insert(this.HeaderResBytesIndex, hexString_ResBytes);

            // A two-byte field casts the length to UInt16, so 70000 wraps to 4464.
            string hexString_ByteLenLow_High = Int2HexString(length, this.HeaderLenLength);
            byArrHeaderList.Insert(this.HeaderLenIndex, hexString_ByteLenLow_High);

            string hexString_transactionHeader = string.Join("", byArrHeaderList);
            // Joining the hex texts and converting them gives the header bytes in slot order.
            return TransferData.HexStringToByteArray(hexString_transactionHeader, false);

        }
        /// <summary>
        /// The length field is the payload's byte count.
        /// </summary>
        public virtual byte[] BuildTransactionHeader(ITransaction transaction)
        {
            return BuildTransactionHeader(transaction.Address, transaction.Command, transaction.MessageId, transaction.RSSI, transaction.SOCI, transaction.StatusFlags1, transaction.ReservedBytes, transaction.PayloadData.Length);
        }

        /// <summary>
        /// Builds only token, address, command and message id, which is 8 bytes with the default
        /// layout; CheckAckPattern compares this with the start of a reply.
        /// </summary>
        public virtual byte[] BuildTransactionAckPattern(
            ushort address,
            ushort cmd,
            ushort msgId
            )
        {

            // The capacity is only a hint; just four strings are inserted.
            var byArrHeaderList = new System.Collections.Generic.List<string>(this.HeaderByteLength - this.HeaderLenLength);
            string hexTransactionToken = TransferData.ByteArrayToHexString(this.TransactionToken, this.CommunicationIsBigEndian);
            byArrHeaderList.Insert(this.TransactionTokenIndex, hexTransactionToken);

            string hexString_Address = Int2HexString(address, this.HeaderAddrLength);
            byArrHeaderList.Insert(this.HeaderAddrIndex, hexString_Address);

            string hexString_Cmd = Int2HexString(cmd, this.HeaderCmdLength);
            byArrHeaderList.Insert(this.HeaderCmdIndex, hexString_Cmd);

            string hexString_MsgId = Int2HexString(msgId, this.HeaderMsgIdLength);
            byArrHeaderList.Insert(this.HeaderMsgIdIndex, hexString_MsgId);


            string hexString_transactionHeader = string.Join("", byArrHeaderList);
            return TransferData.HexStringToByteArray(hexString_transactionHeader, false);

        }
        public virtual byte[] BuildTransactionAckPattern(ITransaction transaction)
        {
            return BuildTransactionAckPattern(transaction.Address, transaction.Command, transaction.MessageId);
        }



        /// <summary>
        /// Returns false for null or empty input, for input shorter than the pattern, or when
        /// building or copying throws, which is logged.
        /// </summary>
        public virtual bool CheckAckPattern(ushort address, ushort cmd, ushort msgId, byte[] byArrToCheck)
        {
            if (byArrToCheck == null)
                return false;
            if (byArrToCheck.Length == 0)
                return false;

            byte[] byArrPattern = new byte[0];
            byte[] byArrCheck = new byte[0];
            try
            {
                byArrPattern = this.BuildTransactionAckPattern(address, cmd, msgId);
                if (byArrPattern.Length > byArrToCheck.Length)
                    return false;

                // The compared prefix is the header minus its trailing fields: 16 - (1+1+1+3+2) =
                // 8 with the defaults. Any bytes after it are ignored.
                byArrCheck = new byte[this.HeaderByteLength - (this.HeaderRSSILength +  this.HeaderSOCILength + this.HeaderStatusFlags1Length + this.HeaderResBytesLength + this.HeaderLenLength)];
                Buffer.BlockCopy(byArrToCheck, 0, byArrCheck, 0, byArrCheck.Length);

            }
            catch (System.Exception ex)
            {
                Logger.LogException("CheckAckPattern() failed unexpected!", ex);
                return false;
            }

            // SequenceEqual also compares lengths. So if the built pattern's width differs from
            // this computed prefix, for example because Int2HexString returned an empty string for
            // an unsupported width, it never matches.
            return (byArrPattern.SequenceEqual(byArrCheck));

        }
        public virtual bool CheckAckPattern(ITransaction transaction, byte[] byArrToCheck)
        {
            return CheckAckPattern(transaction.Address, transaction.Command, transaction.MessageId, byArrToCheck);

        }

        /// <summary>
        /// Reads the length field as a ushort from the two bytes just before HeaderByteLength,
        /// assuming it is the last header field. With the defaults that is offset 14, so at least
        /// 16 bytes are needed; otherwise the result is -1. It always reads two bytes, whatever
        /// HeaderLenLength is, and a null array throws instead of returning -1.
        /// </summary>
        public virtual int GetContentLength(byte[] byArrToCheck)
        {
            if ( byArrToCheck.Length < 2 )
                return -1;
            int idxLenLow = this.HeaderByteLength - this.HeaderLenLength;
            if (byArrToCheck.Length < idxLenLow + 2)
                return -1;
            return TransferData.ConvertBytesTo<ushort>(byArrToCheck, idxLenLow, this.CommunicationIsBigEndian);
        }

        /// <summary>
        /// Formats value as hex text of byteLenPadding bytes. One byte is cast and printed
        /// directly, with no byte-order handling. Widths 2, 4 and 8 are converted by
        /// TransferData.ConvertToBytesFrom with CommunicationIsBigEndian and printed byte by byte.
        /// Any other width, including zero, negative or 3, yields an empty string. Only a
        /// FormatException is caught; it is logged and also yields an empty string.
        /// </summary>
        protected string Int2HexString(int value, int byteLenPadding, bool bAsSignedType = false)
        {
            if (byteLenPadding > 0)
            {
                try
                {
                    string hexValue = "";
                    byte[] byArr = new byte[0];
                    if (byteLenPadding == 1)
                    {
                        if (bAsSignedType)
                        {
                            // For one byte the signed and unsigned paths print the same two
                            // digits; -1 gives FF either way.
                            sbyte tempVal = (sbyte)value;
                            return tempVal.ToString("X2");
                        }
                        return ((byte)value).ToString("X2");
                    }
                    else if (byteLenPadding == 2)
                    {
                        // Values outside the target type are cut down by the cast rather than
                        // rejected.
                        if (bAsSignedType)
                            byArr = TransferData.ConvertToBytesFrom((Int16)value, this.CommunicationIsBigEndian);
                        else
                            byArr = TransferData.ConvertToBytesFrom((UInt16)value, this.CommunicationIsBigEndian);
                    }
                    else if (byteLenPadding == 4)
                    {
                        if (bAsSignedType)
                            byArr = TransferData.ConvertToBytesFrom((Int32)value, this.CommunicationIsBigEndian);
                        else
                            byArr = TransferData.ConvertToBytesFrom((UInt32)value, this.CommunicationIsBigEndian);
                    }
                    else if (byteLenPadding == 8)
                    {
                        if (bAsSignedType)
                            byArr = TransferData.ConvertToBytesFrom((Int64)value, this.CommunicationIsBigEndian);
                        else
                            byArr = TransferData.ConvertToBytesFrom((UInt64)value, this.CommunicationIsBigEndian);
                    }

                    foreach (var b in byArr)
                    {
                        hexValue += b.ToString("X2");
                    }

                    return hexValue;
                }
                catch (System.FormatException exFormat)
                {
                    Logger.LogException("BuildTransactionHeader() failed!", exFormat);
                }
            }

            return "";
        }

    }
}

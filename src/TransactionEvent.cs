using System;
using System.Linq;
using Force.Crc32;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;

namespace FtdiCommunication
{
    /// <summary>
    /// Holds an event description and data like event (measurement) data.
    /// </summary>
    public class TransactionEvent : ITransaction
    {
        private bool _communicationIsBigEndian;
        /// <summary>
        /// Defines if the bytes are sorted big or little endian style.
        /// </summary>
        public bool CommunicationIsBigEndian
        {
            get { return _communicationIsBigEndian; }
            set { _communicationIsBigEndian = value; }
        }

        private bool _useCRC32Checksum;
        /// <summary>
        /// Set to false if no CRC32 sum should be used.
        /// </summary>
        public bool UseCRC32Checksum
        {
            get { return _useCRC32Checksum; }
            set { _useCRC32Checksum = value; }
        }


        /// <summary>
        /// Returns a descriptive string that may be used for debugging.
        /// </summary>
        public string Descriptor
        {
            get
            {
                string evtDesc = "UNKNOWN";
                // TryGetValue resets evtDesc to null on a miss, so the "UNKNOWN" initial value is
                // never used; the else branch passes the literal instead and prints the raw event
                // number.
                if (CommunicationBase.EVT_DESCRIPTIONS.TryGetValue(this.Event, out evtDesc))
                {
                    return string.Format("#{1}: {0} from @{2}", evtDesc, this.MessageId, this.Address);
                }
                else
                {
                    return string.Format("#{1}(={3}): {0} to @{2}", "UNKNOWN", MessageId, Address, this.Event.ToString());
                }
            }
        }

        private TransactionHeaderInfo _thi;

        /// <summary>
        /// The compiled transaction header bytes.
        /// </summary>
        public byte[] Header
        {
            // Built fresh on every access from the current address, event, message id and flags,
            // so each read allocates a new array; callers that read it repeatedly should cache it.
            get { return this._thi.BuildTransactionHeader(this); }
        }

        /// <summary>
        /// Gets the compiled transaction header pattern bytes for an ACK.
        /// </summary>
        public byte[] HeaderPattern
        {
            get
            {
                // The pattern covers only address, event and message id, so a reply to a different
                // message id does not match even from the same device and event.
                return this._thi.BuildTransactionAckPattern(Address, Event, MessageId);
            }
        }

        /// <summary>
        /// Check if the supplied transaction pattern equals the expected (internally calculated) pattern in its header.
        /// </summary>
        /// <param name="byArrToCheck"></param>
        /// <returns></returns>
        public bool IsHeaderPatternEqual(byte[] byArrToCheck)
        {
            return this._thi.CheckAckPattern(this, byArrToCheck);
        }
        
        /// <summary>
        /// Returns an array of bytes containing the whole transaction data.
        /// </summary>
        public byte[] Transaction
        {
            get { return _byArrTransaction; }
        }

        /// <summary>
        /// Returns an array of bytes containing the event data only.
        /// </summary>
        public byte[] PayloadData
        {
            get { return _byArrPayload; }
        }

        /// <summary>
        /// Returns the address of the TVis-Cap the event belongs to.
        /// </summary>
        public ushort Address
        {
            get { return _uiAddress; }
        }
        /// <summary>
        /// Returns the command issued to the TVis-Cap.
        /// </summary>
        public ushort Command
        {
            // Command and Event return the same field; a request command and the event code share
            // one number space in the header.
            get { return _uiEvt; }
        }
        /// <summary>
        /// Returns the event type.
        /// </summary>
        public ushort Event
        {
            get { return _uiEvt; }
        }
        /// <summary>
        /// Returns the message id the event belongs to.
        /// </summary>
        public ushort MessageId
        {
            get { return _uiMsgId; }
        }
        /// <summary>
        /// Returns the radio signal strength indicator.
        /// </summary>
        public sbyte RSSI
        {
            get { return _sbiRSSI; }
        }
        /// <summary>
        /// Returns the system on chip internal temperature.
        /// </summary>
        public byte SOCI
        {
            get { return _byiSOCI; }
        }
        /// <summary>
        /// Returns the byte of masked status flags.
        /// </summary>
        public byte StatusFlags1
        {
            get { return _byiStatusFlags1; }
        }
        /// <summary>
        /// Returns a flag to indicate a connected sensor.
        /// </summary>
        public bool SensorConnectedFlag
        {
            // Bits 0, 1, 5, 6 and 7 of StatusFlags1 are sensor and stream state, while bits 2 to 4
            // mark the transaction kind (see IsEventTransaction and the properties below it).
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 0); }
        }
        /// <summary>
        /// Returns a flag to indicate a validated sensor.
        /// </summary>
        public bool SensorValidatedFlag
        {
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 1); }
        }
        /// <summary>
        /// Returns a flag to indicate an active record stream.
        /// </summary>
        public bool RecordStreamActiveFlag
        {
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 5); }
        }
        /// <summary>
        /// Returns a flag to indicate the last message in the stream.
        /// </summary>
        public bool LastStreamMessageFlag
        {
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 6); }
        }
        /// <summary>
        /// Returns a flag to indicate an active live stream.
        /// </summary>
        public bool LiveStreamActiveFlag
        {
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 7); }
        }
        /// <summary>
        /// Returns the reserved bytes.
        /// </summary>
        public byte[] ReservedBytes
        {
            get { return _byiarrRes; }
        }

        private bool _IsCommunicationError;
        /// <summary>
        /// Returns a flag indicating if there is an error in the communication set when this object is generated.
        /// </summary>
        public bool IsCommunicationError
        {
            get { return _IsCommunicationError; }
        }

        private bool _IsCRC32Error;
        /// <summary>
        /// Returns a flag indicating if there is a CRC32 error.
        /// </summary>
        public bool IsCRC32Error
        {
            get { return this._IsCRC32Error; }
        }

        bool _valid;
        /// <summary>
        /// Returns a flag indicating if the transaction was correctly decoded.
        /// </summary>
        public bool IsValid
        {
            get { return _valid; }
        }

        byte[] _byArrTransaction;
        byte[] _byArrPayload;
        ushort _uiAddress;
        ushort _uiEvt;
        ushort _uiMsgId;
        sbyte _sbiRSSI;
        byte _byiSOCI;
        byte _byiStatusFlags1;
        /// <summary>
        /// The initializer is replaced in every constructor, and Init sizes it again from
        /// HeaderResBytesLength, so the length three holds only until a frame is decoded.
        /// </summary>
        byte[] _byiarrRes = new byte[3];

        /// <summary>
        /// Constructs an event object from the raw data stream.
        /// </summary>
        /// <param name="byArrTransactionData"></param>
        public TransactionEvent(byte[] byArrTransactionData)
        {
            // Byte order and checksum follow BaseConstants, as for requests and responses.
            _communicationIsBigEndian = BaseConstants.CommunicationIsBigEndian;
            _useCRC32Checksum = BaseConstants.UseCRC32ForTransactions;
            _thi = new TransactionHeaderInfo(_communicationIsBigEndian);
            _byArrTransaction = null;
            _byArrPayload = null;
            _uiAddress = 0;
            _uiEvt = 0;
            _uiMsgId = 0;
            _sbiRSSI = 0;
            _byiSOCI = 255;
            _byiStatusFlags1 = 0x00;
            _byiarrRes = new byte[3];
            _IsCommunicationError = false;
            _IsCRC32Error = false;
            _valid = false;

            // Init runs even for null input and then returns false, so IsValid is false rather
            // than an exception being thrown.
            _valid = Init(byArrTransactionData);
        }

        /// <summary>
        /// Constructs an event object from the raw data stream.
        /// </summary>
        /// <param name="byArrTransactionData"></param>
        /// <param name="bCommunicationIsBigEndian"></param>
        /// <param name="bUseCRC32Checksum"></param>
        public TransactionEvent(byte[] byArrTransactionData, bool bCommunicationIsBigEndian = false, bool bUseCRC32Checksum = true)
        {
            _communicationIsBigEndian = false;
            _useCRC32Checksum = true;
            _thi = new TransactionHeaderInfo(false);
            _byArrTransaction = null;
            _byArrPayload = null;
            _uiAddress = 0;
            _uiEvt = 0;
            _uiMsgId = 0;
            _sbiRSSI = 0;
            _byiSOCI = 255;
            _byiStatusFlags1 = 0x00;
            _byiarrRes = new byte[3];
            _IsCommunicationError = false;
            _IsCRC32Error = false;
            _valid = false;

            this._useCRC32Checksum = bUseCRC32Checksum;
            this._communicationIsBigEndian = bCommunicationIsBigEndian;
            // Recreated after the endianness flag is set, because the header info built above
            // assumed little endian and would misplace multi-byte fields.
            this._thi = new TransactionHeaderInfo(this.CommunicationIsBigEndian);

            // With null data the object stays empty and IsValid stays false; the flags are still
            // stored.
            if (byArrTransactionData != null)
            {
                _valid = Init(byArrTransactionData);
            }
        }

        /// <summary>
        /// Constructs a transaction from the values given.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="evt"></param>
        /// <param name="msgId"></param>
        /// <param name="byArrEventData"></param>
        /// <param name="bCommunicationIsBigEndian"></param>
        /// <param name="bUseCRC32Checksum"></param>
        public TransactionEvent(ushort addr, ushort evt, ushort msgId, byte[] byArrEventData = null, bool bCommunicationIsBigEndian = false, bool bUseCRC32Checksum = true)
        {
            _communicationIsBigEndian = false;
            _useCRC32Checksum = true;
            _thi = new TransactionHeaderInfo(false);
            _byArrTransaction = null;
            _byArrPayload = null;
            _uiAddress = 0;
            _uiEvt = 0;
            _uiMsgId = 0;
            _sbiRSSI = 0;
            _byiSOCI = 255;
            _byiStatusFlags1 = 0x00;
            _byiarrRes = new byte[3];
            _IsCommunicationError = false;
            _IsCRC32Error = false;
            _valid = false;

            this._useCRC32Checksum = bUseCRC32Checksum;
            this._communicationIsBigEndian = bCommunicationIsBigEndian;
            this._thi = new TransactionHeaderInfo(this.CommunicationIsBigEndian);

            this._uiEvt = evt;
            this._uiAddress = addr;
            this._uiMsgId = msgId;
            // Outgoing frames built here are always marked as event transactions (bit 2 set, bits
            // 3 and 4 cleared) before the header is built, since Header reads StatusFlags1.
            SetEventTransactionFlag();
            // Null payload becomes an empty array, so the PayloadData == null branch below is
            // never taken from this constructor.
            if (byArrEventData == null) { byArrEventData = new byte[0]; }
            this._byArrPayload = byArrEventData;

            byte[] byArrRaw = null;
            if (this.PayloadData == null)
            {
                byArrRaw = this.Header;
            }
            else
            {
                // Header is rebuilt on each access in these lines; its length is assumed equal to
                // HeaderByteLength so the payload lands right after it. Example: 16-byte header
                // plus 10-byte payload gives 26 bytes.
                byArrRaw = new byte[this._thi.HeaderByteLength + this.PayloadData.Length];
                Buffer.BlockCopy(this.Header, 0, byArrRaw, 0, this.Header.Length);
                Buffer.BlockCopy(this.PayloadData, 0, byArrRaw, this.Header.Length, this.PayloadData.Length);
            }

            if (UseCRC32Checksum)
            {
                // Four extra bytes are reserved for the CRC32 that ComputeAndWriteToEnd writes
                // over the last four bytes, so 26 bytes of frame become 30 on the wire.
                byte[] rawCrc = new byte[byArrRaw.Length + 4];
                Buffer.BlockCopy(byArrRaw, 0, rawCrc, 0, byArrRaw.Length);
                Crc32Algorithm.ComputeAndWriteToEnd(rawCrc);
                this._byArrTransaction = rawCrc;
            } else
            {
                this._byArrTransaction = byArrRaw;
            }
        }

        /// <summary>
        /// Initializes the object from a raw data stream and returns if the data is correct.
        /// </summary>
        /// <param name="byArrTransactionDataRaw"></param>
        /// <returns></returns>
        protected bool Init(byte[] byArrTransactionDataRaw)
        {
            try
            {
                if (byArrTransactionDataRaw == null)
                {
                    return false;
                }

                byte[] byArrTransactionData = null;
                if (this.UseCRC32Checksum)
                {
                    // Fewer than four bytes cannot hold the trailing CRC, so the frame is rejected
                    // without setting IsCRC32Error.
                    if(byArrTransactionDataRaw.Length < 4)
                    {
                        return false;
                    }

                    if(!Crc32Algorithm.IsValidWithCrcAtEnd(byArrTransactionDataRaw))
                    {
                        // Only a checksum mismatch sets IsCRC32Error; every other rejection leaves
                        // it false, which lets callers tell corrupted frames from malformed ones.
                        this._IsCRC32Error = true;
                        return false;
                    }

                    // The CRC is stripped here, so Transaction on a decoded object holds header
                    // and payload without the checksum, unlike frames built by the value
                    // constructor.
                    byArrTransactionData = new byte[byArrTransactionDataRaw.Length - 4];
                    Buffer.BlockCopy(byArrTransactionDataRaw, 0, byArrTransactionData, 0, byArrTransactionData.Length);
                } else
                {
                    byArrTransactionData = byArrTransactionDataRaw;
                }

                if (byArrTransactionData.Length < this._thi.HeaderByteLength)
                {
                    return false;
                }

                // The two token bytes must match exactly; any other stream data at this position
                // is rejected before any field is parsed.
                byte[] token = new byte[]{ byArrTransactionData[this._thi.TransactionTokenByteIndex], byArrTransactionData[this._thi.TransactionTokenByteIndex + 1] };
                if (!token.SequenceEqual(this._thi.TransactionToken))
                {
                    return false;
                }

                this._uiAddress = TransferData.ConvertBytesTo<ushort>(byArrTransactionData, this._thi.HeaderAddrByteIndex, this.CommunicationIsBigEndian);
                this._uiEvt = TransferData.ConvertBytesTo<ushort>(byArrTransactionData, this._thi.HeaderCmdByteIndex, this.CommunicationIsBigEndian);
                this._uiMsgId = TransferData.ConvertBytesTo<ushort>(byArrTransactionData, this._thi.HeaderMsgIdByteIndex, this.CommunicationIsBigEndian);
                this._sbiRSSI = (sbyte)byArrTransactionData[this._thi.HeaderRSSIByteIndex];
                this._byiSOCI = byArrTransactionData[this._thi.HeaderSOCIByteIndex];
                this._byiStatusFlags1 = byArrTransactionData[this._thi.HeaderStatusFlags1ByteIndex];
                this._byiarrRes = new byte[this._thi.HeaderResBytesLength];
                Buffer.BlockCopy(byArrTransactionData, this._thi.HeaderResBytesByteIndex, this._byiarrRes, 0, this._thi.HeaderResBytesLength);
                // The length field is unsigned, so iLen is never negative and the else-if only
                // catches zero. Extra bytes beyond header plus iLen are accepted and kept in
                // Transaction.
                int iLen = TransferData.ConvertBytesTo<ushort>(byArrTransactionData, this._thi.HeaderLenByteIndex, this.CommunicationIsBigEndian);
                if(iLen > 0)
                {
                    // Check if payload exists
                    if(this._thi.HeaderByteLength + iLen > byArrTransactionData.Length)
                    {
                        return false;
                    }
                    this._byArrPayload = new byte[iLen];
                    Buffer.BlockCopy(byArrTransactionData, this._thi.HeaderByteLength, this._byArrPayload, 0, this._byArrPayload.Length);
                }
                else if(iLen == 0)
                {
                    this._byArrPayload = new byte[0];
                }

                // Check if its an error reply
                if(this._thi.CheckAckPattern(this.Address, CommunicationBase.CMD_ERRORCODE, this.MessageId, byArrTransactionData))
                {
                    this._IsCommunicationError = true;
                } else
                {
                    this._IsCommunicationError = false;
                }

                this._byArrTransaction = byArrTransactionData;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a masked flag to indicate an event.
        /// </summary>
        public bool IsEventTransaction
        {
            get
            {
                return TransferData.GetBitFromByte(StatusFlags1, 2);
            }
        }
        /// <summary>
        /// Returns a masked flag to indicate a request.
        /// </summary>
        public bool IsRequestTransaction
        {
            get
            {
                return TransferData.GetBitFromByte(StatusFlags1, 3);
            }
        }
        /// <summary>
        /// Returns a masked flag to indicate a response.
        /// </summary>
        public bool IsResponseTransaction
        {
            get
            {
                return TransferData.GetBitFromByte(StatusFlags1, 4);
            }
        }

        protected void SetEventTransactionFlag()
        {
            // StatusFlags1 is reread after each assignment, so the three calls build on each other
            // and must stay in sequence.
            this._byiStatusFlags1 = TransferData.SetBitInByte(StatusFlags1, 2, true);
            this._byiStatusFlags1 = TransferData.SetBitInByte(StatusFlags1, 3, false);
            this._byiStatusFlags1 = TransferData.SetBitInByte(StatusFlags1, 4, false);
        }
    }
}

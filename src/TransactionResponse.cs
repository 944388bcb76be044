using System;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;

namespace FtdiCommunication
{
    /// <summary>
    /// Holds a response frame received from a device, or sent by us to a device that requested
    /// data (firmware update transfer).
    /// </summary>
    public class TransactionResponse : ITransaction
    {
        private readonly byte[] _byArrTransaction;
        private readonly byte[] _byArrPayload;
        private readonly ushort _uiAddress;
        private readonly ushort _uiCmd;
        private readonly ushort _uiMsgId;
        private readonly sbyte _sbiRSSI;
        private readonly byte _byiSOCI;
        private readonly byte _byiStatusFlags1;
        private readonly byte[] _byiarrRes;
        private readonly bool _IsCommunicationError;
        private readonly bool _IsCRC32Error;
        private readonly bool _valid;

        /// <summary>
        /// Constructs a response from a received frame, decoded with BaseConstants.CommunicationIsBigEndian
        /// and BaseConstants.UseCRC32ForTransactions.
        /// </summary>
        /// <param name="byArrTransactionData"></param>
        public TransactionResponse(byte[] byArrTransactionData)
            : this(byArrTransactionData, null, BaseConstants.CommunicationIsBigEndian, BaseConstants.UseCRC32ForTransactions)
        {
        }

        /// <summary>
        /// Constructs a response to the request from a received frame.
        /// </summary>
        /// <param name="byArrTransactionData">header, payload and, if bUseCRC32Checksum, the CRC32</param>
        /// <param name="request"></param>
        /// <param name="bCommunicationIsBigEndian"></param>
        /// <param name="bUseCRC32Checksum"></param>
        public TransactionResponse(byte[] byArrTransactionData, TransactionRequest request, bool bCommunicationIsBigEndian, bool bUseCRC32Checksum)
        {
            this.Request = request;

            // TransactionEvent decodes every frame of this layout: token, header fields, payload by
            // the length field, CRC32 check and the error reply check.
            TransactionEvent decoded = new TransactionEvent(byArrTransactionData, bCommunicationIsBigEndian, bUseCRC32Checksum);
            this._uiAddress = decoded.Address;
            this._uiCmd = decoded.Command;
            this._uiMsgId = decoded.MessageId;
            this._sbiRSSI = decoded.RSSI;
            this._byiSOCI = decoded.SOCI;
            this._byiStatusFlags1 = decoded.StatusFlags1;
            this._byiarrRes = decoded.ReservedBytes;
            this._byArrPayload = decoded.PayloadData;
            this._IsCommunicationError = decoded.IsCommunicationError;
            this._IsCRC32Error = decoded.IsCRC32Error;
            this._valid = decoded.IsValid;
            // The frame as received, CRC32 included.
            this._byArrTransaction = byArrTransactionData;
        }

        /// <summary>
        /// Constructs the response of a transaction from the response frame it received.
        /// </summary>
        /// <param name="transaction"></param>
        public TransactionResponse(in Transaction transaction)
            : this(transaction?.ResponseData, transaction?.Request, BaseConstants.CommunicationIsBigEndian, BaseConstants.UseCRC32ForTransactions)
        {
        }

        /// <summary>
        /// Constructs a response to send to the device with the given address.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="command"></param>
        /// <param name="messageId">message id of the request answered</param>
        /// <param name="payloadData">null sends no payload</param>
        public TransactionResponse(ushort address, ushort command, ushort messageId, byte[] payloadData)
        {
            TransactionHeaderInfo thi = new TransactionHeaderInfo(BaseConstants.CommunicationIsBigEndian);

            this._uiAddress = address;
            this._uiCmd = command;
            this._uiMsgId = messageId;
            this._sbiRSSI = 0;
            this._byiSOCI = 255;
            this._byiarrRes = new byte[thi.HeaderResBytesLength];
            this._byArrPayload = payloadData ?? new byte[0];

            // Marked as response transaction: bit 4 set, event (2) and request (3) cleared.
            byte flags = 0x00;
            flags = TransferData.SetBitInByte(flags, 2, false);
            flags = TransferData.SetBitInByte(flags, 3, false);
            flags = TransferData.SetBitInByte(flags, 4, true);
            this._byiStatusFlags1 = flags;

            this._IsCommunicationError = false;
            this._IsCRC32Error = false;
            this._valid = true;
            this._byArrTransaction = TransactionRequest.BuildTransactionFrame(thi.BuildTransactionHeader(this), this._byArrPayload, BaseConstants.UseCRC32ForTransactions);
        }

        /// <summary>
        /// Gets or sets the request this response answers (null if unknown).
        /// </summary>
        public TransactionRequest Request { get; set; }

        /// <summary>
        /// Returns true when address, command and message id match those of the request.
        /// </summary>
        public bool IsCorrectResponse
        {
            get
            {
                return this.Request != null
                    && this.IsValid
                    && this.Address == this.Request.Address
                    && this.Command == this.Request.Command
                    && this.MessageId == this.Request.MessageId;
            }
        }

        /// <summary>
        /// Returns the name of the event that is set when this response is received (see TransactionRequest.ResponseReceivedWaitEventHandle).
        /// </summary>
        public string EventWaitHandleName
        {
            get { return TransactionRequest.GetEventWaitHandleName(this.MessageId); }
        }

        /// <summary>
        /// Returns an array of bytes containing the whole transaction data (for a received frame: as received).
        /// </summary>
        public byte[] Transaction
        {
            get { return this._byArrTransaction; }
        }

        /// <summary>
        /// Returns an array of bytes containing the payload data only.
        /// </summary>
        public byte[] PayloadData
        {
            get { return this._byArrPayload; }
        }

        /// <summary>
        /// Returns the address of the device the response belongs to.
        /// </summary>
        public ushort Address
        {
            get { return this._uiAddress; }
        }

        /// <summary>
        /// Returns the command answered (CommunicationBase.CMD_ERRORCODE for an error reply).
        /// </summary>
        public ushort Command
        {
            get { return this._uiCmd; }
        }

        /// <summary>
        /// Returns the message id of the request answered.
        /// </summary>
        public ushort MessageId
        {
            get { return this._uiMsgId; }
        }

        /// <summary>
        /// Returns the radio signal strength indicator.
        /// </summary>
        public sbyte RSSI
        {
            get { return this._sbiRSSI; }
        }

        /// <summary>
        /// Returns the system on chip internal temperature.
        /// </summary>
        public byte SOCI
        {
            get { return this._byiSOCI; }
        }

        /// <summary>
        /// Returns the byte of masked status flags.
        /// </summary>
        public byte StatusFlags1
        {
            get { return this._byiStatusFlags1; }
        }

        /// <summary>
        /// Returns the reserved bytes.
        /// </summary>
        public byte[] ReservedBytes
        {
            get { return this._byiarrRes; }
        }

        /// <summary>
        /// Returns a flag to indicate a connected sensor.
        /// </summary>
        public bool SensorConnectedFlag
        {
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 0); }
        }

        /// <summary>
        /// Returns a masked flag to indicate an event.
        /// </summary>
        public bool IsEventTransaction
        {
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 2); }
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
        /// Returns a flag indicating if the device answered with an error transaction (CommunicationBase.CMD_ERRORCODE).
        /// </summary>
        public bool IsCommunicationError
        {
            get { return this._IsCommunicationError; }
        }

        /// <summary>
        /// Returns a flag indicating if there is a CRC32 error.
        /// </summary>
        public bool IsCRC32Error
        {
            get { return this._IsCRC32Error; }
        }

        /// <summary>
        /// Returns a flag indicating if the transaction was correctly built or decoded.
        /// </summary>
        public bool IsValid
        {
            get { return this._valid; }
        }
    }
}

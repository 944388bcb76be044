using System;
using System.Threading;
using Force.Crc32;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication
{
    /// <summary>
    /// Holds a request (command) frame sent to a device, or received from a device that requests
    /// data from us (firmware update transfer).
    /// </summary>
    public class TransactionRequest : ITransaction
    {
        private readonly TransactionHeaderInfo _thi;
        private readonly bool _useCRC32Checksum;

        private readonly ushort _uiAddress;
        private readonly ushort _uiCmd;
        private readonly ushort _uiMsgId;
        private readonly sbyte _sbiRSSI;
        private readonly byte _byiSOCI;
        private byte _byiStatusFlags1;
        private readonly byte[] _byiarrRes;
        private readonly byte[] _byArrPayload;
        private readonly bool _IsCommunicationError;
        private readonly bool _IsCRC32Error;
        private readonly bool _valid;

        private readonly object _waitEventHandleLock = new object();
        private ManualResetEvent _responseReceivedWaitEventHandle;

        /// <summary>
        /// Constructs a request to the device with the given address.
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="cmd"></param>
        /// <param name="msgId"></param>
        /// <param name="payloadData">null sends no payload</param>
        public TransactionRequest(ushort devAddr, ushort cmd, ushort msgId, byte[] payloadData = null)
        {
            this._thi = new TransactionHeaderInfo(BaseConstants.CommunicationIsBigEndian);
            this._useCRC32Checksum = BaseConstants.UseCRC32ForTransactions;

            this._uiAddress = devAddr;
            this._uiCmd = cmd;
            this._uiMsgId = msgId;
            this._sbiRSSI = 0;
            this._byiSOCI = 255;
            this._byiarrRes = new byte[this._thi.HeaderResBytesLength];
            this._byArrPayload = payloadData ?? new byte[0];

            // Marked as request transaction: bit 3 set, event (2) and response (4) cleared.
            byte flags = 0x00;
            flags = TransferData.SetBitInByte(flags, 2, false);
            flags = TransferData.SetBitInByte(flags, 3, true);
            flags = TransferData.SetBitInByte(flags, 4, false);
            this._byiStatusFlags1 = flags;

            this._IsCommunicationError = false;
            this._IsCRC32Error = false;
            this._valid = true;
        }

        /// <summary>
        /// Constructs a request without payload to the device with the given address.
        /// </summary>
        /// <param name="destinationAddr"></param>
        /// <param name="cmd"></param>
        /// <param name="msgId"></param>
        /// <param name="isWrite"></param>
        /// <param name="isEndTransaction"></param>
        public TransactionRequest(ushort destinationAddr, ushort cmd, ushort msgId, bool isWrite, bool isEndTransaction)
            : this(destinationAddr, cmd, msgId, null, isWrite, isEndTransaction)
        {
        }

        /// <summary>
        /// Constructs a request to the device with the given address. The two flags are kept with
        /// the request; they do not change the frame.
        /// </summary>
        /// <param name="destinationAddr"></param>
        /// <param name="cmd"></param>
        /// <param name="msgId"></param>
        /// <param name="payloadData">null sends no payload</param>
        /// <param name="isWrite"></param>
        /// <param name="isEndTransaction"></param>
        public TransactionRequest(ushort destinationAddr, ushort cmd, ushort msgId, byte[] payloadData, bool isWrite, bool isEndTransaction)
            : this(destinationAddr, cmd, msgId, payloadData)
        {
            this.IsWrite = isWrite;
            this.IsEndTransaction = isEndTransaction;
        }

        /// <summary>
        /// Constructs a request from a received frame (header, payload and, when
        /// BaseConstants.UseCRC32ForTransactions, the CRC32).
        /// </summary>
        /// <param name="byArrTransactionData"></param>
        public TransactionRequest(byte[] byArrTransactionData)
        {
            this._thi = new TransactionHeaderInfo(BaseConstants.CommunicationIsBigEndian);
            this._useCRC32Checksum = BaseConstants.UseCRC32ForTransactions;

            // TransactionEvent decodes every frame of this layout: token, header fields, payload by
            // the length field, CRC32 check and the error reply check.
            TransactionEvent decoded = new TransactionEvent(byArrTransactionData, this._thi.CommunicationIsBigEndian, this._useCRC32Checksum);
            this._uiAddress = decoded.Address;
            this._uiCmd = decoded.Command;
            this._uiMsgId = decoded.MessageId;
            this._sbiRSSI = decoded.RSSI;
            this._byiSOCI = decoded.SOCI;
            this._byiStatusFlags1 = decoded.StatusFlags1;
            this._byiarrRes = decoded.ReservedBytes;
            // Kept non-null so that Header and Transaction can be built even for an invalid frame.
            this._byArrPayload = decoded.PayloadData ?? new byte[0];
            this._IsCommunicationError = decoded.IsCommunicationError;
            this._IsCRC32Error = decoded.IsCRC32Error;
            this._valid = decoded.IsValid;
        }

        /// <summary>
        /// Returns a descriptive string that may be used for debugging.
        /// </summary>
        public string Descriptor
        {
            get
            {
                string cmdDesc;
                if (CommunicationBase.CMD_DESCRIPTIONS.TryGetValue(this.Command, out cmdDesc))
                {
                    return string.Format("#{1}: {0} to @{2}", cmdDesc, this.MessageId, this.Address);
                }
                else
                {
                    return string.Format("#{1}(={3}): {0} to @{2}", "UNKNOWN", this.MessageId, this.Address, this.Command.ToString());
                }
            }
        }

        /// <summary>
        /// The compiled transaction header bytes.
        /// </summary>
        public byte[] Header
        {
            // Built fresh on every access from the current fields (SensorValidatedFlag may change
            // the flags), so callers may change the returned array.
            get { return this._thi.BuildTransactionHeader(this); }
        }

        /// <summary>
        /// Returns an array of bytes containing the whole transaction data: header, payload and,
        /// when enabled, the CRC32.
        /// </summary>
        public byte[] Transaction
        {
            get { return BuildTransactionFrame(this.Header, this.PayloadData, this._useCRC32Checksum); }
        }

        /// <summary>
        /// Returns an array of bytes containing the payload data only.
        /// </summary>
        public byte[] PayloadData
        {
            get { return this._byArrPayload; }
        }

        /// <summary>
        /// Returns the address of the device the request is sent to.
        /// </summary>
        public ushort Address
        {
            get { return this._uiAddress; }
        }

        /// <summary>
        /// Returns the command.
        /// </summary>
        public ushort Command
        {
            get { return this._uiCmd; }
        }

        /// <summary>
        /// Returns the message id.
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
        /// Gets or sets the flag to indicate a validated sensor (bit 1 of StatusFlags1).
        /// </summary>
        public bool SensorValidatedFlag
        {
            get { return TransferData.GetBitFromByte(this.StatusFlags1, 1); }
            set { this._byiStatusFlags1 = TransferData.SetBitInByte(this.StatusFlags1, 1, value); }
        }

        /// <summary>
        /// Returns the reserved bytes.
        /// </summary>
        public byte[] ReservedBytes
        {
            get { return this._byiarrRes; }
        }

        /// <summary>
        /// Returns the isWrite flag given on construction.
        /// </summary>
        public bool IsWrite { get; }

        /// <summary>
        /// Returns the isEndTransaction flag given on construction.
        /// </summary>
        public bool IsEndTransaction { get; }

        /// <summary>
        /// Returns a flag indicating if a received request is an error transaction.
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

        /// <summary>
        /// Gets the event that is set when the response to this request is received. On Windows it
        /// is the named event TransactionResponse.EventWaitHandleName refers to.
        /// </summary>
        public ManualResetEvent ResponseReceivedWaitEventHandle
        {
            get
            {
                lock (this._waitEventHandleLock)
                {
                    if (this._responseReceivedWaitEventHandle == null)
                    {
                        this._responseReceivedWaitEventHandle = CreateResponseReceivedWaitEventHandle(this.MessageId);
                    }
                    return this._responseReceivedWaitEventHandle;
                }
            }
        }

        /// <summary>
        /// Returns the name of the event that signals the receipt of the response with the message id.
        /// </summary>
        internal static string GetEventWaitHandleName(ushort messageId)
        {
            // A response is matched to its request by the message id only (an error reply carries
            // another command), so the name holds no address and no command.
            return string.Format("FtdiCommunication.Transaction.{0}.{1}", Environment.ProcessId, messageId);
        }

        /// <summary>
        /// Joins header and payload and, if requested, appends the CRC32 (not counted in the length field).
        /// </summary>
        internal static byte[] BuildTransactionFrame(byte[] header, byte[] payloadData, bool useCRC32Checksum)
        {
            int crcLength = useCRC32Checksum ? 4 : 0;
            byte[] frame = new byte[header.Length + payloadData.Length + crcLength];
            Buffer.BlockCopy(header, 0, frame, 0, header.Length);
            Buffer.BlockCopy(payloadData, 0, frame, header.Length, payloadData.Length);
            if (useCRC32Checksum)
            {
                // Writes the CRC32 of all bytes before the last four into the last four.
                Crc32Algorithm.ComputeAndWriteToEnd(frame);
            }
            return frame;
        }

        private static ManualResetEvent CreateResponseReceivedWaitEventHandle(ushort messageId)
        {
            ManualResetEvent waitHandle = new ManualResetEvent(false);

            // AsyncTransactionHandler.ResponseReceived signals the waiter through
            // EventWaitHandle.TryOpenExisting(response.EventWaitHandleName), so the event behind this
            // handle must be the named one. Named events exist on Windows only.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    EventWaitHandle namedEvent = new EventWaitHandle(false, EventResetMode.ManualReset, GetEventWaitHandleName(messageId));
                    Microsoft.Win32.SafeHandles.SafeWaitHandle unnamedHandle = waitHandle.SafeWaitHandle;
                    waitHandle.SafeWaitHandle = namedEvent.SafeWaitHandle;
                    unnamedHandle.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogException("TransactionRequest.ResponseReceivedWaitEventHandle: creating the named event failed, using an unnamed one!", ex);
                }
            }

            return waitHandle;
        }
    }
}

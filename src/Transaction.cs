using System;

namespace FtdiCommunication
{
    /// <summary> Outcome of sending a transaction request. </summary>
    public enum TransactionErrorCode
    {
        /// <summary> No error. </summary>
        OK,
        /// <summary> Reading from or writing to the port failed. </summary>
        PORTIOERROR,
        /// <summary> The transaction was cancelled, the port dropped the address. </summary>
        PORTDROPADDRESS,
        /// <summary> Any other error. </summary>
        UNEXPECTEDERROR
    }

    /// <summary> One running request/response exchange: the request, its timeout and the state of sending it. </summary>
    public class Transaction
    {
        /// <summary>
        /// Creates a transaction for the request. A negative timeout marks a request that expects no
        /// response. A missing or invalid request sets TransactionError, so it is not sent.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="responseTimeoutInMs"></param>
        /// <param name="waitForCorrectResponse"></param>
        public Transaction(TransactionRequest request, int responseTimeoutInMs, bool waitForCorrectResponse)
        {
            this.Request = request;
            this.ResponseTimeout = responseTimeoutInMs;
            this.WaitForCorrectResponse = waitForCorrectResponse;
            this.TransactionSuccess = false;
            this.TransactionError = (request == null || !request.IsValid) ? TransactionErrorCode.UNEXPECTEDERROR : TransactionErrorCode.OK;
        }

        /// <summary> Gets the request sent by this transaction. </summary>
        public TransactionRequest Request { get; }

        /// <summary> Gets the response timeout in milliseconds as given (0: the default of the command, negative: no response). </summary>
        public int ResponseTimeout { get; }

        /// <summary> Gets if answers to earlier requests shall be skipped until the response to this request arrives. </summary>
        public bool WaitForCorrectResponse { get; }

        /// <summary> Returns true when the request expects no response (negative timeout). </summary>
        public bool SpecialTransactionNeedsNoResponse
        {
            get { return this.ResponseTimeout < 0; }
        }

        /// <summary> Gets or sets the error state of the transaction. </summary>
        public TransactionErrorCode TransactionError { get; set; }

        /// <summary> Gets or sets if the request was sent successfully. </summary>
        public bool TransactionSuccess { get; set; }

        /// <summary> Gets or sets the time the request was sent. </summary>
        public DateTime TransactionStartTime { get; set; }

        /// <summary> Gets or sets the received response frame (header, payload and CRC32 as read from the port); null until a response is received. </summary>
        public byte[] ResponseData { get; set; }

        /// <summary> Returns the bytes of the request frame to write to the port. </summary>
        public byte[] GetByteArrayRequest()
        {
            return this.Request.Transaction;
        }
    }
}

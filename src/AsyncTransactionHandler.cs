using System;
using System.Collections.Generic;
using System.Threading;
using Helpers;

namespace FtdiCommunication
{
    /// <summary>
    /// Supports asynchronous handling of transmit and receive calls.
    /// </summary>
    public class AsyncTransactionHandler
    {
        bool _isDisabled = false;
        /// <summary>
        /// Guards both lists together; _responses and _responseDates are parallel and must always
        /// be added to and removed from at the same index.
        /// </summary>
        object _responseLock;
        List<TransactionResponse> _responses;
        List<DateTime> _responseDates;

        /// <summary>
        /// Eventhandler for receipt of a response.
        /// </summary>
        /// <param name="response"></param>
        public void ResponseReceived(TransactionResponse response)
        {
            lock (_responseLock)
            {
                this._responses.Add(response);
                // The timestamp records arrival time, which CleanUp uses to age out responses that
                // no waiter claimed.
                this._responseDates.Add(DateTime.Now);

                EventWaitHandle waitHandle = null;
                // Signals the waiter by the named handle the response carries; if no handle with
                // that name exists, the response is only stored for a later WaitForResponse or
                // CleanUp.
                if(EventWaitHandle.TryOpenExisting(response.EventWaitHandleName, out waitHandle))
                {
                    waitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Holds the execution until a response is received or a timeout elapses.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="responseTimeoutInMs"></param>
        /// <returns></returns>
        public TransactionResponse WaitForResponse(TransactionRequest request, int responseTimeoutInMs = 0)
        {
            // Get the appropriate timeout for the request
            if (responseTimeoutInMs == 0)
            {
                if (!CommunicationBase.TIMEOUTS.TryGetValue(request.Command, out responseTimeoutInMs))
                {
                    responseTimeoutInMs = 5000;
                }
            }
            
            // Wait for response
            bool bStored;
            lock (_responseLock)
            {
                bStored = this._responses.Exists((item) => { return item.MessageId == request.MessageId; });
                if (!bStored)
                {
                    request.ResponseReceivedWaitEventHandle.Reset();
                }
            }
            bool bResponseReceived = bStored || EventHandling.WaitForEvent(request.ResponseReceivedWaitEventHandle, TimeSpan.FromMilliseconds(responseTimeoutInMs));

            // Break down wait as no response is available or a transaction parser thread has invalidly added a response
            lock (_responseLock)
            {
                if (this._responses.Count > 0)
                {
                    // Matches on message id only, so a response with the same id from another
                    // address or command would be taken; the first match in arrival order wins.
                    int iPos = this._responses.FindIndex((item) => { return item.MessageId == request.MessageId; });
                    if (iPos >= 0)
                    {
                        TransactionResponse res = this._responses[iPos];
                        this._responses.RemoveAt(iPos);
                        this._responseDates.RemoveAt(iPos);
                        // Links the response to its request so callers can relate them without a
                        // second lookup.
                        res.Request = request;
                        return res; 
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Deletes old responses so the function time consumption should rather be constant.
        /// </summary>
        public void CleanUp()
        {
            lock (_responseLock)
            {
                List<int> toDel = new List<int>();
                for (int i = 0; i < this._responseDates.Count; i++)
                {
                    int iResTimeout = 0;
                    if(!CommunicationBase.TIMEOUTS.TryGetValue(_responses[i].Command, out iResTimeout))
                    {
                        iResTimeout = 5000;
                    }
                    // A configured timeout of zero or less drops a stored response at the next
                    // cleanup. Example: a response stored at 10:00:00.000 with a 5000 ms timeout
                    // is removed by a cleanup after 10:00:05.000.
                    if (iResTimeout <= 0 ||
                        DateTime.Now > this._responseDates[i] + TimeSpan.FromMilliseconds(iResTimeout))
                    {
                        toDel.Add(i);
                    }
                }

                // Indices are removed from highest to lowest so earlier removals do not shift the
                // positions still to be deleted.
                for (int j = toDel.Count - 1; j >= 0; j--)
                {
                    this._responseDates.RemoveAt(toDel[j]);
                    this._responses.RemoveAt(toDel[j]);
                }
            }
        }

        /// <summary>
        /// Clears the response list.
        /// </summary>
        public void Clear()
        {
            lock(_responseLock)
            {
                this._responses.Clear();
                this._responseDates.Clear();
            }
        }

        /// <summary>
        /// Returns the number of available responses.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_responseLock)
                {
                    return this._responses.Count;
                }                
            }
        }


        /// <summary>
        /// Constructor for async transaction handling.
        /// </summary>
        public AsyncTransactionHandler()
        {
            this._isDisabled = false;
            this._responseLock = new object();
            this._responses = new List<TransactionResponse>();
            this._responseDates = new List<DateTime>();
        }
    }

}

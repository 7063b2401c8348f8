using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Manages the message exchange contexts being executed
    /// </summary>
    public class SendReceiveManager : IDisposable
    {
        #region Member Variables

        private bool _alreadyDisposed;

        /// <summary>
        /// The counter starts at 4 and Interlocked.Increment returns the new value, so the first
        /// identifier issued is 5.
        /// </summary>
        private int _linkedIdCounter = 4;

        private readonly object _linkedIdsInUseLock = new object();

        private HashSet<int> _linkedIdsInUse = new HashSet<int>();

        private readonly object _linkedIds2SendReceiveContextsLock = new object();

        private Dictionary<int, SendReceiveContext> _linkedIds2SendReceiveContexts = new Dictionary<int, SendReceiveContext>();

        /// <summary>
        /// Event which signals to stop the send receive process
        /// </summary>
        private ManualResetEvent _stopEvent = new ManualResetEvent(false);
        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Construct an instance of a send receive manager
        /// </summary>
        public SendReceiveManager()
        {
            // Identifiers 0 to 3 are marked in use permanently, so CreateLinkedId skips them even
            // after the counter wraps around.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The first several linkedIds are reserved for internal use only
            _linkedIdsInUse.Add(0);
            _linkedIdsInUse.Add(1);
            _linkedIdsInUse.Add(2);
            _linkedIdsInUse.Add(3);
            ft.Exit();
        }

        /// <summary>
        /// Destruct an instance of a message send receive manager
        /// </summary>
        ~SendReceiveManager()
        {
            Dispose(false);
        }

        #endregion

        #region Methods
        /// <summary>
        /// Release any resources used by this message send receive manager
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Tell the garbage collector not to run the finalizer
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release the resources used by this message send receive manager
        /// </summary>
        /// <param name="disposing">true if resources should be released;
        /// false if being called from the object's finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    // Closing the stop event from the finalizer is skipped for the same reason as
                    // in SendReceiveContext.
                    _stopEvent.Close();
                }
            }
            _alreadyDisposed = true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Indicates whether this object has already been disposed of
        /// </summary>
        public bool AlreadyDisposed
        {
            get { return _alreadyDisposed; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// This method is used to stop any existing send receive processes that may
        /// be waiting for messages to be exchanged
        /// </summary>
        public void Stop()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The stop event is manual-reset and is never reset here, so after Stop every current
            // and later wait is cancelled at once.
            _stopEvent.Set();
            ft.Exit();
        }

        /// <summary>
        /// Enter a message a message exchange context
        /// </summary>
        /// <param name="messageToSend">The message to send to the server</param>
        /// <returns>A message exchange context</returns>
        public SendReceiveContext EnterSendReceiveContext(Message messageToSend)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The identifier is reserved and the context registered before the message is stamped,
            // so a reply can always be routed once the message is sent.
            int linkedId = CreateLinkedId();
            SendReceiveContext sendReceiveContext = new SendReceiveContext(linkedId);
            RegisterSendReceiveContext(linkedId, sendReceiveContext);
            messageToSend.LinkedId = linkedId;

            ft.Exit();
            return sendReceiveContext;
        }

        /// <summary>
        /// Leave a message exchange context
        /// </summary>
        /// <param name="sendReceiveContext">The message exchange context</param>
        public void LeaveSendReceiveContext(SendReceiveContext sendReceiveContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The context is unregistered before its identifier is recycled, so a reused
            // identifier never maps to a context that is still being left.
            UnregisterSendReceiveContext(sendReceiveContext.LinkedId);
            RecycleLinkedId(sendReceiveContext.LinkedId);

            ft.Exit();
        }

        /// <summary>
        /// Wait for a message exchange context to complete
        /// </summary>
        /// <param name="sendReceiveContext">The message exchange context</param>
        /// <param name="timeout">Timeout value in milliseconds; infinite when left out</param>
        public void WaitForSendReceiveContext(SendReceiveContext sendReceiveContext, int timeout = Timeout.Infinite)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            WaitForSendReceiveContext(sendReceiveContext, null, timeout);
            ft.Exit();
        }

        /// <summary>
        /// Wait for a message exchange context to complete
        /// </summary>
        /// <param name="sendReceiveContext">The message exchange context</param>
        /// <param name="cancellationWaitHandle">Event which signals to stop waiting for completion</param>
        /// <param name="timeout">Timeout value in milliseconds</param>
        public void WaitForSendReceiveContext(SendReceiveContext sendReceiveContext, WaitHandle cancellationWaitHandle, int timeout)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (timeout != -1)
                ft.Log(FunctionTraceLevel.Diagnose, "Excuting for linkedId: {0} with timeout: {1}", sendReceiveContext.LinkedId, timeout);
            else
                ft.Log(FunctionTraceLevel.Diagnose, "Excuting for linkedId: {0} with infinite timeout", sendReceiveContext.LinkedId);

            // A private, never-signalled event stands in for a missing cancellation handle,
            // keeping the WaitAny array at three entries with fixed indices.
            bool cancellationWaitHandleCreatedHere = false;
            try
            {
                if (cancellationWaitHandle == null)
                {
                    cancellationWaitHandle = new ManualResetEvent(false);
                    cancellationWaitHandleCreatedHere = true;
                }
                // The indices follow the array order: 0 is the reply, 1 is the stop event, 2 is
                // cancellation. A timeout of -1 waits forever.
                int waitForId = WaitHandle.WaitAny(new WaitHandle[] { sendReceiveContext.Synchronizer, _stopEvent, cancellationWaitHandle }, timeout);
                switch (waitForId)
                {
                    case 0:
                        ft.Log(FunctionTraceLevel.Diagnose, "EventWaitHandle.WaitAny: succeeded to wait for sendReceiveContext.Synchronizer to be signaled");
                        break;
                    case 1:
                        ft.Log(FunctionTraceLevel.Diagnose, "EventWaitHandle.WaitAny: succeeded to wait for _stopEvent to be signaled => throw OperationCanceledException");
                        throw new OperationCanceledException("_stopEvent signaled");
                    case 2:
                        ft.Log(FunctionTraceLevel.Diagnose, "EventWaitHandle.WaitAny: succeeded to wait for cancellationWaitHandle to be signaled => throw OperationCanceledException");
                        throw new OperationCanceledException("cancellationWaitHandle signaled");
                    // On timeout or cancellation the context is still registered, so the caller
                    // must still call LeaveSendReceiveContext.
                    case WaitHandle.WaitTimeout:
                        ft.Log(FunctionTraceLevel.Diagnose, "EventWaitHandle.WaitAny: succeeded to wait for timeout: {0} milliseconds => throw TimeoutException", timeout);
                        throw new TimeoutException();
                    default:
                        ft.Log(FunctionTraceLevel.Info, "EventWaitHandle.WaitAny: returned unexpected out of range index: {0} => throw IndexOutOfRangeException", waitForId);
                        throw new IndexOutOfRangeException();
                }
            }
            finally
            {
                // Only the handle created here is closed; a caller-supplied handle stays open and
                // belongs to the caller.
                if (cancellationWaitHandleCreatedHere)
                {
                    cancellationWaitHandle.Close();
                }
                ft.Exit();
            }
        }

        /// <summary>
        /// Create a linked identifier
        /// </summary>
        /// <returns>The linked identifier</returns>
        public int CreateLinkedId()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            int linkedId = 0;
            bool IdInUse = false;
            do
            {
                IdInUse = false;
                // Interlocked keeps concurrent callers from getting the same counter value; at
                // int.MaxValue the counter wraps to negative numbers.
                linkedId = Interlocked.Increment(ref _linkedIdCounter);
                lock (_linkedIdsInUseLock)
                {   //Check if current linkedId is inUse
                    //Only use if the localId is not in use.
                    //It is unlikely to have a large number of clients at one time so
                    //we should be free in the very first iteration generally
                    if (_linkedIdsInUse.Contains(linkedId))
                    {
                        IdInUse = true;
                        // Inside a do-while, continue jumps to the loop condition, which is true,
                        // so the next counter value is tried.
                        continue;
                    }
                    else
                    {
                        IdInUse = false;
                    }
                }
            }
            while (IdInUse);

            lock (_linkedIdsInUseLock)
            {
                // The set is checked and added to under two separate locks, so a duplicate is kept
                // out by the unique counter value, not by this set.
                _linkedIdsInUse.Add(linkedId);
            }

            ft.Exit("LinkedId: {0}", linkedId);
            return linkedId;
        }

        /// <summary>
        /// Recycle a linked identifier
        /// </summary>
        /// <param name="linkedId">The linked identifier to recycle</param>
        public void RecycleLinkedId(int linkedId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Diagnose, "LinkedId: {0}", linkedId);

            lock (_linkedIdsInUseLock)
            {
                _linkedIdsInUse.Remove(linkedId);
            }

            ft.Exit();
        }

        /// <summary>
        /// Register a send receive context
        /// </summary>
        /// <param name="linkedId">The context's linked identifier</param>
        /// <param name="sendReceiveContext">The send receive context</param>
        public void RegisterSendReceiveContext(int linkedId, SendReceiveContext sendReceiveContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Diagnose, "LinkedId: {0}", linkedId);

            lock (_linkedIds2SendReceiveContextsLock)
            {
                // Dictionary.Add throws ArgumentException if the identifier is already registered.
                _linkedIds2SendReceiveContexts.Add(linkedId, sendReceiveContext);
            }

            ft.Exit();
        }

        /// <summary>
        /// Unregister a send receive context
        /// </summary>
        /// <param name="linkedId">The context's linked id</param>
        public void UnregisterSendReceiveContext(int linkedId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Diagnose, "LinkedId: {0}", linkedId);

            lock (_linkedIds2SendReceiveContextsLock)
            {
                _linkedIds2SendReceiveContexts.Remove(linkedId);
            }

            ft.Exit();
        }

        /// <summary>
        /// Retrieve the message exchange context
        /// </summary>
        /// <param name="linkedId">The context's linked id</param>
        /// <returns>The send receive context registered with the specified linked
        /// identifier</returns>
        /// <exception cref="KeyNotFoundException">No context is registered with the specified linked identifier.</exception>
        public SendReceiveContext RetrieveSendReceiveContext(int linkedId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Diagnose, "LinkedId: {0}", linkedId);

            SendReceiveContext sendReceiveContext = null;
            lock (_linkedIds2SendReceiveContextsLock)
            {
                // The indexer throws KeyNotFoundException for an unknown identifier; call
                // ContainsSendReceiveContext first when a reply may be stale.
                sendReceiveContext = _linkedIds2SendReceiveContexts[linkedId];
            }

            ft.Exit();
            return sendReceiveContext;
        }

        /// <summary>
        /// Check whether a send receive context exists
        /// </summary>
        /// <param name="linkedId">The context's linked id</param>
        /// <returns>true if the context exists; otherwise, false</returns>
        public bool ContainsSendReceiveContext(int linkedId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Diagnose, "LinkedId: {0}", linkedId);

            bool linkedIdContained = false;
            lock (_linkedIds2SendReceiveContextsLock)
            {
                linkedIdContained = _linkedIds2SendReceiveContexts.ContainsKey(linkedId);
            }

            ft.Exit("Result: {0}", linkedIdContained);
            return linkedIdContained;
        }
        #endregion
    }
}

/*
 * Carries one queued operation through the completion port: its IOType, the CompletionKey that
 * workers use to find the IOWorkItem, an optional payload buffer and reference, and the outcome.
 * When this context's AsyncCallback is passed to an asynchronous Begin call with the port as
 * state, it stores the IAsyncResult and queues this same context back onto the port.
 */
using System;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    public class IOContext
    {
        #region Public Methods

        public IOContext( IOType ioType, long completionKey )
        {
            _ioType = ioType;
            _completionKey = completionKey;
        }

        public IOContext( IOType ioType, long completionKey, object associatedReference )
        {
            _ioType = ioType;
            _completionKey = completionKey;
            _associatedReference = associatedReference;
        }

        public IOType IOType
        {
            get { return _ioType; }
            set { _ioType = value; }
        }

        public object AssociatedReference
        {
            get { return _associatedReference; }
            set { _associatedReference = value; }
        }

        public int NumberOfBytes
        {
            get { return _numberOfBytes; }
            set { _numberOfBytes = value; }
        }

        /// <summary>
        /// Fixed at construction; the worker routes the context by this value.
        /// </summary>
        public long CompletionKey
        {
            get { return _completionKey; }
        }

        public IAsyncResult AsyncResult
        {
            get { return _asyncResult; }
            set { _asyncResult = value; }
        }

        public IOData IOData
        {
            get { return _ioData; }
            set { _ioData = value; }
        }

        /// <summary>
        /// Success is judged only by LastException being null; NumberOfBytes plays no part.
        /// </summary>
        public bool IOSucceeded
        {
            get
            {
                return _lastException == null;
            }
        }

        public bool IOFailed
        {
            get
            {
                return _lastException != null;
            }
        }

        public Exception LastException
        {
            get { return _lastException; }
            set { _lastException = value; }
        }

        public long ObjectId
        {
            get { return _objectId; }
        }

        /// <summary>
        /// If AsyncState is not an IOCompletionPort, the cast throws and the exception is only
        /// logged. The context is then never queued, so no worker sees it.
        /// </summary>
        public void AsyncCallback( IAsyncResult asyncResult )
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );
            try
            {
                var ioCompletionPort = ( IOCompletionPort ) asyncResult.AsyncState;
                _asyncResult = asyncResult;
                ioCompletionPort.PostQueuedCompletionStatus( this, _completionKey );
            }
            catch( Exception ex )
            {
                functionTrace.Except( ex );
            }
            functionTrace.Exit();
        }

        #endregion

        #region Private Members

        private IOType _ioType;
        private object _associatedReference;
        private int _numberOfBytes;
        private long _completionKey;
        private IAsyncResult _asyncResult;
        private IOData _ioData;
        private Exception _lastException;

        private static long _objectIdCounter = 1;
        /// <summary>
        /// Each instance takes the next value of a shared counter through Interlocked, so
        /// concurrent constructions get distinct ids. The counter starts at 1, so the first context
        /// gets 2.
        /// </summary>
        private long _objectId = Interlocked.Increment( ref _objectIdCounter );

        #endregion
    }
}

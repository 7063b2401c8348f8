/*
 * Runs a managed completion queue served by a pool of worker threads. Producers call
 * PostQueuedCompletionStatus to enqueue an IOContext and release one semaphore count; they do so
 * directly, through PostUserIO or PostDisconnectIO, or from IOContext.AsyncCallback. Each worker
 * blocks in GetQueuedCompletionStatus, takes one context and runs the IOWorkItem registered under
 * that context's own CompletionKey. AssociateDevice hands out a fresh key and maps it to a work
 * item, and DisassociateDevice removes both. Start must run before posted contexts are processed;
 * Stop posts one stop context per worker, waits for their stopped events and then drops the stop
 * contexts nobody took.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    public class IOCompletionPort : IDisposable
    {
        // Completion keys 0 - 4 are reserved
        // user or device completion keys are allocated above them
        public const long CompletionKeyReserved0 = 0;
        public const long CompletionKeyReserved1 = 1;
        public const long CompletionKeyReserved2 = 2;
        public const long CompletionKeyStopRequested = 3;
        public const long CompletionKeyCounterInit = 4;

        #region Public Methods

        /// <summary>
        /// Sizes the pool to the machine's logical processor count, e.g. 8 workers on an 8-way
        /// machine; no thread exists until Start is called.
        /// </summary>
        public IOCompletionPort()
        {
            _numberOfWorkerThreads = ProcessorCount;
            AddSpecialCompletionKeys();
        }

        /// <summary>
        /// A count of 0 makes Start create no workers, so posted contexts stay queued until some
        /// worker exists.
        /// </summary>
        public IOCompletionPort( int numberOfWorkerThreads )
        {
            _numberOfWorkerThreads = numberOfWorkerThreads;
            AddSpecialCompletionKeys();
        }

        ~IOCompletionPort()
        {
            Dispose( false );
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Closes the shared semaphore only on explicit disposal; the finalizer path touches no
        /// other managed object. Worker threads are not stopped by this method; Stop does that.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if ( !_alreadyDisposed )
            {
                if ( disposing )
                {
                    _ioContextsSemaphore.Close();
                }

                _alreadyDisposed = true;
            }
        }

        public int NumberOfWorkerThreads
        {
            get { return _numberOfWorkerThreads; }
        }

        /// <summary>
        /// Each call adds a new set of workers to _workerThreads; Stop posts for and waits on every
        /// entry, then clears the list once they have all stopped.
        /// </summary>
        public void Start()
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );

            // Cleared before workers start because WorkerThreadProc exits at once while this flag
            // is true, so a restart after Stop would otherwise create threads that end
            // immediately.
            _stopRequested = false;
            for ( var i = 0; i < _numberOfWorkerThreads; ++i )
            {
                var workerThread = new WorkerThread( this );
                _workerThreads.Add( workerThread );
                workerThread.Start();
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Raises the pool size to at least the given minimum: current 4 with minimum 6 gives 6
        /// workers, current 8 with minimum 6 keeps 8. The raised size also applies to later Start
        /// calls.
        /// </summary>
        public void Start( int minimumNumberOfWorkerThreads )
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );

            functionTrace.Log( FunctionTraceLevel.Debug, "Number of worker threads => current: {0} minimum: {1}",
                _numberOfWorkerThreads, minimumNumberOfWorkerThreads );

            if ( _numberOfWorkerThreads < minimumNumberOfWorkerThreads )
            {
                _numberOfWorkerThreads = minimumNumberOfWorkerThreads;
            }

            _stopRequested = false;
            for ( var i = 0; i < _numberOfWorkerThreads; ++i )
            {
                var workerThread = new WorkerThread( this );
                _workerThreads.Add( workerThread );
                workerThread.Start();
            }

            functionTrace.Exit();
        }

        public void Stop()
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );

            // Set first, so a worker that finishes its current item and rechecks the flag exits
            // without waiting for more work; the stop context it leaves behind is removed later.
            _stopRequested = true;

            var events = new WaitHandle[_workerThreads.Count];
            for ( var i = 0; i < _workerThreads.Count; ++i )
            {
                // One stop context per tracked worker. Each worker leaves its loop after taking
                // exactly one, and a worker blocked in GetQueuedCompletionStatus can only be woken
                // by a posted context.
                var ioContext = new IOContext( IOType.IOStop, CompletionKeyStopRequested );
                PostQueuedCompletionStatus( ioContext, CompletionKeyStopRequested );
                // Covers every entry of _workerThreads, including workers from earlier Start calls.
                events[i] = _workerThreads[i].StoppedEvent;
            }

            // Ensure all worker threads have stopped
            var status = WaitForAllEvents( events, 30000 );
            // On timeout the worker list and any queued stop contexts are kept, so a later Stop
            // waits for the same workers again.
            if ( !status )
            {
                functionTrace.Log( FunctionTraceLevel.Warn, "Failed to wait for all worker threads to be signaled" );
            }
            else
            {
                // Cleared only after every worker has signalled, so the next Start begins with an
                // empty list.
                _workerThreads.Clear();
                // A stop context can be left unconsumed, for example by a worker that saw the flag
                // and exited, or by a thread whose Start failed. Left in the queue, it would end a
                // worker created by the next Start.
                RemoveLeftoverStopContexts();
            }

            functionTrace.Exit();
        }

        public bool IsStopRequested
        {
            get
            {
                return _stopRequested;
            }
        }

        /// <summary>
        /// Allocates a fresh key, then maps it to the work item; the caller puts that key on its
        /// IOContexts so workers route their completions to this item. The first device gets 5,
        /// since 1 to 4 are skipped.
        /// </summary>
        public virtual long AssociateDevice( IOWorkItem deviceIOWorkItem )
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );

            var completionKey = CreateCompletionKey();
            RegisterIOWorkItem( completionKey, deviceIOWorkItem );

            functionTrace.Log( FunctionTraceLevel.Debug, "Device CompletionKey: {0}", completionKey );

            functionTrace.Exit();
            return completionKey;
        }

        public virtual void DisassociateDevice( long completionKey )
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Device CompletionKey: {0}", completionKey );

            // Unmapped before the key leaves the in-use set, so the key cannot reach a new device
            // while its old mapping still exists. Contexts still queued with this key then take
            // the worker's warning path.
            UnregisterIOWorkItem( completionKey );
            RecycleCompletionKey( completionKey );

            functionTrace.Exit();
        }

        /// <summary>
        /// Both constructors call this, so CreateCompletionKey never returns 0 to 4: the counter
        /// passes through 1 to 4 and loops past them.
        /// </summary>
        protected void AddSpecialCompletionKeys()
        {
            _completionKeysInUse.Add( CompletionKeyReserved0 );
            _completionKeysInUse.Add( CompletionKeyReserved1 );
            _completionKeysInUse.Add( CompletionKeyReserved2 );
            _completionKeysInUse.Add( CompletionKeyStopRequested );
            _completionKeysInUse.Add( CompletionKeyCounterInit );
        }

        public virtual void PostUserIO( IOContext ioContext, long completionKey )
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, completionKey );

            // Only IOUser contexts are accepted; any other type throws before anything is queued.
            if ( ioContext.IOType != IOType.IOUser )
            {
                throw new ArgumentException( "ioContext.IOType != IOType.IOUser" );
            }

            PostQueuedCompletionStatus( ioContext, completionKey );

            functionTrace.Exit();
        }

        public virtual void PostDisconnectIO( IOContext ioContext, long completionKey )
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, completionKey );

            // Only IODisconnect contexts are accepted; any other type throws before anything is
            // queued.
            if ( ioContext.IOType != IOType.IODisconnect )
            {
                throw new ArgumentException( "ioContext.IOType != IOType.IODisconnect" );
            }

            PostQueuedCompletionStatus( ioContext, completionKey );

            functionTrace.Exit();
        }

        public virtual void PostQueuedCompletionStatus( IOContext ioContext, long completionKey )
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, completionKey );

            lock ( _ioContextsQueueLock )
            {
                _ioContextsQueue.Enqueue( ioContext );
            }
            // Released after the enqueue, so a worker woken by this count finds the context in the
            // queue. The semaphore count equals the number of queued contexts not yet claimed.
            _ioContextsSemaphore.Release();

            functionTrace.Exit();
        }

        /// <summary>
        /// Blocks with no timeout until a context is posted. Each count consumed here matches one
        /// queued entry, so the Dequeue under the lock finds an entry.
        /// </summary>
        public virtual IOContext GetQueuedCompletionStatus()
        {
            var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );

            _ioContextsSemaphore.WaitOne( Timeout.Infinite );
            lock ( _ioContextsQueueLock )
            {
                var ioContext = _ioContextsQueue.Dequeue();
                functionTrace.Exit();
                return ioContext;
            }
        }

        public static int ProcessorCount
        {
            get
            {
                return Environment.ProcessorCount;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Waits on the handles one after another against one shared deadline, instead of giving
        /// each the full timeout. With 30000 ms, if the first handle takes 12000 ms the second may
        /// wait at most 18000; once the deadline passes, remaining is 0 and each further WaitOne
        /// only polls. unchecked lets the TickCount arithmetic wrap instead of throwing in a
        /// checked build, so the difference stays right across TickCount rollover.
        /// </summary>
        private static bool WaitForAllEvents( WaitHandle[] events, int millisecondsTimeout )
        {
            var deadline = unchecked( Environment.TickCount + millisecondsTimeout );
            foreach ( var waitHandle in events )
            {
                var remaining = Math.Max( 0, unchecked( deadline - Environment.TickCount ) );
                if ( !waitHandle.WaitOne( remaining ) )
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the queue without stop contexts and takes one semaphore count per removed
        /// entry, which keeps count and queue length equal. A surplus count would let
        /// GetQueuedCompletionStatus pass its wait and Dequeue from an empty queue, which throws.
        /// The work runs under the queue lock, so no post interleaves.
        /// </summary>
        private void RemoveLeftoverStopContexts()
        {
            lock ( _ioContextsQueueLock )
            {
                var remainingContexts = new Queue<IOContext>();
                var removed = 0;
                foreach ( var queued in _ioContextsQueue )
                {
                    if ( queued.CompletionKey == CompletionKeyStopRequested )
                    {
                        ++removed;
                    }
                    else
                    {
                        remainingContexts.Enqueue( queued );
                    }
                }
                _ioContextsQueue = remainingContexts;
                for ( var i = 0; i < removed; ++i )
                {
                    _ioContextsSemaphore.WaitOne();
                }
            }
        }

        /// <summary>
        /// Takes counter values until one is not in the in-use set, then marks that value in use.
        /// Interlocked.Increment gives each caller a distinct value, so two concurrent callers
        /// cannot get the same key. The first call rejects 1 to 4 and returns 5; the next returns
        /// 6.
        /// </summary>
        protected virtual long CreateCompletionKey()
        {
            long completionKey = CompletionKeyReserved0;
            bool used = false;
            do
            {
                used = false;
                completionKey = Interlocked.Increment( ref _completionKeyCounter );
                lock ( _completionKeysInUseLock )
                {
                    if ( _completionKeysInUse.Contains( completionKey ) )
                    {
                        used = true;
                    }
                    else
                    {
                        used = false;
                    }
                }
            }
            while ( used );

            // Not used currently so mark it as in use
            lock ( _completionKeysInUseLock )
            {
                _completionKeysInUse.Add( completionKey );
            }

            return completionKey;
        }

        /// <summary>
        /// Only frees the key from the set. The counter never goes back, so CreateCompletionKey
        /// does not hand this value out again unless the counter wraps.
        /// </summary>
        protected virtual void RecycleCompletionKey( long completionKey )
        {
            lock ( _completionKeysInUseLock )
            {
                _completionKeysInUse.Remove( completionKey );
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the key is already mapped, so each key is
        /// registered once until UnregisterIOWorkItem runs.
        /// </summary>
        protected virtual void RegisterIOWorkItem( long completionKey, IOWorkItem ioWorkItem )
        {
            lock ( _key2IOWorkItemsLock )
            {
                _key2IOWorkItems.Add( completionKey, ioWorkItem );
            }
        }

        protected virtual void UnregisterIOWorkItem( long completionKey )
        {
            lock ( _key2IOWorkItemsLock )
            {
                _key2IOWorkItems.Remove( completionKey );
            }
        }

        /// <summary>
        /// Returns null for an unknown key instead of throwing; WorkerThreadProc treats null as a
        /// completion with no route and logs it.
        /// </summary>
        protected virtual IOWorkItem RetrieveIOWorkItem( long completionKey )
        {
            lock ( _key2IOWorkItemsLock )
            {
                try
                {
                    return _key2IOWorkItems[completionKey];
                }
                catch ( KeyNotFoundException )
                {
                    return null;
                }
            }
        }

        protected virtual bool ContainsIOWorkItem( long completionKey )
        {
            lock ( _key2IOWorkItemsLock )
            {
                return _key2IOWorkItems.ContainsKey( completionKey );
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Wraps one thread running the worker loop against its owning port. StoppedEvent is
        /// signalled when the loop ends or when the thread never started, and that event is what
        /// Stop waits for.
        /// </summary>
        protected class WorkerThread : IDisposable
        {
            public WorkerThread( IOCompletionPort ioCompletionPort )
            {
                _ioCompletionPort = ioCompletionPort;
                _thread = new Thread( new ThreadStart( WorkerThreadProc ) );
            }

            ~WorkerThread()
            {
                Dispose( false );
            }

            public void Dispose()
            {
                Dispose( true );
                GC.SuppressFinalize( this );
            }

            protected virtual void Dispose( bool disposing )
            {
                if ( !_alreadyDisposed )
                {
                    if ( disposing )
                    {
                        _stoppedEvent.Close();
                    }

                    _alreadyDisposed = true;
                }
            }

            public void Start()
            {
                var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );

                // Reset before starting so Stop waits for this run. If Thread.Start throws, the
                // event is set again, so Stop does not wait out its timeout for a thread that
                // never ran.
                _stoppedEvent.Reset();
                try
                {
                    _thread.Start();
                }
                catch ( Exception )
                {
                    _stoppedEvent.Set();
                }
                functionTrace.Exit();
            }

            public ManualResetEvent StoppedEvent
            {
                get
                {
                    return _stoppedEvent;
                }
            }

            private void WorkerThreadProc()
            {
                var functionTrace = FunctionTrace.Enter( System.Reflection.MethodBase.GetCurrentMethod() );

                // The flag is read before each blocking wait, so a worker that is already blocked
                // only notices Stop when it takes a stop context.
                while ( !_ioCompletionPort.IsStopRequested )
                {
                    var ioContext = _ioCompletionPort.GetQueuedCompletionStatus();

                    // Handle special completion keys cases
                    var completionKey = ioContext.CompletionKey;
                    // A stop context is never dispatched to a work item; taking one ends exactly
                    // this worker.
                    if ( completionKey == CompletionKeyStopRequested )
                    {
                        functionTrace.Log( FunctionTraceLevel.Debug,
                            "GetQueuedCompletionStatus: CompletionKey == CompletionKeyStopRequested => stop worker thread" );
                        break;
                    }

                    var ioWorkItem = _ioCompletionPort.RetrieveIOWorkItem( completionKey );
                    if ( ioWorkItem != null )
                    {
                        // Exceptions from a work item are logged and swallowed, so one failing
                        // completion does not end the worker thread.
                        try
                        {
                            ioWorkItem.Execute( ioContext );
                        }
                        catch ( Exception ex )
                        {
                            functionTrace.Except( ex );
                        }
                    }
                    else
                    {
                        // The context is dropped, for example when its device was disassociated
                        // while the completion was still queued.
                        functionTrace.Log( FunctionTraceLevel.Warn,
                            "Failed to find IOWorkItem for CompletionKey: {0}", completionKey );
                    }
                }

                // Set on both exits, the stop context and the stop flag, so Stop's wait sees this
                // worker as finished.
                _stoppedEvent.Set();

                functionTrace.Exit();

            }

            private Thread _thread;
            private IOCompletionPort _ioCompletionPort;
            private bool _alreadyDisposed;
            /// <summary>
            /// Starts signalled, so a worker that was created but never started counts as stopped.
            /// </summary>
            private ManualResetEvent _stoppedEvent = new ManualResetEvent( true );
        }

        #endregion

        #region Private Members

        private int _numberOfWorkerThreads;
        /// <summary>
        /// Holds the workers of every Start call since the last successful Stop, and Stop addresses
        /// all of them.
        /// </summary>
        private List<WorkerThread> _workerThreads = new List<WorkerThread>();

        private bool _stopRequested;

        private Queue<IOContext> _ioContextsQueue = new Queue<IOContext>();
        private readonly object _ioContextsQueueLock = new object();
        /// <summary>
        /// Counts queued contexts not yet claimed by a worker. It starts at 0, so workers block
        /// until the first post.
        /// </summary>
        private Semaphore _ioContextsSemaphore = new Semaphore( initialCount: 0, maximumCount: int.MaxValue );

        /// <summary>
        /// Last value issued; Interlocked.Increment makes 1 the first key tried.
        /// </summary>
        private long _completionKeyCounter;
        /// <summary>
        /// Holds the reserved keys plus every key currently assigned to a device.
        /// </summary>
        private HashSet<long> _completionKeysInUse = new HashSet<long>();
        private readonly object _completionKeysInUseLock = new object();

        private Dictionary<long, IOWorkItem> _key2IOWorkItems = new Dictionary<long, IOWorkItem>();
        private readonly object _key2IOWorkItemsLock = new object();

        private bool _alreadyDisposed;


        #endregion
    }
}

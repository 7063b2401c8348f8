using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// FsmActiveFsm is a special type of Fsm that has its own worker thread.
    /// The worker thread is responsible for queuing and process FsmEvent for themself.
    /// This class also queue events for itself and processing them.
    /// </summary>
    public abstract class FsmActiveFsm : Fsm, IDisposable
    {
        #region Protected Helper classes

        /// <summary>
        /// WorkerThread
        /// </summary>
        protected class WorkerThread : IDisposable
        {
            #region Fields (Fsm Internal)

            /// <summary>
            /// Each WorkerThread wraps one Thread, which can be started only once, so every
            /// FsmActiveFsm.Start creates a new WorkerThread.
            /// </summary>
            private Thread _thread;
            private FsmActiveFsm _activeFsm;
            private bool _alreadyDisposed = false;

            /// <summary>
            /// Starts signalled so a Stop that waits on a thread never started returns at once;
            /// Start resets it, and the thread sets it again on exit.
            /// </summary>
            private ManualResetEvent _stoppedEvent = new ManualResetEvent(true);

            #endregion

            #region Constructors

            /// <summary>
            /// Constructor for WorkerThread
            /// </summary>
            /// <param name="activeFsm">the FsmActiveFsm associated with the thread</param>
            public WorkerThread(FsmActiveFsm activeFsm)
            {
                _activeFsm = activeFsm;

                _thread = new Thread(this.WorkerThreadProc);
            }

            /// <summary>
            /// Destructor
            /// </summary>
            ~WorkerThread()
            {
                Dispose(false);
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!_alreadyDisposed)
                {
                    if (disposing)
                    {
                        // Only the wait handle is released; the thread itself is not stopped or
                        // joined here.
                        _stoppedEvent.Close();
                    }

                    _alreadyDisposed = true;
                }
            }

            #endregion

            #region Properties and Methods

            public void Start()
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

                _stoppedEvent.Reset();

                try
                {
                    _thread.Start();
                }
                catch (Exception e)
                {
                    ft.Except(e);
                    // If Thread.Start fails, the event is set again so Stop does not wait forever
                    // on a thread that never ran.
                    _stoppedEvent.Set();
                }

                ft.Exit();
            }


            public ManualResetEvent StoppedEvent
            {
                get { return _stoppedEvent; }
            }

            public int ThreadId
            {
                get
                {
                    return _thread.ManagedThreadId;
                }
            }

            #endregion

            #region WorkerThread procedure

            /// <summary>
            /// WorkerThreadProc retrieves and processes the queued Fsm events.
            /// </summary>
            private void WorkerThreadProc()
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

                // The flag is checked only between events; a worker blocked in GetQueuedEvent
                // wakes only when something is posted, which is why Stop posts SpecialStopEvent.
                while (!_activeFsm.IsStopRequested)
                {
                    FsmEvent evt = _activeFsm.GetQueuedEvent();

                    // Compared by reference, so only this instance's own stop object ends the
                    // loop, not another event with the same index.
                    if (evt == _activeFsm.SpecialStopEvent)
                    {
                        ft.Log(FunctionTraceLevel.Trace, "GetQueuedEvent: evt == SpecialStopEvent => stop worker thread");
                        break;
                    }

                    if (evt.IsDiscarded)
	                {
                        ft.Log(FunctionTraceLevel.Trace, "Event of type {0} has been discarded previously => do not process", evt.GetType().Name);
                        // Discarded events are dropped here; any waiter was already released by
                        // the Discard call itself.
                        continue;
	                }

                    try
                    {
                        _activeFsm.ProcessEvent(evt);
                    }
                    catch (Exception e)
                    {
                        // We want to protect our worker thread from a exception that happend unexpectedly.
                        // Log an error message and then pop to the worker thread's exit procedure
                        ft.Except(e);
                    }
                }

                _stoppedEvent.Set();

                ft.Exit();
            }

            #endregion
        }

        #endregion

        #region Fields

        private WorkerThread _workerThread;
        /// <summary>
        /// Volatile because it is written by the Stop caller and read by the worker thread.
        /// </summary>
        private volatile bool _stopRequested;
        private bool _alreadyDisposed = false;
        private enum SpecialEvents
        {
            SpecialStopEvent,
        }
        /// <summary>
        /// Created from a private enum so no caller-built event can equal it.
        /// </summary>
        private FsmEvent _specialStopEvent = new FsmEvent((int)SpecialEvents.SpecialStopEvent, typeof(SpecialEvents));
        private Queue<FsmEvent> _eventsQueue = new Queue<FsmEvent>();
        private readonly Object _eventsQueueLock = new Object();
        /// <summary>
        /// Counts queued events so GetQueuedEvent can block without polling; every Enqueue must be
        /// matched by exactly one Release.
        /// </summary>
        private Semaphore _eventsSemaphore = new Semaphore(0, Int32.MaxValue);

        #endregion
        #region Constructors

        /// <summary>
        /// Create new FsmActiveFsm (finite state machine with event-reading internal worker thread)
        /// </summary>
        /// <param name="name">name of Fsm.</param>
        public FsmActiveFsm(string name) : base(name, false)
        {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~FsmActiveFsm()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    // The queue and the worker are not stopped here; Stop should be called first,
                    // or a blocked GetQueuedEvent will throw on the closed semaphore.
                    _eventsSemaphore.Close();
                }

                _alreadyDisposed = true;
            }
        }

        #endregion

        #region Properties and Methods

        /// <summary>
        /// Start the active finite state machine.
        /// </summary>
        public virtual void Start()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // initialize states, just like in Fsm:ProcessEvent
            // before starting to process any events
            if (this.StatesCount == 0)
            {
                // States are filled here, before the thread exists, because with synchronization
                // off Fsm.ProcessEvent never initializes them lazily.
                this.InitializeStates();
            }

            _stopRequested = false;

            _workerThread = new WorkerThread(this);
            _workerThread.Start();

            ft.Exit();
        }

        /// <summary>
        /// Stop the active finite state machine.
        /// This call will wait until the FsmActiveFsm worker thread
        /// stop itself after finish processing all queued event.
        /// </summary>
        public virtual void Stop()
        {
            // A timeout of -1 waits without limit.
            Stop(-1);
        }

        /// <summary>
        /// Stop the active finite state machine.
        /// This call will wait until the FsmActiveFsm worker thread
        /// stop itself after finish processing all queued event.
        /// </summary>
        public virtual void Stop(int millisecondsTimeout)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // 1.) Set the stop request flag to true, to make sure not waiting
            // indefinitely in GetQueuedEvent().
            _stopRequested = true;

            // 2.) Grab the ThreadId of the worker thread.
            int callerThreadId = _workerThread.ThreadId;

            // 3.) Post the special event, so that the worker thread knew to leave.
            PostQueuedEvent(_specialStopEvent);

            // 4.) Test if this call is called from within the worker thread itself.
            //     If it is, then don't wait for the thread.
            if (Thread.CurrentThread.ManagedThreadId != callerThreadId)
            {
                // 5.) Now wait for all event processing to finish before returning to the caller.
                if (!_workerThread.StoppedEvent.WaitOne(millisecondsTimeout))
                {
                    ft.Log(FunctionTraceLevel.Warning, "Failed to wait for worker thread to be signaled");
                }
            }
            else
            {
                ft.Log("Called from FsmActiveFsm WorkerThread WorkerThreadProc itself " + 
                    "=> no need to wait for thread to stop");
            }

            // 6.) Synchronize access to the lockable events queue
            lock (_eventsQueueLock)
            {
                // 7.) Remove all events from the queue
                while (_eventsQueue.Count > 0 && _eventsSemaphore.WaitOne(0))
                {
                    FsmWaitableEvent evt = _eventsQueue.Dequeue() as FsmWaitableEvent;

                    // 8.) Notify the waiting party
                    if (evt != null)
                    {
                        evt.ProcessResult = FsmWaitableEvent.ProcessResultCode.NotProcessedBecauseOfFsmStop;
                        evt.ProcessIndicator.Set();
                    }
                }
            }

            ft.Exit();
        }

        public bool IsStopRequested
        {
            get
            {
                return _stopRequested;
            }
        }

        /// <summary>
        /// Post event to be processed in the worker thread.
        /// </summary>
        /// <param name="evt"></param>
        public virtual void PostQueuedEvent(FsmEvent evt)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Trace, "FsmEvent: {0}", evt);

            lock (_eventsQueueLock)
            {
                // Enqueue comes before Release so a woken reader always finds an item to dequeue.
                _eventsQueue.Enqueue(evt);
            }

            _eventsSemaphore.Release();
            
            ft.Exit();
        }

        /// <summary>
        /// Retrieve event to be processed in the worker thread.
        /// </summary>
        /// <returns>Event to be processed</returns>
        public virtual FsmEvent GetQueuedEvent()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEvent evt = null;

            // Blocks with no timeout until an event is posted; throws ObjectDisposedException once
            // Dispose has closed the semaphore.
            _eventsSemaphore.WaitOne(-1);

            lock (_eventsQueueLock)
            {
                evt = _eventsQueue.Dequeue();
            }

            ft.Log("Retrieved queued FsmEvent: {0}", evt);

            ft.Exit();

            return evt;
        }

        /// <summary>
        /// Retrieve current event queue as an array.
        /// </summary>
        /// <returns>array of Event </returns>
        /// <remarks>
        /// This function is provided for debugging purpose.
        /// </remarks>
        public virtual FsmEvent[] EventsToArray()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEvent[] events = null;

            lock (_eventsQueueLock)
            {
                // Returns a snapshot copy; the live queue may change immediately after.
                events = _eventsQueue.ToArray();
            }

            ft.Exit();

            return events;

        }

        /// <summary>
        /// Special event to terminate the active fsm thread
        /// </summary>
        public FsmEvent SpecialStopEvent
        {
            get
            {
                return _specialStopEvent;
            }

        }

        #endregion
    }
}

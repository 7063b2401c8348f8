using System;
using System.Collections.Generic;
using System.Threading;

using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Pool with one management thread that hands queued work to dedicated worker threads, grows up
    /// to MaxThreads, keeps at least MinThreads, and trims idle threads every 5 seconds from a
    /// moving average of busy threads.
    /// </summary>
    public class CustomThreadPool
    {
        /// <summary>
        /// Owns one thread that runs a single work item per signal and then calls the registered
        /// completion callback on that same thread.
        /// </summary>
        private class WorkerThread
        {
            /// <summary>
            /// The delegate for the method that is called after each work item.
            /// </summary>
            /// <param name="context">Caller defined context.</param>
            public delegate void WorkItemCompletedCallback(Object context);

            private Thread _thread;
            private AutoResetEvent _workItemEvent;
            private AutoResetEvent _shutdownEvent;
            private AutoResetEvent _shutdownCompleteEvent;
            private WaitCallback _execute;
            private Object _parameter;
            private WorkItemCompletedCallback _workItemCompleteCallback;
            private Object _workItemCompleteContext;

            /// <summary>
            /// The constructor.
            /// </summary>
            public WorkerThread()
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                _workItemEvent = new AutoResetEvent(false);
                _workItemCompleteCallback = null;
                _workItemCompleteContext = null;
                _shutdownEvent = new AutoResetEvent(false);
                _shutdownCompleteEvent = new AutoResetEvent(false);
                _execute = null;
                _parameter = null;

                // The thread starts inside the constructor, so callers must register the
                // completion callback before the first ExecuteWorkItem.
                _thread = new Thread(ThreadMain);
                _thread.Start();

                trace.Exit();
            }

            /// <summary>
            /// Registers a callback for the work item completion.
            /// </summary>
            /// <param name="callback">The callback.</param>
            /// <param name="callbackContext">Context for the callback.</param>
            public void RegisterWorkItemCompletedCallback(WorkItemCompletedCallback callback, Object callbackContext)
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                _workItemCompleteCallback = callback;
                _workItemCompleteContext = callbackContext;

                trace.Exit();
            }

            /// <summary>
            /// Gets the event that indicates shutdown completion.
            /// </summary>
            public AutoResetEvent ShutdownComplete 
            {
                get
                {
                    return _shutdownCompleteEvent;
                }
            }

            /// <summary>
            /// Gets the thread identifier.
            /// </summary>
            public int ThreadId
            {
                get
                {
                    return _thread.ManagedThreadId;
                }
            }

            /// <summary>
            /// Requests an orderly shutdown. This has to be followed by waiting for the ShutdownComplete event.
            /// </summary>
            public void Shutdown()
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                _shutdownEvent.Set();

                trace.Exit();
            }

            /// <summary>
            /// Entry point for the thread.
            /// </summary>
            /// <param name="eventArg">Not used.</param>
            private void ThreadMain(Object eventArg)
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
                WaitHandle[] events = new WaitHandle[] { _workItemEvent, _shutdownEvent };
                bool shutdownRequested = false;

                while (!shutdownRequested)
                {
                    // Work is listed before shutdown, and WaitAny returns the lowest signalled
                    // index, so a pending work item runs before a shutdown request signalled at
                    // the same time.
                    int index = WaitHandle.WaitAny(events);
                    switch (index)
                    {
                        case 0:
                            // The completion callback still runs when no work item is set, so the
                            // pool can hand out backlog or mark the thread idle again.
                            if (_execute != null)
                            {
                                _execute(_parameter);
                                if (_workItemCompleteCallback != null)
                                {
                                    _workItemCompleteCallback(_workItemCompleteContext);
                                }
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.Warning, "Work item not set");

                                if (_workItemCompleteCallback != null)
                                {
                                    _workItemCompleteCallback(_workItemCompleteContext);
                                }
                            }
                            break;
                                  
                        case 1:
                            trace.Log("Thread shutdown requested");
                            shutdownRequested = true;
                            break;

                        default:
                            trace.Log(FunctionTraceLevel.Warning, "Unknown wait event triggered with WaitIndex: {0}", index); 
                            break;                     
                    }
                }

                _shutdownCompleteEvent.Set();

                trace.Exit();
            }

            /// <summary>
            /// Dispatches an event toi execute the specified work item.
            /// </summary>
            /// <param name="execute">The execution method.</param>
            /// <param name="parameter">Additional parameters.</param>
            public void ExecuteWorkItem(WaitCallback execute, Object parameter)
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Only one item is held at a time; a second call before the thread picks up the
                // first replaces it, and the auto-reset event collapses both signals into one run.
                _execute = execute;
                _parameter = parameter;
                _workItemEvent.Set();

                trace.Exit();
            }
        }

        private enum ThreadState
        {
            Idle = 0,
            Busy = 1
        };

        /// <summary>
        /// Pool bookkeeping for one worker. ThreadState is an int rather than the enum so it can be
        /// changed with Interlocked.Exchange.
        /// </summary>
        private class ThreadPoolThread
        {
            public WorkerThread WorkerThread;
            public int ThreadState;     // 0 - Idle or 1 - Busy
        }

        private class ThreadPoolWorkItem
        {
            public WaitCallback ExecuteMethod;
            public Object Parameter;
        }

        // Maximum number of pending workitems.
        private const int _maxPendingWorkItemLimit = 5000;

        // Default maximum number of threads
        private const int _defaultMaxThreads = 60;

        // Default minimum number of threads
        private const int _defaultMinThreads = 5;

        // Moving average calculation period
        private const int _movingAveragePeriodInSec = 5;

        /// <summary>
        /// 5 s times 1000 gives 5000 ms, used as both the first due time and the period of the
        /// averaging timer.
        /// </summary>
        private const int _movingAveragePeriodMillisec = _movingAveragePeriodInSec * 1000;

        private const int _movingAverageWeightPeriodInMin = 15;

        // Shutdown timeout: 10s
        private const int _shutdownTimeout = 10000;

        // Maximum number of threads.
        private int _maxThreads;

        // Minimum number of threads.
        private int _minThreads;

        // Work items enqueued for immediate execution.
        private Queue<ThreadPoolWorkItem> _workItemQueue;

        // Work items that could be enqueued in work item queue
        private Queue<ThreadPoolWorkItem> _backlog;

        // Signal non empty _workItemQueue
        private Semaphore _workItemSemaphore;

        private List<ThreadPoolThread> _threads;

        private Thread _managementThread;

        // To signal shutdown.
        private AutoResetEvent _shutdownEvent;

        // To signal completion of shutdown process.
        private AutoResetEvent _shutdownEventComplete;

        // Event to signal max or min thread count change
        private AutoResetEvent _threadCountChangeEvent;

        // Timer that is used for moving average calculation.
        private Timer _movingAverageTimer;

        // Moving average calculation
        private double _previousMovingAverage;
        private double _expCoffMovingAverage;

        // To count the number of thread pool threads that are busy processing a work item.
        private long _busyThreadCount;

        public CustomThreadPool()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            _maxThreads = _defaultMaxThreads;
            _minThreads = _defaultMinThreads;
            _shutdownEvent = new AutoResetEvent(false);
            _shutdownEventComplete = new AutoResetEvent(false);
            _threadCountChangeEvent = new AutoResetEvent(false);
            _workItemQueue = new Queue<ThreadPoolWorkItem>();
            _backlog = new Queue<ThreadPoolWorkItem>();
            // Every enqueue releases one count, so more than 5000 items waiting for dispatch make
            // Release throw SemaphoreFullException.
            _workItemSemaphore = new Semaphore(0, _maxPendingWorkItemLimit);
            _threads = new List<ThreadPoolThread>();
            _busyThreadCount = 0;

            AutoResetEvent threadStarted = new AutoResetEvent(false);
            _managementThread = new Thread(ThreadMain);
            _managementThread.Start(threadStarted);
            // Blocks until the management thread has created the first MinThreads workers, so
            // _threads is filled before the constructor returns.
            threadStarted.WaitOne();

            // The busy count is still 0 here, so the average starts from zero.
            _previousMovingAverage = (double)_busyThreadCount;
            _expCoffMovingAverage = -1.0;

            _movingAverageTimer = new Timer(CalculateMovingAverage, null, _movingAveragePeriodMillisec, _movingAveragePeriodMillisec);

            trace.Exit();
        }

        /// <summary>
        /// The process-wide pool, the one held by Singleton&lt;CustomThreadPool&gt;.
        /// </summary>
        public static CustomThreadPool Instance
        {
            get { return Singleton<CustomThreadPool>.Instance; }
        }

        /// <summary>
        /// The maximum number of threads of a thread pool.
        /// If the new max threads setting is less than the minimum # of threads, argumant exception will be thrown
        /// </summary>
        public int MaxThreads
        {
            get
            {
                return _maxThreads;
            }
            set
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Min and max are checked one at a time; to move both past each other, change the
                // one that widens the range first. Values below zero are not rejected.
                if (value < _minThreads)
                {
                    throw new ArgumentException("value < _minThreads");
                }

                _maxThreads = value;

                _threadCountChangeEvent.Set();

                trace.Exit("Maximum number of thread pool threads: {0}", _maxThreads);
            }
        }

        /// <summary>
        /// The minimum number of threads of a thread pool.
        /// If the new min threads setting is greater than the maximum # of threads, argumant exception will be thrown
        /// </summary>
        public int MinThreads
        {
            get
            {
                return _minThreads;
            }
            set
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (value > _maxThreads)
                {
                    throw new ArgumentException("value > _maxThreads");
                }

                _minThreads = value;

                _threadCountChangeEvent.Set();

                trace.Exit("Minimum number of thread pool threads: {0}", _minThreads);
            }
        }

        /// <summary>
        /// Queues a work item to the thread pool.
        /// This method is constant with the similar method in the .NET ThreadPool class.
        /// </summary>
        /// <param name="workItem">The work item as a WaitCallback.</param>
        public void QueueUserWorkItem(WaitCallback workItem)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            ThreadPoolWorkItem item = new ThreadPoolWorkItem();

            item.ExecuteMethod = workItem;

            lock (_workItemQueue)
            {
                _workItemQueue.Enqueue(item);
            }

            // Released after the lock is left; each release wakes the management thread once for
            // one DispatchWorkitem call, which dequeues one item.
            _workItemSemaphore.Release();

            trace.Exit();
        }

        /// <summary>
        /// Queues a work item with additional parameters to the thread pool.
        /// This method is constant with the similar method in the .NET ThreadPool class.
        /// </summary>
        /// <param name="workItem">The work item as a Waitcallback.</param>
        /// <param name="state">The additional parameters.</param>
        public void QueueUserWorkItem(WaitCallback workItem, Object state)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            ThreadPoolWorkItem item = new ThreadPoolWorkItem();

            item.ExecuteMethod = workItem;
            item.Parameter = state;

            lock (_workItemQueue)
            {
                _workItemQueue.Enqueue(item);
            }

            _workItemSemaphore.Release();

            trace.Exit();
        }

        public void Shutdown()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            _shutdownEvent.Set();
            // Waits at most 10 s and ignores the result, so it can return before the worker
            // threads have stopped.
            _shutdownEventComplete.WaitOne(_shutdownTimeout);

            trace.Exit();
        }

        /// <summary>
        /// This method is called by the completion of each work item.
        /// The free worker thread checks the backlog and executes a waiting work item.
        /// If there is no more work item pending, marks it as idle so that new work items can be immediately be accepted.
        /// </summary>
        /// <param name="context"></param>
        private void WorkItemComplete(Object context)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // The context is the ThreadPoolThread that CreatePoolThread registered along with this
            // callback.
            ThreadPoolThread threadInfo = (ThreadPoolThread)context;
            ThreadPoolWorkItem item = null;

            lock (_backlog)
            {
                if (_backlog.Count > 0)
                {
                    item = _backlog.Dequeue();
                }
                else
                {
                    // The idle state and the busy count change together here, mirroring the two
                    // increments in DispatchWorkitem.
                    Interlocked.Exchange(ref threadInfo.ThreadState, (int)ThreadState.Idle);
                    Interlocked.Decrement(ref _busyThreadCount);
                }
            }

            // A backlog item runs on the same thread, which stays Busy and keeps its share of the
            // busy count.
            if (item != null)
            {
                trace.Log("Backlog found => queue existing work item");

                threadInfo.WorkerThread.ExecuteWorkItem(item.ExecuteMethod, item.Parameter);
            }
            else
            {
                trace.Log("Backlog not found => thread pool thread now idle");
            }

            trace.Exit();
        }

        /// <summary>
        /// Creates a thread pool thread
        /// </summary>
        /// <returns>The created thread.</returns>
        private ThreadPoolThread CreatePoolThread()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            ThreadPoolThread ret = new ThreadPoolThread();
            ret.WorkerThread = new WorkerThread();
            ret.ThreadState = (int)ThreadState.Idle;
            // The completion callback receives the pool entry it belongs to, so WorkItemComplete
            // knows which worker became free.
            ret.WorkerThread.RegisterWorkItemCompletedCallback(WorkItemComplete, ret);

            trace.Exit();
            return ret;
        }

        /// <summary>
        /// The main entry point of the "management" thread.
        /// </summary>
        /// <param name="parameter">Not used.</param>
        private void ThreadMain(Object parameter)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            AutoResetEvent threadStarted = (AutoResetEvent)parameter;


            // to reduce the spike in the beginning we create the min number of threads here
            for (int i = 0; i < _minThreads; i++)
            {
                // Runs before threadStarted is set, so the constructor sees these threads and no
                // other thread touches _threads yet.
                ThreadPoolThread workerThread = CreatePoolThread();
                _threads.Add(workerThread);
            }

            // let main thread proceed 
            threadStarted.Set();

            // Index order sets priority: pending work is dispatched before count changes or
            // shutdown, as WaitAny reports the lowest signalled handle.
            WaitHandle[] events = new WaitHandle[] { _workItemSemaphore, _threadCountChangeEvent, _shutdownEvent };
            bool done = false;

            while (!done)
            {
                int index = WaitHandle.WaitAny(events);
                switch (index)
                {
                    case 0: // work item enqueued
                        DispatchWorkitem();
                        break;

                    case 1: // max or min thread count changed 
                        AdjustMinMaxThreadCount();
                        break;

                    case 2: // shutdown
                        done = true;
                        break;
                }
            }

            trace.Log("Stop moving average timer");
            // The timer is stopped first so a trimming pass cannot edit _threads while the workers
            // are being shut down.
            _movingAverageTimer.Dispose();

            lock (_threads)
            {
                int numThreads = _threads.Count;

                if (numThreads > 0)
                {
                    // allocate an array that can hold all shutdown complete event handles
                    WaitHandle[] shutdownHandles = new WaitHandle[numThreads];

                    for (int i = 0; i < numThreads; i++)
                    {
                        _threads[i].WorkerThread.Shutdown();
                        shutdownHandles[i] = _threads[i].WorkerThread.ShutdownComplete;
                    }

                    trace.Log("Wait for all thread pool thread to shutdown");
                    // Waits up to 10 s for all workers; a thread still running a long work item is
                    // left behind once the wait runs out.
                    WaitHandle.WaitAll(shutdownHandles, _shutdownTimeout);
                    trace.Log("Thread pool threads shutdown completed");
                }

                trace.Log("Empty thread pool thread list");
                _threads.Clear();
            }

            _shutdownEventComplete.Set();

            trace.Exit();
        }

        /// <summary>
        /// Timer callback. Uses an exponential moving average: with a 5 s period and a 15 min
        /// weight, coefficient = exp(-5/900), about 0.99446, so each sample adds about 0.55% of the
        /// current busy count.
        /// </summary>
        private void CalculateMovingAverage(Object parameter)
        {
            int currentThreadCount = 0;
            long currentBusyThreadCount = 0;

            // The count and busy total are read under the lock so both belong to the same moment.
            lock (_threads)
            {
                currentThreadCount = _threads.Count;
                currentBusyThreadCount = Interlocked.Read(ref _busyThreadCount);
            }

            if (_expCoffMovingAverage == -1.0)
            {
                _expCoffMovingAverage = Math.Exp(-((double)_movingAveragePeriodInSec) / (_movingAverageWeightPeriodInMin * 60.0));
            }

            // moving average = (current value) * (something very small) + (something small) * (prev value)
            double newMovingAverage = (1 - _expCoffMovingAverage) * (double)currentBusyThreadCount + (double)_expCoffMovingAverage * _previousMovingAverage;
            _previousMovingAverage = newMovingAverage;

            int newRecommendedThreadCount = (int)Math.Round(newMovingAverage, 0);

            // shutdown threads if necessary
            if (newRecommendedThreadCount < currentThreadCount && newRecommendedThreadCount > currentBusyThreadCount)
            {
                int shutdownThreadCount = currentThreadCount - newRecommendedThreadCount;

                lock (_threads)
                {
                    int shutdownCount = 0;
                    // Re-read under the lock, as dispatch may have added threads since the first
                    // read.
                    currentThreadCount = _threads.Count;

                    if (currentThreadCount - shutdownThreadCount < _minThreads)
                    {
                        // Never trims below MinThreads. For example, 12 threads, a target of 3 and
                        // a minimum of 5 give 7 threads to shut down instead of 9.
                        shutdownThreadCount = currentThreadCount - _minThreads;
                    }

                    List<ThreadPoolThread> newThreadPool = new List<ThreadPoolThread>();
                    for (int i = 0; i < currentThreadCount; i++)
                    {
                        // Only idle threads are stopped; busy ones stay, so fewer threads than
                        // planned may be removed.
                        if (shutdownCount < shutdownThreadCount && _threads[i].ThreadState == (int)ThreadState.Idle)
                        {
                            _threads[i].WorkerThread.Shutdown();
                            shutdownCount++;
                        }
                        else
                        {
                            newThreadPool.Add(_threads[i]);
                        }
                    }
                    // If every thread was removed the list is not replaced and keeps the stopped
                    // workers.
                    if(newThreadPool.Count > 0)
                    {
                        _threads.Clear();
                        _threads.AddRange(newThreadPool);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a new work item that has been enqueued by QueueUserWorkItem method.
        /// </summary>
        private void DispatchWorkitem()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            ThreadPoolWorkItem item = null;
            bool itemQueued = false;

            lock (_workItemQueue)
            {
                // The queue can be empty when the semaphore count runs ahead of the queue
                // contents, so a missing item is allowed.
                if (_workItemQueue.Count > 0)
                {
                    item = _workItemQueue.Dequeue();
                }
                else
                {
                    trace.Log("Work item queue is empty");
                }
            }

            if (item == null)
            {
                trace.Log("No work item found");
                return;
            }

            lock (_threads)
            {
                // look for an idle thread.
                foreach (ThreadPoolThread threadInfo in _threads)
                {
                    if (threadInfo.ThreadState == (int)ThreadState.Idle)
                    {
                        trace.Log("Found idle thread => queue work item");

                        // queue a work item to this thread.
                        Interlocked.Exchange(ref threadInfo.ThreadState, (int)ThreadState.Busy);
                        threadInfo.WorkerThread.ExecuteWorkItem(item.ExecuteMethod, item.Parameter);
                        // The average is raised at once to the new busy count so a burst of work
                        // is not trimmed away by a stale low average.
                        _previousMovingAverage = Math.Max(Interlocked.Increment(ref _busyThreadCount), _previousMovingAverage);

                        itemQueued = true;
                        break;
                    }
                }
            }

            if (!itemQueued)
            {
                // all threads busy
                lock (_threads)
                {
                    if (_threads.Count < _maxThreads)
                    {
                        trace.Log("Create new thread and queue work item");

                        ThreadPoolThread threadInfo = CreatePoolThread();

                        // Set Busy before the thread is added to the list, so no other dispatch
                        // takes it as idle.
                        threadInfo.ThreadState = (int)ThreadState.Busy;
                        _threads.Add(threadInfo);
                        threadInfo.WorkerThread.ExecuteWorkItem(item.ExecuteMethod, item.Parameter);
                        _previousMovingAverage = Math.Max(Interlocked.Increment(ref _busyThreadCount), _previousMovingAverage);

                        itemQueued = true;
                    }
                }
            }

            if (!itemQueued)
            {
                // max threads reached.   put this item into the backlog.
                trace.Log("No idle thread and max thread reached => queue work item to backlogs");

                lock (_threads)
                {
                    lock (_backlog)
                    {
                        foreach (ThreadPoolThread threadInfo in _threads)
                        {
                            if (threadInfo.ThreadState == (int)ThreadState.Idle)
                            {
                                Interlocked.Exchange(ref threadInfo.ThreadState, (int)ThreadState.Busy);
                                threadInfo.WorkerThread.ExecuteWorkItem(item.ExecuteMethod, item.Parameter);
                                _previousMovingAverage = Math.Max(Interlocked.Increment(ref _busyThreadCount), _previousMovingAverage);

                                itemQueued = true;
                                break;
                            }
                        }

                        if (!itemQueued)
                        {
                            // Backlog items are only taken when a worker finishes a work item
                            // (WorkItemComplete); nothing else starts them.
                            _backlog.Enqueue(item);
                        }
                    }
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Runs on the management thread after a MinThreads or MaxThreads change; it trims from the
        /// end of the list, whether those threads are idle or busy.
        /// </summary>
        private void AdjustMinMaxThreadCount()
        {
            lock (_threads)  
            {
                int currentThreadCount = _threads.Count;
                
                if (currentThreadCount > _maxThreads)
                {
                    // eliminate extra threads
                    for (int i = currentThreadCount; i > _maxThreads; i--)
                    {
                        // Shutdown only signals; a busy thread finishes its current item before it
                        // exits.
                        _threads[i - 1].WorkerThread.Shutdown();
                        _threads.RemoveAt(i - 1);
                    }
                } 
                else if (currentThreadCount < _minThreads)
                {
                    // create more threads
                    for (int i = currentThreadCount; i < _minThreads; i++)
                    {
                        ThreadPoolThread workItem = CreatePoolThread();
                        
                        _threads.Add(workItem);
                    }
                }
            }
        }
    }
}

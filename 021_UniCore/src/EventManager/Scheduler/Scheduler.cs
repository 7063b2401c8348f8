using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using Uni.Core.EventManager.Interfaces;

namespace Uni.Core.EventManager.Scheduler
{
    /// <summary>
    /// Publishes each scheduled event through the event manager, on a timer per event.
    /// </summary>
    public class Scheduler : IScheduler
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IScheduledEvent[] _events;
        private readonly IEventManager _eventManager;
        private readonly Dictionary<IScheduledEvent, Timer> _timers = new Dictionary<IScheduledEvent, Timer>();

        public Scheduler(IScheduledEvent[] events, IEventManager eventManager)
        {
            _events = events;
            _eventManager = eventManager;
        }

        public void Start()
        {
            lock (_timers)
            {
                // Events that already have a timer are skipped, so a second Start adds no
                // duplicate timers or PeriodChanged subscriptions.
                foreach (var scheduled in _events.Where(e => !_timers.ContainsKey(e)))
                {
                    scheduled.PeriodChanged += OnPeriodChanged;
                    // The first publication comes after one Period. A Reset event fires once per
                    // arming; others repeat every Period.
                    _timers[scheduled] = new Timer(Publish, scheduled, scheduled.Period, Repeat(scheduled));
                }
            }
        }

        /// <summary>
        /// Returns once no publication is running any more.
        /// </summary>
        public void Stop()
        {
            KeyValuePair<IScheduledEvent, Timer>[] timers;
            lock (_timers)
            {
                // The map is emptied under the lock, so OnPeriodChanged can no longer find, and
                // re-arm, a timer being disposed.
                timers = _timers.ToArray();
                _timers.Clear();
            }
            foreach (var timer in timers)
            {
                timer.Key.PeriodChanged -= OnPeriodChanged;
                using (var stopped = new ManualResetEvent(false))
                {
                    // Dispose returns false for an already-disposed timer and then never signals,
                    // so the wait happens only on true. Stop must not run inside a scheduled
                    // publication, which would wait on itself.
                    if (timer.Value.Dispose(stopped))
                    {
                        stopped.WaitOne();
                    }
                }
            }
        }

        private void Publish(object state)
        {
            var scheduled = (IScheduledEvent)state;
            // Failures are logged so that no exception escapes the timer callback.
            try
            {
                _eventManager.Publish(this, scheduled.CreateEvent());
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Publishing a scheduled event failed: {0}", e);
            }
            // A Reset event is re-armed only after publishing ends, so its period counts from the
            // end of the last run and runs never overlap.
            if (scheduled.Reset)
            {
                OnPeriodChanged(scheduled, EventArgs.Empty);
            }
        }

        private void OnPeriodChanged(object sender, EventArgs e)
        {
            var scheduled = (IScheduledEvent)sender;
            lock (_timers)
            {
                // After Stop, or for an event not started, there is no timer to change.
                if (_timers.TryGetValue(scheduled, out var timer))
                {
                    timer.Change(scheduled.Period, Repeat(scheduled));
                }
            }
        }

        /// <summary>
        /// An infinite repeat makes the timer fire once.
        /// </summary>
        private static TimeSpan Repeat(IScheduledEvent scheduled) => scheduled.Reset ? Timeout.InfiniteTimeSpan : scheduled.Period;
    }
}

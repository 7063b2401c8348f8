using System;
using System.Threading;
using Uni.Core.EventManager.Interfaces;

namespace Uni.Core.EventManager.Scheduler
{
    /// <summary>
    /// A new T published every period; an infinite period (-1 ms) never publishes.
    /// </summary>
    public class PeriodicScheduledEvent<T> : IScheduledEvent where T : new()
    {
        public PeriodicScheduledEvent(TimeSpan period, bool reset)
        {
            Period = period;
            Reset = reset;
        }

        public TimeSpan Period { get; private set; }

        public bool Reset { get; }

        public event EventHandler PeriodChanged;

        public object CreateEvent() => new T();

        protected void ChangePeriod(TimeSpan period)
        {
            Period = period;
            PeriodChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A periodic event that waits until its period is set.
    /// </summary>
    public class AdjustablePeriodScheduleEvent<T> : PeriodicScheduledEvent<T>, IAdjustablePeriodScheduleEvent<T> where T : new()
    {
        public AdjustablePeriodScheduleEvent(bool reset)
            : base(Timeout.InfiniteTimeSpan, reset)
        {
        }

        public void SetPeriod(TimeSpan period) => ChangePeriod(period);
    }
}

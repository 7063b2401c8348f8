using System;

namespace Uni.Core.EventManager.Interfaces
{
    /// <summary>
    /// Hands published events to the handlers subscribed to their type.
    /// </summary>
    public interface IEventManager
    {
        void Subscribe<T>(EventHandler<T> handler);

        void Unsubscribe<T>(EventHandler<T> handler);

        /// <summary>
        /// Calls every handler subscribed to the event's own type.
        /// </summary>
        void Publish(object sender, object eventObject);
    }

    /// <summary>
    /// An event manager that hands each event to all of its subscribers, one failing handler not
    /// stopping the others.
    /// </summary>
    public interface IDistributedEventManager : IEventManager
    {
    }

    public interface IScheduler
    {
        void Start();

        void Stop();
    }

    /// <summary>
    /// An event the scheduler publishes every Period (never while the period is infinite).
    /// </summary>
    public interface IScheduledEvent
    {
        TimeSpan Period { get; }

        /// <summary>
        /// True when the period is counted again from the end of each publication.
        /// </summary>
        bool Reset { get; }

        event EventHandler PeriodChanged;

        object CreateEvent();
    }

    public interface IAdjustablePeriodScheduleEvent<T> : IScheduledEvent
    {
        void SetPeriod(TimeSpan period);
    }
}

using System;
using System.Threading;
using Uni.Core.EventManager.Adapters.DistributedEventManager;
using Uni.Core.EventManager.Scheduler;
using Xunit;

namespace Uni.Core.Tests
{
    public class ContainerTests
    {
        public class Tick
        {
        }

        public class Refresh
        {
        }

        [Fact]
        public void TheSchedulerPublishesEachPeriodicEventToItsSubscribersOnly()
        {
            var events = new DistributedEventManager();
            int ticks = 0, refreshes = 0;
            // The handler is kept in a variable so the same delegate can be unsubscribed later.
            // Interlocked is used because the scheduler may publish from another thread.
            EventHandler<Tick> onTick = (s, e) => Interlocked.Increment(ref ticks);
            events.Subscribe(onTick);
            events.Subscribe<Refresh>((s, e) => Interlocked.Increment(ref refreshes));
            // Built with false, it publishes nothing until SetPeriod gives it a period, hence zero
            // refreshes before that call.
            var refresh = new AdjustablePeriodScheduleEvent<Refresh>(false);
            var scheduler = new Scheduler(new Uni.Core.EventManager.Interfaces.IScheduledEvent[]
            {
                new PeriodicScheduledEvent<Tick>(TimeSpan.FromMilliseconds(20), true),
                refresh
            }, events);

            scheduler.Start();
            Assert.True(SpinWait.SpinUntil(() => ticks >= 2, TimeSpan.FromSeconds(5)));
            Assert.Equal(0, refreshes);
            refresh.SetPeriod(TimeSpan.FromMilliseconds(10));
            Assert.True(SpinWait.SpinUntil(() => refreshes > 0, TimeSpan.FromSeconds(5)));
            // The scheduler is stopped before the direct publishes, so no scheduled tick or
            // refresh moves the counts between the snapshot and the check.
            scheduler.Stop();

            events.Unsubscribe(onTick);
            var before = (ticks, refreshes);
            events.Publish(this, new Tick());
            events.Publish(this, new Refresh());
            // Ticks are unchanged after unsubscribing, while refreshes go up by exactly one.
            Assert.Equal((before.ticks, before.refreshes + 1), (ticks, refreshes));
        }
    }
}

using System;
using System.Threading;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Uni.Core.Adapters.ioc.Castle.Attributes;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Adapters.ioc.Castle.Facilities;
using Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.EventManager.Adapters.DistributedEventManager;
using Uni.Core.EventManager.Scheduler;
using Uni.Core.Lifecycle;
using Uni.Core.Services;
using Xunit;

namespace Uni.Core.Tests
{
    public class ContainerTests
    {
        public interface ISource
        {
        }

        [UriScheme("ntfs")]
        [UriScheme("fat32")]
        public class FileSystemSource : ISource
        {
            [Injected]
            public Uri Uri { get; private set; }

            [Injected]
            protected ICoreHelperService Helper { get; private set; }

            public ICoreHelperService GetHelper() => Helper;
        }

        public class RetryingService
        {
            public RetryingService([UseAppSetting("RetrySecondsNotConfigured", Default = "120")] int retrySeconds)
            {
                RetrySeconds = retrySeconds;
            }

            public int RetrySeconds { get; }
        }

        public class Tick
        {
        }

        public class Refresh
        {
        }

        [Fact]
        public void ComponentsGetTheirInjectedPropertiesAppSettingsAndUriSchemes()
        {
            var container = new WindsorContainer();
            container.Kernel.AddMissingFacility<PropertyInjectionFacility>();
            container.Kernel.AddMissingFacility<UriResolverFacility>();
            container.Kernel.AddMissingFacility<UriResolverFacility>();
            container.Kernel.AddMissingFacility<UseAppSettingFacility>();
            container.Register(
                Component.For<ICoreHelperService>().ImplementedBy<CoreHelperService>(),
                Component.For<ISource>().ImplementedBy<FileSystemSource>().LifestyleTransient(),
                Component.For<RetryingService>());

            using (var source = container.Resolve<IUriResolver>().ScopeResultOf(r => r.Resolve<ISource>(new Uri("fat32://volume1/"))))
            {
                var fileSystem = Assert.IsType<FileSystemSource>(source.Value);
                Assert.Equal("fat32", fileSystem.Uri.Scheme);
                Assert.Same(container.Resolve<ICoreHelperService>(), fileSystem.GetHelper());
            }
            Assert.Throws<NotSupportedException>(() => container.Resolve<IUriResolver>().Resolve<ISource>(new Uri("ext4://volume1/")));
            Assert.Equal(120, container.Resolve<RetryingService>().RetrySeconds);
        }

        [Fact]
        public void TheSchedulerPublishesEachPeriodicEventToItsSubscribersOnly()
        {
            var events = new DistributedEventManager();
            int ticks = 0, refreshes = 0;
            EventHandler<Tick> onTick = (s, e) => Interlocked.Increment(ref ticks);
            events.Subscribe(onTick);
            events.Subscribe<Refresh>((s, e) => Interlocked.Increment(ref refreshes));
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
            scheduler.Stop();

            events.Unsubscribe(onTick);
            var before = (ticks, refreshes);
            events.Publish(this, new Tick());
            events.Publish(this, new Refresh());
            Assert.Equal((before.ticks, before.refreshes + 1), (ticks, refreshes));
        }
    }
}

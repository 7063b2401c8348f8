/*
 * Registers one scheduler singleton and two scheduled events. The volume-state check is a prebuilt
 * instance whose period comes from VolumeCheckInterval. The machine-group refresh is built by the
 * container and is also exposed as its adjustable-period interface.
 */
using log4net;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Uni.Core.Base;
using Ralrelia.Guest.LayeringService.Events;
using Uni.Core.EventManager.Interfaces;
using Uni.Core.EventManager.Scheduler;

namespace Ralrelia.Guest.LayeringService.Installers
{
    [ExcludeFromCodeCoverage]
    public class ScheduledEventsInstaller : IWindsorInstaller
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            Log.InfoFormat("registering Scheduled Events");
            container.Register
            (
                // Scheduler contract (should only be one running) 
                Component.For<IScheduler>().ImplementedBy<Scheduler>().LifeStyle.Singleton
            );

            string setting = AppSettings.GetSetting("VolumeCheckInterval", "60");

            // The setting defaults to "60" seconds. "Never" or a value int.TryParse rejects leaves
            // -1 ms, equal to Timeout.InfiniteTimeSpan; a rejected value is also logged. For
            // example, "300" gives five minutes and "-5" gives minus five seconds.
            TimeSpan checkTime = TimeSpan.FromMilliseconds(-1);
            if (setting != "Never")
            {
                int count;
                if (int.TryParse(setting, out count))
                    checkTime = TimeSpan.FromSeconds(count);
                else
                {
                    Log.ErrorFormat("VolumeCheckInterval was set to an invalid value: {0}", setting);
                }
            }
           
            // Each event is named from its type, here Scheduler_CheckVolumeStateEvent.
            container.Register(Component.For<IScheduledEvent>().
                Instance(new PeriodicScheduledEvent<CheckVolumeStateEvent>(checkTime, false)).
                    Named(string.Format("Scheduler_{0}", typeof(CheckVolumeStateEvent).Name)));

            // Both services share one component, so resolving either yields the same event. The
            // reset = false value fills the constructor parameter named reset.
            container.Register(Component.For<IScheduledEvent, IAdjustablePeriodScheduleEvent<RefreshLocalMachineGroupsEvent>>().
                ImplementedBy<AdjustablePeriodScheduleEvent<RefreshLocalMachineGroupsEvent>>().
                DependsOn(new { reset = false }).
                Named(string.Format("Scheduler_{0}", typeof(RefreshLocalMachineGroupsEvent).Name)));
        }
    }
}

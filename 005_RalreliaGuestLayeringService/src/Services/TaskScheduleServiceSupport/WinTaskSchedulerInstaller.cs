/*
 * Registers the Task Scheduler COM service with Castle Windsor. Each ITaskService resolution
 * creates a new TaskSchedulerClass instance, handled through the COM object facility.
 * ITaskServiceFactory is a typed factory over that registration, and both facilities are added
 * only if absent.
 */
using System.Diagnostics.CodeAnalysis;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Ralrelia.Guest.Core.Facilities.ComObject;

namespace Ralrelia.Guest.LayeringService.Services.TaskScheduleServiceSupport
{
	[ExcludeFromCodeCoverage]
	internal class WinTaskSchedulerInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.Kernel.AddMissingFacility<ComObjectFacility>();
			container.Kernel.AddMissingFacility<TypedFactoryFacility>();
			container.Register(
				Component.For<ITaskService>()
					.UsingFactoryMethod(CreateWinTaskService)
					.LifeStyle.Transient
					.AsScopedComObject<ITaskService>(),
				Component.For<ITaskServiceFactory>()
					.AsFactory());
		}

		/// <summary>
		/// Creates the COM task scheduler object and casts it to ITaskService.
		/// </summary>
		private ITaskService CreateWinTaskService()
		{
			return (ITaskService) new TaskSchedulerClass();
		}
	}
}

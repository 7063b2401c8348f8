/*
 * Registers the OEM driver components with Castle Windsor. The gatherer is transient, so each
 * instance the typed factory creates starts with empty state; the other components use the
 * container's default lifestyle. The conflict service is registered both as a stub and with
 * OemDriverConflictService.
 */
using System.Diagnostics.CodeAnalysis;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Ralrelia.Guest.Core.Installers;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
	[ExcludeFromCodeCoverage]
	public class OemDriverServiceInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.Register(
				Component.For<IOemRegistryUpdater>().ImplementedBy<OemRegistryUpdater>(),
				Component.For<IOemFileMover>().ImplementedBy<OemFileMover>(),
				Component.For<IOemFileGatherer>().ImplementedBy<OemFileGatherer>().LifestyleTransient(),
				Component.For<IOemFileGathererFactory>().AsFactory(),
				Component.For<IOemDriverConflictService>().AsStub<IOemDriverConflictService>(),
				Component.For<IOemDriverConflictService>().ImplementedBy<OemDriverConflictService>()
			);
		}
	}
}

using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;
using Uni.Core.Contract;
using Uni.Core.Interfaces;
using Uni.Core.Services.Win32Registry;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// Session mode picks the session implementation; any other mode falls back to the stub.
    /// </summary>
    public class MachineIdentitySelectorTests
    {
        /// <summary>
        /// The restriction service as the service registers it: a stub, then the implementation
        /// that only session modes support.
        /// </summary>
        private static IUserRestrictionService RestrictionServiceOn(ElasticLayerMode mode)
        {
            var container = new WindsorContainer();
            // Added before the registrations below, so the facility is in place when both
            // IUserRestrictionService components are registered.
            container.Kernel.AddFacility<MachineIdentityFacility>();
            container.Install(new GuestCoreInstaller());
            container.Register(
                Component.For<IMachineIdentityService>().Instance(new FixedMachineIdentity { ElasticLayerMode = mode }),
                Component.For<IRegistryRoot>().ImplementedBy<RegistryRoot>(),
                Component.For<IUnifltrConfigurationService>().ImplementedBy<UnifltrConfigurationService>(),
                Component.For<IUserRestrictionService>().AsStub<IUserRestrictionService>(),
                Component.For<IUserRestrictionService>().ImplementedBy<SessionUserRestrictionService>());
            return container.Resolve<IUserRestrictionService>();
        }

        [Fact]
        public void TheImplementationForTheMachinesModeIsPickedElseTheStub()
        {
            Assert.IsType<SessionUserRestrictionService>(RestrictionServiceOn(ElasticLayerMode.Session));

            var stub = RestrictionServiceOn(ElasticLayerMode.VDI);
            Assert.IsNotType<SessionUserRestrictionService>(stub);
            // The stub answers null for any identity, where the session implementation would look
            // the SID up.
            Assert.Null(stub.GetRestrictedSid(new FakeWindowsId(@"DOM\jdoe", "S-1-5-21-7-1001", null)));
        }
    }
}

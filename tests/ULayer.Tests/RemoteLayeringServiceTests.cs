using System;
using System.Collections.Generic;
using System.Linq;
using Castle.DynamicProxy;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces.Commands;
using Ralrelia.Guest.Core.Remote.Interfaces.Queries;
using Ralrelia.Guest.LayeringService.Events;
using Ralrelia.Guest.LayeringService.Installers;
using Ralrelia.Guest.LayeringService.Interceptors;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;
using Uni.Core.Adapters.ioc.Castle.Facilities;
using Uni.Core.Contract.Results;
using Uni.Core.EventManager.Adapters.DistributedEventManager;
using Uni.Core.EventManager.Interfaces;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// The remote service as RemoteLayeringServiceInstaller serves it, called in-process through
    /// the container (Mono's WCF client cannot open the named pipe). Its dependencies are the
    /// service's own classes, but for the compositing manager, which these calls do not reach.
    /// </summary>
    [Collection("Registry")]
    public class RemoteLayeringServiceTests : IDisposable
    {
        /// <summary>
        /// One fixed identity serves every call, so data added for it is found again by each
        /// request.
        /// </summary>
        private readonly IWindowsIdentity _caller = new FakeWindowsId(@"DOM\jdoe", "S-1-5-21-7-1001", null);
        private readonly WindsorContainer _container = new WindsorContainer();

        public RemoteLayeringServiceTests()
        {
            _container.AddFacility<ContextFacility>();
            _container.Install(new GuestCoreInstaller(), new DataSourceInstaller(), new AssignmentsInstaller());
            _container.Register(ServiceParts.SettingsAndFiles());
            _container.Register(
                Component.For<IRequestService>().ImplementedBy<RequestService>(),
                Component.For<IUserInfoService>().ImplementedBy<UserInfoService>(),
                Component.For<IEventManager>().ImplementedBy<DistributedEventManager>(),
                Component.For<IFontService>().ImplementedBy<FontService>(),
                Component.For<ICompositingManager>().AsStub<ICompositingManager>());
            // WcfRequestInterceptor finds no WCF security context under Mono: its component is built
            // as the test's subclass, which lets each call run in the request the test started.
            _container.Kernel.ComponentModelCreated += model =>
            {
                // This must be hooked before the remote installer runs, because the model is
                // created as that installer registers the interceptor. Hooked afterwards, the real
                // WcfRequestInterceptor would be built.
                if (model.Implementation == typeof(WcfRequestInterceptor)) model.Implementation = typeof(RequestOfTheTestsCaller);
            };
            _container.Install(new RemoteLayeringServiceInstaller());
        }

        public void Dispose() => _container.Dispose();

        private T Call<T>(Func<IRemoteLayeringService, T> call)
        {
            // The service is resolved and called inside this request, which ends when the call
            // returns.
            using (_container.Resolve<IRequestService>().Start(_caller))
            {
                return call(_container.Resolve<IRemoteLayeringService>());
            }
        }

        [Fact]
        public void FireEventPublishesTheNamedEventAndListsThemAll()
        {
            var fired = new List<CheckVolumeStateEvent>();
            _container.Resolve<IEventManager>().Subscribe<CheckVolumeStateEvent>((s, e) => fired.Add(e));

            var result = Call(s => s.FireEvent(new FireEventCommand { EventName = nameof(CheckVolumeStateEvent) }));

            Assert.True(result.FiredEvent);
            Assert.Single(fired);
            // The list is sorted so the check does not depend on the order the service lists the
            // events in.
            Assert.Equal(new[] { nameof(CheckVolumeStateEvent), nameof(RefreshLocalMachineGroupsEvent) }, result.AvailableEvents.OrderBy(n => n));

            // An unknown name fires nothing, so the count stays at one, yet the call still returns
            // the same list of available events.
            var unknown = Call(s => s.FireEvent(new FireEventCommand { EventName = "NoSuchEvent" }));

            Assert.False(unknown.FiredEvent);
            Assert.Single(fired);
            Assert.Equal(result.AvailableEvents, unknown.AvailableEvents);
        }

        [Fact]
        public void LogonStatusIsTheCallersLogonError()
        {
            var users = _container.Resolve<IUserInfoService>();
            // The caller's UserData must be present before the query. A fresh entry has no logon
            // error.
            users.Add(_caller, new UserData());

            Assert.Null(Call(s => s.QueryLogonStatus(new LogonStatusQuery())).Error);

            var error = new ApplicationError("ULayerUserLayerInUseDefaultMessage", null, "locked");
            users.Get(_caller).LogonError = error;

            // Same, not Equal: the query hands back the stored error instance itself.
            Assert.Same(error, Call(s => s.QueryLogonStatus(new LogonStatusQuery())).Error);
        }

        /// <summary>
        /// The test starts its caller's request as WcfRequestInterceptor does the WCF caller's.
        /// </summary>
        internal sealed class RequestOfTheTestsCaller : WcfRequestInterceptor, IInterceptor
        {
            public RequestOfTheTestsCaller(IRequestService requestService) : base(requestService)
            {
            }

            /// <summary>
            /// Because the class lists IInterceptor again, this explicit method replaces the base's
            /// Intercept for calls made through the interface. It only proceeds, keeping the
            /// request the test started.
            /// </summary>
            void IInterceptor.Intercept(IInvocation invocation) => invocation.Proceed();
        }
    }
}

/*
 * Tests the user-layer services step against dependencies that are all Castle DynamicProxy
 * interface proxies without targets. Every call to any of them is recorded by method name in one
 * shared list, so the test can assert which operations ran. A volume without the template hive
 * must be mounted and unmounted again, without a hive being loaded.
 */
using System.Collections.Generic;
using Castle.DynamicProxy;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;
using Ralrelia.Guest.LayeringService.Services;
using Uni.Core.Interfaces;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// The user layer's services, read from the template hive on its mounted volume. The volume,
    /// hive and file calls are recorded by the test: their Windows parts are not on this machine.
    /// </summary>
    public class UserServicesServiceTests
    {
        private readonly List<string> _calls = new List<string>();

        /// <summary>
        /// Recorder runs first and passes each call on to StubInterceptor; every proxy writes to
        /// the same _calls list.
        /// </summary>
        private T Recorded<T>() where T : class =>
            new ProxyGenerator().CreateInterfaceProxyWithoutTarget<T>(new Recorder(_calls), new StubInterceptor());

        [Fact]
        public void AVolumeWithoutTheTemplateHiveIsDismountedAgain()
        {
            // Every dependency is a recorded proxy, so the call touches no real volume, hive or
            // file.
            var service = new UserServicesService(Recorded<IWindowsServiceControl>(), Recorded<ILayerSettingsService>(),
                Recorded<IRegistryRoot>(), Recorded<ITaskUtil>(), Recorded<IHiveConnector>(), Recorded<IVolumeService>(),
                Recorded<IFileService>(), Recorded<IFileInfoService>());

            service.ProcessUserLayerServices(@"\\?\Volume{1}\");

            Assert.Contains("Mount", _calls);
            Assert.DoesNotContain("LoadHive", _calls);
            Assert.Contains("Unmount", _calls);
        }

        private sealed class Recorder : IInterceptor
        {
            private readonly List<string> _calls;

            public Recorder(List<string> calls) => _calls = calls;

            public void Intercept(IInvocation invocation)
            {
                _calls.Add(invocation.Method.Name);
                invocation.Proceed();
                // Set after Proceed, so any method returning string yields M:\ whatever the next
                // interceptor set.
                if (invocation.Method.ReturnType == typeof(string)) invocation.ReturnValue = @"M:\";
            }
        }
    }
}

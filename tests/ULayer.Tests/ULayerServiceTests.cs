/*
 * Starts the layering service as the service control manager would, then runs its lifecycle start
 * steps. It checks that those steps rewrite a registry value and schedule recurring volume checks,
 * and that stopping the service ends the checks. The constructor prepares the registry for each
 * test, and the container is disposed afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Castle.Windsor;
using Microsoft.Win32;
using Ralrelia.Guest.LayeringService;
using Ralrelia.Guest.LayeringService.Events;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.EventManager.Interfaces;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// The service as the service control manager starts and stops it, on its own container, with
    /// the stand-ins of stubs/native for the Windows calls (VolumeCheckInterval is 1 s in App.config).
    /// </summary>
    [Collection("Registry")]
    public class ULayerServiceTests : IDisposable
    {
        private const string PortIcaKeyName = @"HKEY_LOCAL_MACHINE\Software\Obrotro\PortICA";

        private readonly WindsorContainer _container = new WindsorContainer();

        public ULayerServiceTests()
        {
            // The filter driver's key, as upl-support writes it before ULayer starts.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\unikcdrv").Dispose();
            // Seeded at 300 so the assertion after start shows that a start step rewrote it to
            // 900.
            Registry.SetValue(PortIcaKeyName, "AutoLogonTimeout", 300, RegistryValueKind.DWord);
        }

        public void Dispose() => _container.Dispose();

        [Fact]
        public async Task StartRunsTheLifecycleStartStepsAndStopEndsThem()
        {
            var service = new ControlledByTheTest(_container);
            var volumeChecks = new SemaphoreSlim(0);
            // Subscribed before the service starts so no check is missed; each
            // CheckVolumeStateEvent adds one permit to the semaphore.
            _container.Resolve<IEventManager>().Subscribe<CheckVolumeStateEvent>((sender, e) => volumeChecks.Release());

            service.Start();
            await _container.Resolve<IServiceLifecycleManager>().Start();

            Assert.Equal(900, Registry.GetValue(PortIcaKeyName, "AutoLogonTimeout", null));
            Assert.True(volumeChecks.Wait(TimeSpan.FromSeconds(10)), "no volume check was scheduled");

            service.Stop();
            // Drains the permits from checks that ran before Stop, so only a check raised after
            // stopping can satisfy the next wait.
            while (volumeChecks.Wait(0))
            {
            }

            // Two seconds span two one-second check intervals; a permit within them means the
            // timer survived Stop.
            Assert.False(volumeChecks.Wait(TimeSpan.FromSeconds(2)), "the volume check still runs");
        }

        private sealed class ControlledByTheTest : ULayerService
        {
            public ControlledByTheTest(IWindsorContainer container) : base(container)
            {
            }

            public void Start() => OnStart(new string[0]);

            public void Stop() => OnStop();
        }
    }
}

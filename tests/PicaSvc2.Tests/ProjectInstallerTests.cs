using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Obrotro.Portica;
using Xunit;

namespace PicaSvc2.Tests
{
    public class ProjectInstallerTests
    {
        [Fact]
        public void InstallSwitchInstallsThePorticaServiceAsLocalSystem()
        {
            // The installers -install runs are those the assembly marks with RunInstaller(true).
            var installers = typeof(PorticaService).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
                .Select(t => (Installer)System.Activator.CreateInstance(t))
                .SelectMany(i => i.Installers.Cast<Installer>()).ToList();

            // Exactly one service installer, named as the service itself, and exactly one process
            // installer, running as LocalSystem.
            Assert.Equal(new PorticaService().ServiceName, Assert.Single(installers.OfType<ServiceInstaller>()).ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, Assert.Single(installers.OfType<ServiceProcessInstaller>()).Account);
        }
    }
}

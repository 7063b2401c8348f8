/*
 * Registers a singleton IVolumeService chosen by Windows version. On version 6.2 or later it uses
 * Win62VolumeService. Earlier versions get Win61VolumeService with a retry interval read from the
 * VolumePathRetrySeconds setting, 30 seconds when unset.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Uni.Core.Base;

using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Installers
{
    [ExcludeFromCodeCoverage]
    public class VolumeServiceInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Compares the full version, so 6.2.9200 and 10.0 take the first branch while 6.1.7601
            // takes the second.
            if (Environment.OSVersion.Version >= new Version(6, 2))
            {
                container.Register(Component.For<IVolumeService>().ImplementedBy<Win62VolumeService>().LifeStyle.Singleton);
            }
            else
            {
                var retryTimeSeconds = AppSettings.GetSetting("VolumePathRetrySeconds", 30);
                // The interval is bound to the constructor parameter by its name,
                // retryTimeSeconds.
                container.Register(Component.For<IVolumeService>().ImplementedBy<Win61VolumeService>().DependsOn(Dependency.OnValue("retryTimeSeconds", retryTimeSeconds)).LifeStyle.Singleton);
            }
        }
    }
}

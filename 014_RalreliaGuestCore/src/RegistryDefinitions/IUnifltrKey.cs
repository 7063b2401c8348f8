/*
 * Disposable read-write registry view of three integers: RunMode, SessionHostElasticLayers and
 * BootVolumeIsAnImage.
 */
using System;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IUnifltrKey : IDisposable
    {
        int RunMode { get; set; }

        int SessionHostElasticLayers { get; set; }

        int BootVolumeIsAnImage { get; set; }
    }
}

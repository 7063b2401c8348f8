/*
 * Gives disposable layer settings whose Volatile child key is created volatile, so it does not
 * survive a reboot.
 */
using System;
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Services
{
    public interface ILayerSettings : IDisposable
    {
        [RegistryKey(Options = RegistryOptions.Volatile)]
        IVolatileLayerSettings Volatile { get; }
    }
}

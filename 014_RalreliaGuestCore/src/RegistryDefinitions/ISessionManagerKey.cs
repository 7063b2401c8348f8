/*
 * Disposable, read-only registry view whose SystemUpdateOnBoot value may be absent.
 */
using System;
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface ISessionManagerKey : IDisposable
    {
        int? SystemUpdateOnBoot { get;}
    }
}

/*
 * Disposable registry view exposing the package identifiers as a string array.
 */
using System;
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IPackagesKey : IDisposable
    {
        string[] PackageIds { get; }
    }
}

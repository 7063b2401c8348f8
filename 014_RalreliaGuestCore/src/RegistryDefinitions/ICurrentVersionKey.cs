/*
 * Disposable, read-only typed registry view exposing BuildLabEx, CurrentBuild and an integer Ubr.
 */
using System;
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface ICurrentVersionKey : IDisposable
    {
        string BuildLabEx { get; }
        string CurrentBuild { get; }
        int Ubr { get;}
    }
}

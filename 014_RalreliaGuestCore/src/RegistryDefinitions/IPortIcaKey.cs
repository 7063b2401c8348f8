/*
 * Disposable registry view with one read-write integer, AutoLogonTimeout.
 */
using System;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IPortIcaKey : IDisposable
    {
        int AutoLogonTimeout { get; set; }
    }
}

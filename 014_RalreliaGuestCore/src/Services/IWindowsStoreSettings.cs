/*
 * Exposes one read-only integer, RemoveWindowsStore, and holders dispose the instance afterwards.
 */
using System;

namespace Ralrelia.Guest.Core.Services
{
    public interface IWindowsStoreSettings : IDisposable
    {
        int RemoveWindowsStore { get; }
    }
}

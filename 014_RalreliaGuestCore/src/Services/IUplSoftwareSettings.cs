/*
 * Exposes one read-only PerInstallId string, and holders dispose the instance afterwards.
 */
using System;

namespace Ralrelia.Guest.Core.Services
{
    public interface IUplSoftwareSettings : IDisposable
    {
        string PerInstallId { get; }
    }
}

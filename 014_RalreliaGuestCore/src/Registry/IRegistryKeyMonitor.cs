/*
 * Watches a registry key: each monitor exposes its key and a Changes task. The factory creates
 * monitors, optionally covering subkeys with the given notify options, and releases them.
 */
using System.Threading.Tasks;
using Microsoft.Win32;
using Uni.Core.Adapters.ioc.Castle.Facilities.Injectable;
using Uni.Core.Interfaces;
using Uni.Core.Lifecycle;
using Uni.Core.Services.Win32Registry;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.Core.Registry
{
    public interface IRegistryKeyMonitor
    {
        IRegKey Key { get; }

        Task<bool> Changes();
    }

    public interface IRegistryKeyMonitorFactory : IRelease
    {
        IRegistryKeyMonitor Create(IRegKey key, bool watchSubTree, RegNotifyChangeOptions options);
    }
}

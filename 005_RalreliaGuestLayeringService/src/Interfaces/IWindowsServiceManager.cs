using System;
using System.Collections.Generic;
using Ralrelia.Guest.LayeringService.Services;
using static Uni.Core.Contract.GuestServices.LayerWinServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Creates and starts the Windows services the layers hold.
    /// </summary>
    public interface IWindowsServiceManager
    {
        IEnumerable<LayerWinService> CreateServices(IEnumerable<ILayerConfig> layerConfigs);

        ServiceManagerStartResult StartService(LayerWinService service);

        bool WaitForAllServicesRunning(List<LayerWinService> services, TimeSpan maxWait);
    }
}

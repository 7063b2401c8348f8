using System.Collections.Generic;
using System.Threading.Tasks;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Attaches layer disks, configures them in the filter driver and watches their volumes.
    /// </summary>
    public interface ILayerConfigService
    {
        /// <summary>
        /// Starts the attach, or reuses the one under way or done.
        /// </summary>
        ILayerConfig Attach(ElasticLayer layer, IRequestContext context);

        void ConfigureDisksThatAreReady(IEnumerable<ILayerConfig> layers, string restrictedUserSid = null);

        void DetachUserLayer(IRequestContext context);

        void StartVolumeChecker();

        Task StopVolumeChecker();
    }
}

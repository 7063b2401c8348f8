using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Registers the performance counters the layers hold.
    /// </summary>
    public interface IPerfMonService
    {
        void Initialize(int layerCount);

        void NotifyLayer(long layerId, int revisionNumber, long priority);

        void NotifyFailedLayer();

        Task FinalizePerfMonCounters();

        void CollectUserLayerIniFiles(string path);
    }
}

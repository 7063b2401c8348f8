using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Registers the scheduled tasks the layers hold.
    /// </summary>
    public interface ITaskScheduleService
    {
        void InitializeTaskScheduleService(int layerCount);

        void AddTasksFromLayer(long layerId, int revisionNumber, long priority);

        void AddToFailedLayerCount();

        Task RefreshSchedule();
    }
}

using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Services.TaskScheduleServiceSupport
{
    /// <summary>
    /// Each Create makes a new Task Scheduler COM object, released with the factory's Release.
    /// </summary>
    public interface ITaskServiceFactory : IRelease
    {
        ITaskService Create();
    }
}

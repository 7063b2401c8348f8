using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Starts and stops the service's parts; each can be called more than once.
    /// </summary>
    public interface IServiceLifecycleManager
    {
        Task Start();

        Task Stop();
    }
}

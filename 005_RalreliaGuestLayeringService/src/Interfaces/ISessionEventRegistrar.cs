using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Registers the service for logon and logoff notifications.
    /// </summary>
    public interface ISessionEventRegistrar
    {
        void Register();

        /// <summary>
        /// Stops the notifications and waits for those in progress.
        /// </summary>
        Task Unregister();
    }
}

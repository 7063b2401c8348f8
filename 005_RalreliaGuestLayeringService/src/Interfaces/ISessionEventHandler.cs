using System;
using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Handles the logon and logoff notifications Winlogon sends.
    /// </summary>
    public interface ISessionEventHandler
    {
        int OnLogon(IntPtr rpcCall, IntPtr args);

        int OnLogoff(IntPtr rpcCall, IntPtr args);

        /// <summary>
        /// Completes when the logons and logoffs in progress have ended.
        /// </summary>
        Task WaitForPendingHandlers();
    }
}

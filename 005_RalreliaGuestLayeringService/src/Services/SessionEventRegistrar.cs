/*
 * Registers the session event handler's logon and logoff methods with a native notification
 * server. On unregister it stops that server and then waits for pending handlers.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class SessionEventRegistrar : ISessionEventRegistrar
    {
        public const string ServiceName = "ULayer";

        private readonly INativeMethods _nativeMethods;
        private readonly ISessionEventHandler _sessionEventHandler;

        /// <summary>
        /// Filled in by registration and passed back when stopping.
        /// </summary>
        private IntPtr _cookie;
        private SystemNotifyCallbacks _callbacks;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SessionEventRegistrar(INativeMethods nativeMethods, ISessionEventHandler sessionEventHandler)
        {
            _nativeMethods = nativeMethods;
            _sessionEventHandler = sessionEventHandler;
            // Holding the delegates in this field keeps them reachable for as long as the
            // registrar lives. The same struct is passed by reference on registration.
            _callbacks = new SystemNotifyCallbacks
            {
                Reserved = 1,
                OnLogon = sessionEventHandler.OnLogon,
                OnLogoff = sessionEventHandler.OnLogoff
            };
        }

        public void Register()
        {
            Log.Info("Registering for logon/logoff events.");
            // A non-zero result is only logged; Register does not throw, so callers are not told
            // of the failure.
            var resultValue = _nativeMethods.SysNotifyStartServer(ServiceName, System.Runtime.InteropServices.Marshal.SizeOf(typeof(SystemNotifyCallbacks)), ref _callbacks, IntPtr.Zero, out _cookie);

            if (resultValue != 0)
            {
                Log.ErrorFormat("Could not register for logon/logoff events: {0}", resultValue);
            }
            else 
            {
                Log.InfoFormat("Registered for logon/logoff events successfully.");
            }
        }

        public async Task Unregister()
        {
            Log.Info("Calling SysNotifyStopServer.");
            var result = _nativeMethods.SysNotifyStopServer(ref _cookie);
            if (result != 0)
            {
                Log.ErrorFormat("Could not unregister for logon/logoff events: {0}", result);
            }

            // The wait runs even if stopping failed, so shutdown still waits for logons already
            // being processed.
            await _sessionEventHandler.WaitForPendingHandlers();
        }
    }
}

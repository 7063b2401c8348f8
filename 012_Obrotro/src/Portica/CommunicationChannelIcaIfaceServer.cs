/*
 * Wraps the named pipe "CtxPicaSvcIcaIface" in an NPServer that speaks through IcaIfaceServerConn.
 * The constructor fixes who may open the pipe and which completion port and facade serve it. The
 * two control methods start or stop accepting clients, and they track the state so each transition
 * happens only once.
 */
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    class CommunicationChannelIcaIfaceServer
    {
        public CommunicationChannelIcaIfaceServer()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Prepare the Security object
            PipeSecurity pipeSecurity = new PipeSecurity();

            // The account that owns the running process is allowed full control of the pipe.
            pipeSecurity.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Any caller in the Network group is refused, so only local logons that match the
            // allow rule can connect.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));

            IOCompletionPort ioCompletionPort = Singleton<IOCompletionPort>.Instance;

            // The IcaIfaceServerConn given here is a template: it carries the facade but no
            // server, and Clone yields instances tied to an NPServer.
            _npServer = new NPServer(
                                    ioCompletionPort,
                                    new IcaIfaceServerConn(Singleton<CommunicationChannelsFacade>.Instance),
                                    "CtxPicaSvcIcaIface",
                                    pipeSecurity
                                    );

            functionTrace.Exit();
        }

        public void StartAcceptingConnections()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Guarding on _bStarted makes a repeated start a no-op, so the server is not asked
            // twice to begin accepting.
            if (!_bStarted)
            {
                _npServer.StartAcceptingConnections(2);
                _bStarted = true;
            }
            functionTrace.Exit();
        }

        public void Stop()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // After Stop clears the flag, a later StartAcceptingConnections will start the server
            // again.
            if (_bStarted)
            {
                _npServer.Stop();
                _bStarted = false;
            }
            functionTrace.Exit();
        }

        public NPServer NPServer { get { return _npServer; } }

        private NPServer _npServer;
        private bool _bStarted;
    }
}

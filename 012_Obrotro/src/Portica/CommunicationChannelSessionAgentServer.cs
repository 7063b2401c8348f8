/*
 * Sets up the named pipe "CtxPicaSvcSessionAgent" and runs it through an NPServer whose
 * connections are SessionAgentServerConn objects. The access rules let both the process owner and
 * the local system account fully control the pipe, while network logons are shut out. After
 * construction, StartAcceptingConnections and Stop switch the server, and a flag makes repeated
 * calls harmless.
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
    class CommunicationChannelSessionAgentServer
    {
        public CommunicationChannelSessionAgentServer()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Prepare the Security object
            PipeSecurity pipeSecurity = new PipeSecurity();

            // The process owner's SID gets full control.
            pipeSecurity.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Unlike the ICA and choice-dialog channels, the local system account is also granted
            // full control here.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // The Network deny applies to full control and is evaluated before the two allows
            // above, so a network logon is refused even if it matches one of them.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));

            IOCompletionPort ioCompletionPort = Singleton<IOCompletionPort>.Instance;

            // This SessionAgentServerConn has the facade but no NPServer; Clone gives bound
            // copies.
            _npServer = new NPServer(
                                    ioCompletionPort,
                                    new SessionAgentServerConn(Singleton<CommunicationChannelsFacade>.Instance),
                                    "CtxPicaSvcSessionAgent",
                                    pipeSecurity
                                    );

            functionTrace.Exit();
        }

        public void StartAcceptingConnections()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Calling this twice without a Stop in between reaches the server only once.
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
            // If the server was never started, Stop does nothing.
            if (_bStarted)
            {
                _npServer.Stop();
                _bStarted = false;
            }
            functionTrace.Exit();
        }

        private NPServer _npServer;
        private bool _bStarted;
    }
}

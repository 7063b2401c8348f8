/*
 * Serves the named pipe "CtxSessionManagerRcgSvc" for the RcgSvc channel through an NPServer whose
 * connections are RcgSvcServerConn objects. Its access rules are wider than the other channel
 * servers in this group: besides the process owner, the local system account and one fixed service
 * SID may read and write. Start and stop are guarded by a flag, so calling either twice in a row
 * has no further effect.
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
    class CommunicationChannelRcgSvcServer
    {
        public CommunicationChannelRcgSvcServer()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Prepare the Security object
            PipeSecurity pipeSecurity = new PipeSecurity();

            // Full control goes only to the owner SID of the current process token.
            pipeSecurity.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // The local system account may read and write but gets no other rights, such as
            // changing the pipe's security.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // This deny covers read and write only, the same rights the other allow rules hand
            // out, and deny entries are evaluated before allows.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.ReadWrite, AccessControlType.Deny));
            // One further account, named by this fixed SID string, may read and write.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-80-433215414-1299087006-4083814174-278047497-1858763911"), PipeAccessRights.ReadWrite, AccessControlType.Allow));

            IOCompletionPort ioCompletionPort = Singleton<IOCompletionPort>.Instance;

            // Connections reach the facade through RcgSvcServerConn; the instance built here has
            // no NPServer and is copied through Clone.
            _npServer = new NPServer(
                                    ioCompletionPort,
                                    new RcgSvcServerConn(Singleton<CommunicationChannelsFacade>.Instance),
                                    "CtxSessionManagerRcgSvc",
                                    pipeSecurity
                                    );

            functionTrace.Exit();
        }

        public void StartAcceptingConnections()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Only an unstarted server is told to accept connections; the flag is set after the
            // call, so it stays false if that call throws.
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
            // Stopping is passed on only while started.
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

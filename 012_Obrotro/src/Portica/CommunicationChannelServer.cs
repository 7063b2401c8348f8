using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns one helper pipe and its start and stop state, for the pipe servers that differ only in
    /// the pipe's name, its connection template and whether LocalSystem may open it. The process
    /// owner keeps full control and network logons are denied.
    /// </summary>
    abstract class CommunicationChannelServer
    {
        protected CommunicationChannelServer(NPServerConnection template, string pipeName, bool allowLocalSystem)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Prepare the Security object
            PipeSecurity pipeSecurity = new PipeSecurity();

            pipeSecurity.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Helpers hosted by LogonUI or Winlogon run as LocalSystem.
            if (allowLocalSystem)
            {
                pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));

            // The template connection is cloned for each client of this pipe.
            _npServer = new NPServer(Singleton<IOCompletionPort>.Instance, template, pipeName, pipeSecurity);

            functionTrace.Exit();
        }

        public void StartAcceptingConnections()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Starting twice has no extra effect.
            if (!_bStarted)
            {
                // Two instances listen at once.
                _npServer.StartAcceptingConnections(2);
                _bStarted = true;
            }
            functionTrace.Exit();
        }

        public void Stop()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Stop only acts on a running server.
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

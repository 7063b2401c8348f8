/*
 * Sets up and owns one named-pipe server for the FusChoiceDialogHook channel. The constructor
 * builds the pipe's access rules and takes the shared completion port and facade. It hands them to
 * an NPServer along with a prototype FusChoiceDialogHookServerConn. StartAcceptingConnections and
 * Stop then turn that server on and off, and a flag makes repeated calls do nothing.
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
    class CommunicationChannelFusChoiceDialogHookServer
    {
        public CommunicationChannelFusChoiceDialogHookServer()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Prepare the Security object
            PipeSecurity pipeSecurity = new PipeSecurity();

            // The owner SID of the current process token gets full control; SetAccessRule replaces
            // any earlier allow rule for that same SID.
            pipeSecurity.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Denying the Network group keeps out callers logged on over the network, even when
            // the allow rule above matches them, because deny entries are checked first.
            pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));

            IOCompletionPort ioCompletionPort = Singleton<IOCompletionPort>.Instance;

            // The connection passed in here is built without an NPServer; its Clone override makes
            // copies bound to a given server.
            _npServer = new NPServer(
                                    ioCompletionPort,
                                    new FusChoiceDialogHookServerConn(Singleton<CommunicationChannelsFacade>.Instance),
                                    "CtxPicaSvcFusChoiceDialogHook",
                                    pipeSecurity
                                    );

            functionTrace.Exit();
        }

        public void StartAcceptingConnections()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Only the first call after construction or after Stop reaches the server; calling
            // again while started changes nothing.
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
            // Stop on a server that was never started, or is already stopped, is skipped, so the
            // flag and the server stay in step.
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

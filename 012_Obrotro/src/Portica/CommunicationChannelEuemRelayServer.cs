using System.Reflection;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using NPServer = Obrotro.Portica.Base.NPServer;
using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;

namespace Obrotro.Portica
{
    //-------------------------------------------------------------------------
    /// <summary>
    /// The Obrotro.Portica.CommunicationChannelEuemRelayServer class wraps 
    /// the Obrotro.Portica.Base.NPServer class, which is the named pipe server
    /// through which the client components (i.e WinStation Driver) hosted
    /// inside the application and service stacks in HDX sessions connect to when establishing a communication channel with
    /// the server components of PicaSvc2. see the description of Obrotro.Portica.Base.NPServer.
    /// When the CommunicationChannelEuemRelayServer is instantiated, it also
    /// instantiates a Obrotro.Portica.Base.NPServerConnection-derived class
    /// (EuemRelayServerConn) that handles the connection, the disconnection and the
    /// message reads of each client by calling a corresponding method of
    /// the Obrotro.Portica.CommunicationChannelsFacade instance.
    /// It is possible to control 2 class methods of the class NPServer, the
    /// method NPServer::StartAcceptingConnections and the method NPServer::Stop.
    /// </summary>
    internal class CommunicationChannelEuemRelayServer
    {
        // Class member fields.
        private NPServer _npServer;
        /// <summary>
        /// Guards Start and Stop so the NPServer is started at most once and stopped only after a
        /// start.
        /// </summary>
        private bool _bStarted = false;

        //----------------------------------------------------------------------
        public CommunicationChannelEuemRelayServer()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Need to create a named pipe security descriptor that will allow the applications that use the client account
            // in HByte to open a pipe instance   against
            // the "\\.\pipe\CtxPicaSvcEuemRelay" named pipe name that would be hosted by PicaSvc2.
            //
            // In the following, the security descriptor gives both the owner of the current process
            // (i.e SYSTEM) and "Local system" full control over the named pipe, and denies all
            // access to "Network" logons.
            PipeSecurity ckSDDL = new PipeSecurity();
            // Owner of the current process token gets full control of the pipe.
            ckSDDL.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // S-1-5-18 is Local System, which is also given full control.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-18"), PipeAccessRights.FullControl, AccessControlType.Allow));
            // S-1-5-2 is the Network logon group. The deny rule keeps clients logged on over the
            // network out.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"), PipeAccessRights.FullControl, AccessControlType.Deny));

            Base.IOCompletionPort iocp = Base.Singleton<Base.IOCompletionPort>.Instance;
            // The connection object is a template that the NPServer clones for each pipe instance.
            _npServer = new NPServer(iocp, new EuemRelayServerConn(Base.Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcEuemRelay", ckSDDL);

            ft.Exit();
        }

        //----------------------------------------------------------------------
        public void StartAcceptingConnections()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (!_bStarted)
            {
                // Number of pipe instances kept waiting for clients at the same time.
                const int nServerInstance = 2;

                _npServer.StartAcceptingConnections(nServerInstance);
                _bStarted = true;
            }
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public void Stop()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (_bStarted)
            {
                _npServer.Stop();
                // Clearing the flag allows the same NPServer to be started again later.
                _bStarted = false;
            }
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public NPServer NPServer
        {
            get
            {
                // Exposes the underlying server to callers. Starting or stopping it directly
                // bypasses the _bStarted guard.
                return _npServer;
            }
        }
    }
    //-------------------------------------------------------------------------
}

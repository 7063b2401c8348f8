using System.Reflection;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using NPServer = Obrotro.Portica.Base.NPServer;
using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;

namespace Obrotro.Portica {
    //-------------------------------------------------------------------------
    /// <summary>
    /// The Obrotro.Portica.CommunicationChannelConfigServer class wraps 
    /// the Obrotro.Portica.Base.NPServer class, which is the named pipe server
    /// through which the client components (i.e WinStation Driver) hosted
    /// inside the application and service stacks in HDX sessions connect to when establishing a communication channel with
    /// the server components of PicaSvc2. see the description of Obrotro.Portica.Base.NPServer.
    /// When the CommunicationChannelConfigServer is instantiated, it also
    /// instantiates a Obrotro.Portica.Base.NPServerConnection-derived class through
    /// which the NPServer instance is JUST configured as to:
    /// 1. The connection and the disconnection of a client are dispatched to the
    ///    methods ConfigServerConn::OnConnectedIO
    ///    and ConfigServerConn::OnDisconnectingIO, respectively.
    ///    Each of these methods will call a corresponding method of
    ///    the Obrotro.Portica.CommunicationChannelsFacade instance.
    /// 2. Message reads are dispatched to the method
    ///    ConfigServerConn::OnReadMessage, and, a call is
    ///    made to Obrotro.Portica.CommunicationChannelsFacade.ConfigReceiveMessage.
    /// It is possible to control 2 class methods of the class NPServer, the
    /// method NPServer::StartAcceptingConnections and the method NPServer::Stop.
    /// </summary>
    internal class CommunicationChannelConfigServer
    {
        // Class member fields.
        private NPServer _npServer;
        /// <summary>
        /// Guards Start and Stop so the NPServer is started at most once and stopped only after a
        /// start.
        /// </summary>
        private bool _bStarted = false;

        //----------------------------------------------------------------------
        public CommunicationChannelConfigServer()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Need to create a named pipe security descriptor that will allow the applications that use the client account
            // in HByte to open a pipe instance   against
            // the "\\.\pipe\CtxPicaSvcConfig" named pipe name that would be hosted by PicaSvc2.
            //
            // In the following, the security descriptor gives both the owner of the current process
            // (i.e SYSTEM) and "Local system" full control over the named pipe, gives services,
            // administrators and interactive users read/write access, and denies all access to
            // "Network" logons.
            PipeSecurity ckSDDL = new PipeSecurity();
            // Owner of the current process token gets full control of the pipe.
            ckSDDL.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // S-1-5-18 is Local System, which is also given full control.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-18"), PipeAccessRights.FullControl, AccessControlType.Allow));
            // S-1-5-6 is the Service group, allowed to read and write.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-6"), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            // S-1-5-32-544 is the Administrators group, allowed to read and write.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-32-544"), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            // S-1-5-4 is the Interactive group, allowed to read and write. This lets processes of
            // logged-on users open this pipe.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-4"), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            // S-1-5-2 is the Network logon group. Deny overrides the allows above for clients
            // logged on over the network, even if they are also in the Administrators group.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"), PipeAccessRights.FullControl, AccessControlType.Deny));

            Base.IOCompletionPort iocp = Base.Singleton<Base.IOCompletionPort>.Instance;
            // The connection object is a template that the NPServer clones for each pipe instance.
            _npServer = new NPServer(iocp, new ConfigServerConn(Base.Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcConfig", ckSDDL);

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
    /// <summary>
    /// This class encapsulates the
    /// Obrotro.Portica.ConfigServerConn::OnConnectedIO,
    /// Obrotro.Portica.ConfigServerConn::OnReadMessage and
    /// Obrotro.Portica.ConfigServerConn::OnDisconnectingIO.
    /// </summary>
    internal class ConfigServerConn : CommunicationChannelServerConn
    {
        //----------------------------------------------------------------------
        public ConfigServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        //----------------------------------------------------------------------
        // The following constructor is required for Clone to function properly.
        public ConfigServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer) : base(communicationChannelsFacade, npServer)
        {
        }

        //----------------------------------------------------------------------
        public override Base.NPServerConnection Clone(NPServer npServer)
        {
            // Each clone shares the same facade and is bound to the given NPServer.
            return new ConfigServerConn(CommunicationChannelsFacade, npServer);
        }

        //== Implement pure virtual Base.IOCPPollable methods ==================
        //----------------------------------------------------------------------
        /// <summary>
        /// This method dispatches the event announcing that a new client has established a connection against
        /// the named pipe Obrotro.Portica.Base.NPServer instance. A call to the
        /// Obrotro.Portica.CommunicationChannelsFacade instance is made to record this new connection.
        /// </summary>
        /// <param name="ioContext"></param>
        public override void OnConnectedIO(Base.IOContext ioContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The connection is registered before the first read is posted, so the facade knows
            // the sender of the first message.
            CommunicationChannelsFacade.ConfigRegister(this);
            // Without this first read, no messages would be received from the client.
            ReadMessage(new Base.Message());
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public override void OnReadMessage(Base.Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.ConfigReceiveMessage(this, message);
            // Re-arms the read after each message is dispatched. This keeps one read outstanding
            // per connection.
            ReadMessage(new Base.Message());
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public override void OnWriteMessage(Base.Message message)
        {
        }

        //----------------------------------------------------------------------
        public override void OnDisconnectingIO(Base.IOContext ioContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Removes the connection from the facade, so no further messages are routed to it.
            CommunicationChannelsFacade.ConfigUnregister(this);
            ft.Exit();
        }
        //== End of implement pure virtual Base.IOCPPollable methods ===========
    }
    //-------------------------------------------------------------------------
}

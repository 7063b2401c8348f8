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
    /// The Obrotro.Portica.CommunicationChannelDvcControllerServer class wraps 
    /// the Obrotro.Portica.Base.NPServer class, which is the named pipe server
    /// through which the client components (i.e WinStation Driver) hosted
    /// inside the application and service stacks in HDX sessions connect to when establishing a communication channel with
    /// the server components of PicaSvc2. see the description of Obrotro.Portica.Base.NPServer.
    /// When the CommunicationChannelDvcControllerServer is instantiated, it also
    /// instantiates a Obrotro.Portica.Base.NPServerConnection-derived class through
    /// which the NPServer instance is JUST configured as to:
    /// 1. The connection and the disconnection of a client are dispatched to the
    ///    methods DvcControllerServerConn::OnConnectedIO
    ///    and DvcControllerServerConn::OnDisconnectingIO, respectively.
    ///    Each of these methods will call a corresponding method of
    ///    the Obrotro.Portica.CommunicationChannelsFacade instance.
    /// 2. Message reads are dispatched to the method
    ///    DvcControllerServerConn::OnReadMessage, and, a call is
    ///    made to Obrotro.Portica.CommunicationChannelsFacade.DvcControllerReceiveMessage.
    /// It is possible to control 2 class methods of the class NPServer, the
    /// method NPServer::StartAcceptingConnections and the method NPServer::Stop.
    /// </summary>
    internal class CommunicationChannelDvcControllerServer
    {
        // Class member fields.
        private NPServer _npServer;
        /// <summary>
        /// Guards Start and Stop so the NPServer is started at most once and stopped only after a
        /// start.
        /// </summary>
        private bool _bStarted = false;

        //----------------------------------------------------------------------
        public CommunicationChannelDvcControllerServer()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Need to create a named pipe security descriptor that will allow the applications that use the client account
            // in HByte to open a pipe instance   against
            // the "\\.\pipe\CtxPicaSvcDvcController" named pipe name that would be hosted by PicaSvc2.
            //
            // In the following, the security descriptor gives the owner of the current process
            // (i.e SYSTEM) full control over the named pipe, and denies all access to
            // "Network" logons.
            PipeSecurity ckSDDL = new PipeSecurity();
            // Owner of the current process token is the only principal given access here. There is
            // no separate Local System rule.
            ckSDDL.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // S-1-5-2 is the Network logon group. The deny rule keeps clients logged on over the
            // network out.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"), PipeAccessRights.FullControl, AccessControlType.Deny));

            Base.IOCompletionPort iocp = Base.Singleton<Base.IOCompletionPort>.Instance;
            // The connection object is a template that the NPServer clones for each pipe instance.
            _npServer = new NPServer(iocp, new DvcControllerServerConn(Base.Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcDvcController", ckSDDL);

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
    /// Obrotro.Portica.DvcControllerServerConn::OnConnectedIO,
    /// Obrotro.Portica.DvcControllerServerConn::OnReadMessage and
    /// Obrotro.Portica.DvcControllerServerConn::OnDisconnectingIO.
    /// </summary>
    internal class DvcControllerServerConn : CommunicationChannelServerConn
    {
        //----------------------------------------------------------------------
        public DvcControllerServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        //----------------------------------------------------------------------
        // The following constructor is required for Clone to function properly.
        public DvcControllerServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer) : base(communicationChannelsFacade, npServer)
        {
        }

        //----------------------------------------------------------------------
        public override Base.NPServerConnection Clone(NPServer npServer)
        {
            // Each clone shares the same facade and is bound to the given NPServer.
            return new DvcControllerServerConn(CommunicationChannelsFacade, npServer);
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
            CommunicationChannelsFacade.DvcControllerRegister(this);
            // Without this first read, no messages would be received from the client.
            ReadMessage(new Base.Message());
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public override void OnReadMessage(Base.Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.DvcControllerReceiveMessage(this, message);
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
            CommunicationChannelsFacade.DvcControllerUnregister(this);
            ft.Exit();
        }
        //== End of implement pure virtual Base.IOCPPollable methods ===========
    }
    //-------------------------------------------------------------------------
}

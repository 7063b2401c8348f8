using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;
using NPServer = Obrotro.Portica.Base.NPServer;

namespace Obrotro.Portica
{
    //--------------------------------------------------------------------------
    /// <summary>
    /// The Obrotro.Portica.CommunicationChannelAppProtectionSvcServer class wraps 
    /// the Obrotro.Portica.Base.NPServer class, which is the named pipe server
    /// through which the client components (i.e PicaSessionAgent) inside
    /// HDX sessions connect to when establishing a communication channel with
    /// the server components of PicaSvc2. see the description of Obrotro.Portica.Base.NPServer.
    /// When the CommunicationChannelAppProtectionSvcServer is instantiated, it also
    /// instantiates a Obrotro.Portica.Base.NPServerConnection-derived class through
    /// which the NPServer instance is JUST configured as to:
    /// 1. The connection and the disconnection of a client are dispatched to the
    ///    methods AppProtectionSvcServerConn::OnConnectedIO
    ///    and AppProtectionSvcServerConn::OnDisconnectingIO, respectively.
    ///    Each of these methods will call a corresponding method of
    ///    the Obrotro.Portica.CommunicationChannelsFacade instance.
    /// 2. Message reads are dispatched to the method
    ///    AppProtectionSvcServerConn::OnReadMessage, and, a call is
    ///    made to Obrotro.Portica.CommunicationChannelsFacade.AppProtectionReceiveMessage.
    /// It is possible to control 2 class methods of the class NPServer, the
    /// method NPServer::StartAcceptingConnections and the method NPServer::Stop.
    /// </summary>
    internal class
    CommunicationChannelAppProtectionSvcServer
    {
        // Class member fields.
        private NPServer _npServer;
        /// <summary>
        /// Guards Start and Stop so the NPServer is started at most once and stopped only after a
        /// start.
        /// </summary>
        private bool _bStarted = false;

        //----------------------------------------------------------------------
        public
        CommunicationChannelAppProtectionSvcServer()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Need to create a named pipe security descriptor that will allow the PicaSessionAgent
            // processes inside the HByte/HDX processes to open a pipe instance against
            // the "\\.\pipe\CtxAppProtectionSvc" named pipe name that would be hosted by PicaSvc2.
            //
            // In the following, the security descriptor gives the owner of the current process
            // full control over the named pipe, gives "Local system" and the app protection
            // service read/write access, and denies all access to "Network" logons.
            PipeSecurity ckSDDL = new PipeSecurity();
            // Owner of the current process token gets full control of the pipe.
            ckSDDL.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // S-1-5-18 is Local System. It gets read/write and Synchronize only, with no right to
            // change the pipe's security.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-18"), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            // S-1-5-2 is the Network logon group. Deny for it means clients logged on over the
            // network cannot open the pipe, even through a group that is allowed.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"), PipeAccessRights.FullControl, AccessControlType.Deny));
            // Service SID given read/write and Synchronize, like Local System above.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-80-3660071948-929929643-1279540576-3139669932-3555279563"), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));

            Base.IOCompletionPort iocp = Base.Singleton<Base.IOCompletionPort>.Instance;

            // The connection object passed here is a template. The NPServer calls Clone on it to
            // make one connection per pipe instance.
            _npServer = new NPServer(iocp, new AppProtectionSvcServerConn(Base.Singleton<CommunicationChannelsFacade>.Instance), "CtxAppProtectionSvc", ckSDDL);

            ft.Exit();
        }

        //----------------------------------------------------------------------
        public void
        StartAcceptingConnections()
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
        public void
        Stop()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (_bStarted)
            {
                _npServer.Stop();
                // Clearing the flag allows StartAcceptingConnections to start the same NPServer
                // again.
                _bStarted = false;
            }
            ft.Exit();
        }
    }

    /// <summary>
    /// This class encapsulates the
    /// Obrotro.Portica.AppProtectionSvcServerConn::OnConnectedIO,
    /// Obrotro.Portica.AppProtectionSvcServerConn::OnReadMessage and
    /// Obrotro.Portica.AppProtectionSvcServerConn::OnDisconnectingIO.
    /// </summary>
    internal class
    AppProtectionSvcServerConn : CommunicationChannelServerConn
    {
        //----------------------------------------------------------------------
        public
        AppProtectionSvcServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        //----------------------------------------------------------------------
        // The following constructor is required for Clone to function properly.
        public
        AppProtectionSvcServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer) : base (communicationChannelsFacade, npServer)
        {
        }

        //----------------------------------------------------------------------
        public override Base.NPServerConnection
        Clone(NPServer npServer)
        {
            // Each clone shares the same facade and is bound to the given NPServer.
            return new AppProtectionSvcServerConn(CommunicationChannelsFacade, npServer);
        }

        //== Implement pure virtual Base.IOCPPollable methods ==================

        //----------------------------------------------------------------------
        // When the class CommunicationChannelAppProtectionSvcServer is started, one of the methods
        // called is the NPServer::StartAcceptingConnections.
        // This results in 1 or more outstanding asynchronous ConnectNamedPipe calls
        // against the pipe handle contained in the Obrotro.Portica.Base.NPServer class.
        // When a client establishes a connection against the named pipe namespace "\\pipe\CtxAppProtectionSvc",
        // NPServer::OnConnectNPClient will be called, which results in a call to
        // NPServerConnection::OnConnectedIO (i.e this method), where an outstanding asynchronous read is started
        // against this new pipe instance.
        /// <summary>
        /// This method dispatches the event announcing that a new client has established a connection against
        /// the named pipe Obrotro.Portica.Base.NPServer instance. A call to the
        /// Obrotro.Portica.CommunicationChannelsFacade instance is made to record this new connection.
        /// </summary>
        /// <param name="ioContext"></param>
        public override void
        OnConnectedIO(Base.IOContext ioContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The connection is registered before the first read is posted, so the facade already
            // knows the sender when its first message arrives.
            CommunicationChannelsFacade.AppProtectionRegister(this);
            // Without this first read, no messages would be received from the client.
            ReadMessage(new Base.Message());
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public override void
        OnReadMessage(Base.Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.AppProtectionReceiveMessage(this, message);
            // Posts the next read only after the current message has been handed to the facade.
            // This keeps one read outstanding per connection.
            ReadMessage(new Base.Message());
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public override void
        OnWriteMessage(Base.Message message)
        {
        }

        //----------------------------------------------------------------------
        public override void
        OnDisconnectingIO(Base.IOContext ioContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Removes the connection from the facade, so no further messages are routed to it.
            CommunicationChannelsFacade.AppProtectionUnregister(this);
            ft.Exit();
        }

        //== End of implement pure virtual Base.IOCPPollable methods ===========
    }
    //--------------------------------------------------------------------------

}

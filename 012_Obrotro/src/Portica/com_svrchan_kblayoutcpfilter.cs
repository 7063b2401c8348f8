using System.Reflection;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;

namespace Obrotro.Portica
{
    //-------------------------------------------------------------------------
    /// <summary>
    /// The Obrotro.Portica.CommunicationChannelKbLayoutCPFilterServer class wraps 
    /// the Obrotro.Portica.Base.NPServer class, which is the named pipe server
    /// through which the client components (i.e picakblayoutcpfilter.dll) hosted
    /// in the logonui.exe process to connect to when establishing a communication channel with
    /// the server components of PicaSvc2. see the description of Obrotro.Portica.Base.NPServer.
    /// When the CommunicationChannelKbLayoutCPFilterServer is instantiated, it also
    /// instantiates a Obrotro.Portica.Base.NPServerConnection-derived class through
    /// which the NPServer instance is JUST configured as to:
    /// 1. The connection and the disconnection of a client are dispatched to the
    ///    methods LogonUIKbLayoutCPFilterConn::OnConnectedIO
    ///    and LogonUIKbLayoutCPFilterConn::OnDisconnectingIO, respectively.
    ///    Each of these methods will call a corresponding method of
    ///    the Obrotro.Portica.CommunicationChannelsFacade instance.
    /// 2. Message reads are dispatched to the method
    ///    LogonUIKbLayoutCPFilterConn::OnReadMessage, and, a call is
    ///    made to Obrotro.Portica.CommunicationChannelsFacade.LogonUIKbLayoutReceiveMessage.
    /// It is possible to control 2 class methods of the class NPServer, the
    /// method NPServer::StartAcceptingConnections and the method NPServer::Stop.
    /// </summary>
    internal class CommunicationChannelKbLayoutCPFilterServer
    {
        // Class member fields.
        private Base.NPServer _npServer;
        /// <summary>
        /// Guards Start and Stop so the NPServer is started at most once and stopped only after a
        /// start.
        /// </summary>
        private bool _bStarted = false;

        //----------------------------------------------------------------------
        public CommunicationChannelKbLayoutCPFilterServer()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Need to create a named pipe security descriptor that will allow the logon UI components
            // to open the pipe instances against the "\\pipe\CtxPicaSvcLogonUIKbLayout" named pipe that is created by PicaSvc2. 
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
            // network out, even through a group that is allowed.
            ckSDDL.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-2"), PipeAccessRights.FullControl, AccessControlType.Deny));

            Base.IOCompletionPort iocp = Base.Singleton<Base.IOCompletionPort>.Instance;

            // The connection object is a template that the NPServer clones for each pipe instance.
            _npServer = new Base.NPServer(iocp, new LogonUIKbLayoutCPFilterConn(Base.Singleton<CommunicationChannelsFacade>.Instance), @"CtxPicaSvcLogonUIKbLayout", ckSDDL);
            
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public void StartAcceptingConnections()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (!_bStarted)
            {
                // Number of pipe instances kept waiting for clients at the same time.
                int nServerInstance = 2;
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
    }
    //-------------------------------------------------------------------------
    /// <summary>
    /// This class encapsulates the
    /// Obrotro.Portica.LogonUIKbLayoutCPFilterConn::OnConnectedIO,
    /// Obrotro.Portica.LogonUIKbLayoutCPFilterConn::OnReadMessage and
    /// Obrotro.Portica.LogonUIKbLayoutCPFilterConn::OnDisconnectingIO.
    /// </summary>
    internal class LogonUIKbLayoutCPFilterConn : CommunicationChannelServerConn
    {
        //----------------------------------------------------------------------
        public LogonUIKbLayoutCPFilterConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        //----------------------------------------------------------------------
        // The following constructor is required for Clone to function properly.
        public LogonUIKbLayoutCPFilterConn(CommunicationChannelsFacade communicationChannelsFacade, Base.NPServer npServer) : base(communicationChannelsFacade, npServer)
        {
        }

        //----------------------------------------------------------------------
        public override Base.NPServerConnection Clone(Base.NPServer npServer)
        {
            // Each clone shares the same facade and is bound to the given NPServer.
            return new LogonUIKbLayoutCPFilterConn(CommunicationChannelsFacade, npServer);
        }

        //== Implement pure virtual Base.IOCPPollable methods ==================
        //----------------------------------------------------------------------
        /// <summary>
        /// This method dispatches the event announcing that the picakblayoutcpfilter.dll has connected
        /// to the named pipe \\pipe\CtxPicaSvcLogonUIKbLayout. A call to the
        /// Obrotro.Portica.CommunicationChannelsFacade instance is made to record this new connection.
        /// </summary>
        /// <param name="ioContext"></param>
        public override void OnConnectedIO(Base.IOContext ioContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The connection is registered before the first read is posted, so the facade knows
            // the sender of the first message.
            CommunicationChannelsFacade.LogonUIKbLayoutRegister(this);
            // Without this first read, no messages would be received from the client.
            ReadMessage(new Base.Message());
            ft.Exit();
        }

        //----------------------------------------------------------------------
        public override void OnReadMessage(Base.Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.LogonUIKbLayoutReceiveMessage(this, message);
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
            CommunicationChannelsFacade.LogonUIKbLayoutUnregister(this);
            ft.Exit();
        }
        //== End of implement pure virtual Base.IOCPPollable methods ===========
    }
    //-------------------------------------------------------------------------
}

using System.Net;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.RemoteConsoleConnect (=1).
    /// </summary>
    internal class FsmEventRemoteConsoleConnect : FsmWaitableEvent
    {
        // _connection represents a IcaConnection object.
        private IcaConnection _connection;

        // _stack represents a IcaClientStack object.
        private IcaClientStack _stack;

        // _remoteIPAddress is a copy of the remote IP address made where this event is raised.
        private IPAddress _remoteIPAddress;

        // _connectionAlreadyAccepted shows that the connection was previously accepted.
        private bool _connectionAlreadyAccepted;

        // _result represents the result of the event.
        private bool _result;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventRemoteConsoleConnect(IcaConnection connection,
                                            IcaClientStack stack,
                                            IPAddress remoteIPAddress,
                                            bool connectionAlreadyAccepted,
                                            bool result)
            : base(EventIds.RemoteConsoleConnect)
        {
            // All arguments are stored as given, without copying and without null checks.
            _connection = connection;
            _stack = stack;
            _remoteIPAddress = remoteIPAddress;
            _connectionAlreadyAccepted = connectionAlreadyAccepted;
            _result = result;
        }

        /// <summary>
        /// This property provides the _connection private field.
        /// </summary>
        public IcaConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// This property provides the _stack private field.
        /// </summary>
        public IcaClientStack Stack
        {
            get { return _stack; }
        }

        /// <summary>
        /// This property provides the _remoteIPAddress private field.
        /// </summary>
        public IPAddress RemoteIPAddress
        {
            get { return _remoteIPAddress; }
        }

        /// <summary>
        /// This property provides the _connectionAlreadyAccepted private field.
        /// </summary>
        public bool ConnectionAlreadyAccepted
        {
            get { return _connectionAlreadyAccepted; }
        }

        /// <summary>
        /// This property provides the _result private field.
        /// </summary>
        public bool Result
        {
            // Result is the only writable member, so a handler can report the outcome back to the
            // waiting raiser.
            get { return _result; }
            set { _result = value; }
        }
    }
}

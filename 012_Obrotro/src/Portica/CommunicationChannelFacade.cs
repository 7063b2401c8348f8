/*
 * Tracks the server-side connections of several kinds of local clients by session ID, and gives
 * each session two manual-reset events: one signaled while the session has a bound connection and
 * one signaled once it has none. A connection is added by Register, bound to a session when
 * ReceiveMessage sees a client-identity message, and released by Unregister; every other message
 * goes to the subclass's ProcessReceiveMessage. The connection list, the session-to-connection map
 * and the two event maps each have their own lock, and GetUnregisteredWaitHandle is the only place
 * that nests them, taking the unregistered-events lock and then the connections lock. Subclasses
 * pass registrations or decoded messages on to the SessionManager singleton or to the current
 * IcaSession.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using Constants = Obrotro.Portica.CommunicationChannelsConstants;

namespace Obrotro.Portica
{
    /// <summary>
    /// Generic over the connection type so each client kind keeps its own maps, while the
    /// wait-handle and identity logic stays shared; subclasses supply only the registration hook
    /// and the handling of non-identity messages.
    /// </summary>
    internal abstract class CommunicationChannelFacade<T> : IDisposable where T : CommunicationChannelServerConn
    {
        /// <summary>
        /// Standard dispose pattern: closes the events and suppresses the finalizer so they are not
        /// closed twice.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~CommunicationChannelFacade() // the finalizer
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the explicit Dispose path closes the events; the finalizer path closes nothing. The
        /// flag is set on every call, so a second Dispose does nothing. The events stay in the maps
        /// after closing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    // dispose managed objects
                    foreach (KeyValuePair<int, ManualResetEvent> kvpRegistered in _sessionId2RegisteredEvents)
                    {
                        kvpRegistered.Value.Close();
                    }
                    foreach (KeyValuePair<int, ManualResetEvent> kvpUnregistered in _sessionId2UnregisteredEvents)
                    {
                        kvpUnregistered.Value.Close();
                    }
                }
            }
            _alreadyDisposed = true;
        }

        /// <summary>
        /// Lets owners check whether Dispose has already run before using the facade.
        /// </summary>
        public bool AlreadyDisposed => _alreadyDisposed;

        private bool _alreadyDisposed = false;

        /// <summary>
        /// True only between a client-identity message for the session and the Unregister of that
        /// same connection, because those are the only places that add or remove map entries.
        /// </summary>
        public virtual bool IsRegistered(int sessionId)
        {
            lock (_sessionId2ConnectionsLock)
            {
                return _sessionId2Connections.ContainsKey(sessionId);
            }
        }

        /// <summary>
        /// Returns the session's one registered event, creating it unsignaled if absent. A waiter
        /// can therefore ask for it before the client connects, and ReceiveMessage later sets this
        /// same object. For session 5 with no client yet, the caller gets an unsignaled handle;
        /// when the identity for 5 arrives the handle becomes signaled. Repeated calls return the
        /// same instance.
        /// </summary>
        public virtual WaitHandle GetRegisteredWaitHandle(int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            WaitHandle waitHandle = null;

            lock (_sessionId2RegisteredEventsLock)
            {
                if (_sessionId2RegisteredEvents.ContainsKey(sessionId))
                {
                    waitHandle = _sessionId2RegisteredEvents[sessionId];
                }
                else
                {
                    var manualResetEvent = new ManualResetEvent(false);
                    _sessionId2RegisteredEvents.Add(sessionId, manualResetEvent);
                    waitHandle = manualResetEvent;
                }
            }
            ftrace.Exit();
            return waitHandle;
        }

        /// <summary>
        /// Returns the session's one unregistered event, creating it on first use in a state that
        /// matches the current registration.
        /// </summary>
        public virtual WaitHandle GetUnregisteredWaitHandle(int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            WaitHandle waitHandle = null;

            lock (_sessionId2UnregisteredEventsLock)
            {
                if (_sessionId2UnregisteredEvents.ContainsKey(sessionId))
                {
                    waitHandle = _sessionId2UnregisteredEvents[sessionId];
                }
                else
                {
                    ManualResetEvent manualResetEvent = null;
                    // A session that has a bound connection gets an unsignaled event, which
                    // Unregister sets later. A session with none gets a signaled one, so a caller
                    // waiting for "no connection" returns at once instead of blocking until some
                    // later unregister. This call takes the connections lock while the
                    // unregistered-events lock is still held.
                    if (IsRegistered(sessionId))
                    {
                        manualResetEvent = new ManualResetEvent(false);
                    }
                    else
                    {
                        manualResetEvent = new ManualResetEvent(true);
                    }
                    _sessionId2UnregisteredEvents.Add(sessionId, manualResetEvent);
                    waitHandle = manualResetEvent;
                }
            }
            ftrace.Exit();
            return waitHandle;
        }

        /// <summary>
        /// Writes to the connection bound to the session; if no connection is bound, the message is
        /// dropped with no error reported to the caller.
        /// </summary>
        public virtual void SendMessage(int sessionId, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            lock (_sessionId2ConnectionsLock)
            {
                if (_sessionId2Connections.ContainsKey(sessionId))
                {
                    var connectionToRemote = _sessionId2Connections[sessionId];
                    // A failed write is only logged, so callers cannot tell whether delivery
                    // worked. The write runs under the connections lock, so Unregister cannot
                    // remove the entry during it.
                    try
                    {
                        connectionToRemote.WriteMessage(message);
                    }
                    catch (Exception ex)
                    {
                        ftrace.Except(ex);
                    }
                }
            }
            ftrace.Exit();
        }

        /// <summary>
        /// Identity messages bind the connection to a session and update both events; all other
        /// message types are passed to the subclass unchanged.
        /// </summary>
        public virtual void ReceiveMessage(T connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            if (message.MessageType == Base.Message.MessageTypeClientIdentity)
            {
                // remember the connection for later
                var sessionId = (message as Base.MsgClientIdentity).SessionId;
                lock (_sessionId2ConnectionsLock)
                {
                    // A second identity for the same session replaces the earlier connection. The
                    // earlier connection keeps its SessionId, but when it later unregisters it
                    // leaves the newer entry and the events for the session untouched.
                    if (_sessionId2Connections.ContainsKey(sessionId))
                    {
                        ftrace.Log(FunctionTraceLevel.Info, "Found duplicate connection sessionId: {0} => remove prior connection", sessionId);
                        _sessionId2Connections.Remove(sessionId);
                    }

                    // Add after the Remove above cannot throw for a duplicate key, because both
                    // run under the same lock.
                    _sessionId2Connections.Add(sessionId, connection);
                    // Stored on the connection so Unregister can find its map entry without
                    // searching.
                    connection.SessionId = sessionId;
                }

                // Called outside every lock and before the events change, so threads waiting on
                // the registered handle are released only after the subclass hook has returned.
                ProcessConnectionRegistered(connection, sessionId);

                // Sets the existing event so earlier waiters wake, or creates one already signaled
                // for later callers of GetRegisteredWaitHandle.
                lock (_sessionId2RegisteredEventsLock)
                {
                    if (_sessionId2RegisteredEvents.ContainsKey(sessionId))
                    {
                        _sessionId2RegisteredEvents[sessionId].Set();
                    }
                    else
                    {
                        var manualResetEvent = new ManualResetEvent(true);
                        _sessionId2RegisteredEvents.Add(sessionId, manualResetEvent);
                    }
                }

                // Moves the unregistered event back to unsignaled, or creates it unsignaled, since
                // the session now has a connection again.
                lock (_sessionId2UnregisteredEventsLock)
                {
                    if (_sessionId2UnregisteredEvents.ContainsKey(sessionId))
                    {
                        _sessionId2UnregisteredEvents[sessionId].Reset();
                    }
                    else
                    {
                        var manualResetEvent = new ManualResetEvent(false);
                        _sessionId2UnregisteredEvents.Add(sessionId, manualResetEvent);
                    }
                }
            }
            else
            {
                ProcessReceiveMessage(connection, message);
            }

            ftrace.Exit();
        }

        /// <summary>
        /// Runs once per identity message, including repeats for the same session.
        /// </summary>
        public abstract void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId);
        /// <summary>
        /// Receives every message that is not a client identity.
        /// </summary>
        public abstract void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message);


        /// <summary>
        /// Keeps the connection in the plain list that only tracks the count of live connections;
        /// nothing here checks for duplicates, so the same connection added twice appears twice.
        /// </summary>
        public virtual void Register(T connection)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            lock (_connectionsLock)
            {
                _connections.Add(connection);
                ftrace.Log("Number of registered connections (after adding): {0}", _connections.Count);
            }
            ftrace.Exit();
        }

        /// <summary>
        /// Removes one list entry, then changes the session map and events only if this connection
        /// is still the one bound to its session. Each of the three steps takes its own lock in
        /// turn, so no lock is held while another is taken.
        /// </summary>
        public virtual void Unregister(T connection)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            lock (_connectionsLock)
            {
                _connections.Remove(connection);
                ftrace.Log("Number of registered connections (after removing): {0}", _connections.Count);
            }
            // Carries the result of the map step to the event steps, because those run under
            // different locks.
            bool isCurrent = false;
            lock (_sessionId2ConnectionsLock)
            {
                var sessionId = connection.SessionId;
                if (sessionId != Constants.InvalidSessionId)
                {
                    // The reference check keeps a replaced connection from removing its successor.
                    // If connection B is bound to session 3 and B unregisters, the entry for 3
                    // goes away and isCurrent becomes true, so both events change below.
                    if (_sessionId2Connections.TryGetValue(sessionId, out var current) && ReferenceEquals(current, connection))
                    {
                        _sessionId2Connections.Remove(sessionId);
                        isCurrent = true;
                    }
                    else
                    {                        
                        ftrace.Log(FunctionTraceLevel.Info, "Failed to find connection with sessionId: {0}", sessionId);
                    }
                }
                else
                {
                    ftrace.Log(FunctionTraceLevel.Info, "Connection with uninitialized sessionId (InvalidSessionId)");
                }
            }
            // Resets the registered event so new waiters block until the next identity for this
            // session arrives.
            lock (_sessionId2RegisteredEventsLock)
            {
                var sessionId = connection.SessionId;
                if (sessionId != Constants.InvalidSessionId)
                {
                    if (isCurrent && _sessionId2RegisteredEvents.ContainsKey(sessionId))
                    {
                        _sessionId2RegisteredEvents[sessionId].Reset();
                    }
                    else
                    {
                        ftrace.Log(FunctionTraceLevel.Info, "Failed to find registered event with sessionId: {0}", sessionId);
                    }
                }
                else
                {
                    ftrace.Log(FunctionTraceLevel.Info, "Connection with uninitialized sessionId (InvalidSessionId)");
                }
            }
            // Sets the unregistered event, releasing threads waiting for the session's connection
            // to go away.
            lock (_sessionId2UnregisteredEventsLock)
            {
                var sessionId = connection.SessionId;
                if (sessionId != Constants.InvalidSessionId)
                {
                    if (isCurrent && _sessionId2UnregisteredEvents.ContainsKey(sessionId))
                    {
                        _sessionId2UnregisteredEvents[sessionId].Set();
                    }
                    else
                    {
                        ftrace.Log(FunctionTraceLevel.Info, "Failed to find unregistered event with sessionId: {0}", sessionId);
                    }
                }
                else
                {
                    ftrace.Log(FunctionTraceLevel.Info, "Connection with uninitialized sessionId (InvalidSessionId)");
                }
            }
            ftrace.Exit();
        }

        /// <summary>
        /// Removes and disposes the session's registered event. A later GetRegisteredWaitHandle
        /// creates a new unsignaled event, while a handle returned earlier is disposed, and waiting
        /// on it then throws ObjectDisposedException.
        /// </summary>
        public virtual void RemoveRegisteredEvent(int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            lock (_sessionId2RegisteredEventsLock)
            {
                if(_sessionId2RegisteredEvents.TryGetValue(sessionId, out var manualResetEvent))
                {
                    ftrace.Log(FunctionTraceLevel.Verbose, "Removing RegisteredEvent for sessionId: {0}", sessionId);
                    _sessionId2RegisteredEvents.Remove(sessionId);
                    manualResetEvent.Dispose();
                }
                else
                {
                    ftrace.Log(FunctionTraceLevel.Verbose, "Unable to find RegisteredEvent for sessionId: {0}", sessionId);
                }
            }
            ftrace.Exit();
        }

        /// <summary>
        /// Same as RemoveRegisteredEvent, for the unregistered event of the session.
        /// </summary>
        public virtual void RemoveUnregisteredEvent(int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            lock (_sessionId2UnregisteredEventsLock)
            {
                if(_sessionId2UnregisteredEvents.TryGetValue(sessionId, out var manualResetEvent))
                {
                    ftrace.Log(FunctionTraceLevel.Verbose, "Removing UnregisteredEvent for sessionId: {0}", sessionId);
                    _sessionId2UnregisteredEvents.Remove(sessionId);
                    manualResetEvent.Dispose();
                }
                else
                {
                    ftrace.Log(FunctionTraceLevel.Verbose, "Unable to find UnregisteredEvent for sessionId: {0}", sessionId);
                }
            }
            ftrace.Exit();
        }

        /// <summary>
        /// Guards only _connections.
        /// </summary>
        readonly object _connectionsLock = new object();
        private List<T> _connections = new List<T>();
        readonly object _sessionId2ConnectionsLock = new object();
        /// <summary>
        /// At most one connection per session; a newer identity replaces an older one.
        /// </summary>
        private Dictionary<int, T> _sessionId2Connections = new Dictionary<int, T>();
        readonly object _sessionId2RegisteredEventsLock = new object();
        /// <summary>
        /// Entries are created lazily by the wait-handle getters or by ReceiveMessage and are
        /// removed only by RemoveRegisteredEvent.
        /// </summary>
        private Dictionary<int, ManualResetEvent> _sessionId2RegisteredEvents = new Dictionary<int, ManualResetEvent>();
        readonly object _sessionId2UnregisteredEventsLock = new object();
        /// <summary>
        /// Entries are created and removed the same way as the registered events.
        /// </summary>
        private Dictionary<int, ManualResetEvent> _sessionId2UnregisteredEvents = new Dictionary<int, ManualResetEvent>();
    }

    /// <summary>
    /// Passes authenticator registrations to SessionManager; other messages are accepted and
    /// ignored.
    /// </summary>
    internal class AuthenticatorFacade : CommunicationChannelFacade<SSOnCpServerConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            Base.Singleton<SessionManager>.Instance.ProcessAuthenticatorRegistered(sessionId);
            ftrace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());



            ftrace.Exit();
        }
    }

    /// <summary>
    /// Passes smart-card authenticator registrations to SessionManager; other messages are ignored.
    /// </summary>
    internal class SCardAuthenticatorFacade : CommunicationChannelFacade<SSOnSCardCpServerConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            Base.Singleton<SessionManager>.Instance.ProcessSCardAuthenticatorRegistered(sessionId);
            ftrace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());


            ftrace.Exit();
        }
    }

    /// <summary>
    /// Passes AAD authenticator registrations to SessionManager; other messages are ignored.
    /// </summary>
    internal class AADAuthenticatorFacade : CommunicationChannelFacade<SSOnAADCpServerConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            Base.Singleton<SessionManager>.Instance.ProcessAADAuthenticatorRegistered(sessionId);
            ftrace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());


            ftrace.Exit();
        }
    }

    /// <summary>
    /// Takes no action on registration and handles only the credentials message, which it passes to
    /// SessionManager.
    /// </summary>
    internal class RcgSvcFacade : CommunicationChannelFacade<RcgSvcServerConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());


            ftrace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // The type code and the runtime type are both checked, so a message whose code matches
            // but whose object type does not is logged and not cast.
            if (message.MessageType == Base.Message.MessageTypeSSOnRcgCredentials)
            {
                if (message is Base.MsgSSOnRcgCredentials)
                {
                    try
                    {
                        var sessionId = (message as Base.MsgSSOnRcgCredentials).SessionId;
                        var authenticationInformation = (message as Base.MsgSSOnRcgCredentials).AuthenticationInformation;
                        // Only the length of the authentication data is logged, not its contents.
                        ftrace.Log("Received MsgTypeSSOnRcgCredentials for sessionId: {0} with authenticationInformation size: {1}", sessionId, authenticationInformation.Length);
                        // Exceptions from SessionManager are logged and swallowed so they do not
                        // reach the connection's receive path.
                        Base.Singleton<SessionManager>.Instance.ProcessRcgSSOnAuthenticationInformation(sessionId, authenticationInformation);
                    }
                    catch (Exception ex)
                    {
                        ftrace.Except(ex);
                    }                    
                }
                else
                {
                    ftrace.Log(FunctionTraceLevel.Info, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else
            {
                ftrace.Log(FunctionTraceLevel.Info, "Received unexpected message of message type: {0}", message.MessageType);
            }
            ftrace.Exit();
        }
    }

    /// <summary>
    /// Handles only brokered remote-session ticket messages, passing both tickets and the session
    /// ID to SessionManager.
    /// </summary>
    internal class AuthenticatorFilterFacade : CommunicationChannelFacade<SSOnCpFilterServerConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            ftrace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            if (message.MessageType == Base.Message.MessageTypeBrokeredRemoteSessionTicket)
            {
                if (message is Base.MsgBrokeredRemoteSessionTicket)
                {
                    var sessionId = (message as Base.MsgBrokeredRemoteSessionTicket).SessionId;
                    var ticket1 = (message as Base.MsgBrokeredRemoteSessionTicket).Ticket1;
                    var ticket2 = (message as Base.MsgBrokeredRemoteSessionTicket).Ticket2;
                    // Either ticket may be null; the log then shows length 0, and the null value
                    // is still passed on unchanged.
                    ftrace.Log("Received MsgBrokeredRemoteSessionTicket with sessionId: {0} ticket1 length: {1} ticket2 length: {2}", sessionId, ticket1?.Length ?? 0, ticket2?.Length ?? 0);

                    try
                    {
                        // Failures in SessionManager are logged and not rethrown, as in the other
                        // facades.
                        Base.Singleton<SessionManager>.Instance.ProcessBrokeredRemoteSessionTicket(sessionId, ticket1, ticket2);
                    }
                    catch (Exception ex)
                    {
                        ftrace.Except(ex);
                    }
                }
                else
                {
                    ftrace.Log(FunctionTraceLevel.Info, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else
            {
                ftrace.Log(FunctionTraceLevel.Info, "Received unexpected message of message type: {0}", message.MessageType);
            }
            ftrace.Exit();
        }
    }

    /// <summary>
    /// Reacts only to the AppProtection disconnect request; any other message type is dropped
    /// without a log entry.
    /// </summary>
    internal class AppProtectionSvcFacade : CommunicationChannelFacade<AppProtectionSvcServerConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());


            ftrace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            if (message.MessageType == Base.Message.MessageTypeAppProtectionDisconnectSession)
            {
                //received from AppProtection service to trigger disconnect
                if (message is Base.MsgAppProtectionDisconnectSession)
                {
                    try
                    {
                        // The session ID is used only in the log; the disconnect goes to whatever
                        // IcaSession the singleton container holds.
                        var sessionId = (message as Base.MsgAppProtectionDisconnectSession).SessionId;
                        ftrace.Log("Received MsgAppProtectionDisconnectSession with sessionId: {0}, triggering disconnect", sessionId);

                        // The using block releases the container's lock even when
                        // TriggerDisconnect throws.
                        using (var lockedItem = Base.Singleton<Base.LockedContainer<IcaSession>>.Instance.GetLockedItem())
                        {
                            // A missing container item or session is logged as a warning and the
                            // disconnect is skipped.
                            if (lockedItem != null && lockedItem.Item != null)
                            {
                                lockedItem.Item.TriggerDisconnect();
                            }
                            else
                            {
                                ftrace.Log(FunctionTraceLevel.Warning, "Unable to retrieve IcaSession object (expected) => not triggering disconnect");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ftrace.Except(ex);
                    }
                }
            }

            ftrace.Exit();
        }
    }

    /// <summary>
    /// Passes LogonUI keyboard-layout registrations to SessionManager; other messages are ignored.
    /// </summary>
    internal class LogonUIKbLayoutFacade : CommunicationChannelFacade<LogonUIKbLayoutCPFilterConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            Base.Singleton<SessionManager>.Instance.ProcessLogonUIKbLayoutRegistered(sessionId);
            ftrace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Base.Message message)
        {
            var ftrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());


            ftrace.Exit();
        }
    }
}

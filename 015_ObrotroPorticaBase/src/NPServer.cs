using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Owns a set of clones of one NPServerConnection, one clone per pipe instance. Each clone is
    /// added to _connections before its Accept is started.
    /// </summary>
    public class NPServer
    {
        private IOCompletionPort _iocp;
        private NPServerConnection _npServerConnection;
        private string _pipeName;
        private PipeSecurity _pipeSecurity;
        private int _numberOfAcceptingConnections;
        private bool _started;
        private bool _stopRequested;

        private List<NPServerConnection> _connections = new List<NPServerConnection>();
        
        private readonly object _connectionsLock = new object();
        private readonly object _serverLock = new object();
        private readonly object _replenishAcceptingConnectionsLock = new object();

        // The configuration parameters that may change dynamically as
        // the service is being configured via its configuration file.
        private int _maxNumberOfInstances = TransportConfig.Instance.NPMaxNumberOfInstances;
        /// <summary>
        /// Like the instance limit above, the buffer sizes are read from TransportConfig once, when
        /// this object is constructed. Later configuration changes reach only servers that are
        /// created afterwards.
        /// </summary>
        private int _outBufferSize = TransportConfig.Instance.NPOutBufferSize;
        private int _inBufferSize = TransportConfig.Instance.NPInBufferSize;
        /// <summary>
        /// This only takes effect at the next StartAcceptingConnections, because the setter is not
        /// locked and the value is copied once at the start of that method.
        /// </summary>
        private bool _enforceFirstNPInstance = true;


        /// <summary>
        /// NPServer constructor.
        /// </summary>
        /// <param name="iocp">I/O Completion Port</param>
        /// <param name="npServerConnection">NPServerConnection instance to be cloned for each connection</param>
        /// <param name="pipeName">Name of the Named Pipe</param>
        /// <param name="pipeSecurity">Security descriptor applied to all instances of the Named Pipe</param>
        public NPServer(IOCompletionPort iocp, NPServerConnection npServerConnection, 
                        string pipeName, PipeSecurity pipeSecurity)
        {
            // Every argument is checked up front, so the rest of the class can use these fields
            // without null checks.
            if (iocp == null)
            {
                throw new ArgumentNullException("iocp");
            }
            if (npServerConnection == null)
            {
                throw new ArgumentNullException("npServerConnection");
            }
            if (pipeName == null)
            {
                throw new ArgumentNullException("pipeName");
            }
            // An empty pipe name is rejected together with a null one.
            if (pipeName.Length == 0)
            {
                throw new ArgumentException("pipeName is empty");
            }
            if (pipeSecurity == null)
            {
                throw new ArgumentNullException("pipeSecurity");
            }

            _iocp = iocp;
            _npServerConnection = npServerConnection;
            _pipeName = pipeName;
            _pipeSecurity = pipeSecurity;
        }

        public virtual void StartAcceptingConnections(int numberOfAcceptingConnections)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Critical, "NumberOfAcceptingConnections: {0}", numberOfAcceptingConnections);
            ft.Log("Initial security descriptor in SDDL form: {0}", _pipeSecurity.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All));

            lock (_serverLock)
            {
                // A second start without a Stop() in between throws, so the pool is never built
                // twice.
                if (_started)
                {
                    throw new System.InvalidOperationException();
                }

                _stopRequested = false;
                _numberOfAcceptingConnections = numberOfAcceptingConnections;

                // Whether the first instance of the Named Pipe should
                // be created as with CreateNamedPipe() with the
                // FILE_FLAG_FIRST_PIPE_INSTANCE dwOpenMode flag. This
                // flag ensures that no other processes will be able
                // to create an instance of the Named Pipe while the
                // current instance is still in existence.
                // This configuration parameter is ignored if another
                // process already has created the first instance of
                // the Named Pipe.
                bool enforceFirstNPInstance = _enforceFirstNPInstance;

                // A count of zero or less creates no instances. The server is still marked
                // started, and replenishing then has a target of zero.
                for (int i = 0; i < _numberOfAcceptingConnections; i++)
                {
                    // Clone the NPServerConnection instance to
                    // specialize to this Named Pipe instance ...
                    NPServerConnection conn = _npServerConnection.Clone(this);
                    lock (_connectionsLock)
                    {
                        _connections.Add(conn);
                    }

                    // ... and start accepting incoming connections
                    if (enforceFirstNPInstance)
                    {
                        // Only once ask for the first instance to be
                        // created with the Named Pipe flags
                        // FILE_FLAG_FIRST_PIPE_INSTANCE.
                        ft.Log(FunctionTraceLevel.Critical, "First instance of Named Pipe: {0}", _pipeName);
                        conn.Accept(enforceFirstNPInstance);
                        enforceFirstNPInstance = false;
                    }
                    else
                    {
                        // All the remaining ones will be created
                        // normally.
                        ft.Log(FunctionTraceLevel.Critical, "Not first instance of Named Pipe: {0}", _pipeName);
                        conn.Accept(false);
                    }
                }
            }

            // This is set after the lock is released, once every initial instance has been
            // started. If Clone or Accept throws, the server stays not started.
            _started = true;

            ft.Exit();
        }

        public virtual void ReplenishOneAcceptingConnection()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // This lock is separate from _serverLock, so replenishing can run while Stop() holds
            // _serverLock and sleeps. The _started and _stopRequested checks are what keep it from
            // adding instances during a stop.
            lock (_replenishAcceptingConnectionsLock)
            {
                // Replenishing is skipped before the first start and while a stop is in progress,
                // so a client connecting during Stop() does not put a new instance into the list
                // that Stop() is waiting to see empty.
                if (_started && !_stopRequested)
                {
                    // Clone the NPServerConnection instance to
                    // specialize to this Named Pipe instance ...
                    NPServerConnection conn = _npServerConnection.Clone(this);
                    lock (_connectionsLock)
                    {
                        _connections.Add(conn);
                    }

                    // ... and start accepting incoming connections
                    conn.Accept(false);
                }
            }

            ft.Exit();
        }

        public virtual void ReplenishAcceptingConnections()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_replenishAcceptingConnectionsLock)
            {
                if (_started && !_stopRequested)
                {                
                    // The loop starts from the number of instances currently waiting and stops at
                    // the target set by StartAcceptingConnections, so it only adds the difference.
                    // With a target of 4 and 1 still waiting, it clones and starts 3 new
                    // instances. If the count is already at or above the target, it adds nothing.
                    for (int i = NumberOfAcceptingConnections;
                         i < _numberOfAcceptingConnections;
                         i++)
                    {
                        // Clone the NPServerConnection instance to
                        // specialize to this Named Pipe instance ...
                        NPServerConnection conn = _npServerConnection.Clone(this);
                        lock (_connectionsLock)
                        {
                            _connections.Add(conn);
                        }

                        // ... and start accepting incoming connections
                        conn.Accept(false);
                    }
                }
            }

            ft.Exit();
        }

        public virtual void CancelAcceptingConnections()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_serverLock)
            {
                // Get a copy of _connections to minimize lock time
                List<NPServerConnection> connections = null;
                // The copy is taken so that the per-instance calls below run without holding
                // _connectionsLock. Instances that remove themselves while the loop runs do not
                // break the iteration.
                lock (_connectionsLock)
                {
                    connections = new List<NPServerConnection>(_connections);
                }

                foreach (NPServerConnection conn in connections)
                {
                    // State 1 is the value that NumberOfAcceptingConnections counts, so only
                    // instances that are still waiting for a client have their pending accept
                    // cancelled; connected instances are left alone here.
                    if (conn.State == 1)
                    {
                        conn.CancelAccept();
                    }
                }
            }

            ft.Exit();
        }

        public virtual void StopAcceptingConnections()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_serverLock)
            {
                // After this method returns
                // - threads that represent instances created and connected as a
                //   result having ReplenishAcceptingConnections() done will
                //   remain running until they either get connected to a client
                //   or the NPServer object gets deleted ...
                // - threads that represent instances created as a result of
                //   AcceptConnections() done will be terminated.
                // It means that ReplenishAcceptingConnections() could still be
                // successfully called after StopAcceptingConnections() had
                // returned. However, that would be erroneous usage.
                CancelAcceptingConnections();

                // In what time should all the accepting connections be canceled?
                int stopTimeout = 5000;
                bool stopSuccessful = false;

                // This polls every 100 ms for up to 5000 ms until no instance is left in state 1.
                // A timeout is only logged and is not thrown.
                for (int i = 0; i < stopTimeout; i += 100)
                {
                    if (NumberOfAcceptingConnections > 0)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                    {
                        stopSuccessful = true;
                        break;
                    }
                }

                if (!stopSuccessful)
                {
                    ft.Log(FunctionTraceLevel.Error, "Failed to cancel all accepting connections within stop timeout: {0}", stopTimeout);
                }
            }

            ft.Exit();
        }

        public virtual void DisconnectConnections()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            
            lock (_serverLock)
            {
                // Get a copy of _connections to minimize lock time
                List<NPServerConnection> connections = null;
                // This copy lets Disconnect callbacks call RemoveConnection, which takes
                // _connectionsLock, without blocking on this loop.
                lock (_connectionsLock)
                {
                    connections = new List<NPServerConnection>(_connections);
                }

                foreach (NPServerConnection conn in connections)
                {
                    conn.Disconnect();
                }
            }

            ft.Exit();
        }

        /// <summary>
        /// Immediately disconnects all the connections. Removes all
        /// the disconnected connections before returning.
        /// </summary>
        public virtual void Stop()
        {
            lock (_serverLock)
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                if (! _started)
                {
                    throw new System.InvalidOperationException();
                }

                // Because Stop() is not mean to be guaranteed to fully
                // succeed, simply a matter of minimizing the chances of
                // encountering error when calling StartAcceptingConnections()
                // after.
                _stopRequested = true;

                // Whether there still are client connections, requests
                // will be terminated immediately.
                DisconnectConnections();

                // There is no NPServerConnection.OnStop() because it
                // means considerable code duplication and the call to
                // NPServerConnection.OnReadCompleted() with
                // CompletionStatus.OperationAborted resulting from
                // I/O cancellation is inline with the chosen design
                // decision that immediate termination upon the
                // connection loss.

                // In what time should all the connections be
                // terminated?
                int stopTimeout = 5000;

                // Wait for the marginal number of connections that
                // could already have been accepted but not all ...
                bool stopSuccessful = false;
                // This polls every 100 ms for up to 5000 ms, which is at most 50 checks, until
                // RemoveConnection has emptied the list. A timeout is only logged, and the server
                // is marked stopped anyway.
                for (int i = 0; i < stopTimeout; i += 100)
                {
                    if (NumberOfConnections > 0)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                    {
                        stopSuccessful = true;
                        break;
                    }
                }
                if (!stopSuccessful)
                {
                    ft.Log(FunctionTraceLevel.Error, "Failed to disconnect all connections within stop timeout: {0}", stopTimeout);
                }

                // Both flags are reset even if the wait timed out, so StartAcceptingConnections
                // can be called again afterwards.
                _stopRequested = false;
                _started = false;
            }
        }

        public virtual void RemoveConnection(NPServerConnection npServerConnection)
        {
            lock (_connectionsLock)
            {
                // If the instance is not in the list, this does nothing. Stop() relies on
                // instances calling this so that NumberOfConnections reaches zero.
                _connections.Remove(npServerConnection);
            }
        }

        public int NumberOfConnections
        {
            get
            {
                lock (_connectionsLock)
                {
                    return _connections.Count;
                }
            }
        }

        /// <summary>
        /// This counts under _connectionsLock, so the result is a consistent snapshot, but it can
        /// be out of date as soon as it is returned.
        /// </summary>
        public int NumberOfConnectionsWithinState(int state)
        {
            lock (_connectionsLock)
            {
                int number = 0;
                foreach (NPServerConnection conn in _connections)
                {
                    if (conn.State == state)
                    {
                        number++;
                    }
                }
                return number;
            }
        }

        public int NumberOfDisconnectedConnections
        {
            get
            {
                return NumberOfConnectionsWithinState(0);
            }
        }

        public int NumberOfAcceptingConnections
        {
            get
            {
                return NumberOfConnectionsWithinState(1);
            }
        }

        public int NumberOfConnectedConnections
        {
            get
            {
                return NumberOfConnectionsWithinState(2);
            }
        }

        /// <summary>
        /// Dynamically add the rights and rules for accessing the named
        /// pipe.
        /// </summary>
        /// <param name="accessRule">AccessRule object to append</param>
        public void AddPipeSecurityAccessRule(PipeAccessRule accessRule)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (accessRule == null)
            {
                throw new ArgumentNullException("accessRule");
            }

            // Taking the replenish lock here means no new instance can be cloned halfway through a
            // change to the descriptor. Every instance created afterwards starts from the updated
            // shared _pipeSecurity.
            lock (_replenishAcceptingConnectionsLock)
            {
                _pipeSecurity.AddAccessRule(accessRule);
                ft.Log("Resulting security descriptor in SDDL form: {0}", _pipeSecurity.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All));

                lock (_connectionsLock)
                {
                    // Only instances that are still waiting get the new rule. Connected instances
                    // keep the access they were created with. A failure on one instance is logged
                    // and the loop moves on to the others.
                    foreach (NPServerConnection conn in _connections)
                    {
                        if (conn.State == 1)
                        {
                            try
                            {
                                conn.AddPipeSecurityAccessRule(accessRule);
                            }
                            catch (Exception e)
                            {
                                ft.Except(e);
                            }
                        }
                    }
                }
            }

            ft.Exit();
        }

        /// <summary>
        /// Dynamically remove the matching of the rules for accessing the
        /// named pipe
        /// </summary>
        /// <param name="accessRule">AccessRule object to remove</param>
        public void RemovePipeSecurityAccessRule(PipeAccessRule accessRule)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (accessRule == null)
            {
                throw new ArgumentNullException("accessRule");
            }

            // This uses the same ordering as AddPipeSecurityAccessRule: the shared descriptor is
            // changed first, under the replenish lock, and then the change is pushed to the
            // instances that are still waiting.
            lock (_replenishAcceptingConnectionsLock)
            {
                _pipeSecurity.RemoveAccessRule(accessRule);
                ft.Log("Resulting security descriptor in SDDL form: {0}", _pipeSecurity.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All));

                lock (_connectionsLock)
                {
                    // A failure to remove the rule from one waiting instance is only logged. That
                    // instance can keep the old access until it is replaced.
                    foreach (NPServerConnection conn in _connections)
                    {
                        if (conn.State == 1)
                        {
                            try
                            {
                                conn.RemovePipeSecurityAccessRule(accessRule);
                            }
                            catch (Exception e)
                            {
                                ft.Except(e);
                            }
                        }
                    }
                }
            }

            ft.Exit();
        }


        #region Properties

        public IOCompletionPort IOCompletionPort
        {
            get { return _iocp; }
        }

        public NPServerConnection NPServerConnection
        {
            get { return _npServerConnection; }
        }

        public string PipeName
        {
            get { return _pipeName; }
        }

        public PipeSecurity PipeSecurity
        {
            get { return _pipeSecurity; }
        }

        public int MaxNumberOfInstances
        {
            get
            {
                return _maxNumberOfInstances;
            }
        }

        public int OutBufferSize
        {
            get
            {
                return _outBufferSize;
            }
        }

        public int InBufferSize
        {
            get
            {
                return _inBufferSize;
            }
        }

        public bool EnforceFirstNPInstance
        {
            get { return _enforceFirstNPInstance; }
            set {_enforceFirstNPInstance = value; }
        }
    
        #endregion
    }
}

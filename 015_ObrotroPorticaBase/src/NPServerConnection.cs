using System;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Advapi32;

namespace Obrotro.Portica.Base
{
    public abstract class NPServerConnection : TransportConnection, IDisposable
    {
        private NPServer _npServer;

        // underlying stream of the connection, accessible through the NamedPipeServerStream property
        private NamedPipeServerStream _npServerStream;

        // for implementing our own version of Named Pipe Server instance creation
        private Microsoft.Win32.SafeHandles.SafeFileHandle _unmanagedNPHandle;

        // to ensure cleanup is done only once
        private int _cleanupRequired;

        private volatile bool _alreadyDisposed;

        // states of connection, new states may need to be added for the different derived classes
        public const int StateDisconnected = 0;
        public const int StateAccepting = 1;
        public const int StateConnected = 2;
        /// <summary>
        /// The three events mirror the state for outside waiters. SetState() keeps exactly one of
        /// them signalled; they start unsignalled until the constructor sets StateDisconnected.
        /// </summary>
        private ManualResetEvent _stateIsDisconnected = new ManualResetEvent(false);
        private ManualResetEvent _stateIsAccepting = new ManualResetEvent(false);
        private ManualResetEvent _stateIsConnected = new ManualResetEvent(false);

        public abstract NPServerConnection Clone(NPServer npServer);

        protected NPServerConnection()
        {
            SetState(StateDisconnected);
        }

        protected NPServerConnection(NPServer npServer)
        {
            _npServer = npServer;
            SetState(StateDisconnected);
        }

        // Dispose Pattern

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.

        ~NPServerConnection()      
        {
            Dispose(false);
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_alreadyDisposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // The stream is null if Accept() was never called or the pipe creation failed.
                    if (_npServerStream != null)
                    {
                        _npServerStream.Close();
                    }

                    if (_unmanagedNPHandle != null)
                    {
                        _unmanagedNPHandle.Close();
                    }

                    // The events are closed last. SetState() checks AlreadyDisposed only in the
                    // StateDisconnected branch.
                    _stateIsDisconnected.Close();
                    _stateIsAccepting.Close();
                    _stateIsConnected.Close();
                }

                // Note that this is not thread safe.
                // Another thread could start disposing the object
                // after the managed resources are disposed,
                // but before the disposed flag is set to true.
                // If thread safety is necessary, it must be
                // implemented by the client.

                _alreadyDisposed = true;
            }
        }

        public bool AlreadyDisposed
        {
            get { return _alreadyDisposed; }
        }

        // accepts the incoming connection
        // - exceptions:
        //   - ObjectDisposedException if AlreadyDisposed
        //   - InvalidOperationException if State != StateDisconnected
        //   - exceptions that the creation of the NamedPipeServerStream can throw
        // - behavior:
        //   - associates the connection with IOCompletionPort via AssociateDevice
        //   - sets State to StateAccepting, before initiating the accept to avoid connection completing asap
        //     and completion code handler be executed before state has changed (which would cause an exception)
        //   - initiates the accept
        //   - calls BeginWaitForConnection(), which needs to be in the last branch of the method in order not to trigger an
        //     exception in the completion handler without the method having completed, so in the last branch it is
        //     - if BeginWaitForConnection() throws, closes the stream and sets State to StateDisconnected
        //   - transition to the connected state is done in the completion code handler, when the connection completes
        public virtual void Accept(bool firstInstance)
        {
            // Accept() must be called with State == StateDisconnected; calling it twice without a
            // disconnect in between throws.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "FirstInstance: {0}", firstInstance);

            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            // The same lock is taken by CancelAccept() and Disconnect(), so an accept cannot
            // overlap them on this connection.
            lock (ConnectionLock)
            {
                if (State != StateDisconnected)
                    throw new InvalidOperationException("State != StateDisconnected");

                // firstInstance adds TakeOwnership (the first pipe instance flag). Creating it
                // fails with UnauthorizedAccessException if a pipe with this name already exists.
                try
                {
                    // if firstInstance == true, the first pipe instance flag (0x80000, same value as TakeOwnership) is passed into
                    // the constructor, which causes a very specific error message when the named pipe is already existing
                    _npServerStream =
                        new NamedPipeServerStream(NPServer.PipeName,
                                          PipeDirection.InOut,
                                          NPServer.MaxNumberOfInstances,
                                          PipeTransmissionMode.Message,
                                          PipeOptions.Asynchronous,
                                          NPServer.InBufferSize,
                                          NPServer.OutBufferSize,
                                          NPServer.PipeSecurity,
                                          HandleInheritability.None,
                                          PipeAccessRights.ChangePermissions | (firstInstance ? PipeAccessRights.TakeOwnership : 0));
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Log the ROOT cause of the issue that occurs when attempts to create the pipe with firstInstance=true
                    // e.g. Another user first instance named pipe was created before and can't create a new one, 
                    // - or last worker process crashed, 
                    // - or an ordinary Named Pipe is being hijacked!
                    //
                    if (firstInstance)
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Access denied while trying to create first Named Pipe instance with name: {0} => is the Named Pipe being hijacked?", NPServer.PipeName);
                    }

                    // Rethrown after logging. Nothing was associated or marked for cleanup yet, so
                    // the caller gets a still-disconnected object.
                    throw ex;
                }

                // note: associates the device with the connection object (in lpCompletionKey)
                // - CompletionKey is automatically derived
                CompletionKey = _npServer.IOCompletionPort.AssociateDevice(this);

                // cleanup is required in case of failure to accept connection
                Interlocked.Exchange(ref _cleanupRequired, 1);

                IOContext ioContext = new IOContext(IOType.IOConnect, CompletionKey);

                try
                {
                    // The state must be StateAccepting before the wait starts. A client already
                    // waiting can complete the connect at once on another thread. Execute() would
                    // then see the wrong state and drop the accept notification.
                    SetState(StateAccepting);

                    // note: the IO completion port is passed as state object
                    _npServerStream.BeginWaitForConnection(ioContext.AsyncCallback, _npServer.IOCompletionPort);
                }
                catch (Exception)
                {
                    // The failure is swallowed. Accept() returns normally with the connection in
                    // StateDisconnected, and _cleanupRequired stays 1.
                    _npServerStream.Close();
                    SetState(StateDisconnected);
                }
            }

            functionTrace.Exit();
        }

        // cancels the accept
        // - exceptions:
        //   - ObjectDisposedException if AlreadyDisposed
        //   - InvalidOperationException if State != StateAccepting
        // - behavior:
        //   - disconnects and closes the stream
        //   - waits (at most 30 seconds) for the connection to become disconnected
        public virtual void CancelAccept()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            lock (ConnectionLock)
            {
                // check the state
                if (State != StateAccepting)
                    throw new InvalidOperationException("State != StateAccepting");

                // disconnect the connection if it is connected
                if (_npServerStream.IsConnected && !AlreadyDisposed)
                {
                    _npServerStream.Disconnect();
                }

                // cancel the accept - the pipe server stream will be left with state "Disconnected"
                if (!AlreadyDisposed && _npServerStream != null)
                {
                    // Closing the stream aborts the pending BeginWaitForConnection. Its completion
                    // moves to StateDisconnected, posts IODisconnect, and OnCancellingIO() then
                    // runs Cleanup().
                    _npServerStream.Close();
                }

                try
                {
                    // wait for the stream to become disconnected (hint: after disconnect() is called)
                    _stateIsDisconnected.WaitOne(30000);
                }
                catch (ObjectDisposedException)
                {
                    // the already disposed connection is ignored
                }
            }

            functionTrace.Exit();
        }

        // disconnects the client
        // - exceptions:
        //   - exceptions that NamedPipeServerStream.Disconnect() can throw (mostly IOException based)
        // - behavior:
        //   - if the connection is currently connected, an extra read is triggered to get access to quickly disconnected clients
        //       (issue DevTest 366763); on failure the read completion is executed directly
        //   - calls _npServerStream.Disconnect() if the stream is connected, which
        //     - cancels any pending I/O operation
        //     - triggers I/O error (IOException) in completion handler for pending I/O (asynchronously) which triggers the cleanup at the completion
        //       handler
        //   - calls NamedPipeServerStream.Close() which closes the stream (and the underlying handle)
        //   - waits (at most 30 seconds) for the connection to become disconnected
        public virtual void Disconnect()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (ConnectionLock)
            {
                // Only for an established connection. The extra read makes a client that is
                // already gone show up as a failed read, which drives the normal disconnect path.
                if (State == StateConnected)
                {
                    // when the disconnect happens asap, the OS is losing connection and reports it in read completion
                    // - generating additional read to close channel with proper flow control
                    // - issue EMS e265251: detect client disconnection earlier
                    IOContext ioContext = new IOContext(IOType.IORead, CompletionKey);
                    // A fresh IOData with no associated Message. OnReadIO() therefore only logs
                    // its result and passes nothing to OnReadMessage().
                    ioContext.IOData = new IOData();
                    // Called directly, not through ReadIOData(), so this read is not placed in
                    // AsyncReadIOQueue.
                    ReadIODataRaw(ioContext);
                }

                if (_npServerStream.IsConnected && !AlreadyDisposed)
                {
                    // Disconnect() cancels pending I/O. Those operations complete with an error,
                    // and that completion performs the state switch and cleanup.
                    _npServerStream.Disconnect();
                }

                // close the stream while the IO is cancelled asynchronously
                if (!AlreadyDisposed && _npServerStream != null)
                {
                    _npServerStream.Close();
                }

                try
                {
                    // wait for the stream to become disconnected (hint: after disconnect() is called)
                    _stateIsDisconnected.WaitOne(30000);
                }
                catch (ObjectDisposedException)
                {
                    // the already disposed connection is ignored
                }
            }

            functionTrace.Exit();
        }

        // exceptions:
        // - none
        public virtual bool IsConnected
        {
            get { return (State == StateConnected); }
        }

        // exceptions:
        // - none
        public virtual bool IsDisconnected
        {
            get { return (State == StateDisconnected); }
        }

        // initiates an asynchronous read of an off the wire message
        // - exceptions:
        //   - ObjectDisposedException if the connection has already been disposed
        //   - ArgumentNullException if the message is null
        //   - ArgumentException if the message size is not zero the protocol envelope pre-deserialize header size
        //   - InvalidOperationException if the connection is not in StateConnected
        // - comments:
        //   - the distinction between ReadIO and ReceiveMessage sprang from the fact that the transport layer cannot
        //     do more than reading or writing unstructured data, and the protocol layer building up on top of it does
        //     structuring the data into the message concept
        // - behavior:
        //   - checks preconditions
        //   - sets the pre-deserialize header size in message if not yet specified
        //   - calls ReadIOData()
        public virtual void ReadMessage(Message message)
        {
            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            if (State != StateConnected)
            {
                throw new InvalidOperationException("State != StateConnected");
            }

            // A header size of 0 means unset and is filled in below. Any value other than the
            // envelope's pre-deserialize size is refused.
            if ((message.IOData.HeaderSize != 0) && (message.IOData.HeaderSize != ProtocolEnvelope.PreDeserializeHeaderSize))
            {
                throw new ArgumentException("!((message.IOData.HeaderSize == 0) || (message.IOData.HeaderSize == _protocolEnvelope.PreDeserializeHeaderSize))");
            }

            if (message.IOData.HeaderSize == 0)
            {
                // The header size is where the next read writes, so the envelope header is
                // reserved before the read starts.
                message.IOData.IncreaseHeaderSize(ProtocolEnvelope.PreDeserializeHeaderSize);
            }

            if (message.IOData.HeaderSize != ProtocolEnvelope.PreDeserializeHeaderSize)
            {
                throw new InvalidOperationException("message.IOData.HeaderSize != _protocolEnvelope.PreDeserializeHeaderSize");
            }

            ReadIOData(message.IOData, message);
        }

        // initiates an write of an off the wire message
        // - exceptions:
        //   - ObjectDisposedException if the connection has already been disposed
        //   - ArgumentNullException if the message is null
        //   - InvalidOperationException if the connection is not in StateConnected
        //   - exceptions that ::Serialize() of the message can throw
        //   - exceptions that ::PostSerialize() of the protocol envelope can throw
        // - comments:
        //   - the distinction between WriteIO and TransmitMessage sprang from the fact that the transport layer cannot
        //     do more than reading or writing unstructured data, and the protocol layer building up on top of it does
        //     structuring the data into the message concept
        // - behavior:
        //   - checks preconditions
        //   - serializes the message
        //   - calls WriteIOData()
        public virtual void WriteMessage(Message message)
        {
            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            if (State != StateConnected)
            {
                throw new InvalidOperationException("State != StateConnected");
            }

            // Serialize() runs before PostSerialize(), which works on the serialized IOData. Both
            // run on the caller's thread, so their exceptions reach the caller.
            message.Serialize();

            ProtocolEnvelope.PostSerialize(message);

            WriteIOData(message.IOData, message);
        }

        // initiates an asynchronous read of an off the wire IO buffer
        // - exceptions:
        //   - ObjectDisposedException if the connection has already been disposed
        //   - ArgumentNullException if the IO data is null
        //   - InvalidOperationException if the connection is not in StateConnected
        // - comments:
        //   - the distinction between ReadIO and ReceiveMessage sprang from the fact that the transport layer cannot
        //     do more than reading or writing unstructured data, and the protocol layer building up on top of it does
        //     structuring the data into the message concept
        // - behavior:
        //   - checks preconditions
        //   - calls ReadIOData()
        public virtual void ReadIOData(IOData ioData, object associatedReference)
        {
            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            if (ioData == null)
            {
                throw new ArgumentNullException("ioData");
            }

            if (State != StateConnected)
            {
                throw new InvalidOperationException("State != StateConnected");
            }

            IOContext ioContext = new IOContext(IOType.IORead, CompletionKey, associatedReference);

            ioContext.IOData = ioData;

            ReadIOData(ioContext);
        }

        // initiates an write of off the wire IO buffer
        // - exceptions:
        //   - ObjectDisposedException if the connection has already been disposed
        //   - ArgumentNullException if the IO data is null
        //   - InvalidOperationException if the connection is not in StateConnected
        // - comments:
        //   - the distinction between WriteIO and TransmitMessage sprang from the fact that the transport layer cannot
        //     do more than reading or writing unstructured data, and the protocol layer building up on top of it does
        //     structuring the data into the message concept
        // - behavior:
        //   - checks preconditions
        //   - calls WriteIOData()
        public virtual void WriteIOData(IOData ioData, object associatedReference)
        {
            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            if (ioData == null)
            {
                throw new ArgumentNullException("ioData");
            }

            if (State != StateConnected)
            {
                throw new InvalidOperationException("State != StateConnected");
            }

            IOContext ioContext = new IOContext(IOType.IOWrite, CompletionKey, associatedReference);

            ioContext.IOData = ioData;

            WriteIOData(ioContext);
        }

        // note: exceptions of the underlying read are dealt with within ReadIODataRaw()
        // - they can't be propagated back to the caller for an async function started from IOCP callback thread
        public virtual void ReadIOData(IOContext ioContext)
        {
            if (ioContext == null)
            {
                throw new ArgumentNullException("ioContext");
            }

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                ioContext.ObjectId, ioContext.CompletionKey);

            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            if (State != StateConnected)
            {
                throw new InvalidOperationException("State != StateConnected");
            }

            // Only the caller that finds the queue empty starts the pipe read. Later callers only
            // enqueue, and OnReadIO() starts them one at a time. So at most one BeginRead is
            // outstanding, and messages are read in queue order.
            bool assureExecute = false;

            lock (AsyncReadIOQueueLock)
            {
                if (AsyncReadIOQueue.Count > 0)
                {
                    functionTrace.Log(FunctionTraceLevel.Debug, "Ongoing ReadIO => adding IOContext to AsyncReadIOQueue");
                    // The context stays queued until OnReadIO() dequeues it. Do not start a read
                    // here, or two reads would overlap on the pipe.
                    AsyncReadIOQueue.Enqueue(ioContext);
                }
                else
                {
                    // This entry remains at the head while its read is in flight. OnReadIO()
                    // removes it on completion.
                    AsyncReadIOQueue.Enqueue(ioContext);

                    // gets executed outside the lock
                    // - if it gets executed before the lock got freed, the completion branch triggers on a deadlock
                    assureExecute = true;
                }
            }

            // A failing BeginRead calls Execute() synchronously, and Execute() leads to
            // OnReadIO(), which takes AsyncReadIOQueueLock. It must therefore run after the lock
            // is released.
            if (assureExecute)
            {
                ReadIODataRaw(ioContext);
            }

            functionTrace.Exit();
        }

        // note: exceptions of the underlying write are dealt with within the function
        // - they can't be propagated back to the caller for an async function started from IOCP callback thread
        public virtual void WriteIOData(IOContext ioContext)
        {
            if (ioContext == null)
            {
                throw new ArgumentNullException("ioContext");
            }

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                ioContext.ObjectId, ioContext.CompletionKey);

            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException("AlreadyDisposed");
            }

            if (State != StateConnected)
            {
                throw new InvalidOperationException("State != StateConnected");
            }

            try
            {
                // Writes are not queued like reads: each call starts its own BeginWrite.
                _npServerStream.BeginWrite(ioContext.IOData.GetArray(), 0, ioContext.IOData.Size, ioContext.AsyncCallback, _npServer.IOCompletionPort);
            }
            catch (IOException e)
            {
                // log this at FunctionTraceLevel.Verbose first as it might be normal client 
                // logoff and manually disconnecting this channel
                functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => force disconnect directly with IOContext");
                ioContext.LastException = e;
                // A failed start is handled like a failed completion. Execute() with LastException
                // set moves to StateDisconnected and starts the disconnect. The caller sees no
                // exception.
                Execute(ioContext);
            }
            catch (ObjectDisposedException e)
            {
                // log this at FunctionTraceLevel.Verbose first as it might be normal client 
                // logoff and manually disconnecting this channel
                functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => force disconnect directly with IOContext");
                ioContext.LastException = e;
                Execute(ioContext);
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                ioContext.LastException = e;
                // make sure the trigger an immediate disconnect 
                Execute(ioContext);
            }

            functionTrace.Exit();
        }

        // posts a user message onto the IOCP queue
        // - exceptions:
        //   - ArgumentNullException if the message is null
        //   - exceptions that ::Serialize() of the message can throw
        // - behavior:
        //   - serializes the message
        //   - calls PostUserIOData()
        public virtual void PostUserMessage(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            message.Serialize();

            PostUserIOData(message.IOData, message);
        }

        // posts a user IO buffer onto the IOCP queue
        // - exceptions:
        //   - ArgumentNullException if the IO data is null
        // - behavior:
        //   - creates an IOUser IO context
        //   - calls PostUserIOData()
        public virtual void PostUserIOData(IOData ioData, object associatedReference)
        {
            if (ioData == null)
            {
                throw new ArgumentNullException("ioData");
            }

            // No state or disposal check here: user items are posted to the IOCP in any state.
            // Execute() passes them to OnUserIO() only in StateConnected.
            IOContext ioContext = new IOContext(IOType.IOUser, CompletionKey, associatedReference);

            ioContext.IOData = ioData;

            PostUserIOData(ioContext);
        }

        // posts a user IO context onto the IOCP queue
        // - exceptions:
        //   - ArgumentNullException if the IO context is null
        public virtual void PostUserIOData(IOContext ioContext)
        {
            if (ioContext == null)
            {
                throw new ArgumentNullException("ioContext");
            }

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                ioContext.ObjectId, ioContext.CompletionKey);

            _npServer.IOCompletionPort.PostUserIO(ioContext, CompletionKey);

            functionTrace.Exit();
        }

        // callback function for the asynchronous pipe operations, but can also be explicitly triggered
        // - behavior:
        //   - completes the asynchronous operation depending on the IOType, transitions to StateDisconnected on failure
        //   - notifies depending on the resulting state:
        //     - StateAccepting: OnAcceptingIO(), OnConnectedIO()
        //     - StateConnected: OnReadIO(), OnWriteIO(), OnUserIO()
        //     - StateDisconnected: posts an IODisconnect onto the IOCP queue on transition,
        //       OnCancellingIO() or OnDisconnectingIO(), OnDisconnectedIO() for IODisconnect
        public override void Execute(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                  ioContext.ObjectId, ioContext.CompletionKey);

            // Captured before completion handling so that only the step that actually leaves a
            // non-disconnected state posts an IODisconnect. Later failed completions in
            // StateDisconnected then post nothing more.
            int stateBeforeCompletion = State;

            // first step: completion operation
            // - state transition is done in a way that's dependent on IOType only
            if (ioContext.LastException == null)
            {
                switch (ioContext.IOType)
                {
                    case IOType.IODisconnect:
                        // nothing to do
                        break;

                    case IOType.IOConnect:
                        try
                        {
                            // Accept() already set StateAccepting before the wait started, so a
                            // success leaves the state unchanged here.
                            _npServerStream.EndWaitForConnection(ioContext.AsyncResult);
                        }
                        catch (IOException e)
                        {
                            // undocumented exception, thus some blackbox style analysis of exceptions that could possibly occur
                            // - types: IOException
                            // - values:
                            //   - the stream was closed while waiting for a connection
                            //   - the server connection was closed while waiting for a connection
                            //   - the server connection was closed
                            functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => transition to StateDisconnected");
                            ioContext.LastException = e;
                            SetState(StateDisconnected);
                        }
                        catch (ObjectDisposedException e)
                        {
                            // undocumented exception, thus some blackbox style analysis of exceptions that could possibly occur
                            // - types: ObjectDisposedException
                            functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => transition to StateDisconnected");
                            ioContext.LastException = e;
                            SetState(StateDisconnected);
                        }
                        catch (Exception e)
                        {
                            functionTrace.Except(e);
                            ioContext.LastException = e;
                            SetState(StateDisconnected);
                        }
                        break;

                    case IOType.IORead:
                        try
                        {
                            // EndRead returns the bytes of this chunk only. A message bigger than
                            // the free buffer arrives in several chunks with IsMessageComplete
                            // false until the last one.
                            int numBytesRead = _npServerStream.EndRead(ioContext.AsyncResult);

                            if (numBytesRead > 0)
                            {
                                // Accumulated over all chunks of one message. For example, chunks
                                // of 4096 and 1000 bytes give 5096.
                                ioContext.NumberOfBytes += numBytesRead;

                                if (_npServerStream.IsMessageComplete)
                                {
                                    ioContext.IOData.IncrementSize(numBytesRead);
                                }
                                else
                                {
                                    // The size must grow before GrowBufferSize() and before the
                                    // next read. The next BeginRead uses the size as its write
                                    // offset into the buffer, so this keeps earlier chunks from
                                    // being overwritten.
                                    ioContext.IOData.IncrementSize(numBytesRead);
                                    ioContext.IOData.GrowBufferSize();

                                    // more data in this message => recursive call of ReadIODataRaw
                                    ReadIODataRaw(ioContext);
                                    // Returns before the notification step: the message is not
                                    // complete yet. The same context completes again when the
                                    // follow-up read finishes. Only the final chunk reaches
                                    // OnReadIO().
                                    return;
                                }
                            }
                            else if (numBytesRead == 0)
                            {
                                // MR 236272
                                // if number of bytes read is zero it may be due to one of the following:
                                // 1) the client isn't sending anything - client thread busy so connection idle but still there
                                // 2) the client has disconnected
                                // a zero length read is treated as the pipe being closed
                                throw new IOException("Pipe closed (number of bytes read is zero)");
                            }
                            else
                            {
                                throw new IOException("Pipe closed (invalid negative number of bytes read)");
                            }
                        }
                        catch (IOException e)
                        {
                            functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => transition to StateDisconnected");
                            // Every failure in the completion step ends in StateDisconnected. The
                            // notification step then posts the IODisconnect and later calls
                            // Cleanup().
                            SetState(StateDisconnected);
                            ioContext.LastException = e;
                        }
                        catch (Exception e)
                        {
                            functionTrace.Except(e);
                            SetState(StateDisconnected);
                            ioContext.LastException = e;
                        }
                        break;

                    case IOType.IOWrite:
                        try
                        {
                            _npServerStream.EndWrite(ioContext.AsyncResult);
                            // The whole buffer is reported as written; EndWrite gives no byte
                            // count.
                            ioContext.NumberOfBytes = ioContext.IOData.Size;
                        }
                        catch (IOException e)
                        {
                            // undocumented exception, thus some blackbox style analysis of exceptions that could possibly occur
                            // - types: IOException
                            // - values:
                            //   - the stream has been closed while waiting for write completion
                            //   - the server connection has been closed while waiting for write completion
                            //   - the network connection has been lost while waiting for write completion
                            functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => transition to StateDisconnected");
                            SetState(StateDisconnected);
                            ioContext.LastException = e;
                        }
                        catch (ObjectDisposedException e)
                        {
                            // undocumented exception, thus some blackbox style analysis of exceptions that could possibly occur
                            // - types: ObjectDisposedException
                            functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => transition to StateDisconnected");
                            SetState(StateDisconnected);
                            ioContext.LastException = e;
                        }
                        catch (Exception e)
                        {
                            functionTrace.Except(e);
                            SetState(StateDisconnected);
                            ioContext.LastException = e;
                        }
                        break;

                    default:
                        functionTrace.Log(FunctionTraceLevel.Error, "Unexpected IOType: {0}", ioContext.IOType);
                        break;
                }
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Verbose, "IOContext with lastException => transition to StateDisconnected");
                // An exception already set on the context (failed BeginRead/BeginWrite called
                // Execute() directly) is treated as a broken link, whatever the IOType.
                SetState(StateDisconnected);
            }

            // second step: notification
            // - depends on changed and unchanged state, as well as the IOType
            switch (State)
            {
                case StateAccepting:
                    // State is still StateAccepting here because OnAcceptingIO() performs the
                    // switch to StateConnected. A failed EndWaitForConnection has already switched
                    // to StateDisconnected and does not come through this branch.
                    if (ioContext.IOType == IOType.IOConnect)
                    {
                        OnAcceptingIO(ioContext);

                        OnConnectedIO(ioContext);
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Unexpected IOType in StateAccepting: {0}", ioContext.IOType);
                    }
                    break;

                case StateConnected:
                    switch (ioContext.IOType)
                    {
                        case IOType.IORead:
                            OnReadIO(ioContext);
                            break;

                        case IOType.IOWrite:
                            OnWriteIO(ioContext);
                            break;

                        case IOType.IOUser:
                            OnUserIO(ioContext);
                            break;

                        default:
                            functionTrace.Log(FunctionTraceLevel.Error, "Unexpected IOType in StateConnected: {0}", ioContext.IOType);
                            break;
                    }
                    break;

                case StateDisconnected:
                    // Posted through the IOCP rather than handled inline, so the disconnect
                    // callbacks run as their own completion. The failing context is kept as
                    // AssociatedReference so the IODisconnect handling can tell cancel from
                    // disconnect.
                    if (stateBeforeCompletion != StateDisconnected)
                    {
                        IOContext networkDisconnectIOContext = new IOContext(IOType.IODisconnect, CompletionKey, ioContext);

                        // post onto IOCP queue for further processing
                        _npServer.IOCompletionPort.PostDisconnectIO(networkDisconnectIOContext, CompletionKey);
                    }

                    // to distinguish cancel from disconnect
                    // - disconnect based on cancel of connect while connecting
                    // - disconnect of an established connection
                    if (ioContext.IOType == IOType.IODisconnect)
                    {
                        IOContext associatedIOContext = ioContext.AssociatedReference as IOContext;
                        if (associatedIOContext != null)
                        {
                            // A failed IOConnect means the accept never completed, which happens
                            // through CancelAccept() or a closed stream. Any other type means an
                            // established connection was lost.
                            if (associatedIOContext.IOType == IOType.IOConnect)
                            {
                                // cancel during connecting
                                OnCancellingIO(associatedIOContext);
                            }
                            else
                            {
                                // disconnect back to disconnected
                                OnDisconnectingIO(associatedIOContext);

                                OnDisconnectedIO(associatedIOContext);
                            }
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Error, "No prior IOContext associated with IODisconnect IOContext");

                            // Without an associated context, the IODisconnect itself is passed on
                            // so that Cleanup() still runs.
                            OnDisconnectingIO(ioContext);

                            OnDisconnectedIO(ioContext);
                        }
                    }
                    break;

                default:
                    functionTrace.Log(FunctionTraceLevel.Error, "Unexpected value for State: {0}", State);
                    break;
            }

            functionTrace.Exit();
        }

        // callback function for accepting the connection succeeds
        // - behavior:
        //   - replenishes the accepting connections
        //   - sets state to connected if the accept succeeded
        public virtual void OnAcceptingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                ioContext.ObjectId, ioContext.CompletionKey);

            // create another instance
            _npServer.ReplenishOneAcceptingConnection();

            // replenish accepting connections
            _npServer.ReplenishAcceptingConnections();

            // check if the accept succeeded before setting the state to connected and cleanup
            if (ioContext.LastException != null)
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "IOContext with lastException => staying in StateDisconnected");
            }
            else
            {
                lock (AsyncReadIOQueueLock)
                {
                    // Read contexts left from an earlier connection are dropped, so the first
                    // ReadIOData() after connecting finds the queue empty and starts the read.
                    AsyncReadIOQueue.Clear();
                }

                functionTrace.Log(FunctionTraceLevel.Debug, "Transition to StateConnected");
                SetState(StateConnected);
            }

            functionTrace.Exit();
        }

        public virtual void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                ioContext.ObjectId, ioContext.CompletionKey);

            functionTrace.Exit();
        }

        // - exceptions immediately thrown by called functions from this function are caught and logged
        //   - they cannot be handled better, because this is an function started immediately on IO completion processing
        // - variables:
        //   - shared among several threads:
        //     - AsyncReadIOQueue
        public virtual void OnReadIO(IOContext ioContext)
        {
            if (ioContext == null)
            {
                throw new ArgumentNullException("ioContext");
            }

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
               ioContext.ObjectId, ioContext.CompletionKey);

            // Queue length right after this completion's own entry is removed. The second lock
            // block compares it with the length after the message was processed.
            int count = 0;

            // remove oldest read from queue
            lock (AsyncReadIOQueueLock)
            {
                // The head entry belongs to the read that just completed; it stayed queued while
                // in flight. If the queue is already empty, the error is only logged and
                // processing still goes on.
                if (AsyncReadIOQueue.Count > 0)
                {
                    AsyncReadIOQueue.Dequeue();
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to dequeue ReadIO from AsyncReadIOQueue");
                }

                count = AsyncReadIOQueue.Count;
            }

            // Deserialization and the derived class handler may throw. The exception is logged so
            // the next queued read below is still started.
            try
            {
                object associatedReference = ioContext.AssociatedReference;

                Message message = associatedReference as Message;

                if (message != null)
                {
                    // PreDeserialize() must run before Deserialize(); it works on the header sized
                    // by ReadMessage().
                    ProtocolEnvelope.PreDeserialize(message);

                    Message deserializedMessage = Message.Deserialize(message);

                    OnReadMessage(deserializedMessage);
                }
                else if (associatedReference != null)
                {
                    functionTrace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference not of type Message => do nothing (missing method redefinition?)");
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference null => do nothing (missing method redefinition?)");
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }

            // start next read
            IOContext nextIOContext = null;
            // A second lock because OnReadMessage() ran outside the first one and may have
            // enqueued reads meanwhile.
            lock (AsyncReadIOQueueLock)
            {
                // it is multi-queues implementation loop issue.
                // -----------------------------------------------------------------------
                // when this function finish data processing, read again. 
                // it may happen when count is 0 here, but when OnReadMessage calls
                // ReadIODataRaw's lock, AsyncReadIOQueue may be added by the 
                // other completion queue, which will jack count =1 but the first queue didn't
                // read from the same bytes/socket again.
                // ------------------------------------------------------------------------
                if (AsyncReadIOQueue.Count > 0)
                {
                    // If the queue was empty after the removal, ReadIOData() saw an empty queue
                    // during OnReadMessage() and already started the new head itself; starting it
                    // here too would issue a second BeginRead. The head stays queued until its
                    // completion removes it.
                    if (count != 0)
                    {
                        functionTrace.Log(FunctionTraceLevel.Debug, "Found queued ReadIO (queue size: {0}) => executing ReadIO", AsyncReadIOQueue.Count);

                        nextIOContext = AsyncReadIOQueue.Peek();
                    }
                }
            }

            // gets executed outside the lock
            // - if it gets executed before the lock got freed, the completion branch triggers on a deadlock

            if (nextIOContext != null)
            {
                // Exceptions are logged here because this runs on the completion thread and has no
                // caller to pass them to.
                try
                {
                    ReadIODataRaw(nextIOContext);
                }
                catch (Exception e)
                {
                    functionTrace.Except(e);
                }
            }

            functionTrace.Exit();
        }

        public virtual void OnWriteIO(IOContext ioContext)
        {
            if (ioContext == null)
            {
                throw new ArgumentNullException("ioContext");
            }

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                ioContext.ObjectId, ioContext.CompletionKey);

            object associatedReference = ioContext.AssociatedReference;

            Message message = associatedReference as Message;

            if (message != null)
            {
                OnWriteMessage(message);
            }
            else if (associatedReference != null)
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference not of type Message => do nothing (missing method redefinition?)");
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference null => do nothing (missing method redefinition?)");
            }

            functionTrace.Exit();
        }

        public virtual void OnUserIO(IOContext ioContext)
        {
            if (ioContext == null)
            {
                throw new ArgumentNullException("ioContext");
            }

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                ioContext.ObjectId, ioContext.CompletionKey);

            object associatedReference = ioContext.AssociatedReference;

            Message message = associatedReference as Message;

            if (message != null)
            {
                OnUserMessage(message);
            }
            else if (associatedReference != null)
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference not of type Message => do nothing (missing method redefinition?)");
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference null => do nothing (missing method redefinition?)");
            }

            functionTrace.Exit();
        }

        // virtual function overriden by derived class if needed
        public virtual void OnReadMessage(Message message)
        {
        }

        // virtual function overriden by derived class if needed
        public virtual void OnWriteMessage(Message message)
        {
        }

        // virtual function overriden by derived class if needed
        public virtual void OnUserMessage(Message message)
        {
        }

        // callback function for cancel connection succeeds
        // - call cleanup()
        public virtual void OnCancellingIO(IOContext ioContext)
        {
            // for the cancel the server gets cleaned up here
            Cleanup();
        }

        // callback function for disconnecting in disconnected state
        public virtual void OnDisconnectingIO(IOContext ioContext)
        {
        }

        // callback function for disconnect the connection succeeds
        // - call cleanup()
        public virtual void OnDisconnectedIO(IOContext ioContext)
        {
            // Runs on the IOCP thread after the IODisconnect completion. From here this object is
            // disposed and removed from NPServer.
            Cleanup();
        }

        public NPServer NPServer
        {
            get
            {
                return _npServer;
            }
        }

        // read-only access to the underlying stream
        public NamedPipeServerStream NamedPipeServerStream
        {
            get
            {
                return _npServerStream;
            }
        }

        // exposure to module
        public ManualResetEvent StateIsDisconnect
        {
            get
            {
                return _stateIsDisconnected;
            }
        }

        // exposure to module
        public ManualResetEvent StateIsAccepting
        {
            get
            {
                return _stateIsAccepting;
            }
        }

        // exposure to module
        public ManualResetEvent StateIsConnected
        {
            get
            {
                return _stateIsConnected;
            }
        }

        // cleanup logic:
        // - ensures the cleanup is done only once
        // - behavior:
        //   - removes the connection from the IOCP
        //   - removes the connection from the pipe server
        //   - Dispose()
        protected void Cleanup()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // ensures double cleanup is not done, opposite not a problem
            if (Interlocked.Exchange(ref _cleanupRequired, 0) != 0)
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "Cleanup required");

                functionTrace.Log(FunctionTraceLevel.Debug, "Removing disconnected NPServerConnection from IOCP");

                // The device is disassociated first so that no further completions are dispatched
                // to this object once it is disposed below.
                _npServer.IOCompletionPort.DisassociateDevice(CompletionKey);

                functionTrace.Log(FunctionTraceLevel.Debug, "Removing disconnected NPServerConnection from NPServer");

                _npServer.RemoveConnection(this);

                // Dispose() closes the state events. Waiters in CancelAccept()/Disconnect() may
                // then get ObjectDisposedException, which they catch.
                Dispose();
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "Cleanup not required (already done)");
            }

            functionTrace.Exit();
        }

        // reads off the wire unstructured buffer
        // - exceptions:
        //   - none, failures of BeginRead() are passed to Execute() with the exception set on the IO context
        // - behavior:
        //   - calls BeginRead()
        protected virtual void ReadIODataRaw(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}",
                         ioContext.ObjectId, ioContext.CompletionKey);

            try
            {
                // The read writes after the bytes already in IOData, into the free space only.
                // This is what lets a partial message continue in the next call.
                _npServerStream.BeginRead(ioContext.IOData.ArrayWithSizeOffset, ioContext.IOData.StartIndexWithSizeOffset, ioContext.IOData.AvailableSize, ioContext.AsyncCallback, _npServer.IOCompletionPort);
            }
            catch (IOException e)
            {
                // log this at FunctionTraceLevel.Verbose first as it might be normal client 
                // logoff and manually disconnecting this channel
                functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => force disconnect directly with IOContext");
                ioContext.LastException = e;
                // Execute() runs synchronously on the calling thread. Callers must not hold
                // AsyncReadIOQueueLock, because OnReadIO() takes it.
                Execute(ioContext);
            }
            catch (ObjectDisposedException e)
            {
                // log this at FunctionTraceLevel.Verbose first as it might be normal client 
                // logoff and manually disconnecting this channel
                functionTrace.Log(FunctionTraceLevel.Verbose, "Pipe closed => force disconnect directly with IOContext");
                ioContext.LastException = e;
                Execute(ioContext);
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                ioContext.LastException = e;
                // to make sure the trigger e.g. an immediate disconnect 
                Execute(ioContext);
            }

            functionTrace.Exit();
        }

        // sets the state
        // - behavior:
        //   - sets state state
        // - note:
        //   - the set/reset of the states (external exposure) must be done here instead of in the derived classes
        //     because state changes are not ordered as they're triggered asynchronously
        protected void SetState(int state)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "State: {0}", state);

            // states are mutually exclusive
            // do not allow states outside of the disconnected, accepting or connected ones
            if ((state != StateDisconnected) && (state != StateAccepting) && (state != StateConnected))
            {
                throw new ArgumentOutOfRangeException("state");
            }

            // sets member variables
            base.SetState(state);

            // sets external event flags from the available list of numeric state values
            switch (state)
            {
                case StateDisconnected:
                    // After Dispose() the events are closed, so Set()/Reset() would throw. A late
                    // completion after Cleanup() then only updates the base state.
                    if (!AlreadyDisposed)
                    {
                        // avoid throwing ObjectDisposedException when already disposed
                        _stateIsDisconnected.Set();
                        _stateIsAccepting.Reset();
                        _stateIsConnected.Reset();
                    }
                    break;

                case StateAccepting:
                    // No disposal check for these two states; they are only set in Accept() and
                    // OnAcceptingIO(), before Cleanup() can dispose.
                    _stateIsDisconnected.Reset();
                    _stateIsAccepting.Set();
                    _stateIsConnected.Reset();
                    break;

                case StateConnected:
                    _stateIsDisconnected.Reset();
                    _stateIsAccepting.Reset();
                    _stateIsConnected.Set();
                    break;
            }

            functionTrace.Exit();
        }

        // the pipe security can only be modified before Accept() is called (i.e. in state Disconnected BEFORE Accept() is called)
        public void AddPipeSecurityAccessRule(PipeAccessRule pipeAccessRule)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                // Needs _npServerStream, which exists only after Accept() created it. Called on an
                // object that was never accepted, this throws.
                PipeSecurity pipeSecurity = _npServerStream.GetAccessControl();
                pipeSecurity.AddAccessRule(pipeAccessRule);
                _npServerStream.SetAccessControl(pipeSecurity);
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                // Rethrown after logging so the caller sees the failure.
                throw e;
            }
            functionTrace.Exit();
        }

        public void RemovePipeSecurityAccessRule(PipeAccessRule pipeAccessRule)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                PipeSecurity pipeSecurity = _npServerStream.GetAccessControl();
                pipeSecurity.RemoveAccessRule(pipeAccessRule);
                _npServerStream.SetAccessControl(pipeSecurity);
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                throw e;
            }
            functionTrace.Exit();
        }

        // creates the first named pipe instance via the unmanaged CreateNamedPipe function
        // - the resulting handle is owned by this connection in _unmanagedNPHandle
        protected void CreateFirstNamedPipeInstanceViaUnmanaged()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            IntPtr sdMemory = IntPtr.Zero;
            UnmanagedBuffer sa = null;

            int win32Error = 0;
            try
            {
                // The descriptor is taken from the same PipeSecurity that Accept() passes to
                // NamedPipeServerStream, so both ways of creating the pipe get the same access
                // rules.
                string sddl = NPServer.PipeSecurity.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All);
                ulong sdLength = 0;
                // 1 = SDDL_REVISION_1
                if (!Advapi32.ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1u, ref sdMemory, ref sdLength))
                {
                    // Read right after the failing call, before anything else can change the
                    // thread's last error.
                    win32Error = Marshal.GetLastWin32Error();
                    throw new Win32ErrorException(win32Error);
                }

                SECURITY_ATTRIBUTES sa1 = new SECURITY_ATTRIBUTES();
                sa1.Length = (uint)sdLength;
                sa1.SecurityDescriptor = sdMemory;
                sa1.InheritHandle = false;

                // The structure is copied into unmanaged memory because CreateNamedPipe takes a
                // pointer to it. The finally block releases this memory once the handle exists.
                sa = UnmanagedBuffer.Alloc(sa1, MethodInfo.GetCurrentMethod());
                Marshal.StructureToPtr(sa1, sa.Address, false);

                string pipeName = @"\\.\pipe\" + _npServer.PipeName;
                const OPEN_MODE openMode =
                    OPEN_MODE.PIPE_ACCESS_DUPLEX |
                    OPEN_MODE.FILE_FLAG_OVERLAPPED |
                    OPEN_MODE.FILE_FLAG_FIRST_PIPE_INSTANCE;
                const PIPE_MODE pipeMode =
                    PIPE_MODE.PIPE_ACCESS_MESSAGE |
                    PIPE_MODE.PIPE_READMODE_MESSAGE;
                // The managed value for unlimited instances is not accepted by CreateNamedPipe.
                // Within the maximum of 255 it is mapped to 255; any other count is passed on
                // unchanged.
                UInt32 maxInstance = (uint)(_npServer.MaxNumberOfInstances == NamedPipeServerStream.MaxAllowedServerInstances
                                       ? 255 // PIPE_UNLIMITED_INSTANCES in winbase.h - unlimited instances not accepted by CreateNamedPipe but max 255 is accepted
                                       : _npServer.MaxNumberOfInstances);

                // Can fine tune this buffer allocation but leave it the same as used in NamedPipeServerStream constructor parameters.
                IntPtr retPtr = Kernel32.CreateNamedPipe(pipeName,
                                              openMode,
                                              pipeMode,
                                              maxInstance,
                                              (uint)_npServer.OutBufferSize,
                                              (uint)_npServer.InBufferSize,
                                              0,
                                              sa.Address);
                // Read immediately after CreateNamedPipe; wrapping the handle below could
                // otherwise change the last error first.
                win32Error = Marshal.GetLastWin32Error();

                // make it owned by this connection
                _unmanagedNPHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(retPtr, true);

                if (_unmanagedNPHandle.IsInvalid)
                {
                    // 5 = ERROR_ACCESS_DENIED
                    if (win32Error == 5)
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Access denied while trying to create first Named Pipe instance with name: {0} => is the Named Pipe being hijacked?", pipeName);
                        throw new UnauthorizedAccessException("Access denied creating first Named Pipe instance with name: " + pipeName);
                    }

                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to create first Named Pipe instance with name: {0} with last Win32 error: {1}", pipeName, win32Error);
                    throw new Win32ErrorException(win32Error);
                }
            }
            finally
            {
                // The descriptor memory comes from
                // ConvertStringSecurityDescriptorToSecurityDescriptor and must be released with
                // LocalFree. It is only needed during CreateNamedPipe.
                if (IntPtr.Zero != sdMemory)
                {
                    Kernel32.LocalFree(sdMemory);
                }

                if (sa != null)
                {
                    ((SafeDispose)sa).Dispose();
                }
            }
            functionTrace.Exit();
        }

        // closes the handle created by CreateFirstNamedPipeInstanceViaUnmanaged()
        protected void DestroyFirstNamedPipeInstanceViaUnmanaged()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (_unmanagedNPHandle != null)
            {
                _unmanagedNPHandle.Close();
                // Set to null so that Dispose() does not close this handle a second time.
                _unmanagedNPHandle = null;
            }

            functionTrace.Exit();
        }
    }
}

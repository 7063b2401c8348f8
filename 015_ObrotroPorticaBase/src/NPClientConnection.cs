using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
	/// <summary>
	///	This class implements a named pipes client to communicate with a named pipes server
	/// according to the Obrotro Portica atom communication protocol.
	/// Methods using the name IOData work on raw binary data while the other methods work on message objects.
	/// </summary>
	public class NPClientConnection : TransportConnection, IDisposable
	{
        #region public constants

		/// <summary>
		/// Connection state flag indicating that the Portica atom is disconnected.
		/// </summary>
		public const int StateDisconnected = 0;

		/// <summary>
		/// Connection state flag indicating that the Portica atom is connected.
		/// </summary>
		public const int StateConnected = 1;

        #endregion
        #region private member variables

		/// <summary>
		/// Name of the named pipe.
		/// </summary>
		private string _pipeName;

		/// <summary>
		/// Reference to I/O Completion Port iff Portica atom is working in asynchronous mode, null otherwise.
		/// </summary>
		private IOCompletionPort _iocp = null;

		/// <summary>
		/// Named pipes client stream.
		/// </summary>
		private NamedPipeClientStream _npClientStream;

		/// <summary>
		/// Flag indicating if this NPClientConnection is already disposed.
		/// </summary>
		private bool _alreadyDisposed = false;

		/// <summary>
		/// Named pipe client stream impersonation levels.
		/// </summary>
		private TokenImpersonationLevel _tokenImpersonationLevel = TokenImpersonationLevel.Anonymous;

		/// <summary>
		/// Event indicating that this NPClientConnection is in StateDisconnected.
		/// </summary>
		private ManualResetEvent _stateIsDisconnected = new ManualResetEvent(false);

		/// <summary>
		/// Event indicating that this NPClientConnection is in StateConnected.
		/// </summary>
		private ManualResetEvent _stateIsConnected = new ManualResetEvent(false);

        #endregion
        #region constructor/destructor

		/// <summary>
		/// NPClientConnection constructor - Creates a synchronous and disconnected Portica atom.
		/// </summary>
		/// <param name="pipeName">Name of the named pipe.</param>
		/// <param name="tokenImpersonationLevel">Named pipe client stream impersonation levels.</param>
		public NPClientConnection(string pipeName, TokenImpersonationLevel tokenImpersonationLevel)
        {
			// Passing a null completion port makes this instance synchronous for its whole
			// lifetime, since IsAsynchronous only tests the port for null.
			this.CreateNamedPipeClient(pipeName, null, tokenImpersonationLevel);
		}

		/// <summary>
		/// NPClientConnection constructor - Creates a asynchronous and disconnected Portica atom.
		/// </summary>
		/// <param name="pipeName">Name of the named pipe.</param>
		/// <param name="iocp">Reference to I/O Completion Port.</param>
		/// <param name="tokenImpersonationLevel">Named pipe client stream impersonation levels.</param>
		public NPClientConnection(string pipeName, IOCompletionPort iocp, TokenImpersonationLevel tokenImpersonationLevel)
        {
            // A null port would silently produce a synchronous instance, so this constructor
            // rejects it outright.
            if (iocp == null)
            {
				throw new ArgumentNullException("iocp");
            }

			this.CreateNamedPipeClient(pipeName, iocp, tokenImpersonationLevel);
		}

        /// <summary>
        /// Protected helper function for CreateNamedPipeClient.
        /// </summary>
        protected void CreateNamedPipeClient(string pipeName, IOCompletionPort iocp, TokenImpersonationLevel tokenImpersonationLevel)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Pipe Name: {0}", pipeName);
			
            if(pipeName == null)
            {
				throw new ArgumentNullException("pipeName");
            }

			// These fields are kept so that Connect can rebuild the stream with the same name,
			// port and impersonation level.
			_pipeName = pipeName;
			_iocp = iocp;
			_tokenImpersonationLevel = tokenImpersonationLevel;

			// The server name "." keeps the pipe on the local machine. Asynchronous pipe options
			// are chosen only when a completion port is given, because BeginRead and BeginWrite
			// below rely on an overlapped handle.
			_npClientStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
				this.IsAsynchronous ? PipeOptions.Asynchronous : PipeOptions.None, _tokenImpersonationLevel, HandleInheritability.None);

			// A new instance starts disconnected, which resets the connected event and sets the
			// disconnected event.
			this.SetState(StateDisconnected);

			trace.Exit();
		}

		/// <summary>
		/// Destructor of NPClientConnection. Is called automatically by the garbage collector 
		/// and sets internal variables to reasonable values if the users code forgets to call Dispose.
		/// </summary>
		~NPClientConnection()
        {
			// The finalizer only sets the disposed flag. The stream and the events are closed only
			// on the Dispose(true) path.
			this.Dispose(false);
		}

        #endregion
        #region public methods

		/// <summary>
		/// Releases all resources used by this NPClientConnection. 
		/// </summary>
		public void Dispose()
        {
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the unmanaged resources used by this NPClientConnection and optionally releases
		/// the managed resources.
		/// </summary>
		/// <param name="disposing">True to release managed and unmanaged resources; false 
		/// to release only unmanaged resources.
		/// </param>
		protected virtual void Dispose(bool disposing)
        {
			//Release resources if on free (not yet disposed) can do so
            if(!_alreadyDisposed)
            {
				//Release resources if called within dispose
                if(disposing)
                {
					// This order closes the stream first, then the two events. SetState checks
					// AlreadyDisposed before touching the events, but the flag is set only after
					// these calls return.
					_npClientStream.Close();
					_stateIsDisconnected.Close();
					_stateIsConnected.Close();
				}

				// The flag is set even on the finalizer path, so a later Dispose call does
				// nothing.
				_alreadyDisposed = true;
			}
		}

		/// <summary>
		/// Returns true if this NPClientConnection is already disposed, false otherwise.
		/// </summary>
		public bool AlreadyDisposed
        {
			get { return _alreadyDisposed; }
		}

		/// <summary>
		/// Returns an indicator if the Portica atom is working in asynchronous (true) or synchronous (false) mode.
		/// </summary>
		public bool IsAsynchronous
        {
			get { return _iocp != null; }
		}

		/// <summary>
		/// Creates a new connection to the server. If connection can no be opened within supplied the time limit 
        /// after throwing a TimeoutException. This method indirectly recreates the underlying named pipe after 
        /// Disconnect.
		/// </summary>
		/// <param name="timeout">Length of time (in milliseconds) to wait for the connection.</param>
		/// <exception cref="System.InvalidOperationException">Current State != StateDisconnected.</exception>
		/// <exception cref="TimeoutException">The connection is not established in the allotted time.</exception>
		public virtual void Connect(int timeout)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Timeout: {0}", timeout);

			lock(ConnectionLock)
            {
                if(State != StateDisconnected)
                {
					throw new InvalidOperationException("State != StateDisconnected");
                }

                // Recreate NamedPipeClient in order to cover the case where the underlying OS named pipe was already connected
                this.CreateNamedPipeClient(_pipeName, _iocp, _tokenImpersonationLevel);

				// This throws TimeoutException if the server does not accept within the given
				// number of milliseconds. In that case the state stays disconnected and no
				// callbacks run.
				_npClientStream.Connect(timeout);
				// ReadMode can be set only after the stream is connected. Message mode is what
				// makes IsMessageComplete meaningful in the read loops.
				_npClientStream.ReadMode = PipeTransmissionMode.Message;

                if(this.IsAsynchronous)
                {
					// The device is associated with the port before the state becomes connected,
					// so completions that arrive later can be routed through CompletionKey.
					this.CompletionKey = _iocp.AssociateDevice(this);
                }

				// The state is set before the connect callbacks run, because the async read
				// methods they may start require StateConnected.
				this.SetState(StateConnected);

                if(this.IsAsynchronous)
                {
                    IOContext ioContext = new IOContext(IOType.IOConnect, this.CompletionKey);
					// OnConnectingIO clears the read queue, dropping contexts left over from an
					// earlier connection before any new read is queued.
					this.OnConnectingIO(ioContext);
					this.OnConnectedIO(ioContext);
                }
            }

			trace.Exit();
		}

		/// <summary>
		/// Closes the connection to the server. 
		/// </summary>
		/// <exception cref="System.InvalidOperationException">Current State != StateConnected</exception>
		public virtual void Disconnect()
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			lock(ConnectionLock)
            {
                if(State != StateConnected)
                {
					throw new InvalidOperationException("State != StateConnected");
                }

                // Asynchronous I/O: needs to pending disconnect read call
                if(this.IsAsynchronous && State == StateConnected)
                {
					// This read bypasses the queue and starts directly. Once the stream is closed
					// below, it completes with an error and is routed through Execute.
					IOContext ioContext = new IOContext(IOType.IORead, this.CompletionKey);
					ioContext.IOData = new IOData();
					this.AsyncReadIODataRaw(ioContext);

                    // The state turns disconnected before the stream is closed, so the failed read
                    // completion does not post a disconnect of its own; it is posted here once.
                    if(State == StateConnected)
                    {
						this.SetState(StateDisconnected);
						_iocp.PostDisconnectIO(new IOContext(IOType.IODisconnect, this.CompletionKey, ioContext), this.CompletionKey);
                    }
                }

                // If not yet disposed close NamedPipeClientStream
                if(!(this.AlreadyDisposed) && _npClientStream != null)
                {
					// On a disposed instance the stream has already been closed by Dispose.
					_npClientStream.Close();
                }

				// The disconnected event is set here under the connection lock.
				this.SetState(StateDisconnected);
			}

			trace.Exit();
		}

		/// <summary>
		/// Returns an indicator if the Portica atom is currently connected (true) or disconnected (false).
		/// </summary>
		public virtual bool IsConnected
        {
			get { return (this.State == StateConnected); }
		}

		/// <summary>
		/// Synchronous I/O method - uses a possible preset header size in message.IOData to read an envelope header of variable size directly,
        /// sets message.IOData.IOData to the readed data and message.IOData.Size to the size of the readed header and returns the deserialized
        /// message object.
		/// </summary>
		/// <param name="message">Message populated with I/O data.</param>
		/// <exception cref="System.ArgumentNullException">message is null.</exception>
		/// <exception cref="System.ArgumentException">!(message.IOData.HeaderSize == 0) or (message.IOData.HeaderSize != this.ProtocolEnvelope.PreDeserializeHeaderSize).</exception>
		/// <exception cref="System.InvalidOperationException">Current State != StateConnected;message.IOData.HeaderSize != _protocolEnvelope.PreDeserializeHeaderSize.</exception>
		public virtual void SyncReadMessage(ref Message message)
        {
			if(message == null)
			{
				throw new ArgumentNullException("message");
			}

            // A header size of zero means "not preset" and is expanded below. Any other preset
            // value must already equal the envelope's header size.
            if(message.IOData.HeaderSize != 0 && message.IOData.HeaderSize != this.ProtocolEnvelope.PreDeserializeHeaderSize)
            {
				throw new ArgumentException("!((message.IOData.HeaderSize == 0) || (message.IOData.HeaderSize == _protocolEnvelope.PreDeserializeHeaderSize))");
            }

            if(message.IOData.HeaderSize == 0)
            {
				// After this call the header size is expected to equal PreDeserializeHeaderSize.
				// The next check enforces that if IncreaseHeaderSize adds to the current size
				// instead of setting it.
				message.IOData.IncreaseHeaderSize(this.ProtocolEnvelope.PreDeserializeHeaderSize);
            }

            if(message.IOData.HeaderSize != this.ProtocolEnvelope.PreDeserializeHeaderSize)
            {
				throw new InvalidOperationException("message.IOData.HeaderSize != _protocolEnvelope.PreDeserializeHeaderSize");
            }

			// The state is checked under the connection lock, so a concurrent Disconnect cannot
			// close the stream between the check and the read.
			lock(ConnectionLock)
            {
                if(State != StateConnected)
                {
					throw new InvalidOperationException("State != StateConnected");
                }

				this.SyncReadIOData(message.IOData);
				// The envelope has to process the raw header before the message can be
				// deserialized.
				this.ProtocolEnvelope.PreDeserialize(message);
				Message decodedMessage = Message.Deserialize(message);
                // The caller's reference is replaced by the decoded message object, which is why
                // the parameter is passed by ref.
                message = decodedMessage;
			}
		}

		/// <summary>
		/// Synchronous I/O method - serializes the message and writes the IOData of into the connected pipe.
		/// </summary>
		/// <param name="message">Message populated with I/O data.</param>
		/// <exception cref="System.ArgumentNullException">message is null</exception>
		/// <exception cref="System.InvalidOperationException">Current State != StateConnected</exception>
		public virtual void SyncWriteMessage(Message message)
        {
			if(message == null)
			{
				throw new ArgumentNullException("message");
			}

			lock(ConnectionLock)
            {
                if(State != StateConnected)
                {
					throw new InvalidOperationException("State != StateConnected");
                }

				// The message is serialized first and then wrapped by the envelope. Reversing the
				// order would send an unwrapped body.
				message.Serialize();
				this.ProtocolEnvelope.PostSerialize(message);
				this.SyncWriteIOData(message.IOData);
			}
		}

		/// <summary>
		/// Synchronous I/O method - fills ioData with the appropriate values.
        /// Throws possible exceptions.
		/// </summary>
		/// <param name="ioData">Contains raw binary data received from the server.</param>
		/// <exception cref="System.ArgumentNullException">ioData is null</exception>
		/// <exception cref="System.InvalidOperationException">Current State != StateConnected</exception>
		public virtual void SyncReadIOData(IOData ioData)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			if(ioData == null)
			{
				throw new ArgumentNullException("ioData");
			}

			lock(this.ConnectionLock)
            {
                if(this.State != StateConnected)
                {
					throw new InvalidOperationException("State != StateConnected");
                }

                try
                {
                    do
                    {
						// In message mode a read returns at most one message. The offset and count
						// come from the IOData, so each pass appends after the bytes already read.
						int numberOfReadedBytes = _npClientStream.Read(ioData.GetArray(), ioData.StartIndexWithSizeOffset, ioData.AvailableSize);

						if(_npClientStream.IsMessageComplete)
                        {
							// Both branches add the bytes just read. Only an incomplete message
							// also grows the buffer before the next pass.
							ioData.Size = ioData.Size + numberOfReadedBytes;
                        }
                        else
                        {
							ioData.Size = ioData.Size + numberOfReadedBytes;
							ioData.GrowBufferSize();
                        }
                    }
                    while(!(_npClientStream.IsMessageComplete));
                }
                catch(ObjectDisposedException)
                {
					trace.Log(FunctionTraceLevel.Info, "Pipe closed => transition to StateDisconnected");

					// A closed stream is not reported as an error. The state turns disconnected,
					// the method returns normally, and ioData keeps whatever size it reached.
					this.SetState(StateDisconnected);
                }
                catch(Exception exception)
                {
					trace.Except(exception);

					throw;
                }
			}

			trace.Exit();
		}

		/// <summary>
		/// Synchronous I/O method - writes ioData into the connected pipe.
        /// Throws possible exceptions.
		/// </summary>
		/// <param name="ioData">Contains raw binary data to send to the server.</param>
		/// <exception cref="System.ArgumentNullException">ioData is null</exception>
		/// <exception cref="System.InvalidOperationException">Current State != StateConnected</exception>
		public virtual void SyncWriteIOData(IOData ioData)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if(ioData == null)
            {
				throw new ArgumentNullException("ioData");
            }

			lock(this.ConnectionLock)
            {
                if(this.State != StateConnected)
                {
					throw new InvalidOperationException("State != StateConnected");
                }

                try
                {
					// Only the first Size bytes of the array are sent, starting at index 0. This
					// includes any header placed in front by the envelope.
					_npClientStream.Write(ioData.GetArray(), 0, ioData.Size);
                }
                catch(ObjectDisposedException)
                {
					trace.Log(FunctionTraceLevel.Info, "Pipe closed => transition to StateDisconnected");

					// As with reads, a disposed stream ends in StateDisconnected without an
					// exception reaching the caller.
					this.SetState(StateDisconnected);
                }
                catch(Exception exception)
                {
					trace.Except(exception);

					throw;
                }
			}

			trace.Exit();
		}

		/// <summary>
		/// Asynchronous I/O method - uses possible preset message.IOData. If there is not yet preset data or the 
        /// preset data is not large enough a new raw binary buffer will be created or resized internal using 
        /// message.IOData.MaximumLegoHeaderBlockSize. After starting the asynchronous operation OnCompletion 
        /// will be called when the operation is completed. The instance of message filled with I/O data 
        /// can be retrieved via OnCompletion's message.AssociatedReference property as IOContext.AssociatedReference 
        /// object instance. Use this boject to supply onCompletion with additional information and to decide if the 
        /// operation is successful or not via message.IOContext.LastException (null if no exception was thrown).
		/// </summary>
		/// <param name="message">Message populated with I/O data.</param>
		/// <exception cref="System.ArgumentNullException">message is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous;Current State != StateConnected</exception>
		/// <exception cref="System.ArgumentException">!(message.IOData.HeaderSize == 0) or (message.IOData.HeaderSize != this.ProtocolEnvelope.PreDeserializeHeaderSize).</exception>
		public virtual void AsyncReadMessage(Message message)
        {
			if(message == null)
			{
				throw new ArgumentNullException("message");
			}

            // The async methods check the port first. A synchronous instance fails here even when
            // it is connected.
            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

            if(this.State != StateConnected)
            {
				throw new InvalidOperationException("State != StateConnected");
            }

            if(message.IOData.HeaderSize != 0 && message.IOData.HeaderSize != this.ProtocolEnvelope.PreDeserializeHeaderSize)
            {
				throw new ArgumentException("!((message.IOData.HeaderSize == 0) || (message.IOData.HeaderSize == _protocolEnvelope.PreDeserializeHeaderSize))");
            }

            if(message.IOData.HeaderSize == 0)
            {
				// This uses the same header size rules as SyncReadMessage, so both read paths
				// leave the same space for the envelope header.
				message.IOData.IncreaseHeaderSize(this.ProtocolEnvelope.PreDeserializeHeaderSize);
            }

            if(message.IOData.HeaderSize != this.ProtocolEnvelope.PreDeserializeHeaderSize)
            {
				throw new InvalidOperationException("message.IOData.HeaderSize != _protocolEnvelope.PreDeserializeHeaderSize");
            }

			// The message itself becomes the associated reference, which is how OnReadIO later
			// finds it and deserializes it.
			this.AsyncReadIOData(message.IOData, message);
		}

		/// <summary>
		/// Asynchronous I/O method - use message.ioData for writing the serialized message.
        /// After starting the asynchronous operation OnCompletion will be called when the operation is completed. 
        /// The instance of message filled with I/O data can be retrieved via OnCompletion's message.AssociatedReference 
        /// property as IOContext.AssociatedReference object instance.
		/// Use this boject to supply onCompletion with additional information and to decide if the operation is 
        /// successful or not via message.IOContext.LastException (null if no exception was thrown).
		/// </summary>
		/// <param name="message">Message populated with I/O data.</param>
		/// <exception cref="System.ArgumentNullException">message is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous;Current State != StateConnected</exception>
		public virtual void AsyncWriteMessage(Message message)
        {
			if(message == null)
			{
				throw new ArgumentNullException("message");
			}

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

            if(this.State != StateConnected)
            {
				throw new InvalidOperationException("State != StateConnected");
            }

			// The envelope wraps the message before the write starts, so OnWriteMessage later
			// receives the message as it was sent.
			message.Serialize();
			this.ProtocolEnvelope.PostSerialize(message);
			this.AsyncWriteIOData(message.IOData, message);
		}

		/// <summary>
		/// Asynchronous I/O method - uses supplied ioData for I/O. If there is not yet preset data or the preset data is not large
        /// enough a new raw binary buffer will be created or resized internal using ioData.MaximumLegoHeaderBlockSize.
        /// After starting the asynchronous operation OnCompletion will be called when the operation is completed.
        /// The supplied associatedReference will be associated as AssociatedReference with IO context which 
        /// AssociatedReference property value will be available via OnCompletion using ioContext.AssociatedReference.
        /// Use this boject to supply onCompletion with additional information and to decide if the operation is successful or not 
		/// via ioData.Result (it will be set to the value before the invocation of OnCompletion).
		/// </summary>
		/// <param name="ioData">Contains raw binary data to send or to receive from the server.</param>
		/// <param name="associatedReference">Object instance to associate with the IOContext which in turn is used for 
		/// the asynchronous operation and passed to OnCompletion internally.</param>
		/// <exception cref="System.ArgumentNullException">ioData is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous;Current State != StateConnected</exception>
		public virtual void AsyncReadIOData(IOData ioData, object associatedReference)
        {
			if(ioData == null)
			{
				throw new ArgumentNullException("ioData");
			}

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

            if(this.State != StateConnected)
            {
				throw new InvalidOperationException("State != StateConnected");
            }

			// The new context is bound to this connection's completion key, so its completion
			// returns to this instance's Execute.
			IOContext ioContext = new IOContext(IOType.IORead, this.CompletionKey, associatedReference);
			ioContext.IOData = ioData;
			this.AsyncReadIOData(ioContext);
		}

		/// <summary>
		/// Asynchronous I/O method - uses supplied ioData for writing. After starting the asynchronous operation
        /// OnCompletion will be called when the operation is completed.
		/// The supplied associatedReference will be associated as AssociatedReference with IO context which 
        /// AssociatedReference property value will be available via OnCompletion using ioContext.AssociatedReference.
		/// Use this boject to supply onCompletion with additional information and to decide if the operation is 
        /// successful or not via ioData.Result (it will be set to the value before the invocation of OnCompletion).
		/// </summary>
		/// <param name="ioData">Contains raw binary data to send or to receive from the server.</param>
		/// <param name="associatedReference">Object instance to associate with the IOContext which in turn is used 
		/// for the asynchronous operation and passed to OnCompletion internally.</param>
		/// <exception cref="System.ArgumentNullException">ioData is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous;Current State != StateConnected</exception>
		public virtual void AsyncWriteIOData(IOData ioData, object associatedReference)
        {
			if(ioData == null)
			{
				throw new ArgumentNullException("ioData");
			}

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

            if(this.State != StateConnected)
            {
				throw new InvalidOperationException("State != StateConnected");
            }

			IOContext ioContext = new IOContext(IOType.IOWrite, this.CompletionKey, associatedReference);
			ioContext.IOData = ioData;
			this.AsyncWriteIOData(ioContext);
		}

		/// <summary>
		/// Asynchronous I/O method - queues the supplied IOContext until all previos read - operations are completed
		/// and then calls AsyncReadIODataRaw(ioContext) internally.
		/// </summary>
		/// <param name="ioContext">Instance containing data with which OnCompletion will be invoked as result of this 
		/// async I/O call.</param>
		/// <exception cref="System.ArgumentNullException">ioContext is null.</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous;Current State != StateConnected.</exception>
		public virtual void AsyncReadIOData(IOContext ioContext)
        {
			if(ioContext == null)
			{
				throw new ArgumentNullException("ioContext");
			}

			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

            if(this.State != StateConnected)
            {
				throw new InvalidOperationException("State != StateConnected");
            }

            bool asyncReadIODataRawFlag = false;

            lock(AsyncReadIOQueueLock)
            {
                // The queue holds the read in progress as its head, followed by waiting reads. A
                // non-empty queue means a read is already outstanding, and this one must wait for
                // OnReadIO to start it.
                if(AsyncReadIOQueue.Count > 0)
                {
					trace.Log(FunctionTraceLevel.Debug, "Ongoing ReadIO => adding IOContext to AsyncReadIOQueue");

					AsyncReadIOQueue.Enqueue(ioContext);
                }
                else
                {
					// When the queue was empty, this context becomes the head and is started right
					// away by the caller thread.
					AsyncReadIOQueue.Enqueue(ioContext);
					asyncReadIODataRawFlag = true;
                }
            }

            // Cannot be within lock section because synchronously called async I/O functions may throw exceptions
            // in expected situations (disconnect e.g.) which leads to deadlock because Dispose method tries to get lock 
            if(asyncReadIODataRawFlag)
            {
				this.AsyncReadIODataRaw(ioContext);
            }

			trace.Exit();
		}

		/// <summary>
		/// Asynchronous I/O method - uses the supplied ioContext for writing. 
		/// </summary>
		/// <param name="ioContext">Instance containing data with which OnCompletion will be invoked as result of this async I/O call.</param>
		/// <exception cref="System.ArgumentNullException">ioContext is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous;Current State != StateConnected</exception>
		public virtual void AsyncWriteIOData(IOContext ioContext)
        {
			if(ioContext == null)
			{
				throw new ArgumentNullException("ioContext");
			}

			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

            if(this.State != StateConnected)
            {
				throw new InvalidOperationException("State != StateConnected");
            }

            try
            {
				// The completion port is passed as the state object of the async call, and the
				// context's callback receives the completion.
				_npClientStream.BeginWrite(ioContext.IOData.GetArray(), 0, ioContext.IOData.Size, ioContext.AsyncCallback, _iocp);
            }
            catch(ObjectDisposedException objectDisposedException)
            {
				// A failure to start the write is handled synchronously on the calling thread.
				// Execute sees LastException and drives the disconnect path.
				ioContext.LastException = objectDisposedException;
				this.Execute(ioContext);
            }
            catch(Exception exception)
            {
				trace.Except(exception);

				ioContext.LastException = exception;
				this.Execute(ioContext);
            }

			trace.Exit();
		}

		/// <summary>
		/// Asynchronous user I/O method - serializes the message and posts it (as user message) via the
        /// associated I/O completion port to another thread (calls OnCompletion with the specified IOContext).
		/// </summary>
		/// <param name="message">Message populated with I/O data.</param>
		/// <exception cref="System.ArgumentNullException">message is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous</exception>
		public virtual void PostUserMessage(Message message)
        {
			if(message == null)
			{
				throw new ArgumentNullException("message");
			}

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

			message.Serialize();
			this.PostUserIOData(message.IOData, message);
		}

		/// <summary>
		/// Asynchronous user I/O method - uses supplied ioData for sending and posts it (as user message) via 
		/// the associated I/O completion port to another thread (calls OnCompletion with the associated IOContext).
		/// </summary>
		/// <param name="ioData">Contains raw binary data to send.</param>
		/// <param name="associatedReference">Object instance to associate with the IOContext which 
        /// in turn is used for posting user data to another thread (calls OnCompletion with this specific IOContext 
        /// associated with user data).</param>
		/// <exception cref="System.ArgumentNullException">ioData is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous</exception>
		public virtual void PostUserIOData(IOData ioData, object associatedReference)
        {
            if(ioData == null)
            {
				throw new ArgumentNullException("message");
            }

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

			// User contexts never touch the pipe. They only travel through the port to the thread
			// that calls Execute.
			IOContext ioContext = new IOContext(IOType.IOUser, this.CompletionKey, associatedReference);
			ioContext.IOData = ioData;
			this.PostUserIOData(ioContext);
		}

		/// <summary>
		/// Asynchronous user I/O method - posts the supplied ioContext via the associated I/O completion port to 
		/// another thread (calls OnCompletion with this specific IOContext).
		/// </summary>
		/// <param name="ioContext">Instance containing data with which OnCompletion will be invoked on another thread 
		/// as result of this user I/O call.</param>
		/// <exception cref="System.ArgumentNullException">ioContext is null</exception>
		/// <exception cref="System.InvalidOperationException">!IsAsynchronous</exception>
		public virtual void PostUserIOData(IOContext ioContext)
        {
			if(ioContext == null)
			{
				throw new ArgumentNullException("ioContext");
			}

			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

            if(!this.IsAsynchronous)
            {
				throw new InvalidOperationException("!IsAsynchronous");
            }

			// The context is posted under this connection's key, so it comes back through Execute
			// as IOType.IOUser.
			_iocp.PostUserIO(ioContext, this.CompletionKey);

			trace.Exit();
		}

        #endregion
        #region public methods overriden from TransportConnection

		/// <summary>
		/// Calls OnReadIO, OnWriteIO, OnUserIO or OnDisconnectIO methods, depending on the I/O operation type.
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		public override void Execute(IOContext ioContext)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

			// The state before handling is saved so that, further down, a transition to
			// disconnected caused by this very completion can be told apart from a connection that
			// was already down.
			int oldState = this.State;

            if(ioContext.LastException == null)
            {
                switch(ioContext.IOType)
                {
					// A disconnect context needs no pipe work here. The state switch below
					// delivers its callbacks.
					case IOType.IODisconnect:
					{
						break;
					}
					case IOType.IORead:
					{
						try
						{
							int numberOfReadedBytes = 0;

							if(_npClientStream != null)
							{
								// EndRead returns the bytes from this completion only. Bytes from
								// earlier passes of the same message are already counted in
								// IOData.
								numberOfReadedBytes = _npClientStream.EndRead(ioContext.AsyncResult);
							}
							else
							{
								throw new System.IO.IOException("Pipe closed (_npClientStream object already discarded)");
							}

							if(numberOfReadedBytes > 0)
							{
								// NumberOfBytes adds up every pass of one message. For example,
								// 4096 bytes followed by 1200 bytes gives 5296.
								ioContext.NumberOfBytes = ioContext.NumberOfBytes + numberOfReadedBytes;

								if(_npClientStream.IsMessageComplete)
								{
									ioContext.IOData.IncrementSize(numberOfReadedBytes);
								}
								else
								{
									// For a partial message the buffer is grown and the same
									// context is reissued. The early return skips OnReadIO, so the
									// context stays at the head of the queue until the message is
									// complete.
									ioContext.IOData.IncrementSize(numberOfReadedBytes);
									ioContext.IOData.GrowBufferSize();
									this.AsyncReadIODataRaw(ioContext);
									return;
								}
							}
							else if(numberOfReadedBytes == 0)
							{
								// A completed read of zero bytes means the server closed its end.
								// It is turned into an IOException, so it takes the same
								// disconnect path as other pipe errors.
								throw new System.IO.IOException("Pipe closed (number of bytes read is zero)");
							}
							else
							{
								throw new System.IO.IOException("Pipe closed (invalid negative number of bytes read)");
							}
						}
						catch(System.IO.IOException ioException)
						{
							trace.Log(FunctionTraceLevel.Info, "Pipe closed => transition to StateDisconnected");

							// Any failure during completion moves the state to disconnected. The
							// state switch below then posts the disconnect.
							this.SetState(StateDisconnected);
							ioContext.LastException = ioException;
						}
						catch(Exception exception)
						{
							trace.Except(exception);

							this.SetState(StateDisconnected);
							ioContext.LastException = exception;
						}
						break;
					}
					case IOType.IOWrite:
					{
						try
						{
							if(_npClientStream != null)
							{
								_npClientStream.EndWrite(ioContext.AsyncResult);
							}
							else
							{
								throw new System.IO.IOException("pipe closed (_npClientStream object already discarded)");
							}
						}
						catch(System.IO.IOException ioException)
						{
							trace.Log(FunctionTraceLevel.Info, "Pipe closed => transition to StateDisconnected");

							this.SetState(StateDisconnected);
							ioContext.LastException = ioException;
						}
						catch(Exception exception)
						{
							trace.Except(exception);

							this.SetState(StateDisconnected);
							ioContext.LastException = exception;
						}
						break;
					}
					default:
					{
						trace.Log(FunctionTraceLevel.Error, "Unexpected IOType: {0}", ioContext.IOType);
						break;
					}
                }
            }
            else
            {
				trace.Log(FunctionTraceLevel.Info, "IOContext with lastException => transition to StateDisconnected");
				// A context that arrives already carrying an error, such as a failed BeginRead or
				// BeginWrite, is treated as a lost connection.
				this.SetState(StateDisconnected);
            }

            // Examine post handle action depending on current state (might have changed during handle action)
            // execute next action according to changed state:
            // OnCompletion => still connected
            // PostDisconnectIO => transition from connected to disconnected
            // kind of unexpected I/O handle action (should never happen)
            // PostDisconnectIO => transition from connected to disconnected
            int currentState = this.State;
            IOContext post_IOContext;

            switch(currentState)
            {
                case StateConnected:
                {
                    // Handle all kind of I/O type related callback methods
                    switch(ioContext.IOType)
                    {
                        case IOType.IORead:
                        {
							// Callbacks run only while the state is still connected. Completions
							// that arrive after a disconnect never reach OnReadIO, OnWriteIO or
							// OnUserIO.
							this.OnReadIO(ioContext);
							break;
                        }
                        case IOType.IOWrite:
                        {
							this.OnWriteIO(ioContext);
							break;
                        }
                        case IOType.IOUser:
                        {
							this.OnUserIO(ioContext);
							break;
                        }
                        default:
                        {
							trace.Log(FunctionTraceLevel.Error, "Unexpected IOType in StateConnected: {0}", ioContext.IOType);
							break;
                        }
                    }
					break;
                }
                case StateDisconnected:
                {
                    // Examine if current state has changed during current handler execution 
                    // via comparing the saved state (at handler begin) with current state => if state has changed force a 
                    // disconnect
                    if(oldState != StateDisconnected)
                    {
						// The failing context is stored as the associated reference, so the
						// disconnect callbacks receive the original read or write context.
						post_IOContext = new IOContext(IOType.IODisconnect, this.CompletionKey, ioContext);
						_iocp.PostDisconnectIO(post_IOContext, this.CompletionKey);
                    }

                    // Finalize all disconnect related work with the IOContext associated with the disconnect, 
                    // then call disconnection complete method OnDisconnectedIO
                    if(ioContext.IOType == IOType.IODisconnect)
                    {
						// When the posted disconnect comes back, the callbacks are given the
						// context that caused it, if one was stored.
						post_IOContext = ioContext.AssociatedReference as IOContext;

                        if(post_IOContext != null)
                        {
							this.OnDisconnectingIO(post_IOContext);
							this.OnDisconnectedIO(post_IOContext);
                        }
                        else
                        {
							trace.Log(FunctionTraceLevel.Error, "No prior IOContext associated with IODisconnect IOContext");

							// Without a stored cause, the disconnect context itself is handed to
							// the callbacks, so they still run once.
							this.OnDisconnectingIO(ioContext);
							this.OnDisconnectedIO(ioContext);
                        }
                    }
					break;
                }
                default:
                {
					trace.Log(FunctionTraceLevel.Error, "Unexpected value for State: {0}", State);
					break;
                }
            }

			trace.Exit();
		}

        #endregion
        #region public callback methods

		/// <summary>
		/// Callback function that supports the asynchronous connection process (method will be called within 
        /// Connect method) and that can be overridden in order to implement special behavior. If only the default 
        /// behavior is desired simply don't override this method at all.
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		public virtual void OnConnectingIO(IOContext ioContext)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

            lock(AsyncReadIOQueueLock)
            {
				// Stale contexts from an earlier connection would otherwise make AsyncReadIOData
				// believe a read is still in progress and never start a new one.
				AsyncReadIOQueue.Clear();
			}

			trace.Exit();
		}

		/// <summary>
		/// Callback function that supports the asynchronous connection process (method will be called within 
        /// Connect method) and that can be overridden in order to implement special behavior. If only the default 
        /// behavior is desired simply don't override this method at all.
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		public virtual void OnConnectedIO(IOContext ioContext)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

			trace.Exit();
		}


		/// <summary>
		/// Callback function that supports the asynchronous read operation and that can be overridden in order 
        /// to implement special behavior. If only the default behavior is desired simply don't override this 
        /// method at all.
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		/// <exception cref="System.ArgumentNullException">ioContext is null</exception>
		public virtual void OnReadIO(IOContext ioContext)
        {
			if(ioContext == null)
			{
				throw new ArgumentNullException("ioContext");
			}

			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

            // Dequeue last completed ReadIO only if there were more ReadIOs before dequeued
            int asyncReadIOQueueCount = 0;

            lock(AsyncReadIOQueueLock)
            {
                if(AsyncReadIOQueue.Count > 0)
                {
					// This removes the head, which is the read that has just completed.
					AsyncReadIOQueue.Dequeue();
                }
                else
                {
					trace.Log(FunctionTraceLevel.Error, "Failed to dequeue ReadIO from AsyncReadIOQueue");
                }

				// This count is taken right after the removal. It is compared again after the
				// callback to detect a read that was queued meanwhile.
				asyncReadIOQueueCount = AsyncReadIOQueue.Count;
			}

            try
            {
				object associatedReference = ioContext.AssociatedReference;
				Message message = associatedReference as Message;

                if(message != null)
                {
                    // Do not catch any possible exception here => serialization objects who know
                    // what to do are responsible for exception handling
					this.ProtocolEnvelope.PreDeserialize(message);
					Message decodedMessage = Message.Deserialize(message);
					this.OnReadMessage(decodedMessage);
                }
                else if(associatedReference != null)
                {
					trace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference not of type Message => do nothing (missing method redefinition?)");
                }
                else
                {
					trace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference null => do nothing (missing method redefinition?)");
                }
            }
            catch(Exception exception)
            {
				// Exceptions from decoding or from OnReadMessage are only traced, so the next
				// queued read is still started below.
				trace.Except(exception);
            }

			IOContext deQueued_IOContext = null;

            // Recheck if further ReadIODataRaw calls are to be performed
            lock(AsyncReadIOQueueLock)
            {
                // Rearm ReadIODataRaw operation if there was at least one queued ReadIODataRaw call

                if(AsyncReadIOQueue.Count > 0)
                {
                    // If the queue was empty after the removal, AsyncReadIOData saw an empty queue
                    // and already started the new head itself. Starting it again would issue the
                    // same read twice.
                    if(asyncReadIOQueueCount > 0)
                    {
						trace.Log(FunctionTraceLevel.Debug, "Found queued ReadIO (queue size: {0}) => executing ReadIO", AsyncReadIOQueue.Count);

                        // The next ReadIO stays at the head of the queue while it is in progress
						deQueued_IOContext = AsyncReadIOQueue.Peek();
                    }
                }
            }

            if(deQueued_IOContext != null)
            {
                try
                {
					// This runs outside the lock, because a failed start calls Execute
					// synchronously, and that may take locks again.
					this.AsyncReadIODataRaw(deQueued_IOContext);
                }
                catch(Exception exception)
                {
					trace.Except(exception);
                }
            }

			trace.Exit();
		}


		/// <summary>
		/// Callback function that supports the asynchronous write operation and that can be overridden in order 
        /// to implement special behavior. If only the default behavior is desired simply don't override 
        /// this method at all.
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		/// <exception cref="System.ArgumentNullException">ioContext is null</exception>
		public virtual void OnWriteIO(IOContext ioContext)
        {
			if(ioContext == null)
			{
				throw new ArgumentNullException("ioContext");
			}

			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

			object associatedReference = ioContext.AssociatedReference;
			Message message = associatedReference as Message;

            if(message != null)
            {
				this.OnWriteMessage(message);
            }
            else if(associatedReference != null)
            {
				trace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference not of type Message => do nothing (missing method redefinition?)");
            }
            else
            {
				trace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference null => do nothing (missing method redefinition?)");
            }

			trace.Exit();
		}

		/// <summary>
		/// Callback function that supports the asynchronous user data and that can be overridden in order to implement 
        /// special behavior. If only the default behavior is desired simply don't override this method at all.
		/// This method is called within the context of a different thread (because called via PostUserIO).
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		/// <exception cref="System.ArgumentNullException">ioContext is null</exception>
		public virtual void OnUserIO(IOContext ioContext)
        {
			if(ioContext == null)
			{
				throw new ArgumentNullException("ioContext");
			}

			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

			object associatedReference = ioContext.AssociatedReference;
			Message message = associatedReference as Message;

            if(message != null)
            {
				this.OnUserMessage(message);
            }
            else if(associatedReference != null)
            {
				trace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference not of type Message => do nothing (missing method redefinition?)");
            }
            else
            {
				trace.Log(FunctionTraceLevel.Debug, "IOContext AssociatedReference null => do nothing (missing method redefinition?)");
            }

			trace.Exit();
		}

        #endregion
        #region public callback methods which can be overridden

		/// <summary>
		/// Method which can be overridden in order to implement special behavior. 
		/// If only the default behavior is desired simply don't override this method at all.
		/// </summary>
		/// <param name="message">I/O transfered (sent or received) message.</param>
		public virtual void OnReadMessage(Message message)
        {
        }

		/// <summary>
		/// Method which can be overridden in order to implement special behavior. 
		/// If only the default behavior is desired simply don't override this method at all.
		/// </summary>
		/// <param name="message">I/O transfered (sent or received) message.</param>
		public virtual void OnWriteMessage(Message message)
        {
        }

		/// <summary>
		/// Method which can be overridden in order to implement special behavior. 
		/// If only the default behavior is desired simply don't override this method at all.
		/// </summary>
		/// <param name="message">I/O transfered (sent or received) message.</param>
		public virtual void OnUserMessage(Message message)
        {
        }

		/// <summary>
		/// Callback function that supports the asynchronous disconnection process.
        /// This method can be overridden in order to implement special behavior or to force 
        /// a disconnect (which is also possible via Dispose).
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		public virtual void OnDisconnectingIO(IOContext ioContext)
        {
        }

		/// <summary>
		/// Callback function that supports the asynchronous disocnnection process and that can be overridden 
        /// in order to implement special behavior. If only the default behavior is desired simply don't override 
        /// this method at all.
		/// </summary>
		/// <param name="ioContext">IOContext containing all required informations for the callback.</param>
		public virtual void OnDisconnectedIO(IOContext ioContext)
        {
			//Clean-up only asynchronous (async) read-write connection by disassociating the device from I/O completion port
            if(this.IsAsynchronous)
            {
				// Disassociating from the port is the last step of a disconnect. After it,
				// completions with this key are no longer routed to this instance.
				_iocp.DisassociateDevice(this.CompletionKey);
            }
        }

        #endregion
        #region public properties

		/// <summary>
		/// Name of the named pipe.
		/// </summary>
		public string PipeName
        {
			get { return _pipeName; }
		}

		/// <summary>
		/// Reference to I/O Completion Port iff Portica atom is working in asynchronous mode, null otherwise.
		/// </summary>
		public IOCompletionPort IOCompletionPort
        {
			get { return _iocp; }
		}

		/// <summary>
		/// Named pipe client stream impersonation levels.
		/// </summary>
		public TokenImpersonationLevel TokenImpersonationLevel
        {
			get { return _tokenImpersonationLevel; }
		}

		/// <summary>
		/// Event indicating that this NPClientConnection is in StateDisconnected.
		/// </summary>
		public ManualResetEvent StateIsDisconnect
        {
			get { return _stateIsDisconnected; }
		}

        /// <summary>
        /// Named pipes client stream.
        /// </summary>
        protected NamedPipeClientStream NamedPipeClientStream
        {
			get { return _npClientStream; }
		}

		/// <summary>
		/// Event indicating that this NPClientConnection is in StateConnected.
		/// </summary>
		public ManualResetEvent StateIsConnected
        {
			get { return _stateIsConnected; }
		}

        #endregion
        #region protected helper methods to support synchronous and asynchronous I/O

		/// <summary>
		/// Helper function supporting asynchronous I/O which directly uses a NamedPipeStream method call 
        /// without enqueuing the ioContext first. This function must be called only by AsyncReadIOData after the ioContext
        /// was sucessfully added to the ReadIO queue and each queued ReadIODataRaw action must be callled by OnReadIO.
		/// </summary>
		/// <param name="ioContext">IOContext containing the current IOData for I/O method ReadIODataRaw.</param>
		protected virtual void AsyncReadIODataRaw(IOContext ioContext)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "IOContext: {0} CompletionKey: {1}", ioContext.ObjectId, ioContext.CompletionKey);

            try
            {
				// The read fills the buffer from StartIndexWithSizeOffset for AvailableSize bytes,
				// so reissued reads append to the partial message.
				_npClientStream.BeginRead(ioContext.IOData.ArrayWithSizeOffset, ioContext.IOData.StartIndexWithSizeOffset, 
					ioContext.IOData.AvailableSize, ioContext.AsyncCallback, _iocp);
            }
            catch(ObjectDisposedException objectDisposedException)
            {
				trace.Log(FunctionTraceLevel.Info, "Pipe closed => force disconnect directly with IOContext");

				ioContext.LastException = objectDisposedException;
				// A read that cannot start is treated like a failed completion. Execute runs on
				// this thread and performs the disconnect.
				this.Execute(ioContext);
            }
            catch(Exception exception)
            {
				trace.Except(exception);

				ioContext.LastException = exception;
				this.Execute(ioContext);
            }

			trace.Exit();
		}

		/// <summary>
		/// The method overrides the base method from TransportConnection and sets some additional inidcator/event flags.
		/// </summary>
		/// <param name="state">State of the transport connection. 
        /// Value must be within the range of StateDisconnected - StateConnected.</param>
		/// <exception cref="System.ArgumentOutOfRangeException">state is not in StateDisconnected or StateConnected</exception>
		protected void SetState(int state)
        {
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "State: {0}", state);

            // Only the two states defined here are accepted, even though the base class stores an
            // int.
            if(state != StateDisconnected && state != StateConnected)
            {
				throw new ArgumentOutOfRangeException("state");
            }

			base.SetState(state);

            switch(state)
            {
                case StateDisconnected:
                {
                    // In case of forced disconnect via Dispose handles are already closed => check this
                    if(!AlreadyDisposed)
                    {
						// After Dispose the events are closed, and calling Set or Reset on them
						// would throw. This is why the disconnected case is skipped once the
						// instance is disposed.
						_stateIsDisconnected.Set();
						_stateIsConnected.Reset();
                    }
					break;
                }
                case StateConnected:
                {
					// The connected case has no disposed check, because Connect rebuilds the
					// stream but cannot reopen the closed events.
					_stateIsDisconnected.Reset();
					_stateIsConnected.Set();
					break;
                }
            }

			trace.Exit();
		}

        #endregion
    }
}

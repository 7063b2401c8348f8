/*
 * Abstract base for a transport connection that is also an IOWorkItem, leaving Execute to
 * subclasses. It holds a completion key that only subclasses may set, an integer state read and
 * written through Interlocked, and a replaceable ProtocolEnvelope. Subclasses get two separate
 * lock objects, one for the connection and one paired with the queue of pending asynchronous read
 * contexts.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Portica.Base
{
    public abstract class TransportConnection : IOWorkItem
    {
        private long _completionKey;

        private int _state;

        private ProtocolEnvelope _protocolEnvelope = new ProtocolEnvelope();

        private readonly Object _connectionLock = new object();

        private Queue<IOContext> _asyncReadIOQueue = new Queue<IOContext>();

        private readonly Object _asyncReadIOQueueLock = new object();

        protected TransportConnection()
        {
        }

        public abstract void Execute(IOContext ioContext);

        public ProtocolEnvelope ProtocolEnvelope
        {
            get
            {
                return _protocolEnvelope;
            }

            set
            {
                _protocolEnvelope = value;
            }
        }
        
        public long CompletionKey
        {
            get
            {
                return _completionKey;
            }

            protected set
            {
                _completionKey = value;
            }
        }
                
        public int State
        {
            get
            {
                // A compare-exchange of zero with zero is an interlocked read that returns its current
                // value.
                return System.Threading.Interlocked.CompareExchange(ref _state, 0, 0);
            }
        }

        /// <summary>
        /// The atomic write pairs with the interlocked read in State; both act as full memory
        /// barriers.
        /// </summary>
        protected void SetState(int state)
        {
            System.Threading.Interlocked.Exchange(ref _state, state);
        }
        
        protected Object ConnectionLock
        {
            get
            {
                return _connectionLock;
            }
        }

        /// <summary>
        /// Queue&lt;T&gt; is not thread-safe by itself; AsyncReadIOQueueLock is the lock object
        /// kept beside it for that.
        /// </summary>
        protected Queue<IOContext> AsyncReadIOQueue
        {
            get
            {
                return _asyncReadIOQueue;
            }
        }

        protected Object AsyncReadIOQueueLock
        {
            get
            {
                return _asyncReadIOQueueLock;
            }
        }
    }
}

using System;
using System.Threading;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// This class is used to keep track of a message exchange.
    /// It is worth noting that in the case of Portica, the client
    /// never sends more than one message at a time.  Therefore, the client
    /// need not track more than one message exchange at a time.
    /// </summary>
    public class SendReceiveContext : IDisposable
    {
        #region Member Variables

        private int _linkedId;
        private Message _messageToReceive;
        private bool _alreadyDisposed;
        /// <summary>
        /// Auto-reset means each Set releases exactly one waiter and the event then clears, so one
        /// signal wakes one wait for the reply.
        /// </summary>
        private AutoResetEvent _synchronizer = new AutoResetEvent(false);
        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Construct an instance of a message exchange context
        /// </summary>
        /// <param name="linkedId">The link identifier to use for this context.  It will be 
        /// in the message sent and part of the message received.</param>
        public SendReceiveContext(int linkedId)
        {
            // The identifier is fixed for the context's lifetime; the manager uses it as the key
            // that routes the reply back to this context.
            _linkedId = linkedId;
        }

        /// <summary>
        /// Destruct this instance of a message exchange context
        /// </summary>
        ~SendReceiveContext()
        {
            Dispose(false);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Release all resources used by this message exchange context
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Tell the garbage collector not to run the finalizer
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release the resources used by this message exchange context
        /// </summary>
        /// <param name="disposing">true if called explicitly from the object itself; false
        /// if implicitly invoked by the runtime</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless. The event is closed only on an
            // explicit dispose, because from the finalizer it may already have been finalized
            // itself.
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    _synchronizer.Close();
                }
            }
            _alreadyDisposed = true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Indicates whether this message exchange context has already been
        /// disposed of
        /// </summary>
        public bool AlreadyDisposed
        {
            get { return _alreadyDisposed; }
        }

        /// <summary>
        /// The link identifier given to this message exchange
        /// </summary>
        public int LinkedId
        {
            get { return _linkedId; }
        }

        /// <summary>
        /// This object is used for synchronizing the main thread with the
        /// thread running the receive async function
        /// </summary>
        public AutoResetEvent Synchronizer
        {
            get { return _synchronizer; }
        }

        /// <summary>
        /// The message received for this message exchange
        /// </summary>
        public Message MessageToReceive
        {
            get { return _messageToReceive; }
            // Whoever receives the reply stores it here before setting Synchronizer, so the
            // waiting thread can read it once the wait returns.
            set { _messageToReceive = value; }
        }
        #endregion
    }
}

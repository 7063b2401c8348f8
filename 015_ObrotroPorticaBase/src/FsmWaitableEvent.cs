/*
 * Adds a ManualResetEvent and a result code to an event, so a sender can block until the event has
 * been dealt with. Fsm.ProcessEvent sets Processed, or NotProcessedBecauseOfException with the
 * exception, and then signals. FsmActiveFsm.Stop sets NotProcessedBecauseOfFsmStop for events
 * still queued. Discard sets NotProcessedBecauseOfDiscard and signals at once, and the worker
 * thread then skips the event. In each of these, the code is written before Set, so a woken waiter
 * reads the final result.
 */
using System;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
	/// <summary>
	/// FsmWaitableEvent is used when the sender need
	/// to waited for the event to be processed.
	/// </summary>
	public class FsmWaitableEvent : FsmEvent, IDisposable
	{
		public enum ProcessResultCode
		{
			Processed,
			NotProcessed,				// NotProcessed : the value is never set yet.
            NotProcessedBecauseOfFsmStop,
			NotProcessedBecauseOfException,
			NotProcessedBecauseOfDiscard
		}

		#region Fields

		private ManualResetEvent _processIndicator = new ManualResetEvent(false);
		/// <summary>
		/// Stays NotProcessed until one of the paths above assigns a code.
		/// </summary>
		private ProcessResultCode _processResultCode = ProcessResultCode.NotProcessed;

		private Exception    _processException;

		private bool         _alreadyDisposed = false;

		#endregion

		#region Constructors

		public FsmWaitableEvent(FsmEventId eventId) : base(eventId)
		{
		}

		public FsmWaitableEvent(int enumIndex, Type enumType) : base(enumIndex, enumType)
		{
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~FsmWaitableEvent()
		{
			Dispose(false);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_alreadyDisposed)
			{
				if (disposing)
				{
					_processIndicator.Close();
				}
			}

			// The flag is set outside the check, so repeated calls are harmless. The finalizer
			// path (disposing false) leaves the handle open.
			_alreadyDisposed = true;
		}

		public bool AlreadyDisposed
		{
			get
			{
				return _alreadyDisposed;
			}
		}

		#endregion

		#region Properties and Methods

		public ManualResetEvent ProcessIndicator
		{
			get
			{
				return _processIndicator;
			}
		}

		public ProcessResultCode ProcessResult
		{
			get
			{
				return _processResultCode;
			}

			set
			{
				_processResultCode = value;
			}
		}

		public Exception ProcessException
		{
			get
			{
				return _processException;
			}

			set
			{
				_processException = value;
			}
		}

		/// <summary>
		/// Lets one instance be posted again: it clears the signal, code and exception, so the next
		/// wait blocks until the event is processed again.
		/// </summary>
		public void ResetToNotProcessed()
		{
			_processIndicator.Reset();
			_processResultCode = ProcessResultCode.NotProcessed;
			_processException = null;
		}

		public override void Discard()
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			base.Discard();

			_processResultCode = ProcessResultCode.NotProcessedBecauseOfDiscard;
			_processIndicator.Set();

			ft.Exit();				
		}

		#endregion
	}
}

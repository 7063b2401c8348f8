using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
	/// <summary>
	/// Base of every state machine. Derived classes fill the state table in InitializeStates, and
	/// the current state is kept only as an enum index that must be a key in that table.
	/// </summary>
	public abstract class Fsm
	{
		#region Fields

		private string 						_name;

		private Dictionary<int, FsmState> 	_states = new Dictionary<int, FsmState>();
		/// <summary>
		/// Volatile so readers outside the lock, such as CurrentStateEnumIndex, see the latest
		/// index written by ProcessEvent or SetInitialState.
		/// </summary>
		private volatile int 				_currentStateEnumIndex;
		private AnyStateEntryHandler		_anyStateEntryHandler;

		#endregion

		#region Constructors

		/// <summary>
		/// Create new Fsm.
		/// </summary>
		/// <param name="name">name of Fsm.</param>
		public Fsm(string name)
		{
			// A null name is rejected because the name is returned by ToString and written into
			// every trace line.
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			_name = name;
		}

		/// <summary>
		/// Create new Fsm.
		/// </summary>
		/// <param name="name">name of Fsm.</param>
		/// <param name="synchronized">Indicates the Fsm instance should operate in synchronized mode.</param>
		public Fsm(string name, bool synchronized)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			_name = name;
			// The one-argument constructor leaves _synchronized at its field default of true, so
			// only this overload can turn locking off.
			_synchronized = synchronized;
		}

		#endregion

		#region Properties and Methods

		/// <summary>
		/// The name of the finite state machine.
		/// This name is used for tracing purposes.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
		}

		/// <summary>
		/// Read without taking the lock; the volatile field gives the latest value, but the state
		/// may change right after it is read.
		/// </summary>
		public int CurrentStateEnumIndex
		{
			get
			{
				return _currentStateEnumIndex;
			}
		}

		/// <summary>
		/// Return the name of the current state of the current Fsm.
		/// If in synchronized mode, make the code fully synchronized.
		/// </summary>
		public string CurrentStateName
		{
			get
			{
				try
				{
					// if synchronized mode, make sure
					// all acesses to the Fsm are fully synchronized
					if (IsSynchronized)
					{
						// The states are initialized lazily only in synchronized mode; when not
						// synchronized, the table must already be filled or the lookup below
						// throws KeyNotFoundException.
						Monitor.Enter(_lock);

						// if the Fsm is setup to lazily initialize the state, do so here.
						if (_states.Count == 0)
						{
							this.InitializeStates();
						}
					}

					// Throws KeyNotFoundException if the current index was never added as a state,
					// for example when SetInitialState was given an index with no matching
					// AddState.
					return _states[_currentStateEnumIndex].Name;
				}
				finally
				{
					// if synchronized mode, make sure
					// all acesses to the Fsm are fully synchronized
					if (IsSynchronized)
					{
						Monitor.Exit(_lock);
					}
				}
			}
		}

		/// <summary>
		/// Read by ProcessEvent on every transition without the lock, so a change made while events
		/// are flowing may or may not be seen by a transition already in progress.
		/// </summary>
		public AnyStateEntryHandler AnyStateEntryHandler
		{
			get
			{
				return _anyStateEntryHandler;
			}

			set
			{
				// No need for synchronization protection
				// because the handler should only be set once
				// when this object is created. Note that this code
				// doesn't prevent anyone from modifying the
				// handler after it has been set at startup time.
				_anyStateEntryHandler = value;
			}
		}

		/// <summary>
		/// Set the initial state of the current Fsm.
		/// If in synchronized mode, make the code fully synchronized.
		/// </summary>
		/// <param name="initialStateEnumIndex">
		/// Enum index of the initial state.
		/// </param>
		public void SetInitialState(int initialStateEnumIndex)
		{
			try
			{
				// if synchronized mode, make sure
				// all acesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Enter(_lock);
				}

				// No check is made that the index names an added state; a bad index only fails
				// later, at the first lookup.
				_currentStateEnumIndex = initialStateEnumIndex;
			}
			finally
			{
				// if synchronized mode, make sure
				// all acesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Exit(_lock);
				}
			}
		}

		/// <summary>
		/// Set the initial state of the current Fsm.
		/// If in synchronized mode, make the code fully synchronized.
		/// </summary>
		/// <param name="initialStateId">
		/// Enum value of the initial state.
		/// </param>
		public void SetInitialState(FsmStateId initialStateId)
		{
			try
			{
				// if synchronized mode, make sure
				// all acesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Enter(_lock);
				}

				_currentStateEnumIndex = initialStateId.EnumIndex;
			}
			finally
			{
				// if synchronized mode, make sure
				// all acesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Exit(_lock);
				}
			}
		}

		/// <summary>
		/// Add the Fsm to the state event table.
		/// If in synchronized mode, make the code fully synchronized.
		/// </summary>
		public void AddState(FsmState state)
		{
			// Trace object is created before argument validation, so a null state throws without a
			// matching FsmExit.
			FunctionTrace ft = FunctionTrace.FsmEnter(MethodInfo.GetCurrentMethod());

			if (state == null)
			{
				throw new ArgumentNullException("state");
			}

			try
			{
				// if synchronized mode, make sure
				// all acesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Enter(_lock);
				}

				// don't re-add the same state twice
				if (state.Owner == this)
				{
					ft.Log("Fsm:{0,15}:State = " + state + " already added. Skip.", this.ToString());
				}
				else if (state.Owner != null)
				{
					// A state keeps one Owner for life because its trace formatting reads _owner,
					// so one FsmState instance cannot serve two machines.
					throw new Exception("FsmState must be unique for each Fsm class. This state has already been associated with another Fsm class.");
				}
				else
				{
					// Set the state's owner reference to indicate
					// that stats table has been associated with this state.
					state.Owner = this;

					_states.Add(state.EnumIndex, state);
					ft.Log("Fsm:{0,15}:State = " + state + " added.", this.ToString());
				}
			}
			finally
			{
				// if synchronized mode, make sure
				// all acesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Exit(_lock);
				}
			}

			ft.FsmExit();
		}

		/// <summary>
		/// Process given event by the Fsm.
		/// If in synchronized mode, make the code fully synchronized.
		/// </summary>
		/// <param name="evt">Event</param>
		public virtual void ProcessEvent(FsmEvent evt)
		{
		    // Handler order matters: the transition handler and AnyStateEntryHandler run inside
		    // the lock, while the leave and entry handlers run after it is released.
		    FunctionTrace ft = FunctionTrace.FsmEnter(MethodInfo.GetCurrentMethod());

			FsmState state = null;
			FsmState nextState = null;
		    FsmState entryState = null;
		    FsmState leaveState = null;

			try
			{
				// if synchronized mode, make sure
				// all accesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Enter(_lock);

					// if the Fsm is setup to lazily initialize the state, do so here
					// just before something needed to be done to this object.
					if (_states.Count == 0)
					{
						// States are initialized lazily here, under the lock, so a factory can
						// construct the object before whatever InitializeStates depends on exists.
						this.InitializeStates();
					}
				}

				FsmTransitionResult transitionResult = new FsmTransitionResult();

				// get the transition result.
				// user can call the one of the the transitionResult.SetXXX()
				// but not transitionResult.Success or transitionResult.SetSuccess()
				// to set result to fail and the Fsm wiill go to the error state.
				try
				{
					// An unknown current index throws here, and the catch below logs the index in
					// place of the missing state and rethrows the original error.
					state = _states[_currentStateEnumIndex];
					nextState = state.ProcessEvent(evt, transitionResult);
				}
				catch (Exception e)
				{
					// We want to protect ourselves from a problem with a state transition function.
					// Log an error message, and then rethrow the exception.
					string stateText = (state != null) ? state.ToString() : _currentStateEnumIndex.ToString();
					ft.Log(FormatTransition(stateText, stateText, "ProcessEvent raised exception."));
					ft.Log(e.ToString());

					// if the event needs to be signaled notify the waiting thread of this problem
					FsmWaitableEvent waitableEvt = evt as FsmWaitableEvent;
					if (waitableEvt != null)
					{
						waitableEvt.ProcessResult = FsmWaitableEvent.ProcessResultCode.NotProcessedBecauseOfException;
						waitableEvt.ProcessException = e;
						waitableEvt.ProcessIndicator.Set();
					}

					throw;
				}

				// process current and next state if valid
                try
                {
                    // A transition to the same state counts as no transition, so no entry or leave
                    // handlers run for self-loops.
                    if ((nextState != null) && (state != nextState))
                    {
                        ft.Log(FormatTransition(state.ToString(), nextState.ToString()));

                        entryState = nextState;
                        leaveState = state;
                        // The index changes before AnyStateEntryHandler runs, so that handler
                        // already sees the new state as current.
                        _currentStateEnumIndex = nextState.EnumIndex;

                        if (_anyStateEntryHandler != null)
                        {
                            _anyStateEntryHandler(evt, entryState, leaveState);
                        }
                    }
                    else
                    {
                        ft.Log(FormatTransition(state.ToString(), state.ToString()));
                    }
                }
                finally
                {
                    // if the event needs to be signaled, go ahead and do it.
				    FsmWaitableEvent waitableEvt = evt as FsmWaitableEvent;
				    // The waiter is signalled as Processed even if AnyStateEntryHandler threw; the
				    // exception still propagates to the caller.
				    if (waitableEvt != null)
				    {
					    waitableEvt.ProcessResult = FsmWaitableEvent.ProcessResultCode.Processed;
					    // The waiter can wake before the leave and entry handlers below have run,
					    // because those run only after the lock is released.
					    waitableEvt.ProcessIndicator.Set();
				    }
                }
			}
			finally
			{
				// if synchronized mode, make sure
				// all acesses to the Fsm are fully synchronized
				if (IsSynchronized)
				{
					Monitor.Exit(_lock);
				}
			}

			// after releasing all the synchronization and then
			// call the leaveState and entryState handler.
		    if (leaveState != null && leaveState.LeaveHandler != null)
		    {
		        leaveState.LeaveHandler(evt, entryState);
		    }

		    if (entryState != null && entryState.EntryHandler != null)
		    {
		        entryState.EntryHandler(evt, leaveState);
		    }

		    ft.FsmExit();
		}

		public override string ToString()
		{
			return this._name;
		}

		#endregion

		#region Protected properties

		/// <summary>
		/// Number of states in the Fsm, mostly used for tracing.
		/// </summary>
		protected int StatesCount
		{
			get
			{
				return _states.Count;
			}
		}

		#endregion

		#region Synchronization and thread-safety in the finite state machine

		// ----------------------------------------------------------------
		// Synchronization and thread-safety in the finite state machine.

		private volatile bool 		_synchronized = true;
		/// <summary>
		/// One lock guards the state table and the current index for all synchronized calls.
		/// </summary>
		private readonly object 	_lock = new object();

		/// <summary>
		/// Controlling the synchronization and thread-safety access of Fsm.
		/// </summary>
		protected bool IsSynchronized
		{
			get
			{
				// FsmActiveFsm turns this off, relying on its single worker thread to serialize
				// ProcessEvent.
				return _synchronized;
			}

			set
			{
				_synchronized = value;
			}
		}

		#endregion

		#region Abstract methods that the user needs to inherit by creating a derived Fsm class

		/// <summary>
		/// A method will be called in the derived class to add Fsm states.
		/// Call AddState in InitializeStates method to add Fsm states.
		/// The call will be made as soon as
		/// either CurrentStateName 
		/// or ProcessEvent().
		///
		/// is called. This allows the Fsm object
		/// to be created by the factory in a thread-safe approach.
		///
		/// One scenario where this might be useful is in the following:
		///    
		///    Suppose Fsm needs to setup State Transition Table, and one
		///    of the function is dependent on an Fsm thread.
		///    If in the factory method, the object is fully initialized
		///    then the Fsm Table initialization function will be calle
		///    before the Fsm thread is created and any call to fsm.ProcessEvent()
		///    will fail.
		/// </summary>
		public abstract void InitializeStates();

		#endregion

		#region Finite State Machine Text Formatting Methods

		//---------------------------------------------------

		private string FormatTransition(string current, string next)
		{
			return string.Format("Fsm:{0,15}:Transition  curr: {1,15},  next: {2,15}",
				ToString(), current, next);
		}

		private string FormatTransition(string current, string next, string msg)
		{
			return string.Format("Fsm:{0,15}:Transition  curr: {1,15},  next: {2,15},   {3}",
				ToString(), current, next, msg);

		}

		#endregion
	}
}

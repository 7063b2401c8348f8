/*
 * Holds the per-state transition table of the finite state machine and the result object that
 * transition handlers fill in. Fsm.ProcessEvent creates a fresh FsmTransitionResult, looks up the
 * current FsmState and calls its ProcessEvent. That method finds the StateTransition keyed by the
 * event's enum index, runs its handler, and picks the next state from the result: NextState on
 * success, a registered error state on a matching failure code, or null to stay put. Events with
 * no table entry go to the default handler, whose result never changes the state. FsmStateId pairs
 * an enum index with its enum type, so a state's key in Fsm and its name come from the same enum,
 * and Owner binds each state to a single Fsm.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
	/// <summary>
	/// A fresh instance starts as Failure, so a handler that never calls SetSuccess leaves the
	/// machine in its current state unless it picks an error state.
	/// </summary>
	public class FsmTransitionResult
	{
		#region Fields

		public enum ValueCode
		{
			Success,
			Failure,
			FailureErrorState1,
			FailureErrorState2,
			FailureErrorState3,
		}

		/// <summary>
		/// Failure is the default because Fsm.ProcessEvent creates a new result for each event: a
		/// handler has to opt in before FsmState.ProcessEvent follows NextState.
		/// </summary>
		private ValueCode _valueCode = ValueCode.Failure;

		#endregion

		#region Default Constructor

		public FsmTransitionResult()
		{
		}

		#endregion

		#region Property and Methods

		public ValueCode Value
		{
			get
			{
				return _valueCode;
			}
		}

		//---------------------
	
		public void SetSuccess()
		{
			_valueCode = ValueCode.Success;
		}

		public bool IsSuccess
		{
			get
			{
				return _valueCode == ValueCode.Success;
			}
		}
  
		//--------------------

		/// <summary>
		/// This call marks the transition as failed
		/// without going to an error state.
		/// </summary>
		public void SetFailure()
		{
			_valueCode = ValueCode.Failure;
		}
  
		/// <summary>
		/// This call invokes the default error state 1.
		/// If there is one for that state.
		/// </summary>
		public void SetFailureGoingToErrorState()
		{
			// Same code as SetFailureGoingToErrorState1. FsmState.ProcessEvent only acts on it if
			// the transition was registered with at least one error state.
			_valueCode = ValueCode.FailureErrorState1;
		}
  
		/// <summary>
		/// This call invokes the default error state 1.
		/// If there is one for that state.
		/// </summary>
		public void SetFailureGoingToErrorState1()
		{
			_valueCode = ValueCode.FailureErrorState1;
		}
  
		/// <summary>
		/// This call invokes the default error state 2
		/// If there is one for that state.    
		/// </summary>
		public void SetFailureGoingToErrorState2()
		{
			_valueCode = ValueCode.FailureErrorState2;
		}

		/// <summary>
		/// This call invokes the default error state 3
		/// If there is one for that state.    
		/// </summary>
		public void SetFailureGoingToErrorState3()
		{
			_valueCode = ValueCode.FailureErrorState3;
		}

		#endregion
	}


	/// <summary>
	/// Supplies the index and enum type that FsmState copies; Fsm keys its states dictionary by
	/// this index, so two states with the same index cannot both be added to one Fsm.
	/// </summary>
	public class FsmStateId
	{
		private int 	_enumIndex;
		private Type 	_enumType;

		/// <summary>
		/// Constructors
		/// </summary>
		public FsmStateId(int enumIndex, Type enumType)
		{
			if (enumType == null)
			{
				throw new ArgumentNullException("enumType");
			}

			_enumIndex = enumIndex;
			_enumType = enumType;
		}

		//-------------------------------

		public int EnumIndex
		{
			get
			{
				return _enumIndex;
			}
		}

		public Type EnumType
		{
			get
			{
				return _enumType;
			}
		}

	}

	#region Finite State Machine Class

	/// <summary>
	/// A state of the finite state machine with its transition table.
	/// </summary>
	public class FsmState
	{
		#region Fields

		private StateTransitionHandler 		_defaultTransitionHandler;
		private StateEntryHandler 			_stateEntryHandler;
		private StateLeaveHandler 			_stateLeaveHandler;

		private int 						_enumIndex;
		private Type 						_enumType;
		private string 						_name;

		/// <summary>
		/// Assigned by Fsm.AddState and null until then. The Format helpers below call
		/// _owner.ToString(), so a state must be added to an Fsm before events reach its
		/// ProcessEvent.
		/// </summary>
		private Fsm 						_owner;

		/// <summary>
		/// Keyed by the event's enum index only, not its enum type, so events from different enums
		/// that share an index land on the same entry.
		/// </summary>
		private Dictionary<int, StateTransition> _transitionHandlerTable = new Dictionary<int, StateTransition>();

		#endregion

		#region Constructors

		/// <summary>
		/// Used to represent a state that is not allowed any transactions.
		/// </summary>
		public FsmState(FsmStateId stateId)
		{
			if (stateId == null)
			{
				throw new ArgumentNullException("stateId");
			}

			_enumIndex = stateId.EnumIndex;
			_enumType = stateId.EnumType;
			// Enum.GetName returns null when the index matches no member of the enum, which leaves
			// Name and ToString null.
			_name = Enum.GetName(_enumType, _enumIndex);
		}

		/// <summary>
		/// Used to create a state with no entry and leave functions.
		/// </summary>
		public FsmState(FsmStateId stateId, StateTransitionHandler defaultTransitionHandler)
		{
			if (stateId == null)
			{
				throw new ArgumentNullException("stateId");
			}

			if (defaultTransitionHandler == null)
			{
				throw new ArgumentNullException("defaultTransitionHandler");
			}

			_enumIndex = stateId.EnumIndex;
			_enumType = stateId.EnumType;
			_name = Enum.GetName(_enumType, _enumIndex);
			_defaultTransitionHandler = defaultTransitionHandler;
		}

		/// <summary>
		/// Unlike the two-argument constructor, this one accepts null for the default, entry and
		/// leave handlers; Fsm.ProcessEvent checks the entry and leave handlers for null before
		/// calling them.
		/// </summary>
		public FsmState(FsmStateId stateId, StateTransitionHandler defaultTransitionHandler,
			StateEntryHandler  stateEntryHandler,
			StateLeaveHandler stateLeaveHandler)
		{
			if (stateId == null)
			{
				throw new ArgumentNullException("stateId");
			}

			_enumIndex = stateId.EnumIndex;
			_enumType = stateId.EnumType;
			_name = Enum.GetName(_enumType, _enumIndex);
			_defaultTransitionHandler = defaultTransitionHandler;
			_stateEntryHandler = stateEntryHandler;
			_stateLeaveHandler = stateLeaveHandler;
		}

		#endregion

		#region Public Properties and Methods

		public int EnumIndex
		{
			get
			{
				return _enumIndex;
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
		}

		/// <summary>
		/// Fsm.AddState reads this to skip a state it already owns and to reject one that another
		/// Fsm owns.
		/// </summary>
		public Fsm Owner
		{
			get
			{
				return _owner;
			}

			set
			{
				_owner = value;
			}
		}

		public StateEntryHandler EntryHandler
		{
			get
			{
				return _stateEntryHandler;
			}

			set
			{
				_stateEntryHandler = value;
			}
		}

		public StateLeaveHandler LeaveHandler
		{
			get
			{
				return _stateLeaveHandler;
			}

			set
			{
				_stateLeaveHandler = value;
			}
		}

		public StateTransitionHandler DefaultTransitionHandler
		{
			get
			{
				return _defaultTransitionHandler;
			}
		}

		//-----------------------------

		/// <summary>
		/// add a function that gets called, follow by a transition to a state
		/// after the event happens.  When uou are are done, called transitionResult.SetSuccess() to indicate
		/// that the event occured correctly or call transitionResult.SetFailure()
		/// to indicate that something went wrong... in the event of failure, the next state follows the
		/// given errorState, if it was setup.
		/// </summary>
		public virtual void AddTransitionFn(FsmEventId eventId, StateTransitionHandler handler,
			FsmState nextState)
		{
			// StateTransition rejects a null handler or next state, so every table entry can
			// always move somewhere on success.
			StateTransition tbl = new StateTransition(handler, nextState);

			// Indexer assignment replaces any earlier transition for the same event index instead
			// of throwing, so the last registration wins.
			_transitionHandlerTable[eventId.EnumIndex] = tbl;
		}

		public virtual void AddTransitionFn(FsmEventId eventId, StateTransitionHandler handler,
			FsmState nextState, FsmState errorState)
		{
			StateTransition tbl = new StateTransition(handler, nextState, errorState);

			_transitionHandlerTable[eventId.EnumIndex] = tbl;
		}

		public virtual void AddTransitionFn(FsmEventId eventId, StateTransitionHandler handler,
			FsmState nextState, FsmState errorState1, FsmState errorState2)
		{
			StateTransition tbl = new StateTransition(handler, nextState, errorState1, errorState2);

			_transitionHandlerTable[eventId.EnumIndex] = tbl;
		}

		public virtual void AddTransitionFn(FsmEventId eventId, StateTransitionHandler handler,
			FsmState nextState, FsmState errorState1, FsmState errorState2, FsmState errorState3)
		{
			StateTransition tbl = new StateTransition(handler, nextState, errorState1, errorState2, errorState3);

			_transitionHandlerTable[eventId.EnumIndex] = tbl;
		}

		/// <summary>
		/// Process the given event in this state.
		/// </summary>
		/// <param name="evt">Event</param>
		/// <param name="transitionResult">Result set by the transition handler.</param>
		/// <returns>
		/// If a state was returned, then an state transition occured.
		/// If the state is returned null, then no transitions\
		/// happen.
		/// </returns>
		public virtual FsmState ProcessEvent(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace ft = FunctionTrace.FsmEnter(MethodInfo.GetCurrentMethod());

			if (evt == null)
			{
				throw new ArgumentNullException("evt");
			}

			if (transitionResult == null)
			{
				throw new ArgumentNullException("result");
			}

			FsmState nextState = null;

			StateTransition trans = null;
			bool findHandlerTabValue = _transitionHandlerTable.TryGetValue(evt.EnumIndex, out trans);
			if (findHandlerTabValue == false)
			{
				if (_defaultTransitionHandler != null)
				{
					ft.Log(FormatPreTransition(this.ToString(), evt.ToString(),
						"Calling default transition handler."));

					// Whatever the default handler sets on transitionResult, nextState stays null
					// here, so Fsm.ProcessEvent logs the event as a self-transition and runs no
					// entry or leave handlers.
					_defaultTransitionHandler(evt, transitionResult);
				}
				else
				{
					// If a derived state has no transition routine for this event
					// don't generate a fault.  Instead, just track this state.
					ft.Log(FormatTransition(this.ToString(), evt.ToString(),
						"Default transition handler not found."));
				}
			}
			else
			{
  
				ft.Log(FormatPreTransition(this.ToString(), evt.ToString(),
					"Calling transition handler."));

				// An exception from the handler propagates to Fsm.ProcessEvent. There it is
				// logged, any waitable event is signalled with NotProcessedBecauseOfException, and
				// the exception is rethrown.
				trans.Handler(evt, transitionResult);

				if (transitionResult.IsSuccess)
				{
					ft.Log(FormatTransition(this.ToString(), evt.ToString(),
						"Transition success."));

					nextState = trans.NextState;
				}
				else
				{
					ft.Log(FormatTransition(this.ToString(), evt.ToString(),
						"Transition failure."));

					// Example: the handler calls SetFailureGoingToErrorState2 on a transition
					// registered with two error states, so nextState becomes ErrorState2. Had only
					// one error state been registered, ErrorState2 is null and nextState stays
					// null. Plain Failure matches no case and also yields null.
					switch (transitionResult.Value)
					{
						case FsmTransitionResult.ValueCode.FailureErrorState1:
							if (trans.ErrorState1 != null)
							{
								ft.Log(string.Format("Fsm:                            Transitioning to Error State1: {0,15}",
									trans.ErrorState1));
                    
								nextState = trans.ErrorState1;
							}
							break;

						case FsmTransitionResult.ValueCode.FailureErrorState2:
							if (trans.ErrorState2 != null)
							{
								ft.Log(string.Format("Fsm:                            Transitioning to Error State2: {0,15}",
									trans.ErrorState2));
                    
								nextState = trans.ErrorState2;
							}
							break;

						case FsmTransitionResult.ValueCode.FailureErrorState3:
							if (trans.ErrorState3 != null)
							{
								ft.Log(string.Format("Fsm:                            Transitioning to Error State3: {0,15}",
									trans.ErrorState3));
                    
								nextState = trans.ErrorState3;
							}
							break;
					}
				}
			}

			ft.FsmExit();

			// Null means no transition. Fsm.ProcessEvent also treats a returned state equal to
			// this one as no transition, so a self-loop never fires entry or leave handlers.
			return nextState;
		}

		public override string ToString()
		{
			return this._name;
		}

		#endregion

		#region Private Methods and Helper Classes

		//-----------------------------------------------------
		// Formatting the trace messages for a given event

		private string FormatPreTransition(string current, string evt)
		{
			return string.Format("Fsm:{0,15}:Pre Evt Trg curr: {1,15},        evt : {2,15}",
				_owner.ToString(), current, evt);
		}

		private string FormatPreTransition(string current, string evt, string msg)
		{
			return string.Format("Fsm:{0,15}:Pre Evt Trg curr: {1,15},        evt : {2,15},   {3}",
				_owner.ToString(), current, evt, msg);
		}

		private string FormatTransition(string current, string evt)
		{
			return string.Format("Fsm:{0,15}:Event trig  curr: {1,15},        evt : {2,15}",
				_owner.ToString(), current, evt);
		}

		private string FormatTransition(string current, string evt, string msg)
		{
			return string.Format("Fsm:{0,15}:Event trig  curr: {1,15},        evt : {2,15},   {3}",
				_owner.ToString(), current, evt, msg);
		}

		#region StateTransition Helper Class

		/// <summary>
		/// One table row: the handler plus the state for success and up to three failure states.
		/// Each constructor requires all of its own arguments to be non-null, so an error state is
		/// null only when a shorter overload was used.
		/// </summary>
		private class StateTransition
		{
			#region Fields

			private StateTransitionHandler		_handler;
			private FsmState 					_nextState;
			private FsmState 					_errorState1;
			private FsmState 					_errorState2;
			private FsmState 					_errorState3;

			#endregion

			#region Constructors

			public StateTransition(StateTransitionHandler handler, FsmState nextState)
			{
				if (handler == null)
				{
					throw new ArgumentNullException("handler");
				}

				if (nextState == null)
				{
					throw new ArgumentNullException("nextState");
				}

				_handler = handler;
				_nextState = nextState;
			}

			public StateTransition(StateTransitionHandler handler, FsmState nextState, FsmState errorState)
			{
				if (handler == null)
				{
					throw new ArgumentNullException("handler");
				}

				if (nextState == null)
				{
					throw new ArgumentNullException("nextState");
				}

				if (errorState == null)
				{
					throw new ArgumentNullException("errorState");
				}

				_handler = handler;
				_nextState = nextState;
				_errorState1 = errorState;
			}

			public StateTransition(StateTransitionHandler handler, FsmState nextState, FsmState errorState1, FsmState errorState2)
			{
				if (handler == null)
				{
					throw new ArgumentNullException("handler");
				}

				if (nextState == null)
				{
					throw new ArgumentNullException("nextState");
				}

				if (errorState1 == null)
				{
					throw new ArgumentNullException("errorState1");
				}

				if (errorState2 == null)
				{
					throw new ArgumentNullException("errorState2");
				}

				_handler = handler;
				_nextState = nextState;
				_errorState1 = errorState1;
				_errorState2 = errorState2;
			}

			public StateTransition(StateTransitionHandler handler, FsmState nextState, FsmState errorState1, FsmState errorState2, FsmState errorState3)
			{
				if (handler == null)
				{
					throw new ArgumentNullException("handler");
				}

				if (nextState == null)
				{
					throw new ArgumentNullException("nextState");
				}

				if (errorState1 == null)
				{
					throw new ArgumentNullException("errorState1");
				}

				if (errorState2 == null)
				{
					throw new ArgumentNullException("errorState2");
				}

				if (errorState3 == null)
				{
					throw new ArgumentNullException("errorState3");
				}

				_handler = handler;
				_nextState = nextState;
				_errorState1 =  errorState1;
				_errorState2 =  errorState2;
				_errorState3 =  errorState3;
			}

			#endregion

			#region Property and methods

			public StateTransitionHandler Handler
			{
				get
				{
					return _handler;
				}
			}

			public FsmState NextState
			{
				get
				{
					return _nextState;
				}
			}

			/// <summary>
			/// Returns the same field as ErrorState1.
			/// </summary>
			public FsmState ErrorState
			{
				get
				{
					return _errorState1;
				}
			}

			public FsmState ErrorState1
			{
				get
				{
					return _errorState1;
				}
			}

			public FsmState ErrorState2
			{
				get
				{
					return _errorState2;
				}
			}

			public FsmState ErrorState3
			{
				get
				{
					return _errorState3;
				}
			}

			#endregion
		}
	
		#endregion

		#endregion
	}

	#endregion
}

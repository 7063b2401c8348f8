using System;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
	/// <summary>
	/// Pairs an integer enum value with its enum type; only the index is used as a transition table
	/// key, so ids from different enum types with equal values collide.
	/// </summary>
	public class FsmEventId
	{
		#region Fields

		private int     _enumIndex;
		private Type    _enumType;

		#endregion

		#region Constructors

		public FsmEventId(int enumIndex, Type enumType)
		{
			if (enumType == null)
			{
				throw new ArgumentNullException("enumType");
			}

			_enumIndex = enumIndex;
			_enumType = enumType;
		}

		#endregion

		#region Properties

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

		#endregion	
	}

	public class FsmEvent
	{
		#region Fields

		private int         _enumIndex;
		private Type        _enumType;

		private string      _name;
		private bool        _bDiscarded;

		#endregion

		#region Constructors

		/// <summary>
		/// Construct a new Event based on given eventId
		/// </summary>
		/// <param name="eventId">eventId specifying event enum index, and enum type</param>
		/// <remarks>
		/// The constructor will use the given Event's enum-type and enum-index to retrieve event's name with Enum.GetName.
		/// </remarks>
		public FsmEvent(FsmEventId eventId)
		{
			if (eventId == null)
			{
				throw new ArgumentNullException("eventId");
			}

			_enumIndex = eventId.EnumIndex;
			_enumType = eventId.EnumType;
			// Enum.GetName returns null when the index is not a defined value of the type, leaving
			// Name and ToString null.
			_name = Enum.GetName(_enumType, _enumIndex);
			_bDiscarded = false;
		}

		/// <summary>
		/// Construct a new Event based on given enum-index and enum-type
		/// </summary>
		/// <param name="enumIndex">event enum index</param>
		/// <param name="enumType">event enum type</param>
		/// <remarks>
		/// The constructor will use the given Event's enum type and event to retrieve event's name with Enum.GetName.
		/// </remarks>
		public FsmEvent(int enumIndex, Type enumType)
		{
			if (enumType == null)
			{
				throw new ArgumentNullException("enumType");
			}

			_enumIndex = enumIndex;
			_enumType = enumType;

			_name = Enum.GetName(enumType, enumIndex);
			_bDiscarded = false;
		}

		#endregion

		#region Properties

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

		public override string ToString()
		{
		    return _name;
		}

		#endregion

		#region Discarding Events

		public bool IsDiscarded
		{
			get
			{
				return _bDiscarded;
			}
		}

		public virtual void Discard()
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			// Only a flag: the event stays queued and is skipped by the worker when it is reached.
			this._bDiscarded = true;

			ft.Exit();
		}

		#endregion
	}
}

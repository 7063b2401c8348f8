using System;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
	/// <summary>
	/// Request to lockout the workstation.
	/// </summary>
	public class MsgLockWorkstationReq : Message
	{
		#region Protected data
		protected int _synchronous;
		#endregion Protected data
		#region Object creation
		public MsgLockWorkstationReq()
			: base(MessageId.LOCKWORKSTATION_REQ)
		{
		}
		public MsgLockWorkstationReq(IOData ioData)
			: base(MessageId.LOCKWORKSTATION_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="synchronous">True for synchrounous</param>
		public MsgLockWorkstationReq(bool synchronous)
			: base(MessageId.LOCKWORKSTATION_REQ)
		{
			// The flag is stored as an int, 1 or 0, so it travels in the same integer form as the
			// other fields; on read, any nonzero value means true.
			_synchronous = synchronous ? 1 : 0;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// True for synchronous
		/// </summary>
		public bool Synchronous
		{
			// Any nonzero value counts as true, not only 1, so a peer that sends another nonzero
			// value is still read as synchronous.
			get { return (_synchronous != 0); }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgLockWorkstationReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			// Resetting Size to zero first means every Serialize call rewrites the buffer from the
			// start, so serializing twice gives the same bytes and no duplicated fields.
			_ioData.Size = 0;
			// Every message begins with this header of type, flags and linked id; Deserialize in
			// each class reads these three fields first and in the same order.
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append(_synchronous);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			// Each Extract reports how many bytes it read in extracted, and adding that to offset
			// moves the cursor to the start of the next field.
			int offset = 0;
			int extracted = 0;

			// The read order must match the Append order in Serialize exactly, since the fields
			// carry no tags or names.
			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			// The last field needs no offset update because nothing follows it.
			_ioData.Extract(offset, ref _synchronous, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Completion notification for the request to lockout the workstations.
	/// </summary>
	public class MsgLockWorkstationRsp : Message
	{
		#region Object creation
		public MsgLockWorkstationRsp()
			: base(MessageId.LOCKWORKSTATION_RSP)
		{
		}
		public MsgLockWorkstationRsp(IOData ioData)
			: base(MessageId.LOCKWORKSTATION_RSP, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgLockWorkstationRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to deliver System Session Change notification.
	/// </summary>
	public class MsgSessionChangeNotificationReq : Message
	{
		#region Protected data
		protected int _sessionChangeEvent;
		protected int _sessionId;
		#endregion Protected data
		#region Object creation
		public MsgSessionChangeNotificationReq()
			: base(MessageId.SESSIONCHANGENOTIFICATION_REQ)
		{
		}
		public MsgSessionChangeNotificationReq(IOData ioData)
			: base(MessageId.SESSIONCHANGENOTIFICATION_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sessionChangeEvent">WTS event code</param>
		/// <param name="sessionId">The session for which the session change notificaion is being delivered</param>
		public MsgSessionChangeNotificationReq(int sessionChangeEvent, int sessionId)
			: base(MessageId.SESSIONCHANGENOTIFICATION_REQ)
		{
			_sessionChangeEvent = sessionChangeEvent;
			_sessionId = sessionId;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// Session Change Notification code.
		/// </summary>
		public int SessionChangeEvent
		{
			get { return _sessionChangeEvent; }
		}
		/// <summary>
		/// Session Id for which the Session Notification is being delivered.
		/// </summary>
		public int SessionId
		{
			get { return _sessionId; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgSessionChangeNotificationReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append(_sessionChangeEvent);
			_ioData.Append(_sessionId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _sessionChangeEvent, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _sessionId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Completion notification for the request to deliver the session change notification.
	/// </summary>
	public class MsgSessionChangeNotificationRsp : Message
	{
		#region Object creation
		public MsgSessionChangeNotificationRsp()
			: base(MessageId.SESSIONCHANGENOTIFICATION_RSP)
		{
		}
		public MsgSessionChangeNotificationRsp(IOData ioData)
			: base(MessageId.SESSIONCHANGENOTIFICATION_RSP, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgSessionChangeNotificationRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}
	/// <summary>
	/// Request to retrieve the token handle of target process.
	/// </summary>
	public class MsgUserTokenHandleReq : Message
	{
		#region Protected data
		protected int _targetProcessId;
		#endregion Protected data
		#region Object creation
		public MsgUserTokenHandleReq()
			: base(MessageId.USERTOKENHANDLE_REQ)
		{
		}
		public MsgUserTokenHandleReq(IOData ioData)
			: base(MessageId.USERTOKENHANDLE_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="targetProcessId">The process whose token is being retrieved</param>
		public MsgUserTokenHandleReq(int targetProcessId)
			: base(MessageId.USERTOKENHANDLE_REQ)
		{
			_targetProcessId = targetProcessId;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// Target process id for which the token is being retrieved.
		/// </summary>
		public int TargetProcessId
		{
			get { return _targetProcessId; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgUserTokenHandleReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append(_targetProcessId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _targetProcessId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Response notification for the request to retrieve target process token.
	/// </summary>
	public class MsgUserTokenHandleRsp : Message
	{
		#region Object creation
		public MsgUserTokenHandleRsp()
			: base(MessageId.USERTOKENHANDLE_RSP)
		{
		}
		#endregion Object creation
		public MsgUserTokenHandleRsp(IOData ioData)
			: base(MessageId.USERTOKENHANDLE_RSP, ioData)
		{
		}
		#region Protected data
		protected long _handle;
		#endregion Protected data
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="handle">token handle</param>
		public MsgUserTokenHandleRsp(long handle)
			: base(MessageId.USERTOKENHANDLE_RSP)
		{
			_handle = handle;
		}
		#region Properties
		/// <summary>
		/// token handle of target process.
		/// </summary>
		public long Handle
		{
			get { return _handle; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgUserTokenHandleRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			// The handle is a long, so this field takes eight bytes where the other fields take
			// four, assuming Append writes each type at its natural size; Deserialize must read it
			// back with the long overload.
			_ioData.Append(_handle);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			// The field is read into a long to match the Append(long) in Serialize, so the width
			// on both sides stays the same.
			_ioData.Extract(offset, ref _handle, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to start/Stop Obrotro Print Service
	/// </summary>
	public class MsgNotifyPrinterServiceReq : Message
	{
		#region Protected data
		/// <summary>
		/// This message uses the same layout as MsgSessionChangeNotificationReq, event then session
		/// id; only the message id tells the two apart.
		/// </summary>
		protected int _sessionChangeEvent;
		protected int _sessionId;
		#endregion Protected data
		#region Object creation
		public MsgNotifyPrinterServiceReq()
			: base(MessageId.NOTIFYPRINTERSERVICE_REQ)
		{
		}
		public MsgNotifyPrinterServiceReq(IOData ioData)
			: base(MessageId.NOTIFYPRINTERSERVICE_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sessionChangeEvent">WTS event code</param>
		/// <param name="sessionId">The session for which the session change notificaion is being delivered</param>
		public MsgNotifyPrinterServiceReq(int sessionChangeEvent, int sessionId)
			: base(MessageId.NOTIFYPRINTERSERVICE_REQ)
		{
			_sessionChangeEvent = sessionChangeEvent;
			_sessionId = sessionId;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// Session Change Notification code.
		/// </summary>
		public int SessionChangeEvent
		{
			get { return _sessionChangeEvent; }
		}
		/// <summary>
		/// Session Id for which the Session Notification is being delivered.
		/// </summary>
		public int SessionId
		{
			get { return _sessionId; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgNotifyPrinterServiceReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append(_sessionChangeEvent);
			_ioData.Append(_sessionId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _sessionChangeEvent, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _sessionId, ref extracted);
		}
		#endregion Message ovreload
	}

	/// <summary>
	/// Response Notification to Start/Stop Obrotro Print Service
	/// </summary>
	public class MsgNotifyPrinterServiceRsp : Message
	{
		#region Object creation
		public MsgNotifyPrinterServiceRsp()
			: base(MessageId.NOTIFYPRINTERSERVICE_RSP)
		{
		}
		public MsgNotifyPrinterServiceRsp(IOData ioData)
			: base(MessageId.NOTIFYPRINTERSERVICE_RSP, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgNotifyPrinterServiceRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to notify Winlogon Notification.
	/// </summary>
	public class MsgWinlogonNotificationReq : Message
	{
		#region Protected data
		protected WinlogonNotificationType _notificationType;
		protected int _sessionId;
		protected string _userSid;
		#endregion Protected data
		#region Object creation
		public MsgWinlogonNotificationReq()
			: base(MessageId.WINLOGONNOTIFICATION_REQ)
		{
		}
		public MsgWinlogonNotificationReq(IOData ioData)
			: base(MessageId.WINLOGONNOTIFICATION_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="notificationType">Winlogon notification type</param>
		/// <param name="sessionId">The session for which the winlogon notification ia being delivered</param>
		/// <param name="userSid">The user sid for which the winlogon notification ia being delivered</param>
		public MsgWinlogonNotificationReq(WinlogonNotificationType notificationType, int sessionId, string userSid)
			: base(MessageId.WINLOGONNOTIFICATION_REQ)
		{
			_notificationType = notificationType;
			_sessionId = sessionId;
			// A null SID is rejected here because Serialize appends this string without checking
			// it; the check comes after the other fields are assigned, but the exception means no
			// message object is returned.
			if (userSid == null)
			{
				throw new ArgumentNullException("userSid");
			}
			_userSid = userSid;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// Winlogon Notification Type.
		/// </summary>
		public WinlogonNotificationType NotificationType
		{
			get { return _notificationType; }
		}
		/// <summary>
		/// Session Id for which the Session Notification is being delivered.
		/// </summary>
		public int SessionId
		{
			get { return _sessionId; }
		}
		/// <summary>
		/// User Sid for which the Winlogon Notification is being delivered.
		/// </summary>
		public string UserSid
		{
			get { return _userSid; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgWinlogonNotificationReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			// The enum is written as its underlying int value, and Deserialize reads an int and
			// casts it back to the enum.
			_ioData.Append((int)_notificationType);
			_ioData.Append(_sessionId);
			// The user SID is appended last, after the fixed-width fields; the constructor refuses
			// null, but a message built with the parameterless constructor leaves this field null.
			_ioData.Append(_userSid);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;
			int tempNotificationType = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref tempNotificationType, ref extracted);
			// Any integer is accepted by this cast; the value is not checked against the declared
			// members of WinlogonNotificationType.
			_notificationType = (WinlogonNotificationType)tempNotificationType;
			offset += extracted;
			_ioData.Extract(offset, ref _sessionId, ref extracted);
			offset += extracted;
			// The SID is read last, at the offset reached after the four integer fields before it.
			_ioData.Extract(offset, ref _userSid, ref extracted);
		}
		#endregion Message ovreload
	}

	/// <summary>
	/// Completion notification for the request to notify winlogon notification.
	/// </summary>
	public class MsgWinlogonNotificationRsp : Message
	{
		#region Object creation
		public MsgWinlogonNotificationRsp()
			: base(MessageId.WINLOGONNOTIFICATION_RSP)
		{
		}
		public MsgWinlogonNotificationRsp(IOData ioData)
			: base(MessageId.WINLOGONNOTIFICATION_RSP, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgWinlogonNotificationRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to takeover control of a session.
	/// </summary>
	public class MsgRpcaTakeoverControlReq : Message
	{
		#region Object creation
		public MsgRpcaTakeoverControlReq()
			: base(MessageId.TAKEOVERCONTROL_REQ)
		{
		}
		public MsgRpcaTakeoverControlReq(IOData ioData)
			: base(MessageId.TAKEOVERCONTROL_REQ, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgRpcaTakeoverControlReq(ioData);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="requestType">To query status or to initiate takover control of a session.</param>
		public MsgRpcaTakeoverControlReq(RpcaRequestType requestType)
			: base(MessageId.TAKEOVERCONTROL_REQ)
		{
			RequestType = requestType;
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			// The request type is sent as its underlying int, matching the int read in
			// Deserialize.
			_ioData.Append((int)RequestType);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;
			int temp = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref temp, ref extracted);
			// The request type is not checked against the declared members of RpcaRequestType; it
			// is set only through this method and the constructor.
			RequestType = (RpcaRequestType)temp;
		}
		#endregion Message overload
		#region Properties
		/// <summary>
		/// Session request type.
		/// </summary>
		public RpcaRequestType RequestType { get; private set; }
		#endregion Properties
	}

	/// <summary>
	/// Completion notification for the request to takeover control
	/// </summary>
	public class MsgRpcaTakeoverControlRsp : Message
	{
		#region Protected data
		protected int _sessionId;
		#endregion Protected data
		#region Object creation
		public MsgRpcaTakeoverControlRsp()
			: base(MessageId.TAKEOVERCONTROL_RSP)
		{
		}
		public MsgRpcaTakeoverControlRsp(IOData ioData)
			: base(MessageId.TAKEOVERCONTROL_RSP, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="responseCode">Command Exectution result.</param>
		/// <param name="sessionId">Session Identifier of the session under control.</param>
		public MsgRpcaTakeoverControlRsp(RpcaResponseType responseCode, int sessionId)
			: base(MessageId.TAKEOVERCONTROL_RSP)
		{
			ResponseCode = responseCode;
			_sessionId = sessionId;
		}
		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgRpcaTakeoverControlRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			// The session id is written before the response code, the reverse of the constructor's
			// parameter order; Deserialize must read the fields in this same order or the two
			// values swap.
			_ioData.Append(_sessionId);
			_ioData.Append((int)ResponseCode);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;
			int temp = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _sessionId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref temp, ref extracted);
			ResponseCode = (RpcaResponseType)temp;
		}
		#endregion Message overload
		#region Properties
		/// <summary>Command Exectution result.</summary>
		public RpcaResponseType ResponseCode { get; private set; }
		/// <summary>Session Identifier of the session under control.</summary>
		public int SessionId
		{
			get { return _sessionId; }
		}
		#endregion Properties		
	}

	/// <summary>
	/// Request to notify FUS dialog box notification.
	/// </summary>
	public class MsgFusChoiceDialogNotificationReq : Message
	{
		#region Protected data
		protected FusChoiceDialogNotificationType _notificationType;
		protected int _sessionId;
		#endregion Protected data
		#region Object creation
		public MsgFusChoiceDialogNotificationReq()
			: base(MessageId.FUSCHOICEDIALOGNOTIFICATION_REQ)
		{
		}
		public MsgFusChoiceDialogNotificationReq(IOData ioData)
			: base(MessageId.FUSCHOICEDIALOGNOTIFICATION_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="notificationType">notification type</param>
		/// <param name="sessionId">The session for which the FUS dialog box notification is being delivered</param>
		public MsgFusChoiceDialogNotificationReq(FusChoiceDialogNotificationType notificationType, int sessionId)
			: base(MessageId.FUSCHOICEDIALOGNOTIFICATION_REQ)
		{
			_notificationType = notificationType;
			_sessionId = sessionId;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// FUS Notification Type.
		/// </summary>
		public FusChoiceDialogNotificationType NotificationType
		{
			get { return _notificationType; }
		}
		/// <summary>
		/// Session Id for which the Session Notification is being delivered.
		/// </summary>
		public int SessionId
		{
			get { return _sessionId; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgFusChoiceDialogNotificationReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append((int)_notificationType);
			_ioData.Append(_sessionId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;
			int tempNotificationType = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref tempNotificationType, ref extracted);
			// The notification type is not checked; an unknown integer becomes an unnamed enum
			// value.
			_notificationType = (FusChoiceDialogNotificationType)tempNotificationType;
			offset += extracted;
			_ioData.Extract(offset, ref _sessionId, ref extracted);
		}
		#endregion Message ovreload
	}

	/// <summary>
	/// Completion notification for the request to notify FUS dialog box notification.
	/// </summary>
	public class MsgFusChoiceDialogNotificationRsp : Message
	{
		#region Object creation
		public MsgFusChoiceDialogNotificationRsp()
			: base(MessageId.FUSCHOICEDIALOGNOTIFICATION_RSP)
		{
		}
		public MsgFusChoiceDialogNotificationRsp(IOData ioData)
			: base(MessageId.FUSCHOICEDIALOGNOTIFICATION_RSP, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgFusChoiceDialogNotificationRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to start Shell service.
	/// </summary>
	public class MsgStartShell : Message
	{
		#region Object creation
		public MsgStartShell()
			: base(MessageId.START_SHELL)
		{
		}
		public MsgStartShell(IOData ioData)
			: base(MessageId.START_SHELL, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgStartShell(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to Stop Shell service.
	/// </summary>
	public class MsgStopShell : Message
	{
		#region Object creation
		public MsgStopShell()
			: base(MessageId.STOP_SHELL)
		{
		}
		public MsgStopShell(IOData ioData)
			: base(MessageId.STOP_SHELL, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgStopShell(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

    /// <summary>
    /// Request to launch the PICA User Agent.
    /// </summary>
    public class MsgStartPicaUserAgent : Message
    {
        #region Object creation
        public MsgStartPicaUserAgent()
            : base(MessageId.START_PICA_USER_AGENT)
        {
        }
        public MsgStartPicaUserAgent(IOData ioData)
            : base(MessageId.START_PICA_USER_AGENT, ioData)
        {
        }
        #endregion Object creation
        #region Message overload

        /// <summary>
        /// Clone.
        /// </summary>
        /// <param name="ioData">IOData payload</param>
        /// <returns>New handle</returns>
        public override Message Clone(IOData ioData)
        {
            return new MsgStartPicaUserAgent(ioData);
        }
        /// <summary>
        /// Serialize into byte array.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
        }
        /// <summary>
        /// Deserialize from byte array.
        /// </summary>
        public override void Deserialize()
        {
            int offset = 0;
            int extracted = 0;

            _ioData.Extract(offset, ref _messageType, ref extracted);
            offset += extracted;
            _ioData.Extract(offset, ref _flags, ref extracted);
            offset += extracted;
            _ioData.Extract(offset, ref _linkedId, ref extracted);
        }
        #endregion Message overload
    }

    /// <summary>
    /// Request to Display Modal Dialog
    /// </summary>
    public class MsgDisplayModalDialogReq : Message
    {
        #region Protected data
        protected ModalDialogType _dlgType;
        protected ModalDialogTopic _dlgTopic;
        protected ModalDialogFlags _dlgFlags;
        /// <summary>
        /// Minus one is the timeout a message gets when it is built with the parameterless or
        /// IOData constructor and the value is never set explicitly.
        /// </summary>
        protected int _dlgTimeout = -1;
        /// <summary>
        /// The strings start empty rather than null so Serialize can append them even when the
        /// caller never sets the optional text or caption.
        /// </summary>
        protected string _optionalText = "";
        protected string _optionalCaption = "";
        #endregion Protected data
        #region Object creation
        public MsgDisplayModalDialogReq()
            : base(MessageId.DISPLAYMODALDIALOG_REQ)
        {
        }
        public MsgDisplayModalDialogReq(IOData ioData)
            : base(MessageId.DISPLAYMODALDIALOG_REQ, ioData)
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dlgType">Dialog Type (Predefined or Inline)</param>
        /// <param name="dlgTopic">Dialog Topic (Security, System, Custom)</param>
        /// <param name="dlgFlags">Dialog Flags (Predefined buttons and other flags)</param>
        /// <param name="dlgTimeout">Dialog Display Timeout.</param>
        public MsgDisplayModalDialogReq (ModalDialogType dlgType, ModalDialogTopic dlgTopic, ModalDialogFlags dlgFlags, int dlgTimeout)
            : base(MessageId.DISPLAYMODALDIALOG_REQ)
        {
            _dlgType = dlgType;
            _dlgTopic = dlgTopic;
            _dlgFlags = dlgFlags;
            _dlgTimeout = dlgTimeout;
        }
        #endregion Object creation

        #region Properties
        /// <summary>
        /// Dialog Type (Predefined or Inline).
        /// </summary>
        public ModalDialogType DlgType
        {
            get { return _dlgType; }
        }
        /// <summary>
        /// Dialog Topic (Security, System, Custom).
        /// </summary>
        public ModalDialogTopic DlgTopic
        {
            get { return _dlgTopic; }
        }
        /// <summary>
        /// Dialog Flags (Predefined buttons and other flags).
        /// </summary>
        public ModalDialogFlags DlgFlags
        {
            get { return _dlgFlags; }
        }
        /// <summary>
        /// Optional Dialog Text Body
        /// </summary>
        public string OptionalText
        {
            get { return _optionalText; }
            set 
            { 
                // Null is refused so the optional text always holds a string that Serialize can
                // append.
                if (value == null) 
                { 
                    throw new ArgumentNullException("OptionalText");
                }
                _optionalText = value; 
            }
        }
        /// <summary>
        /// Optional Dialog Caption Header Text
        /// </summary>
        public string OptionalCaption
        {
            get { return _optionalCaption; }
            set 
            { 
                // Null is refused so the caption always holds a string that Serialize can append.
                if (value == null) 
                {
                    throw new ArgumentNullException("OptionalCaption");
                }
                _optionalCaption = value; 
            }
        }
        #endregion Properties

        #region Message ovreload
        /// <summary>
        /// Clone.
        /// </summary>
        /// <param name="ioData">IOData payload</param>
        /// <returns>New handle</returns>
        public override Message Clone(IOData ioData)
        {
            return new MsgDisplayModalDialogReq(ioData);
        }
        /// <summary>
        /// Serialize into byte array.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append((int)_dlgType);
            _ioData.Append((int)_dlgTopic);
            _ioData.Append((int)_dlgFlags);
            _ioData.Append(_dlgTimeout);
            // The text and caption go last so the fixed-size integer fields keep the same
            // positions whatever the string lengths.
            _ioData.Append(_optionalText);
            _ioData.Append(_optionalCaption);
        }
        /// <summary>
        /// Deserialize from byte array.
        /// </summary>
        public override void Deserialize()
        {
            int offset = 0;
            int extracted = 0;

            _ioData.Extract(offset, ref _messageType, ref extracted);
            offset += extracted;
            _ioData.Extract(offset, ref _flags, ref extracted);
            offset += extracted;
            _ioData.Extract(offset, ref _linkedId, ref extracted);
            offset += extracted;


            // iVal is reset before each read so the cast works on a fresh value rather than one
            // left over from the previous field.
            int iVal = 0;
            _ioData.Extract(offset, ref iVal, ref extracted);
            try
            {
                // A cast from int to an enum never throws in C#, so this catch is never reached;
                // any integer read from the buffer, in range or not, is stored as the dialog type
                // unchanged.
                _dlgType = (ModalDialogType)iVal;
            }
            catch (Exception)
            {
                _dlgType = ModalDialogType.Undefined;
            }
            offset += extracted;

            // The temporary is reset before each read, as above.
            iVal = 0;
            _ioData.Extract(offset, ref iVal, ref extracted);
            try
            {
                // The cast stores any integer unchecked, so a topic value outside the declared
                // members passes through as is and the Undefined fallback below is never used.
                _dlgTopic = (ModalDialogTopic)iVal;
            }
            catch (Exception)
            {
                _dlgTopic = ModalDialogTopic.Undefined;
            }
            offset += extracted;

            iVal = 0;
            _ioData.Extract(offset, ref iVal, ref extracted);
            try
            {
                // Flags are stored exactly as received; combined bits and values outside the enum
                // survive the cast, and the MB_OK fallback in the catch is never reached.
                _dlgFlags = (ModalDialogFlags)iVal;
            }
            catch (Exception)
            {
                _dlgFlags = ModalDialogFlags.MB_OK;
            }
            offset += extracted;

            _ioData.Extract(offset, ref _dlgTimeout, ref extracted);
            offset += extracted;
            // Strings are read in the same order they were appended, text and then caption;
            // swapping them would exchange the two values on the receiving side.
            _ioData.Extract(offset, ref _optionalText, ref extracted);
            offset += extracted;
            _ioData.Extract(offset, ref _optionalCaption, ref extracted);
        }
        #endregion Message overload
    }
    /// <summary>
    /// Reponse to Display Modal Dialog
    /// </summary>
    public class MsgDisplayModalDialogRsp : Message
    {
        #region Protected data
        protected ModalDialogResult _dlgResult;
        #endregion Protected data
        #region Object creation
        public MsgDisplayModalDialogRsp()
            : base(MessageId.DISPLAYMODALDIALOG_RSP)
        {
        }
        public MsgDisplayModalDialogRsp(IOData ioData)
            : base(MessageId.DISPLAYMODALDIALOG_RSP, ioData)
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dlgResult">Response from Modal Dialog</param>
        public MsgDisplayModalDialogRsp(ModalDialogResult dlgResult)
            : base(MessageId.DISPLAYMODALDIALOG_RSP)
        {
            _dlgResult = dlgResult;
        }
        #endregion Object creation
        #region Properties
        /// <summary>
        /// Response from Modal Dialog
        /// </summary>
        public ModalDialogResult DlgResult
        {
            get { return _dlgResult; }
        }
        #endregion Properties

        #region Message ovreload
        /// <summary>
        /// Clone.
        /// </summary>
        /// <param name="ioData">IOData payload</param>
        /// <returns>New handle</returns>
        public override Message Clone(IOData ioData)
        {
            return new MsgDisplayModalDialogRsp(ioData);
        }
        /// <summary>
        /// Serialize into byte array.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append((int)_dlgResult);
        }
        /// <summary>
        /// Deserialize from byte array.
        /// </summary>
        public override void Deserialize()
        {
            int offset = 0;
            int extracted = 0;

            _ioData.Extract(offset, ref _messageType, ref extracted);
            offset += extracted;
            _ioData.Extract(offset, ref _flags, ref extracted);
            offset += extracted;
            _ioData.Extract(offset, ref _linkedId, ref extracted);
            offset += extracted;

            int iVal = 0;
            _ioData.Extract(offset, ref iVal, ref extracted);
            try
            {
                // An out-of-range result code is kept as is, because the enum cast cannot throw;
                // UNDEFINED is never assigned here.
                _dlgResult = (ModalDialogResult)iVal;
            }
            catch (Exception)
            {
                _dlgResult = ModalDialogResult.UNDEFINED;
            }
        }
        #endregion Message ovreload
    }
	/// <summary>
	/// Request to notify session disconnected.
	/// </summary>
	public class MsgNotifySessionDisconnectReq : Message
	{
		#region Protected data
		protected SessionType _sessionType;
		protected int _sessionId;
		#endregion Protected data
		#region Object creation
		public MsgNotifySessionDisconnectReq()
			: base(MessageId.NOTIFYSESSIONDISCONNECT_REQ)
		{
		}
		public MsgNotifySessionDisconnectReq(IOData ioData)
			: base(MessageId.NOTIFYSESSIONDISCONNECT_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sessionType">Value from the SessionType enum</param>
		/// <param name="sessionId">Session Id. of the disconnected session</param>
		public MsgNotifySessionDisconnectReq(SessionType sessionType, int sessionId)
			: base(MessageId.NOTIFYSESSIONDISCONNECT_REQ)
		{
			_sessionType = sessionType;
			_sessionId = sessionId;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// Value from the SessionType enum.
		/// </summary>
		public SessionType SessionType
		{
			get { return _sessionType; }
		}
		/// <summary>
		/// Session Id. of the disconnected session.
		/// </summary>
		public int SessionId
		{
			get { return _sessionId; }
		}
		#endregion Properties

		#region Message ovreload
		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgNotifySessionDisconnectReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append((int)_sessionType);
			_ioData.Append(_sessionId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;

			int iVal = 0;
			_ioData.Extract(offset, ref iVal, ref extracted);
			try
			{
				// The session type is taken verbatim from the buffer; the catch cannot run, so
				// SessionTypeUndefined is never set by this method.
				_sessionType = (SessionType)iVal;
			}
			catch (Exception)
			{
				_sessionType = SessionType.SessionTypeUndefined;
			}
			offset += extracted;
			_ioData.Extract(offset, ref _sessionId, ref extracted);
		}
		#endregion Message ovreload
	}

	/// <summary>
	/// Completion notification for the request to notify session disconnected.
	/// </summary>
	public class MsgNotifySessionDisconnectRsp : Message
	{
		#region Object creation
		public MsgNotifySessionDisconnectRsp()
			: base(MessageId.NOTIFYSESSIONDISCONNECT_RSP)
		{
		}
		public MsgNotifySessionDisconnectRsp(IOData ioData)
			: base(MessageId.NOTIFYSESSIONDISCONNECT_RSP, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgNotifySessionDisconnectRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to InitiateSystemShutdown on All Platforms.
	/// </summary>
	public class MsgInitiateSystemShutdownReq : Message
	{
		#region Protected data
		protected string _textToDisplay;
		protected int _timeout;
		protected int _forceAppsClosed;
		protected int _rebootAfterShutdown;
		protected ShutdownReasonFlags _reason;
		#endregion Protected data
		#region Object creation
		public MsgInitiateSystemShutdownReq()
			: base(MessageId.INITIATESYSTEMSHUTDOWN_REQ)
		{
		}
		public MsgInitiateSystemShutdownReq(IOData ioData)
			: base(MessageId.INITIATESYSTEMSHUTDOWN_REQ, ioData)
		{
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="textToDisplay">Text to display if Called</param>
		/// <param name="timeout">Timeout to display message before shutting down</param>
		/// <param name="forceAppsClosed">Force close apps</param>
		/// <param name="rebootAfterShutdown">Reboot after shutdown</param>
		/// <param name="reason">Reason Code for Shutdown/Restart</param>
		public MsgInitiateSystemShutdownReq(string textToDisplay, int timeout, bool forceAppsClosed, bool rebootAfterShutdown, ShutdownReasonFlags reason)
			: base(MessageId.INITIATESYSTEMSHUTDOWN_REQ)
		{
			// Null display text is rejected because Serialize appends this string without checking
			// it.
			if (textToDisplay == null)
			{
				throw new ArgumentNullException("textToDisplay");
			}
			_textToDisplay = textToDisplay;
			_timeout = timeout;
			// Both flags travel as the integers 1 and 0; the getters treat any nonzero value as
			// true.
			_forceAppsClosed = forceAppsClosed ? 1 : 0;
			_rebootAfterShutdown = rebootAfterShutdown ? 1 : 0;
			_reason = reason;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// Text to display if Called.
		/// </summary>
		public string TextToDisplay
		{
			get { return _textToDisplay; }
		}
		/// <summary>
		/// Timeout to display message before shutting down
		/// </summary>
		public int Timeout
		{
			get { return _timeout; }
		}
		/// <summary>
		/// True for Force Apps Closed.
		/// </summary>
		public bool ForceAppsClosed
		{
			get { return (_forceAppsClosed != 0); }
		}
		/// <summary>
		/// True if Reboot is required after shutdown.
		/// </summary>
		public bool RebootAfterShutdown
		{
			get { return (_rebootAfterShutdown != 0); }
		}
		/// <summary>
		/// Reason Code for Shutdown/Restart.
		/// </summary>
		public ShutdownReasonFlags Reason
		{
			get { return _reason; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgInitiateSystemShutdownReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			// The display text comes first, before the numeric fields, and Deserialize reads it
			// first too; the string field's length decides where the timeout begins.
			_ioData.Append(_textToDisplay);
			_ioData.Append(_timeout);
			_ioData.Append(_forceAppsClosed);
			_ioData.Append(_rebootAfterShutdown);
			_ioData.Append((int)_reason);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;
			int tempReason;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			// The string has to be extracted before the timeout, because its own length moves the
			// offset for every field after it.
			_ioData.Extract(offset, ref _textToDisplay, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _timeout, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _forceAppsClosed, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _rebootAfterShutdown, ref extracted);
			offset += extracted;
			// tempReason is assigned here before use, because it was declared without an initial
			// value.
			tempReason = 0;
			_ioData.Extract(offset, ref tempReason, ref extracted);
			try
			{
				// Reason bits are kept exactly as sent, since the enum cast does not throw; the
				// SHTDN_REASON_MINOR_NONE fallback is never reached.
				_reason = (ShutdownReasonFlags)tempReason;
			}
			catch (Exception)
			{
				_reason = ShutdownReasonFlags.SHTDN_REASON_MINOR_NONE;
			}
		}
		#endregion Message overload
	}

	/// <summary>
	/// Completion of Shutdown initiate message. 
	/// </summary>
	public class MsgInitiateSystemShutdownRsp : Message
	{
		#region Protected data
		/// <summary>
		/// Result of the shutdown api
		/// </summary>
		protected int _result;
		#endregion Protected data
		#region Object creation
		/// <summary>
		/// Constructor.
		/// </summary>
		public MsgInitiateSystemShutdownRsp()
			: base(MessageId.INITIATESYSTEMSHUTDOWN_RSP)
		{
		}

		/// <summary>
		/// Deserialization Constructor.
		/// </summary>
		public MsgInitiateSystemShutdownRsp(IOData ioData)
			: base(MessageId.INITIATESYSTEMSHUTDOWN_RSP, ioData)
		{
		}

		/// <summary>
		/// Response constructor
		/// </summary>
		public MsgInitiateSystemShutdownRsp(int result)
			: base(MessageId.INITIATESYSTEMSHUTDOWN_RSP)
		{
			_result = result;
		}
		#endregion Object creation

		#region Properties
		/// <summary>
		/// Result
		/// </summary>
		public int Result
		{
			get { return _result; }
		}
		#endregion Properties

		#region Message overload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgInitiateSystemShutdownRsp(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append(_result);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
            _ioData.Extract(offset, ref _result, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Request to Logoff a session.
	/// </summary>
	public class MsgLogoffSessionReq : Message
	{
		#region Object creation

		/// <summary>
		/// Default constructor.
		/// </summary>
		public MsgLogoffSessionReq()
			: base(MessageId.LOGOFFSESSION_REQ)
		{
		}

		/// <summary>
		/// Constructor from a base message.
		/// </summary>
		public MsgLogoffSessionReq(IOData ioData)
			: base(MessageId.LOGOFFSESSION_REQ, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgLogoffSessionReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}

	/// <summary>
	/// Enable or Disable the Digitizer Input at the Pica Level in Order to Prevent 
	/// Digitizer Input from Being Sent to the VDA Core.
	/// </summary>
	public class MsgEnableDisableDigitizerInput : Message
	{
		#region Protected Members
		/// <summary>
		/// Flag to enable or disable the digitizer
		/// </summary>
		protected int _enable;
		#endregion Protected Members
		#region Object creation
		/// <summary>
		/// Constructor
		/// </summary>
		public MsgEnableDisableDigitizerInput()
			: base(MessageId.DIGITIZER_INPUT_NTF)
		{
		}
		/// <summary>
		/// Constructor
		/// </summary>
		public MsgEnableDisableDigitizerInput(IOData ioData)
			: base(MessageId.DIGITIZER_INPUT_NTF, ioData)
		{
		}
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="enable">Enable or Disable, True or False</param>
		public MsgEnableDisableDigitizerInput(bool enable)
			: base(MessageId.DIGITIZER_INPUT_NTF)
		{
			// Stored as 1 or 0 for the wire; any nonzero value received reads as enabled.
			_enable = enable ? 1 : 0;
		}
		#endregion Object creation
		#region Properties
		/// <summary>
		/// Enable or Disable
		/// </summary>
		public bool Enable
		{
			get { return _enable != 0; }
		}
		#endregion Properties
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgEnableDisableDigitizerInput(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
			_ioData.Append(_enable);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _enable, ref extracted);
		}
		#endregion Message overload
	}

	#region DismissScreenSaverMessages
	/// <summary>
	/// Request to Dismiss the screen saver application.
	/// </summary>
	public class MsgDismissScreenSaverReq : Message
	{
		#region Object creation

		/// <summary>
		/// Default constructor.
		/// </summary>
		public MsgDismissScreenSaverReq()
			: base(MessageId.DISMISSSCREENSAVER_REQ)
		{
		}

		/// <summary>
		/// Constructor from a base message.
		/// </summary>
		public MsgDismissScreenSaverReq(IOData ioData)
			: base(MessageId.DISMISSSCREENSAVER_REQ, ioData)
		{
		}
		#endregion Object creation
		#region Message ovreload

		/// <summary>
		/// Clone.
		/// </summary>
		/// <param name="ioData">IOData payload</param>
		/// <returns>New handle</returns>
		public override Message Clone(IOData ioData)
		{
			return new MsgDismissScreenSaverReq(ioData);
		}
		/// <summary>
		/// Serialize into byte array.
		/// </summary>
		public override void Serialize()
		{
			_ioData.Size = 0;
			_ioData.Append(_messageType);
			_ioData.Append(_flags);
			_ioData.Append(_linkedId);
		}
		/// <summary>
		/// Deserialize from byte array.
		/// </summary>
		public override void Deserialize()
		{
			int offset = 0;
			int extracted = 0;

			_ioData.Extract(offset, ref _messageType, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _flags, ref extracted);
			offset += extracted;
			_ioData.Extract(offset, ref _linkedId, ref extracted);
		}
		#endregion Message overload
	}
	#endregion DismissScreenSaverMessages
}

/*
 * Defines typed messages over an IOData byte buffer. Each message class writes a header of type,
 * flags and linked id in its Serialize, followed by its own fields, and its Deserialize reads them
 * back in the same order. To rebuild a message from a received buffer, the static
 * Message.Deserialize reads the first integer of the buffer and picks a concrete class. The user
 * types and the client-identity type come from a fixed switch. Every other type comes from a
 * process-wide registry of prototype instances, whose Clone builds a fresh object around the
 * buffer. The registry is a dictionary guarded by a ReaderWriterLock, so lookups can overlap while
 * registration changes take exclusive access.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using Obrotro.Utils.Diagnostics;


namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Base of the message classes: holds the header fields shared by every wire format and the
    /// IOData they are written to or read from; the base class itself writes and reads nothing, so
    /// only subclasses that override Serialize and Deserialize carry a payload.
    /// </summary>
    public class Message
    {
        /////////////////////////////////////////////////////////////////////////
        #region Message Types

        public const int MessageTypeAny = 0;

        /// <summary>
        /// User message types 100 to 119 map one to one onto MsgUser&lt;IntValue0&gt; through
        /// MsgUser&lt;IntValue19&gt; in Message.Deserialize; for example a buffer starting with 107
        /// becomes a MsgUser&lt;IntValue7&gt;.
        /// </summary>
        public const int MessageTypeUser0 = 100;
        public const int MessageTypeUser1 = 101;
        public const int MessageTypeUser2 = 102;
        public const int MessageTypeUser3 = 103;
        public const int MessageTypeUser4 = 104;
        public const int MessageTypeUser5 = 105;
        public const int MessageTypeUser6 = 106;
        public const int MessageTypeUser7 = 107;
        public const int MessageTypeUser8 = 108;
        public const int MessageTypeUser9 = 109;
        public const int MessageTypeUser10 = 110;
        public const int MessageTypeUser11 = 111;
        public const int MessageTypeUser12 = 112;
        public const int MessageTypeUser13 = 113;
        public const int MessageTypeUser14 = 114;
        public const int MessageTypeUser15 = 115;
        public const int MessageTypeUser16 = 116;
        public const int MessageTypeUser17 = 117;
        public const int MessageTypeUser18 = 118;
        public const int MessageTypeUser19 = 119;

        /// <summary>
        /// Types 200 to 202 have no case in the Message.Deserialize switch, so a buffer carrying
        /// them is rebuilt only if a prototype was registered for that value.
        /// </summary>
        public const int MessageTypeWin32Error = 200;
        public const int MessageTypeException = 201;
        public const int MessageTypeIOException = 202;

        /// <summary>
        /// Besides the user range, this is the only type that Message.Deserialize maps without the
        /// registry; it becomes a MsgClientIdentity.
        /// </summary>
        public const int MessageTypeClientIdentity = 1001;

        /// <summary>
        /// Base type for specific message types
        /// </summary>
        public const int MessageTypeSpecificBase = 4096;

        /// <summary>
        /// One shot message type that provides username/password for winlogon to start a worker process in user session
        /// </summary>
        public const int MessageTypeSSOnCredentials = MessageTypeSpecificBase + 0x400 + 0;

        /// <summary>
        /// One shot message type that provides scard credentials for winlogon to start a worker process in user session
        /// </summary>
        public const int MessageTypeSSOnSCardCredentials = MessageTypeSpecificBase + 0x400 + 1;

        /// <summary>
        /// One-shot message type containing Ticket1 and Ticket2 for a BRS session
        /// </summary>
        public const int MessageTypeBrokeredRemoteSessionTicket = MessageTypeSpecificBase + 0x400 + 2;

        /// <summary>
        /// One-shot message type containing Keyboard Layout data for the end user based on the logon session
        /// </summary>
        public const int MessageTypeLogonKeyboardLayout = MessageTypeSpecificBase + 0x400 + 3;

        /// <summary>
        /// One shot message type that provides a logon ticket for winlogon to start a worker process in user session
        /// </summary>
        public const int MessageTypeSSOnAADCredentials = MessageTypeSpecificBase + 0x400 + 4;

        /// <summary>
        /// Values in this group are MessageTypeSpecificBase + 0x400 + n, so
        /// MessageTypeSSOnCredentials is 4096 + 1024 + 0 = 5120 and this one is 4096 + 1024 + 5 =
        /// 5125.
        /// </summary>
        public const int MessageTypeAppProtectionData = MessageTypeSpecificBase + 0x400 + 5;
        public const int MessageTypeAppProtectionDisconnectSession = MessageTypeSpecificBase + 0x400 + 6;
        public const int MessageTypeSSOnRcgCredentials = MessageTypeSpecificBase + 0x400 + 7;

        /// <summary>
        /// This group starts at 4096 + 0x800 = 6144, so MessageTypeLockWorkstationReq is 6144 and
        /// its Rsp 6145; most Req constants here are followed by their Rsp at the next value.
        /// </summary>
        public const int MessageTypeLockWorkstationReq = MessageTypeSpecificBase + 0x800 + 0;
        public const int MessageTypeLockWorkstationRsp = MessageTypeSpecificBase + 0x800 + 1;
        public const int MessageTypeSessionChangeNotificationReq = MessageTypeSpecificBase + 0x800 + 2;
        public const int MessageTypeSessionChangeNotificationRsp = MessageTypeSpecificBase + 0x800 + 3;
        public const int MessageTypeUserTokenHandleReq = MessageTypeSpecificBase + 0x800 + 4;
        public const int MessageTypeUserTokenHandleRsp = MessageTypeSpecificBase + 0x800 + 5;
        public const int MessageTypeNotifyPrinterServiceReq = MessageTypeSpecificBase + 0x800 + 6;
        public const int MessageTypeNotifyPrinterServiceRsp = MessageTypeSpecificBase + 0x800 + 7;

        public const int MessageTypeDisplayModalDialogReq = MessageTypeSpecificBase + 0x800 + 8;
        public const int MessageTypeDisplayModalDialogRsp = MessageTypeSpecificBase + 0x800 + 9;
        public const int MessageTypeNotifySessionDisconnectReq = MessageTypeSpecificBase + 0x800 + 10;
        public const int MessageTypeNotifySessionDisconnectRsp = MessageTypeSpecificBase + 0x800 + 11;
        public const int MessageTypeStartPicaUserAgent = MessageTypeSpecificBase + 0x800 + 12;

        /// <summary>
        /// Offset 13 has no constant in this group; this pair starts at 6144 + 14 = 6158.
        /// </summary>
        public const int MessageTypeInitiateSystemShutdownReq = MessageTypeSpecificBase + 0x800 + 14;
        public const int MessageTypeInitiateSystemShutdownRsp = MessageTypeSpecificBase + 0x800 + 15;
        public const int MessageTypeLogoffSessionReq = MessageTypeSpecificBase + 0x800 + 16;
        public const int MessageTypeEnableDisableDigitizerInput = MessageTypeSpecificBase + 0x800 + 17;
        public const int MessageTypeWtsDisconnectSessionReq = MessageTypeSpecificBase + 0x800 + 18;
        public const int MessageTypeWtsDisconnectSessionRsp = MessageTypeSpecificBase + 0x800 + 19;
        public const int MessageTypeGetLastInputInfoReq = MessageTypeSpecificBase + 0x800 + 20;
        public const int MessageTypeGetLastInputInfoRsp = MessageTypeSpecificBase + 0x800 + 21;

        public const int MessageTypeDismissScreenSaverReq = MessageTypeSpecificBase + 0x800 + 22;
        
        public const int MessageTypeSSOnAADNonceReq = MessageTypeSpecificBase + 0x800 + 24;
        public const int MessageTypeSSOnAADNonceAsyncRsp = MessageTypeSpecificBase + 0x800 + 25;
        
        /// <summary>
        /// Later groups start at offsets from the base that are multiples of 0x400: 0x1000 gives
        /// 8192 here, 0x1400 gives 9216, 0x1800 gives 10240, 0x1C00 gives 11264, 0x2000 gives
        /// 12288, 0x2400 gives 13312 and 0x2800 gives 14336.
        /// </summary>
        public const int MessageTypeWinlogonNotificationReq = MessageTypeSpecificBase + 0x1000 + 0;
        public const int MessageTypeWinlogonNotificationRsp = MessageTypeSpecificBase + 0x1000 + 1;
        public const int MessageTypeRpcaTakeoverControlReq = MessageTypeSpecificBase + 0x1000 + 2;
        public const int MessageTypeRpcaTakeoverControlRsp = MessageTypeSpecificBase + 0x1000 + 3;

        public const int MessageTypeFusChoiceDialogNotificationReq = MessageTypeSpecificBase + 0x1400 + 0;
        public const int MessageTypeFusChoiceDialogNotificationRsp = MessageTypeSpecificBase + 0x1400 + 1;

        public const int MessageTypeStartShell = MessageTypeSpecificBase + 0x1800 + 0;
        public const int MessageTypeStopShell = MessageTypeSpecificBase + 0x1800 + 1;

        /// <summary>
        /// Config requests and responses alternate, so in this group an even offset is a request
        /// and the next odd offset its response; for example MessageTypeConfigGetBoolValueReq is
        /// 11264 + 4 = 11268 and its Rsp 11269.
        /// </summary>
        public const int MessageTypeConfigGetValueSizeReq = MessageTypeSpecificBase + 0x1C00 + 0;
        public const int MessageTypeConfigGetValueSizeRsp = MessageTypeSpecificBase + 0x1C00 + 1;
        public const int MessageTypeConfigGetValueTypeReq = MessageTypeSpecificBase + 0x1C00 + 2;
        public const int MessageTypeConfigGetValueTypeRsp = MessageTypeSpecificBase + 0x1C00 + 3;
        public const int MessageTypeConfigGetBoolValueReq = MessageTypeSpecificBase + 0x1C00 + 4;
        public const int MessageTypeConfigGetBoolValueRsp = MessageTypeSpecificBase + 0x1C00 + 5;
        public const int MessageTypeConfigGetNumberValueReq = MessageTypeSpecificBase + 0x1C00 + 6;
        public const int MessageTypeConfigGetNumberValueRsp = MessageTypeSpecificBase + 0x1C00 + 7;
        public const int MessageTypeConfigGetStringValueReq = MessageTypeSpecificBase + 0x1C00 + 8;
        public const int MessageTypeConfigGetStringValueRsp = MessageTypeSpecificBase + 0x1C00 + 9;
        public const int MessageTypeConfigGetMultiStringValueReq = MessageTypeSpecificBase + 0x1C00 + 10;
        public const int MessageTypeConfigGetMultiStringValueRsp = MessageTypeSpecificBase + 0x1C00 + 11;
        public const int MessageTypeConfigGetChildNamesReq = MessageTypeSpecificBase + 0x1C00 + 12;
        public const int MessageTypeConfigGetChildNamesRsp = MessageTypeSpecificBase + 0x1C00 + 13;
        public const int MessageTypeConfigGetBinaryValueReq = MessageTypeSpecificBase + 0x1C00 + 14;
        public const int MessageTypeConfigGetBinaryValueRsp = MessageTypeSpecificBase + 0x1C00 + 15;
        public const int MessageTypeConfigGetPolicyStateReq = MessageTypeSpecificBase + 0x1C00 + 16;
        public const int MessageTypeConfigGetPolicyStateRsp = MessageTypeSpecificBase + 0x1C00 + 17;
        public const int MessageTypeConfigGetDynamicNumber64ValueReq = MessageTypeSpecificBase + 0x1C00 + 18;
        public const int MessageTypeConfigGetDynamicNumber64ValueRsp = MessageTypeSpecificBase + 0x1C00 + 19;

        public const int MessageTypeAppLaunchInfoReq = MessageTypeSpecificBase + 0x2000 + 0;
        public const int MessageTypeAppLaunchInfoRsp = MessageTypeSpecificBase + 0x2000 + 1;
        public const int MessageTypeNotifyAppEvent = MessageTypeSpecificBase + 0x2000 + 2;
                
        public const int MessageTypeEnumRSAppsReq = MessageTypeSpecificBase + 0x2000 + 3;
        public const int MessageTypeEnumRSAppsRsp = MessageTypeSpecificBase + 0x2000 + 4;

        public const int MessageTypeEuemRecordInfo = MessageTypeSpecificBase + 0x2400 + 0;
        public const int MessageTypeEuemData = MessageTypeSpecificBase + 0x2400 + 1;
        
        public const int MessageTypeGetClientModuleDataReq = MessageTypeSpecificBase + 0x2800 + 0;
        public const int MessageTypeGetClientModuleDataRsp = MessageTypeSpecificBase + 0x2800 + 1;

        #endregion

        /// <summary>
        /// Special linked id values: 0 is the invalid id and the default of _linkedId, 1 is
        /// broadcast, and 2 and 3 are reserved, so LinkedIdCounterInit = 4 is the first value past
        /// all of them.
        /// </summary>
        public const int LinkedIdInvalid = 0;
        public const int LinkedIdBroadcast = 1;
        public const int LinkedIdReserved1 = 2;
        public const int LinkedIdReserved2 = 3;
        public const int LinkedIdCounterInit = 4;

        /////////////////////////////////////////////////////////////////////////
        public Message()
        {
            // Starts with a new IOData and MessageTypeAny; subclass default constructors and
            // registry prototypes go through here or the typed overload.
            _ioData = new IOData();
        }

        public Message(int messageType)
        {
            _messageType = messageType;
            _ioData = new IOData();
        }

        /// <summary>
        /// Takes the type from the first integer already in ioData rather than from an argument, so
        /// the buffer should hold a serialized header; with fewer than four bytes the type stays
        /// MessageTypeAny (0), and a null ioData makes the SerializedMessageType read throw
        /// NullReferenceException.
        /// </summary>
        public Message(IOData ioData)
        {
            _ioData = ioData;
            _messageType = SerializedMessageType;
        }

        /// <summary>
        /// Used by subclass constructors that know their own type and wrap a received buffer; the
        /// buffer is kept by reference and is not read until Deserialize runs.
        /// </summary>
        public Message(int messageType, IOData ioData)
        {
            _messageType = messageType;
            _ioData = ioData;
        }

        /// <summary>
        /// Prototype factory for the registry: Message.Deserialize calls Clone on a registered
        /// instance to get a new object of that class around the received buffer; this base version
        /// uses the IOData constructor, so the type comes from the buffer.
        /// </summary>
        public virtual Message Clone(IOData ioData) { return new Message(ioData); }

        /// <summary>
        /// The setter is protected, so only subclasses can change the type after construction;
        /// their Deserialize methods overwrite the backing field from the buffer.
        /// </summary>
        public int MessageType {get {return _messageType;} protected set {_messageType = value;}}
        public int Flags {get {return _flags;} set {_flags = value;}}
        public int LinkedId {get {return _linkedId;} set {_linkedId = value;}}
        /// <summary>
        /// The buffer is shared, not copied: Message.Deserialize hands the same IOData instance to
        /// the object it returns.
        /// </summary>
        public IOData IOData {get {return _ioData;} set {_ioData = value;}}

        /// <summary>
        /// Reads the type that every subclass Serialize here writes first, without parsing the
        /// rest; a buffer starting with the integer 5120 yields MessageTypeSSOnCredentials, while a
        /// buffer of 0 to 3 bytes yields 0, which Message.Deserialize treats as unknown.
        /// </summary>
        public int SerializedMessageType
        {
            get
            {
                int result = 0;
                // Extract needs the size out-parameter, but nothing uses it here because only the
                // first field is read.
                if(_ioData.Size >= 4){ int size = 0; _ioData.Extract(0, ref result, ref size);  }
                return result;
            }
        }

        /// <summary>
        /// A plain Message has no payload format, so this leaves _ioData untouched; subclasses set
        /// Size to 0 and append the header before their own fields.
        /// </summary>
        public virtual void Serialize()
        {
        }

        /// <summary>
        /// Empty for the same reason; a subclass override must read its fields in exactly the order
        /// its Serialize wrote them.
        /// </summary>
        public virtual void Deserialize()
        {
        }

        /// <summary>
        /// Turns a raw received message into an instance of the class that matches the type stored
        /// in its buffer, then lets that instance parse the buffer. If the leading type is 0 or
        /// unknown, the method logs an error and returns a plain Message. That message keeps the
        /// caller's MessageType and the same IOData and has no payload parsed, so callers must
        /// check the returned type.
        /// </summary>
        public static Message Deserialize(Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The type comes from the buffer, not from message.MessageType, which stays
            // MessageTypeAny for a message built with the default constructor.
            int rmt = message.SerializedMessageType;
            if(rmt == MessageTypeAny)
            {
                ft.Log(FunctionTraceLevel.Error, "Cannot deserialize message of unknown type: {0}", rmt);
                ft.Exit();
                return new Message(message.MessageType, message.IOData);
            }

            Message result = null;
            // User and client-identity types are built directly; every other value, including the
            // specific types declared above whose classes appear further down, goes through the
            // registry.
            switch(rmt)
            {
                case MessageTypeUser0:  result = new MsgUser<IntValue0>(message.IOData); break;
                case MessageTypeUser1:  result = new MsgUser<IntValue1>(message.IOData); break;
                case MessageTypeUser2:  result = new MsgUser<IntValue2>(message.IOData); break;
                case MessageTypeUser3:  result = new MsgUser<IntValue3>(message.IOData); break;                
                case MessageTypeUser4:  result = new MsgUser<IntValue4>(message.IOData); break;
                case MessageTypeUser5:  result = new MsgUser<IntValue5>(message.IOData); break;
                case MessageTypeUser6:  result = new MsgUser<IntValue6>(message.IOData); break;
                case MessageTypeUser7:  result = new MsgUser<IntValue7>(message.IOData); break;
                case MessageTypeUser8:  result = new MsgUser<IntValue8>(message.IOData); break;
                case MessageTypeUser9:  result = new MsgUser<IntValue9>(message.IOData); break;
                case MessageTypeUser10: result = new MsgUser<IntValue10>(message.IOData); break;
                case MessageTypeUser11: result = new MsgUser<IntValue11>(message.IOData); break;
                case MessageTypeUser12: result = new MsgUser<IntValue12>(message.IOData); break;
                case MessageTypeUser13: result = new MsgUser<IntValue13>(message.IOData); break;
                case MessageTypeUser14: result = new MsgUser<IntValue14>(message.IOData); break;
                case MessageTypeUser15: result = new MsgUser<IntValue15>(message.IOData); break;
                case MessageTypeUser16: result = new MsgUser<IntValue16>(message.IOData); break;
                case MessageTypeUser17: result = new MsgUser<IntValue17>(message.IOData); break;
                case MessageTypeUser18: result = new MsgUser<IntValue18>(message.IOData); break;
                case MessageTypeUser19: result = new MsgUser<IntValue19>(message.IOData); break;
                case MessageTypeClientIdentity: result = new MsgClientIdentity(message.IOData); break;
                default:
                {
                    // RetrieveMessageType returns the shared prototype or null; the prototype
                    // itself is not returned, Clone builds a new object around the received
                    // buffer.
                    Message msgType = RetrieveMessageType(rmt);
                    if(msgType != null)
                    {
                        result = msgType.Clone(message.IOData);
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, "Cannot deserialize message of unknown type: {0}", rmt);
                        ft.Exit();
                        // Same fallback as for a leading 0: the unparsed message is returned
                        // instead of null.
                        return new Message(message.MessageType, message.IOData);
                    }
                }
                break;
            }

            // Runs the chosen class's Deserialize, which overwrites type, flags and linked id from
            // the buffer before reading its own fields.
            result.Deserialize();

            ft.Exit();
            return result;
        }

        /// <summary>
        /// Register a Message class implementation for messageType.
        /// This method is used to support the deserialization of message types defined outside this assembly.
        /// </summary>
        public static void RegisterMessageType(int messageType, Message message)
        {
            // A timeout of -1 waits without limit for exclusive access. Dictionary.Add throws
            // ArgumentException when messageType is already registered, so a second registration
            // fails until UnregisterMessageType removes the first; the finally releases the lock
            // either way.
            _registeredType2MessagesRWLock.AcquireWriterLock(-1);
            try { _registeredType2Messages.Add(messageType, message); }
            finally{ _registeredType2MessagesRWLock.ReleaseWriterLock(); }
        }

        /// <summary>
        /// Unregister a Message class implementation for messageType.
        /// </summary>
        public static void UnregisterMessageType(int messageType)
        {
            _registeredType2MessagesRWLock.AcquireWriterLock(-1);
            // Dictionary.Remove returns false for an absent key, so unregistering an unknown type
            // does nothing.
            try { _registeredType2Messages.Remove(messageType); }
            finally{ _registeredType2MessagesRWLock.ReleaseWriterLock(); }            
        }

        /// <summary>
        /// Register a Message class implementation for range [beginMessageType, endMessageType].
        /// This assumes that message class implementations concerning a range
        /// expect all serialized information to be mapped into one instance of such Message class.
        /// </summary>
        public static void RegisterMessageTypeRange(int beginMessageType, int endMessageType, Message message)
        {
            _registeredType2MessagesRWLock.AcquireWriterLock(-1);
            // Each type in the inclusive range maps to the same prototype instance, so its Clone
            // decides the class for all of them while each clone's Deserialize reads the actual
            // type from the buffer. For example begin 5000 and end 5002 add three keys. If a key
            // in the range already exists, Add throws there and the keys added before it stay
            // registered. If begin is greater than end, nothing is added.
            try { for(int mt = beginMessageType; mt <= endMessageType; ++mt) _registeredType2Messages.Add(mt, message); }
            finally{ _registeredType2MessagesRWLock.ReleaseWriterLock(); }            
        }

        /// <summary>
        /// Unregister a Message class implementation for range [beginMessageType, endMessageType].
        /// </summary>
        public static void UnregisterMessageTypeRange(int beginMessageType, int endMessageType)
        {
            _registeredType2MessagesRWLock.AcquireWriterLock(-1);
            // Removes every value in the inclusive range whether or not it came from a range
            // registration, so it also drops single registrations that fall inside the range.
            try { for(int mt = beginMessageType; mt <= endMessageType; ++mt) _registeredType2Messages.Remove(mt); }
            finally{ _registeredType2MessagesRWLock.ReleaseWriterLock(); }            
        }

        /// <summary>
        /// Retrieve the message type instance for messageType.
        /// Return value: restriced pointer to the message type instance or NULL if the message type is unknown.
        /// </summary>
        public static Message RetrieveMessageType(int messageType)
        {
            // The reader lock lets lookups run alongside each other but waits while a registration
            // change holds the writer lock.
            _registeredType2MessagesRWLock.AcquireReaderLock(-1);
            Message result = null;
            // The indexer throws KeyNotFoundException for an unknown type, which becomes a null
            // result; a found entry is the registered prototype itself, not a copy.
            try { result = _registeredType2Messages[messageType]; }
            catch(KeyNotFoundException) { result = null; }
            finally { _registeredType2MessagesRWLock.ReleaseReaderLock(); }
            return result;
        }

        /// <summary>
        /// Check if the message type exists.
        /// Return value: TRUE if the message type is registered at Message.
        /// </summary>
        public static bool ContainsMessageType(int messageType)
        {
            _registeredType2MessagesRWLock.AcquireReaderLock(-1);
            // The finally still runs after the return value is computed, so the reader lock is
            // released; the answer is only a snapshot, because another thread may register or
            // unregister before a following RetrieveMessageType.
            try { return _registeredType2Messages.ContainsKey(messageType); }
            finally { _registeredType2MessagesRWLock.ReleaseReaderLock(); }
        }

        /////////////////////////////////////////////////////////////////////////
        protected int _messageType = MessageTypeAny;
        /// <summary>
        /// Flags travel as the second header integer; nothing in these classes interprets them.
        /// </summary>
        protected int _flags;
        protected int _linkedId = LinkedIdInvalid;
        protected IOData _ioData;

        /// <summary>
        /// Process-wide map from type to prototype, shared by all threads; each access in this
        /// class takes _registeredType2MessagesRWLock first.
        /// </summary>
        private static Dictionary<int, Message> _registeredType2Messages = new Dictionary<int, Message>();
        /// <summary>
        /// A ReaderWriterLock rather than a plain lock, so several lookups can hold it at once
        /// while writers get exclusive access.
        /// </summary>
        private static ReaderWriterLock _registeredType2MessagesRWLock = new ReaderWriterLock();
    }

    /// <summary>
    /// This class allows to send arbitrary arrays of bytes.
    /// </summary>
    public class MsgData : Message
    {
        /// <summary>
        /// Each constructor sets _data to a non-null array, and the Data setter rejects null.
        /// </summary>
        public MsgData(){ _data = new byte[] {}; }
        public MsgData(int type): base(type){ _data = new byte[] {}; }
        public MsgData(IOData ioData): base(ioData){ _data = new byte[] {}; }
        public MsgData(int type, IOData ioData): base(type, ioData){ _data = new byte[] {}; }
        /// <summary>
        /// Allocates a zero-filled buffer of dataSize bytes for the caller to fill through Data; a
        /// negative dataSize makes the array allocation throw OverflowException.
        /// </summary>
        public MsgData(int type, int dataSize): base(type){ _data = new byte[dataSize]; }
        /// <summary>
        /// The array is kept by reference, so later changes by the caller show up in the next
        /// Serialize.
        /// </summary>
        public MsgData(int type, byte[] data): base(type){ if(data == null){ throw new System.ArgumentNullException("data"); } _data = data; }

        public byte[] Data { get { return _data; } set { if(value == null){ throw new System.ArgumentNullException("value"); } _data = value; } }
        
        /// <summary>
        /// The new instance gets the prototype's type, and Deserialize then replaces it with the
        /// type read from the buffer; this is what lets one MsgData prototype serve a whole
        /// registered range.
        /// </summary>
        public override Message Clone(IOData ioData) { return new MsgData(_messageType, ioData); }

        /// <summary>
        /// Wire layout: message type, flags, linked id, then the byte array. Setting Size to 0
        /// first discards earlier contents, so calling Serialize twice does not append a second
        /// copy.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_data);
        }

        public override void Deserialize()
        {
            // st is the running read offset and s receives the size Extract reports for the field
            // just read; adding s after each field moves st to the next one, so the order must
            // match Serialize field for field.
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            // The array is the last field, so the offset is not advanced after it.
            _ioData.Extract(st, ref _data, ref s);
        }

        protected byte[] _data;
    }

    /// <summary>
    /// Classes implementing the message argument values that are known at compile time.
    /// </summary>
    public struct IntValue0 : IIntValue { public int Value { get { return 0;  } } }
    /// <summary>
    /// Each struct's Value returns the fixed number in its name; as a type argument to MsgUser the
    /// number is carried by the type itself, so MsgUser&lt;IntValue3&gt; and
    /// MsgUser&lt;IntValue4&gt; are distinct classes.
    /// </summary>
    public struct IntValue1 : IIntValue { public int Value { get { return 1;  } } }
    public struct IntValue2 : IIntValue { public int Value { get { return 2;  } } }
    public struct IntValue3 : IIntValue { public int Value { get { return 3;  } } }
    public struct IntValue4 : IIntValue { public int Value { get { return 4;  } } }
    public struct IntValue5 : IIntValue { public int Value { get { return 5;  } } }
    public struct IntValue6 : IIntValue { public int Value { get { return 6;  } } }
    public struct IntValue7 : IIntValue { public int Value { get { return 7;  } } }
    public struct IntValue8 : IIntValue { public int Value { get { return 8;  } } }
    public struct IntValue9 : IIntValue { public int Value { get { return 9;  } } }
    public struct IntValue10 : IIntValue { public int Value { get { return 10; } } }
    public struct IntValue11 : IIntValue { public int Value { get { return 11; } } }
    public struct IntValue12 : IIntValue { public int Value { get { return 12; } } }
    public struct IntValue13 : IIntValue { public int Value { get { return 13; } } }
    public struct IntValue14 : IIntValue { public int Value { get { return 14; } } }
    public struct IntValue15 : IIntValue { public int Value { get { return 15; } } }
    public struct IntValue16 : IIntValue { public int Value { get { return 16; } } }
    public struct IntValue17 : IIntValue { public int Value { get { return 17; } } }
    public struct IntValue18 : IIntValue { public int Value { get { return 18; } } }
    public struct IntValue19 : IIntValue { public int Value { get { return 19; } } }

    /// <summary>
    /// A template for generating a class whose user message type is defined at compile time.
    /// </summary>
    public partial class MsgUser<T> : MsgData where T : IIntValue
    {
        /// <summary>
        /// Returns the same closed generic type, so a registered MsgUser&lt;IntValueN&gt; prototype
        /// produces MsgUser&lt;IntValueN&gt; instances; for types 100 to 119, Message.Deserialize
        /// constructs them through its switch instead.
        /// </summary>
        public override Message Clone(IOData ioData) { return new MsgUser<T>(ioData); }
    }

    /// <summary>
    /// Header plus a session id and a name; Message.Deserialize builds it directly for
    /// MessageTypeClientIdentity without a registry entry.
    /// </summary>
    public class MsgClientIdentity : Message
    {
        /// <summary>
        /// Session id stays 0 and name stays empty until Deserialize fills them.
        /// </summary>
        public MsgClientIdentity() : base(MessageTypeClientIdentity) {}
        public MsgClientIdentity(IOData ioData) : base(MessageTypeClientIdentity, ioData) {}
        /// <summary>
        /// name must not be null because Serialize appends it as a string; the empty-string default
        /// covers the other constructors.
        /// </summary>
        public MsgClientIdentity(int sessionId, string name) : base(MessageTypeClientIdentity)
        {
            _sessionId = sessionId;
            if(name == null){ throw new System.ArgumentNullException("name"); }
            _name = name;
        }

        /// <summary>
        /// Read-only: the values come only from the constructor or from Deserialize.
        /// </summary>
        public int SessionId { get { return _sessionId; } }
        public string Name { get { return _name; } }
        
        public override Message Clone(IOData ioData) { return new MsgClientIdentity(ioData); }

        /// <summary>
        /// Layout: type, flags, linked id, session id, name.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_sessionId);
            _ioData.Append(_name);
        }

        /// <summary>
        /// Reads in the Serialize order; st advances by each reported size s, and the name, read
        /// last, needs no advance.
        /// </summary>
        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _sessionId, ref s); st += s;
            _ioData.Extract(st, ref _name, ref s);
        }

        protected int _sessionId;
        protected string _name = "";
    }

    /// <summary>
    /// One shot message that provides username/password for winlogon
    /// </summary>
    public class MsgSSOnCredentials : Message
    {
        /// <summary>
        /// This type has no case in the Message.Deserialize switch, so a prototype, such as one
        /// made by this constructor, must be registered for MessageTypeSSOnCredentials before a
        /// received buffer can be rebuilt.
        /// </summary>
        public MsgSSOnCredentials() : base(MessageTypeSSOnCredentials) {}
        public MsgSSOnCredentials(IOData ioData) : base(MessageTypeSSOnCredentials, ioData) {}
        /// <summary>
        /// Each argument is checked for null before it is stored, so Serialize gets non-null values
        /// from this constructor; the password array is kept by reference, not copied.
        /// </summary>
        public MsgSSOnCredentials(string username, string domainName, string credentialsType, byte[] encryptedPassword) :
            base(MessageTypeSSOnCredentials)
        {
            if(username == null){ throw new System.ArgumentNullException("username"); }
            _username = username;
            if(domainName == null){ throw new System.ArgumentNullException("domainName"); }
            _domainName = domainName;
            if(credentialsType == null){ throw new System.ArgumentNullException("credentialsType"); }
            _credentialsType = credentialsType;
            if(encryptedPassword == null){ throw new System.ArgumentNullException("encryptedPassword"); }
            _encryptedPassword = encryptedPassword;
        }

        public string Username { get { return _username; } }
        public string DomainName { get { return _domainName; } }
        public string CredentialsType { get { return _credentialsType; } }
        public byte[] EncryptedPassword { get { return _encryptedPassword; } }
        
        public override Message Clone(IOData ioData) { return new MsgSSOnCredentials(ioData); }

        /// <summary>
        /// Layout: header, then username, domain name, credentials type and the encrypted password
        /// bytes.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_username);
            _ioData.Append(_domainName);
            _ioData.Append(_credentialsType);
            _ioData.Append(_encryptedPassword);
        }

        /// <summary>
        /// Extracts in the same order; a buffer written with a different field order would shift
        /// every later field.
        /// </summary>
        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _username, ref s); st += s;
            _ioData.Extract(st, ref _domainName, ref s); st += s;
            _ioData.Extract(st, ref _credentialsType, ref s); st += s;
            _ioData.Extract(st, ref _encryptedPassword, ref s);
        }

        protected string _username = "";
        protected string _domainName = "";
        protected string _credentialsType = "";
        protected byte[] _encryptedPassword = new byte[] {}; // Encapsulates a DPApi$BLOB
    }

    /// <summary>
    /// One shot message that provides smart card credentials for winlogon
    /// </summary>
    public class MsgSSOnSCardCredentials : Message
    {
        /// <summary>
        /// Like the other specific types, this one needs a registered prototype for
        /// Message.Deserialize to rebuild it.
        /// </summary>
        public MsgSSOnSCardCredentials() : base(MessageTypeSSOnSCardCredentials) {}
        public MsgSSOnSCardCredentials(IOData ioData) : base(MessageTypeSSOnSCardCredentials, ioData) {}
        /// <summary>
        /// Sets only the PIN; key spec stays 0 and the names stay empty strings, and Serialize
        /// still writes all of them.
        /// </summary>
        public MsgSSOnSCardCredentials(byte[] encryptedPin) :
            base(MessageTypeSSOnSCardCredentials)
        {
            if(encryptedPin == null){ throw new System.ArgumentNullException("encryptedPin"); }
            _encryptedPin = encryptedPin;
        }

        /// <summary>
        /// Every reference argument is checked for null; keySpec is stored without a range check.
        /// </summary>
        public MsgSSOnSCardCredentials(byte[] encryptedPin, int keySpec, string cardName, string readerName, string containerName, string cspName) :
            base(MessageTypeSSOnSCardCredentials)
        {
            if(encryptedPin == null){ throw new System.ArgumentNullException("encryptedPin"); }
            _encryptedPin = encryptedPin;

            _keySpec = keySpec;
            if(cardName == null){ throw new System.ArgumentNullException("cardName"); }
            _cardName = cardName;
            if(readerName == null){ throw new System.ArgumentNullException("readerName"); }
            _readerName = readerName;
            if(containerName == null){ throw new System.ArgumentNullException("containerName"); }
            _containerName = containerName;
            if(cspName == null){ throw new System.ArgumentNullException("cspName"); }
            _cspName = cspName;
        }

        public byte[] EncryptedPin { get { return _encryptedPin; } }
        public int KeySpec { get { return _keySpec; } }
        public string CardName { get { return _cardName; } }
        public string ReaderName { get { return _readerName; } }
        public string ContainerName { get { return _containerName; } }
        public string CspName { get { return _cspName; } }
        
        public override Message Clone(IOData ioData) { return new MsgSSOnSCardCredentials(ioData); }

        /// <summary>
        /// Layout: header, encrypted PIN, key spec, then card, reader, container and CSP names; the
        /// PIN comes before the key spec even though the fields are declared the other way round.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_encryptedPin);
            _ioData.Append(_keySpec);
            _ioData.Append(_cardName);
            _ioData.Append(_readerName);
            _ioData.Append(_containerName);
            _ioData.Append(_cspName);
        }

        /// <summary>
        /// Must mirror the Serialize order exactly, including the PIN before the key spec.
        /// </summary>
        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _encryptedPin, ref s); st += s;
            _ioData.Extract(st, ref _keySpec, ref s); st += s;
            _ioData.Extract(st, ref _cardName, ref s); st += s;
            _ioData.Extract(st, ref _readerName, ref s); st += s;
            _ioData.Extract(st, ref _containerName, ref s); st += s;
            _ioData.Extract(st, ref _cspName, ref s);
        }

        protected int _keySpec;
        protected byte[] _encryptedPin = new byte[] {};
        protected string _cardName = "";
        protected string _readerName = "";
        protected string _containerName = "";
        protected string _cspName = "";
    }

    /// <summary>
    /// One shot message that provides logon ticket for winlogon
    /// </summary>
    public class MsgSSOnAADCredentials : Message
    {
        /// <summary>
        /// The correlation id stays Guid.Empty until Deserialize reads one.
        /// </summary>
        public MsgSSOnAADCredentials() : base(MessageTypeSSOnAADCredentials) {}
        public MsgSSOnAADCredentials(IOData ioData) : base(MessageTypeSSOnAADCredentials, ioData) {}
        /// <summary>
        /// logonTicket must not be null; correlationId is a value type and needs no check.
        /// </summary>
        public MsgSSOnAADCredentials(byte[] logonTicket, Guid correlationId) :
            base(MessageTypeSSOnAADCredentials)
        {
            if (logonTicket == null) { throw new System.ArgumentNullException("logonTicket"); }
            _logonTicket = logonTicket;
            _correlationId = correlationId;
        }

        public byte[] LogonTicket { get { return _logonTicket; } }
        public Guid CorrelationId { get { return _correlationId; } }

        public override Message Clone(IOData ioData) { return new MsgSSOnAADCredentials(ioData); }

        /// <summary>
        /// Layout: header, ticket bytes, then the correlation id as its 16-byte ToByteArray form,
        /// appended as a byte array.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_logonTicket);
            _ioData.Append(_correlationId.ToByteArray());
        }

        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _logonTicket, ref s); st += s;
            // The array is passed by ref, so Extract may replace it; new Guid(byte[]) throws
            // ArgumentException unless the array it ends up with has exactly 16 bytes.
            byte[] bytes = new byte[16];
            _ioData.Extract(st, ref bytes, ref s);
            // ToByteArray and the byte[] constructor use the same byte order, so the id
            // round-trips unchanged.
            _correlationId = new Guid(bytes);
        }

        protected byte[] _logonTicket = new byte[] { };
        protected Guid _correlationId;

    }

    /// <summary>
    /// Header plus a string payload and a session id; unlike MsgClientIdentity the string is
    /// written before the session id, so the two layouts are not interchangeable.
    /// </summary>
    public class MsgAppProtectionData : Message
    {
        public MsgAppProtectionData() : base(MessageTypeAppProtectionData) {}
        public MsgAppProtectionData(IOData ioData) : base(MessageTypeAppProtectionData, ioData) {}

        /// <summary>
        /// data must not be null because Serialize appends it as a string; sessionId is stored as
        /// given.
        /// </summary>
        public MsgAppProtectionData(string data, int sessionId) :
            base(MessageTypeAppProtectionData)
        {
            if(data == null){ throw new System.ArgumentNullException("data"); }
            _data = data;
            _sessionId = sessionId;
        }

        public override Message Clone(IOData ioData) { return new MsgAppProtectionData(ioData); }

        /// <summary>
        /// Layout: header, data string, session id.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_data);
            _ioData.Append(_sessionId);
        }

        /// <summary>
        /// Reads the string before the session id to match Serialize.
        /// </summary>
        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _data, ref s); st += s;
            _ioData.Extract(st, ref _sessionId, ref s);
        }

        public string Data { get { return _data; } }
        public int SessionId { get { return _sessionId; } }

        protected int _sessionId;
        protected string _data = "";
    }

    /// <summary>
    /// The smallest payload in this file: the header followed by one session id integer.
    /// </summary>
    public class MsgAppProtectionDisconnectSession : Message
    {
        public MsgAppProtectionDisconnectSession() : base(MessageTypeAppProtectionDisconnectSession) {}
        public MsgAppProtectionDisconnectSession(IOData ioData) : base(MessageTypeAppProtectionDisconnectSession, ioData) {}

        public MsgAppProtectionDisconnectSession(int sessionId) :
            base(MessageTypeAppProtectionDisconnectSession)
        {
            _sessionId = sessionId;
        }

        public override Message Clone(IOData ioData) { return new MsgAppProtectionDisconnectSession(ioData); }

        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_sessionId);
        }

        /// <summary>
        /// The session id is the last field, so the offset is not advanced after it.
        /// </summary>
        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _sessionId, ref s);
        }

        public int SessionId { get { return _sessionId; } }

        protected int _sessionId;
    }

    /// <summary>
    /// One shot message that provides RCG credentials for winlogon to start a worker process in user session
    /// </summary>
    public class MsgSSOnRcgCredentials : Message
    {
        public MsgSSOnRcgCredentials() : base(MessageTypeSSOnRcgCredentials) { }
        public MsgSSOnRcgCredentials(IOData ioData) : base(MessageTypeSSOnRcgCredentials, ioData) { }

        /// <summary>
        /// sessionId is stored first without a range check; authenticationInformation must not be
        /// null and is kept by reference.
        /// </summary>
        public MsgSSOnRcgCredentials(int sessionId, byte[] authenticationInformation) :
            base(MessageTypeSSOnRcgCredentials)
        {
            _sessionId = sessionId;
            if (authenticationInformation == null) { throw new System.ArgumentNullException("authenticationInformation"); }
            _authenticationInformation = authenticationInformation;
        }

        public int SessionId { get { return _sessionId; } }
        public byte[] AuthenticationInformation { get { return _authenticationInformation; } }

        public override Message Clone(IOData ioData) { return new MsgSSOnRcgCredentials(ioData); }

        /// <summary>
        /// Layout: header, session id, authentication bytes.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_sessionId);
            _ioData.Append(_authenticationInformation);
        }

        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _sessionId, ref s); st += s;
            _ioData.Extract(st, ref _authenticationInformation, ref s);
        }

        protected int _sessionId;
        protected byte[] _authenticationInformation = new byte[] { }; // Encapsulates a DPApi$BLOB
    }

    /// <summary>
    /// One shot message containing Ticket1 and Ticket2 for a BRS session
    /// </summary>

    public class MsgBrokeredRemoteSessionTicket : Message
    {
        public MsgBrokeredRemoteSessionTicket() : base(MessageTypeBrokeredRemoteSessionTicket) {}
        public MsgBrokeredRemoteSessionTicket(IOData ioData) : base(MessageTypeBrokeredRemoteSessionTicket, ioData) {}

        /// <summary>
        /// Both tickets are required and must not be null; the session id is stored without a
        /// check.
        /// </summary>
        public MsgBrokeredRemoteSessionTicket(int sessionId, string ticket1, string ticket2) :
            base(MessageTypeBrokeredRemoteSessionTicket)
        {
            _sessionId = sessionId;
            if (ticket1 == null) { throw new System.ArgumentNullException("ticket1"); }
            _ticket1 = ticket1;
            if (ticket2 == null) { throw new System.ArgumentNullException("ticket2"); }
            _ticket2 = ticket2;
        }

        public int SessionId { get { return _sessionId; } }
        public string Ticket1 { get { return _ticket1; } }
        public string Ticket2 { get { return _ticket2; } }
        
        public override Message Clone(IOData ioData) { return new MsgBrokeredRemoteSessionTicket(ioData); }

        /// <summary>
        /// Layout: header, session id, first ticket, second ticket.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_sessionId);
            _ioData.Append(_ticket1);
            _ioData.Append(_ticket2);
        }

        /// <summary>
        /// Reads the tickets in the same order they were appended; swapping them on one side would
        /// exchange Ticket1 and Ticket2.
        /// </summary>
        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract(st, ref _sessionId, ref s); st += s;
            _ioData.Extract(st, ref _ticket1, ref s); st += s;
            _ioData.Extract(st, ref _ticket2, ref s);
        }

        protected int _sessionId;
        protected string _ticket1 = "";
        protected string _ticket2 = "";
    }

    /// <summary>
    /// One shot message containing keyboard layout passed at logon to override the default layout
    /// </summary>
    public class MsgLogonKeyboardLayout : Message
    {
        public MsgLogonKeyboardLayout() : base(MessageTypeLogonKeyboardLayout) {}
        public MsgLogonKeyboardLayout(IOData ioData) : base(MessageTypeLogonKeyboardLayout, ioData) {}

        /// <summary>
        /// Both values are unsigned and stored unchanged.
        /// </summary>
        public MsgLogonKeyboardLayout(uint inputLocale, uint keyboardLayout) : 
            base(MessageTypeLogonKeyboardLayout)
        {
            _inputLocale = inputLocale;
            _keyboardLayout = keyboardLayout;
        }

        public uint InputLocale { get { return _inputLocale; } }
        public uint KeyboardLayout { get { return _keyboardLayout; } }
        
        public override Message Clone(IOData ioData) { return new MsgLogonKeyboardLayout(ioData); }

        /// <summary>
        /// Layout: header, input locale, keyboard layout; both are written with Append&lt;uint&gt;
        /// and read back with Extract&lt;uint&gt;, so the two sides must keep the same type
        /// argument.
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append<uint>(_inputLocale);
            _ioData.Append<uint>(_keyboardLayout);
        }

        /// <summary>
        /// The keyboard layout is read last, so the offset is not advanced after it.
        /// </summary>
        public override void Deserialize()
        {
            int st = 0, s = 0;
            _ioData.Extract(st, ref _messageType, ref s); st += s;
            _ioData.Extract(st, ref _flags, ref s); st += s;
            _ioData.Extract(st, ref _linkedId, ref s); st += s;
            _ioData.Extract<uint>(st, ref _inputLocale, ref s); st += s;
            _ioData.Extract<uint>(st, ref _keyboardLayout, ref s);
        }

        // Windows Locale ID
        protected uint _inputLocale;

        // Override Keyboard layout
        protected uint _keyboardLayout;
    }
}

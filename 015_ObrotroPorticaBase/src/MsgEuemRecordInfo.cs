using System;


namespace Obrotro.Portica.Base
{
    /// <summary>
    /// This message is sent from SIM to POS  for EUEM metric of the type string
    ///  
    /// The source of the message is SIM.
    /// 
    /// </summary>
    public class MsgEuemRecordInfo : Message
    {
        protected int _sessionId;
        protected int _infoType;
        protected string _info;

        /// <summary>
        ///   Construct an empty or null info message
        /// </summary>
        public MsgEuemRecordInfo()
            : base(MessageTypeEuemRecordInfo)
        {
        }

        /// <summary>
        ///  Construct a message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgEuemRecordInfo message..
        /// </param>
        public MsgEuemRecordInfo(IOData ioData)
            : base(MessageTypeEuemRecordInfo, ioData)
        {
        }

        /// <summary>
        ///  Construct an info message from source-supplied info parameters
        /// </summary>

        public MsgEuemRecordInfo(int sessionId, int infoType, string info)
            : base(MessageTypeEuemRecordInfo)
        {
            _sessionId = sessionId;
            _infoType = infoType;

            // Null info is rejected, but only after the session ID and type have already been
            // stored. The object is unusable either way, because the constructor throws.
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            _info = info;

        }

        public int SessionId
        {
            get { return _sessionId; }
        }

        public int InfoType
        {
            get { return _infoType; }
        }

        public string Info
        {
            get { return _info; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgEuemRecordInfo(ioData);
        }

        /// <remarks>
        ///  Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0;          // reset ioData buffer

            // protocol version 0
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_sessionId);
            _ioData.Append(_infoType);
            // The string goes last, after the two ints, so it may be of any length without
            // shifting the fixed-size fields.
            _ioData.Append(_info);

        }

        /// <remarks>
        ///  Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;

            _ioData.Extract(offset, ref _sessionId, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _infoType, out fieldSize); offset += fieldSize;
            // Read in the same order as written: session, type, info.
            _ioData.Extract(offset, ref _info, out fieldSize); offset += fieldSize;

        }
    }

    /// <summary>
    /// This message is sent from SIM to POS for EUEM metrics ,both of int type
    ///  
    /// The source of the message is SIM.
    /// 
    /// </summary>
    public class MsgEuemData : Message
    {
        protected int _sessionId;
        protected int _infoType;
        /// <summary>
        /// The metric value is an int here, unlike MsgEuemRecordInfo, which carries a string. Both
        /// use the same field order.
        /// </summary>
        protected int _info;

        /// <summary>
        ///   Construct an empty or null info message
        /// </summary>
        public MsgEuemData()
            : base(MessageTypeEuemData)
        {
        }

        /// <summary>
        ///  Construct a message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgEuemData message..
        /// </param>
        public MsgEuemData(IOData ioData)
            : base(MessageTypeEuemData, ioData)
        {
        }

        /// <summary>
        ///  Construct an info message from source-supplied info parameters
        /// </summary>

        public MsgEuemData(int sessionId, int infoType, int info)
            : base(MessageTypeEuemData)
        {
            _sessionId = sessionId;
            _infoType = infoType;
            _info = info;
        }

        public int SessionId
        {
            get { return _sessionId; }
        }

        public int InfoType
        {
            get { return _infoType; }
        }

        public int Info
        {
            get { return _info; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgEuemData(ioData);
        }

        /// <remarks>
        ///  Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0;          // reset ioData buffer

            // protocol version 0
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_sessionId);
            _ioData.Append(_infoType);
            // Three ints follow the header, so the body has a fixed size.
            _ioData.Append(_info);

        }

        /// <remarks>
        ///  Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;

            _ioData.Extract(offset, ref _sessionId, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _infoType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _info, out fieldSize); offset += fieldSize;

        }
    }

}

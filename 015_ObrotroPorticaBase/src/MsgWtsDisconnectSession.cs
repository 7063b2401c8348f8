namespace Obrotro.Portica.Base
{
    /// <summary>
    /// This message is sent to request disconnecting the current session.  The disconnect request is sent from the ICA engine to the SIM.  
    /// The SIM then executes the tscon ### /dest console command.
    /// 
    /// The source of this message is PSN.
    /// </summary>
    public class MsgWtsDisconnectSessionReq : Message
    {
        protected int _sessionId;
        /// <summary>
        /// Stored as an int, 1 or 0, so the wire carries a fixed-size integer rather than a bool.
        /// </summary>
        protected int _synchronous;

        /// <summary>
        ///  Construct an empty or null request message
        /// </summary>
        public MsgWtsDisconnectSessionReq()
            : base(MessageTypeWtsDisconnectSessionReq)
        {
        }

        /// <summary>
        ///  Construct a request message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgWtsDisconnectSessionReq message.
        /// </param>
        public MsgWtsDisconnectSessionReq(IOData ioData)
            : base(MessageTypeWtsDisconnectSessionReq, ioData)
        {
        }

        /// <summary>
        ///  Construct a request message using session ID and a boolean value
        ///  instructing whether to execute the tscon command synchronously.
        /// </summary>
        /// <param name="sessionId">
        ///  Terminal services session ID.
        /// </param>
        /// <param name="synchronous">
        ///  True=tscon command will execute synchronously.
        /// </param>
        public MsgWtsDisconnectSessionReq(int sessionId, bool synchronous)
            : base(MessageTypeWtsDisconnectSessionReq)
        {
            _sessionId = sessionId;

			// True maps to 1 and false to 0. On read, any non-zero value counts as true.
			_synchronous = synchronous? 1 : 0;
        }

        /// <remarks>
        ///  Session ID of the session to disconnect
        /// </remarks>
        public int SessionId
        {
            get { return _sessionId; }
        }

        /// <remarks>
        ///  TRUE=Execute the tscon command synchronously
        /// </remarks>
        public bool Synchronous
        {
            // A deserialized value other than 0 or 1, for example 2, still reads as true.
            get { return _synchronous == 0? false : true; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgWtsDisconnectSessionReq(ioData);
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
            _ioData.Append(_synchronous);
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
            // Read as the same int that Serialize wrote; the int-to-bool mapping happens only in
            // the Synchronous property.
            _ioData.Extract(offset, ref _synchronous, out fieldSize); offset += fieldSize;
        }
    }

    /// <summary>
    /// This message is the response to a disconnect session request.
    /// 
    /// The source of this message is remote SIM.
    /// </summary>
    public class MsgWtsDisconnectSessionRsp : Message
    {

        /// <summary>
        ///  Construct an empty or null response message
        /// </summary>
        public MsgWtsDisconnectSessionRsp()
            : base(MessageTypeWtsDisconnectSessionRsp)
        {
        }

        /// <summary>
        ///  Construct a response message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgWtsDisconnectSessionRsp message.
        /// </param>
        public MsgWtsDisconnectSessionRsp(IOData ioData)
            : base(MessageTypeWtsDisconnectSessionRsp, ioData)
        {
        }
		
        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgWtsDisconnectSessionRsp(ioData);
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
            // This response carries only the common header; receiving it is the whole
            // acknowledgement.
            _ioData.Append(_linkedId);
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
            // Only the header is read; any bytes after the linked ID are ignored.
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;
        }
    }

    /// <summary>
    /// This message is sent to retrieve the SIM's GetLastInputInfo time.
    /// 
    /// The source of this message is PSN.
    /// </summary>
    public class MsgGetLastInputInfoReq : Message
    {
        /// <summary>
        /// Zero until set by the session-ID constructor or by Deserialize.
        /// </summary>
        protected int _sessionId;

        /// <summary>
        ///  Construct an empty or null request message
        /// </summary>
        public MsgGetLastInputInfoReq()
            : base(MessageTypeGetLastInputInfoReq)
        {
        }

        /// <summary>
        ///  Construct a request message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgGetLastInputInfoReq message.
        /// </param>
        public MsgGetLastInputInfoReq(IOData ioData)
            : base(MessageTypeGetLastInputInfoReq, ioData)
        {
        }

        /// <summary>
        ///  Construct a request message using session ID.
        /// </summary>
        /// <param name="sessionId">
        ///  Terminal services session ID.
        /// </param>
        public MsgGetLastInputInfoReq(int sessionId)
            : base(MessageTypeGetLastInputInfoReq)
        {
            _sessionId = sessionId;
        }

        /// <remarks>
        ///  Session ID of the session whose GetLastInputInfo time to query.
        /// </remarks>
        public int SessionId
        {
            get { return _sessionId; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgGetLastInputInfoReq(ioData);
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
        }
    }

    /// <summary>
    /// This message is the response to a GetLastInputInfo request.
    /// 
    /// The source of this message is remote SIM.
    /// </summary>
    public class MsgGetLastInputInfoRsp : Message
    {
        /// <summary>
        /// Carried as a signed 32-bit value exactly as supplied; no conversion is applied on either
        /// side.
        /// </summary>
        protected int _lastInputTime;
        protected int _result;

        /// <summary>
        ///  Construct an empty or null response message
        /// </summary>
        public MsgGetLastInputInfoRsp()
            : base(MessageTypeGetLastInputInfoRsp)
        {
        }

        /// <summary>
        ///  Construct a response message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgGetLastInputInfoRsp message.
        /// </param>
        public MsgGetLastInputInfoRsp(IOData ioData)
            : base(MessageTypeGetLastInputInfoRsp, ioData)
        {
        }
		
        /// <summary>
        ///  Construct a response message using source-supplied values
        /// </summary>
        /// <param name="lastInputTime">
        ///  GetLastInputInfo LASTINPUTINFO time
        /// </param>
        /// <param name="result">
        ///  Result code.
        /// </param>
        public MsgGetLastInputInfoRsp(int lastInputTime, int result)
            : base(MessageTypeGetLastInputInfoRsp)
        {
            _lastInputTime = lastInputTime;
            _result = result;
        }

        /// <remarks>
        ///  GetLastInputInfo LASTINPUTINFO time
        /// </remarks>
        public int LastInputTime
        {
            get { return _lastInputTime; }
        }

        /// <remarks>
        ///  Result code.
        /// </remarks>
        public int Result
        {
            get { return _result; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgGetLastInputInfoRsp(ioData);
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
            _ioData.Append(_lastInputTime);
            // The time is written before the result code, and Deserialize reads them in that same
            // order.
            _ioData.Append(_result);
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
            _ioData.Extract(offset, ref _lastInputTime, out fieldSize); offset += fieldSize;
            // Reads the fields in the same order Serialize wrote them: the time, then the result.
            _ioData.Extract(offset, ref _result, out fieldSize); offset += fieldSize;
        }
    }
}

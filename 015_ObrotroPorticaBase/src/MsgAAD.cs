using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// This message is sent to SSOnAAD cloud serive.
    ///
    /// The nonce is a unique value sent by AAD Websso module when the server session starts.
    /// The nonce can be used to correlate a request with a response.
    ///
    /// The source of this message is the Obrotro Receiver for Cloud.
    /// </summary>
    public class MsgSSOnAADNonceReq : Message
    {
	    /// <summary>
	    /// Left as Guid.Empty by the parameterless and IOData constructors until Deserialize runs.
	    /// </summary>
	    protected Guid _correlationId;

	    /// <summary>
        ///  Construct an empty or null request message
        /// </summary>
        public MsgSSOnAADNonceReq()
            : base(MessageTypeSSOnAADNonceReq)
        {
        }
		
        /// <summary>
        ///  Construct a request message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgSSOnAADNonceReq message.
        /// </param>
        public MsgSSOnAADNonceReq(IOData ioData)
            : base(MessageTypeSSOnAADNonceReq, ioData)
        {
        }

        /// <summary>
        ///  Construct a request message using correlation ID.
        /// </summary>
        /// <param name="correlationId">
        ///  correlation ID to correlate request with corresponding response and other log messages
        /// </param>
        public MsgSSOnAADNonceReq(Guid correlationId)
            : base(MessageTypeSSOnAADNonceReq)
        {
            _correlationId = correlationId;
        }

		/// <summary>
        /// Correlation ID to uniquely identify the request and response (asynchronous behaviour)
        /// </summary>
        public Guid CorrelationId
        {
            get { return _correlationId; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgSSOnAADNonceReq(ioData);
        }

        /// <remarks>
        ///  Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            // Size is set to zero first so a second Serialize call rewrites the buffer rather than
            // appending a duplicate copy of every field.
            _ioData.Size = 0; 		// reset ioData buffer
			// protocol version 0
            _ioData.Append(_messageType);
            // The header is message type, flags, linked ID, in that order, in every message here;
            // Deserialize reads it back in the same order.
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            // The Guid goes on the wire as its 16-byte array form; Deserialize rebuilds it with
            // new Guid(byte[]), so both sides must use this same byte layout.
            _ioData.Append(_correlationId.ToByteArray());
        }

        /// <remarks>
        ///  Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            // Each Extract reports how many bytes it consumed through fieldSize, and offset moves
            // by that amount, so fields must be read in exactly the order Serialize appended them.
            int offset = 0, fieldSize = 0;
		
            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize);   offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize);         offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize);      offset += fieldSize;
            // A Guid byte array is always 16 bytes, which is the length new Guid(byte[]) requires.
            byte[] correlation = new byte[16];
            _ioData.Extract(offset, ref correlation, out fieldSize);
            _correlationId = new Guid(correlation);
            offset += fieldSize;
        }
    }

	/// <summary>
    /// This message is sent to SSOnAAD cloud serive for an async event which needs to be sent back as an actual async request from Cloud
	///
    /// The nonce is a unique value sent by AAD Websso module when the server session starts.
    /// The nonce can be used to correlate a request with a response.
	///
    /// The source of this message is the Obrotro Receiver for Cloud.
    /// </summary>
    public class MsgSSOnAADNonceAsyncRsp : Message
    {
        protected Guid _correlationId;
        protected int _sessionId;
        protected int _result;
        /// <summary>
        /// Starts as an empty array rather than null so Serialize can append it even when the
        /// parameterless constructor was used.
        /// </summary>
        protected byte[] _nonce = new byte[0];

        /// <summary>
        ///  Construct an empty or null response message
        /// </summary>
        public MsgSSOnAADNonceAsyncRsp()
            : base(MessageTypeSSOnAADNonceAsyncRsp)
        {
        }
		
        /// <summary>
        ///  Construct a response message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgSSOnAADNonceAsyncRsp message.
        /// </param>
        public MsgSSOnAADNonceAsyncRsp(IOData ioData)
            : base(MessageTypeSSOnAADNonceAsyncRsp, ioData)
        {
        }

		/// <summary>
        ///  Construct a response message. Nonce is unique value sent by AAD Websso module when the server session starts.
        /// </sumary>
        /// <param name="nonce">
        ///  Unique value sent by AAD Websso module.
        /// </param>
        /// <param name="correlationId">
        ///  correlation ID to correlate request with corresponding response and other log messages
        /// </param>
        public MsgSSOnAADNonceAsyncRsp(byte[] nonce, Guid correlationId, int sessionId, int result)
            : base(MessageTypeSSOnAADNonceAsyncRsp)
        {
            // A null nonce is rejected here so the field keeps the never-null rule that Serialize
            // depends on.
            if (nonce == null)
            {
                throw new ArgumentNullException("nonce");
            }

            _nonce = nonce;
            _correlationId = correlationId;
            _sessionId = sessionId;
            _result = result;
        }

		/// <summary>
		///  Unique value sent by AAD Websso module when the server session starts.
		/// </summary>
        public byte[] Nonce
        {
            get { return _nonce; }
        }

        /// <summary>
        /// Correlation ID to uniquely identify the request and response (asynchronous behaviour)
        /// </summary>
        public Guid CorrelationId
        {
            get { return _correlationId; }
        }

		/// <summary>
        /// Session ID against which the request was sent.
        /// </summary>
        public int SessionId
        {
            get { return _sessionId; }
        }

		/// <summary>
        /// Status of the async response request
        /// </summary>
        public int Result
        {
            get { return _result; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgSSOnAADNonceAsyncRsp(ioData);
        }

        /// <remarks>
        ///  Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0; 		// reset ioData buffer
			// protocol version 0
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            // The nonce is written before the correlation ID, unlike the request, which has only
            // the correlation ID after the header. Deserialize must keep this order.
            _ioData.Append(_nonce);
            _ioData.Append(_correlationId.ToByteArray());
            _ioData.Append(_sessionId);
            _ioData.Append(_result);
        }

        /// <remarks>
        ///  Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;
			
            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize);   offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize);         offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize);      offset += fieldSize;
            _ioData.Extract(offset, ref _nonce, out fieldSize);         offset += fieldSize;
            byte[] correlation = new byte[16];
            // The correlation bytes are extracted into a fresh 16-byte array and then converted,
            // because Extract writes through a byte[] reference and cannot fill a Guid directly.
            _ioData.Extract(offset, ref correlation, out fieldSize);    _correlationId = new Guid(correlation);   offset += fieldSize;
            _ioData.Extract(offset, ref _sessionId, out fieldSize);     offset += fieldSize;
            _ioData.Extract(offset, ref _result, out fieldSize);        offset += fieldSize;
        }
    }
}

using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Message request to send Client module data to POS
    /// </summary>
    public class MsgGetClientModuleDataReq : Message
    {
        /// <summary>
        ///  Construct an empty or null request message
        /// </summary>
        public MsgGetClientModuleDataReq()
            : base(MessageTypeGetClientModuleDataReq)
        {
        }

        /// <summary>
        ///  Construct a request message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgGetClientModuleDataReq message
        /// </param>
        public MsgGetClientModuleDataReq(IOData ioData)
            : base(MessageTypeGetClientModuleDataReq, ioData)
        {
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgGetClientModuleDataReq(ioData);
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
            // This request has no body beyond the common header.
            _ioData.Append(_linkedId);
        }

        /// <remarks>
        ///  Implementation of the abstract .Deserialize() method.
        /// </summary>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            // Only the header is read; the message type alone identifies the request.
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;
        }
    }

    /// <summary>
    /// Message response for returning Client data to POS
    /// </summary>
    public class MsgGetClientModuleDataRsp : Message
    {
        /// <summary>
        /// Starts as an empty array so Serialize never appends null for a message built with the
        /// parameterless constructor.
        /// </summary>
        protected byte[] _data = new byte[0];

        /// <summary>
        /// Construct an empty or null response message 
        /// </summary>
        public MsgGetClientModuleDataRsp()
            : base(MessageTypeGetClientModuleDataRsp)
        {
        }

        /// <summary>
        ///  Construct a response message from existing IOData sequence. 
        /// </sumary>
        /// <param name="ioData">
        ///  The data buffer that holds the already serialized MsgGetClientModuleDataRsp message
        /// </param>
        public MsgGetClientModuleDataRsp(IOData ioData)
            : base(MessageTypeGetClientModuleDataRsp, ioData)
        {
        }

        /// <summary>
        ///  Construct a response message given client data
        /// </sumary>
        /// <param name="data">
        ///  the client module data to send back to the pos
        /// </param>
        public MsgGetClientModuleDataRsp(byte[] data)
            : base(MessageTypeGetClientModuleDataRsp)
        {
            // Null is refused so that _data is never null; an empty array is allowed and sends no
            // payload bytes.
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // The caller's array is stored by reference, so changing it before Serialize changes
            // what is sent.
            _data = data;
        }

        /// <remarks>
        ///  Client module data.
        /// </remarks>
        public byte[] Data
        {
            get { return _data; }
        }

        /// <remarks>
        ///  Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgGetClientModuleDataRsp(ioData);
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
            // The payload is the last field, so it holds all the data after the header.
            _ioData.Append(_data);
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
            // Extract fills _data through a ref, which may replace the initial empty array.
            _ioData.Extract(offset, ref _data, out fieldSize); offset += fieldSize;
        }
    }

}

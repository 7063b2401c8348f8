namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The message type is the value of T.
    /// </summary>
    public partial class MsgConfigGetReq<T> : Message
        where T : IIntValue
    {
        /// <summary>
        /// Only default(T) is read, so T must be a value type whose default carries the message
        /// type. A reference type would give null here.
        /// </summary>
        public MsgConfigGetReq()
            : base(default(T).Value)
        {
        }

        public MsgConfigGetReq(IOData ioData)
            : base(default(T).Value, ioData)
        {
        }
    }

    public partial class MsgConfigGetRsp<T,V> : Message
        where T : IIntValue
    {
        public MsgConfigGetRsp(IOData ioData)
            : base(default(T).Value, ioData)
        {
        }

        /// <summary>
        /// The base sets the message type first. The error code and value then fill the response.
        /// </summary>
        public MsgConfigGetRsp(int errorCode, V value)
            : base(default(T).Value)
        {
            _errorCode = errorCode;
            _value = value;
        }
    }
}

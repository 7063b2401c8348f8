using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// This message is used by the agent to get a LimitSitePolicy value.  It is the peer to the SIM's LimitSitePolicyReader
    /// </summary>
    public partial class MsgConfigGetReq<T> : Message
        where T : IIntValue
    {
        /// <summary>
        /// Appended as a string with no null check here, so whatever IOData.Append does with a null
        /// string applies.
        /// </summary>
        protected string _name;

        /// <summary>
        /// Policy name
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        ///  Implementation of the abstract .Clone() method.
        /// </summary>
        public override Message Clone(IOData ioData)
        {
            // The clone keeps the same generic argument T, so it stays of the same request kind.
            return new MsgConfigGetReq<T>(ioData);
        }

        /// <summary>
        ///  Implementation of the abstract .Serialize() method. 
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;

            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);

            // The request body is only the policy name. The value kind is given by T, not by
            // anything on the wire.
            _ioData.Append(_name);
        }

        /// <summary>
        ///  Implementation of the abstract .Deserialize() method.
        /// </summary>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;

            _ioData.Extract(offset, ref _name, out fieldSize); offset += fieldSize;
        }
    }


    /// <summary>
    /// This message is the response to MsgConfigGetReq.  It is sent to retrieve
    /// policy values from the PSN.
    /// </summary>
    public partial class MsgConfigGetRsp<T,V> : Message
        where T : IIntValue
    {
        protected int _errorCode;
        protected V _value;

        /// <summary>
        /// Error Code  
        /// </summary>
        public int ErrorCode
        {
            get { return _errorCode; }
        }

        /// <summary>
        /// Value (retrieved as a result of %UsePolicySingleValue or %UsePolicyMultipleValues
        /// </summary>
        public V Value
        {
            get { return _value; }
        }

        /// <summary>
        ///  Implementation of the abstract .Clone() method.
        /// </summary>
        public override Message Clone(IOData ioData)
        {
            return new MsgConfigGetRsp<T, V>(ioData);
        }

        /// <summary>
        ///  Cast generic type to specific type
        /// </summary>
        public static Y Cast<Y>(object obj) 
        { 
            // The cast is unboxed by exact type, so Y must match the runtime type of obj or an
            // InvalidCastException is thrown.
            return (Y)obj; 
        }

        /// <summary>
        ///  Implementation of the abstract .Serialize() method. 
        /// </summary>
        public override void Serialize()
        {
            _ioData.Size = 0;

            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);

            _ioData.Append(_errorCode);

            // IOData.Append has separate overloads per type, and a generic V cannot pick one at
            // compile time. V is therefore compared with each supported type: Int32, Int64, String
            // and Byte[].
            if (typeof(V).Equals(typeof(Int32)))
            {
                // The reflective call to Cast turns the boxed V into the concrete type so the
                // matching Append overload is chosen.
                Int32 _iv = (Int32)GetType()
                    .GetMethod("Cast")
                    .MakeGenericMethod(typeof(Int32))
                    .Invoke(null, new object[] { _value });

                _ioData.Append(_iv);
            }
            else if (typeof(V).Equals(typeof(Int64)))
            {
                Int64 _iv = (Int64)GetType()
                    .GetMethod("Cast")
                    .MakeGenericMethod(typeof(Int64))
                    .Invoke(null, new object[] { _value });

                _ioData.Append(_iv);
            }
            else if (typeof(V).Equals(typeof(String)))
            {
                String _iv = (String)GetType()
                    .GetMethod("Cast")
                    .MakeGenericMethod(typeof(String))
                    .Invoke(null, new object[] { _value });

                _ioData.Append(_iv);
            }
            else if (typeof(V).Equals(typeof(Byte[])))
            {
                Byte[] _iv = (Byte[])GetType()
                    .GetMethod("Cast")
                    .MakeGenericMethod(typeof(Byte[]))
                    .Invoke(null, new object[] { _value });

                _ioData.Append(_iv);
            }
            else
            {
                // Any other V, for example bool, cannot be serialized and throws instead of
                // writing a body that cannot be read back.
                throw new InvalidCastException(
                    "No matching IOData.Append method for generic parameter V");
            }
        }
    }
}

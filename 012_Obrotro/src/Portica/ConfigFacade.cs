/*
 * Answers configuration lookup requests that arrive on a ConfigServerConn, reading values from the
 * shared PicaConfig singleton. ReceiveMessage is the entry point: a client identity message is
 * only logged, and every other message goes to ProcessReceiveMessage. That method switches on the
 * message type, checks the runtime type with an as-cast, runs the matching PicaConfig getter for
 * the requested name, and writes a typed response back on the same connection. Each response
 * carries the COM result code, the value and the request's LinkedId. The session-registration
 * queries and SendMessage throw NotSupportedException, and Register and Unregister are empty, so
 * the facade keeps no per-connection or per-session state.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Provides access to configuration information used by Obrotro VDA processes and services.
    /// </summary>
    internal class ConfigFacade : CommunicationChannelFacade<ConfigServerConn>
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigFacade()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a bool indicating whether a session with the the given session id has connected to this connection
        /// that has registered successfully
        /// </summary>
        public override bool IsRegistered(int sessionId)
        {
            // A caller gets NotSupportedException here rather than false, so registration checks
            // for a session must not be sent to this facade.
            throw new NotSupportedException("IsRegistered is not supported for ConfigFacade");
        }

        /// <summary>
        /// Gets the wait handle that is signalled once a session with the given session id has connected to this connection
        /// and registered successfully
        /// </summary>
        public override System.Threading.WaitHandle GetRegisteredWaitHandle(int sessionId)
        {
            // No wait handle exists for this facade, so there is nothing to block on until a
            // session registers; the call always throws.
            throw new NotSupportedException("GetRegisteredWaitHandle is not supported for ConfigFacade");
        }

        /// <summary>
        /// Gets the wait handle that is signalled once a session with the given session id has connected to this connection
        /// that has previously registered successfully and has been unregistered due to a session reconnect event
        /// </summary>
        public override System.Threading.WaitHandle GetUnregisteredWaitHandle(int sessionId)
        {
            // As with the registered handle, there is no unregister tracking, so this always
            // throws instead of returning a handle that never signals.
            throw new NotSupportedException("GetUnregisteredWaitHandle is not supported for ConfigFacade");
        }

        /// <summary>
        /// Registration of a connection for a session records nothing here; the call is only
        /// traced.
        /// </summary>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            // Enter is followed at once by Exit, so the trace shows the call with no work in
            // between.
            FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod()).Exit();
        }

        /// <summary>
        /// Every case follows one pattern: cast, query PicaConfig, then reply. A COMException from
        /// the query still produces a reply carrying its error code. A failure while building or
        /// writing the reply is traced and swallowed. A wrong runtime type produces no reply, only
        /// a warning.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // MessageType and LinkedId are read once. linkedId is copied onto every response so
            // the requester can pair each reply with its request.
            int messageType = message.MessageType;
            int linkedId = message.LinkedId;
            ft.Log("Received {0} with messageType: {1} linkedId: {2}", typeof(Message).FullName, messageType, linkedId);

            // This is set when the type number matches a case but the object is not the expected
            // generic request type. The warning is written once, after the switch, so each case
            // only has to set the flag.
            bool runtimeTypeInvalid = false;

            switch (message.MessageType)
            {
                // This case is a request for the size of a named value; the reply carries the size
                // as an int.
                case 11264:
                    {
                        // as gives null instead of throwing when the object has another runtime
                        // type, for example a request object of a different kind that carries this
                        // type number.
                        MsgConfigGetReq<ValueSizeReq> msgReq = message as MsgConfigGetReq<ValueSizeReq>;
                        if (msgReq != null)
                        {
                            // 0 means success. It is replaced by the COMException's ErrorCode only
                            // when the lookup throws one.
                            int hr = 0;

                            // The initializer keeps the variable definitely assigned after a
                            // caught exception. A lookup that fails before writing it sends size 0
                            // together with the nonzero hr.
                            uint valueSize = 0;

                            // Only COMException is caught. Any other exception from the lookup
                            // leaves the method before a reply is written and before ft.Exit.
                            try
                            {
                                Singleton<PicaConfig>.Instance.GetValueSize(msgReq.Name, out valueSize);
                            }
                            catch (COMException ex)
                            {
                                // ErrorCode is the HRESULT of the failed call. It goes into the
                                // response, so the client receives the failure code instead of no
                                // answer.
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            // The reply is in its own try block, so an error while creating or
                            // writing the response is traced by ft.Except and not rethrown. The
                            // method then still reaches ft.Exit.
                            try
                            {
                                // The (int) cast on the uint keeps the bit pattern when overflow
                                // checking is off. For example, 3000000000 is sent as -1294967296,
                                // and the receiver must reinterpret it as unsigned.
                                MsgConfigGetRsp<ValueSizeRsp, int> msgRsp =
                                    new MsgConfigGetRsp<ValueSizeRsp, int>(hr, (int)valueSize);

                                // LinkedId must be set before WriteMessage. The response is a new
                                // object and does not inherit the request's id on its own.
                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetValueSizeRsp with linkedId: {0}", linkedId);

                                // The reply is written to the connection that delivered the
                                // request, so it goes back to the same client.
                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            // No reply is sent for a mismatched object; the warning after the
                            // switch records it.
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for the type of a named value; the uint type code is sent
                // as an int in the same way as the size.
                case 11266:
                    {
                        MsgConfigGetReq<ValueTypeReq> msgReq = message as MsgConfigGetReq<ValueTypeReq>;
                        if (msgReq != null)
                        {
                            int hr = 0;

                            // Stays 0 if the lookup throws before writing it, so a failure reports
                            // type 0 alongside the error hr.
                            uint valueType = 0;

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetValueType(msgReq.Name, out valueType);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                MsgConfigGetRsp<ValueTypeRsp, int> msgRsp =
                                    new MsgConfigGetRsp<ValueTypeRsp, int>(hr, (int)valueType);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetValueTypeRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for a boolean value, which the response carries as an
                // int.
                case 11268:
                    {
                        MsgConfigGetReq<BoolValueReq> msgReq = message as MsgConfigGetReq<BoolValueReq>;
                        if (msgReq != null)
                        {
                            int hr = 0;

                            // false is the value sent when the lookup fails before writing it, so
                            // the client must check hr to tell "false" from "failed".
                            bool booleanValue = false;

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetBoolValue(msgReq.Name, out booleanValue);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                // The wire payload is an int: true becomes 1 and false becomes 0.
                                MsgConfigGetRsp<BoolValueRsp, int> msgRsp = 
                                    new MsgConfigGetRsp<BoolValueRsp, int>(hr, booleanValue ? 1 : 0);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetBoolValueRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for a 32-bit unsigned number, sent as a signed int.
                case 11270:
                    {
                        MsgConfigGetReq<NumberValueReq> msgReq = message as MsgConfigGetReq<NumberValueReq>;
                        if (msgReq != null)
                        {
                            int hr = 0;

                            uint numberValue = 0;

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetNumberValue(msgReq.Name, out numberValue);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                // The same unsigned-to-signed cast as the size case applies:
                                // values above int.MaxValue arrive negative.
                                MsgConfigGetRsp<NumberValueRsp, int> msgRsp =
                                    new MsgConfigGetRsp<NumberValueRsp, int>(hr, (int)numberValue);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetNumberValueRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for a string value. The response payload type is string,
                // so no conversion is done.
                case 11272:
                    {
                        MsgConfigGetReq<StringValueReq> msgReq = message as MsgConfigGetReq<StringValueReq>;
                        if (msgReq != null)
                        {
                            int hr = 0;

                            // Starts as the empty string, so a lookup that throws before assigning
                            // sends "" rather than null.
                            string stringValue = "";

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetStringValue(msgReq.Name, out stringValue);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                MsgConfigGetRsp<StringValueRsp, string> msgRsp =
                                    new MsgConfigGetRsp<StringValueRsp, string>(hr, stringValue);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetStringValueRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for a multi-string value. GetMultiStringValue returns it
                // as one string, which is forwarded unchanged with no splitting here.
                case 11274:
                    {
                        MsgConfigGetReq<MultiStringValueReq> msgReq = 
                            message as MsgConfigGetReq<MultiStringValueReq>;

                        if (msgReq != null)
                        {
                            int hr = 0;

                            string stringValue = "";

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetMultiStringValue(msgReq.Name, out stringValue);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                MsgConfigGetRsp<MultiStringValueRsp, string> msgRsp =
                                    new MsgConfigGetRsp<MultiStringValueRsp, string>(hr, stringValue);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetMultiStringValueRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for the names of a key's children. They come back as a
                // single string and are sent as is.
                case 11276:
                    {
                        MsgConfigGetReq<ChildNamesReq> msgReq = message as MsgConfigGetReq<ChildNamesReq>;
                        if (msgReq != null)
                        {
                            int hr = 0;

                            string stringValue = "";

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetChildNames(msgReq.Name, out stringValue);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                MsgConfigGetRsp<ChildNamesRsp, string> msgRsp =
                                    new MsgConfigGetRsp<ChildNamesRsp, string>(hr, stringValue);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetChildNamesRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for a binary value; the byte array is sent as the
                // payload.
                case 11278:
                    {
                        MsgConfigGetReq<BinaryValueReq> msgReq = message as MsgConfigGetReq<BinaryValueReq>;
                        if (msgReq != null)
                        {
                            int hr = 0;

                            // An empty array, not null, is the starting value. If GetBinaryValue
                            // throws before replacing it, the reply carries zero bytes.
                            byte[] binaryValue = new byte[0];

                            try
                            {
                                // ref hands the existing empty array in, and GetBinaryValue may
                                // replace it with the value's bytes.
                                Singleton<PicaConfig>.Instance.GetBinaryValue(msgReq.Name, ref binaryValue);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                MsgConfigGetRsp<BinaryValueRsp, byte[]> msgRsp =
                                    new MsgConfigGetRsp<BinaryValueRsp, byte[]>(hr, binaryValue);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetBinaryValueRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

               // This case is a request for a policy state, returned as a uint and sent as an int
               // like the other 32-bit values.
               case 11280:
                    {
                        MsgConfigGetReq<PolicyStateReq> msgReq = message as MsgConfigGetReq<PolicyStateReq>;
                        if (msgReq != null)
                        {
                            int hr = 0;

                            uint policyState = 0;

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetPolicyState(msgReq.Name, out policyState);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                MsgConfigGetRsp<PolicyStateRsp, int> msgRsp =
                                    new MsgConfigGetRsp<PolicyStateRsp, int>(hr, (int)policyState);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetPolicyStateRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // This case is a request for a 64-bit unsigned number, sent as a signed long.
                case 11282:
                    {
                        MsgConfigGetReq<DynamicNumber64ValueReq> msgReq =
                            message as MsgConfigGetReq<DynamicNumber64ValueReq>;

                        if (msgReq != null)
                        {
                            int hr = 0;

                            ulong numberValue = 0;

                            try
                            {
                                Singleton<PicaConfig>.Instance.GetDynamicNumber64Value(msgReq.Name, out numberValue);
                            }
                            catch (COMException ex)
                            {
                                hr = ex.ErrorCode;
                                ft.Log(FunctionTraceLevel.Error, ex.ToString());
                            }

                            try
                            {
                                // The (long) cast on the ulong keeps the bits when overflow
                                // checking is off. For example, ulong.MaxValue is sent as -1, and
                                // values above long.MaxValue arrive negative.
                                MsgConfigGetRsp<DynamicNumber64ValueRsp, long> msgRsp =
                                    new MsgConfigGetRsp<DynamicNumber64ValueRsp, long>(hr, (long)numberValue);

                                msgRsp.LinkedId = linkedId;

                                ft.Log("Sending MsgConfigGetDynamicNumber64ValueRsp with linkedId: {0}", linkedId);

                                connection.WriteMessage(msgRsp);
                            }
                            catch (Exception ex)
                            {
                                ft.Except(ex);
                            }
                        }
                        else
                        {
                            runtimeTypeInvalid = true;
                        }
                        break;
                    }

                // An unknown type number gets only a warning; no response is written, so the
                // requester receives no reply for it.
                default:
                    ft.Log(FunctionTraceLevel.Warning, "Received unexpected message of message type: {0}", message.MessageType);
                    break;
            }

            // This covers any case whose as-cast failed.
            if (runtimeTypeInvalid)
            {
                ft.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
            }

            // Reached only when no exception escaped the switch; a non-COM exception from a lookup
            // skips it.
            ft.Exit();
        }

        /// <summary>
        /// This is currently unsupported for this facade as there is no sender to send the message
        /// </summary>
        public override void SendMessage(int sessionId, Message message)
        {
            // This facade only answers on the connection a request arrived on. There is no
            // session-addressed send, so this always throws.
            throw new NotSupportedException("SendMessage is not supported for ConfigFacade");
        }

        /// <summary>
        /// All messages read from a ConfigServerConn enter here before any type-specific handling.
        /// </summary>
        public override void ReceiveMessage(ConfigServerConn connection, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // Client identity messages carry a session id. Because this facade tracks no sessions,
            // the id is only logged.
            if (message.MessageType == 1001)
            {
                MsgClientIdentity msgClientIdentity = message as MsgClientIdentity;

                int sessionId = msgClientIdentity.SessionId;

                ft.Log("Received MsgClientIdentity with sessionId: {0} => nothing to do for ConfigFacade", sessionId);
            }
            else
            {
                // This message should be accepted generically by any ConfigServerConn
                ProcessReceiveMessage(connection, message);
            }

            // Runs after either branch, closing the trace opened on entry.
            ft.Exit();
        }

        /// <summary>
        /// Nothing is tracked per connection, so registering a connection has no effect.
        /// </summary>
        public override void Register(ConfigServerConn connection)
        {
        }

        /// <summary>
        /// Mirrors Register: there is no per-connection state to remove.
        /// </summary>
        public override void Unregister(ConfigServerConn connection)
        {
        }
        #endregion
    }
}

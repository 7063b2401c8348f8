/*
 * Forwards timing and logoff records for a session to a per-session relay. Each public Record
 * method passes a fixed EuemInfoType to the protected Record. That method asks the
 * CommunicationChannelsFacade singleton whether a relay is registered for the session id, then
 * wraps the id, the type as an integer and the info text in a MsgEuemRecordInfo and sends it.
 * Nothing is queued, retried or returned, so a record made while no relay is registered is only
 * traced and then lost.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    class Euem
    {
        public void RecordLogOff(Int32 SessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Logoff carries no info text; the two-argument overload below fills in an empty
            // string.
            Record(SessionId, EuemInfoType.Logoff);

            functionTrace.Exit();
        }

        public void RecordProfileLoadingDuration(Int32 SessionId , String info)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Record(SessionId, EuemInfoType.ProfileLoadDuration, info );

            functionTrace.Exit();
        }

        public void RecordLoginScriptExecutionDurationStart(Int32 SessionId , String info)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Record(SessionId, EuemInfoType.LoginScriptExecutionDurationStart, info );

            functionTrace.Exit();
        }

        public void RecordLogonScriptDurationEnd(Int32 SessionId , String info)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Record(SessionId, EuemInfoType.LoginScriptExecutionDurationEnd, info );

            functionTrace.Exit();
        }

        public void RecordSessionCreationDurationEnd(Int32 SessionId , String info)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Record(SessionId, EuemInfoType.SessionCreationDurationEnd, info );

            functionTrace.Exit();
        }

        public void RecordCredentialObtentionDuration(Int32 SessionId ,String info)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Record(SessionId, EuemInfoType.CredentialObtentionDuration, info );

            functionTrace.Exit();
        }

        public void RecordCredentialAuthenticationDuration(Int32 SessionId ,String info)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Record(SessionId, EuemInfoType.CredentialAuthenticationDuration, info );

            functionTrace.Exit();
        }

        /// <summary>
        /// Lets callers without info text share the single sending path below, passing an empty
        /// string rather than null.
        /// </summary>
        protected void Record(Int32 SessionId, EuemInfoType Type)
        {
            Record(SessionId, Type, "");
        }

        protected void Record(Int32 SessionId, EuemInfoType Type, String info)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The relay lookup is keyed by session id, so a record only goes to the relay
            // registered for its own session. When none is registered, the record is dropped with
            // an Error-level trace.
            if (Singleton<CommunicationChannelsFacade>.Instance.EuemRelayIsRegistered(SessionId))
            {
                try
                {
                    functionTrace.Log(FunctionTraceLevel.Info, "Sending MsgEuemRecordInfo to EuemRelay SessionId: {0} Type: {1} Info: {2}", SessionId, Type.ToString(), info );

                    // The type travels as its integer value, so renumbering EuemInfoType changes
                    // what the relay receives for the same call.
                    MsgEuemRecordInfo msg = new MsgEuemRecordInfo(SessionId, (int)Type, info);

                    Singleton<CommunicationChannelsFacade>.Instance.EuemRelaySendMessage(SessionId,msg);
                }
                catch (Exception e)
                {
                    // Failures while building or sending the message are traced and swallowed, so
                    // callers of the Record methods never see an exception from this path.
                    functionTrace.Except(e);
                }
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error, "EuemRelay not registered for sessionId: {0} => do nothing", SessionId );
            }

            functionTrace.Exit();
        }
    }
}

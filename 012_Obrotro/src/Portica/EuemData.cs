/*
 * Holds named timers built on Environment.TickCount. DurationStart and DurationEnd each stamp the
 * current tick, and Duration subtracts the two stamps. EuemData keeps one such timer per logon
 * phase, so separate callers can start and end each phase independently.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class EuemDuration
    {
        String _name = "";

        public EuemDuration(String name)
        {
            _name = name;
        }

        public UInt32 Start { get; set; }
        public UInt32 End { get; set; }
        /// <summary>
        /// Unsigned subtraction in the default unchecked context wraps, so a span that crosses the
        /// tick counter rollover still comes out right: Start 4294967290 and End 4 give 10 ms. Read
        /// before DurationEnd, End is still 0 and the result is 2^32 minus Start.
        /// </summary>
        public UInt32 Duration
        {
            get
            {
                return End - Start;
            }
        }

        public void DurationStart()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // TickCount goes negative after about 24.9 days of uptime. The cast keeps its bit
            // pattern, so the subtraction in Duration still yields the elapsed milliseconds.
            Start = (UInt32)Environment.TickCount;

            functionTrace.Log(FunctionTraceLevel.Trace, "{0} Start = {1}", _name, Start);

            functionTrace.Exit();
        }

        public void DurationEnd()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            End = (UInt32)Environment.TickCount;

            functionTrace.Log(FunctionTraceLevel.Trace, "{0} End = {1}", _name, End);

            functionTrace.Exit();
        }
    }

    internal class EuemData
    {
        public EuemDuration CredentialObtention = new EuemDuration("CredentialObtention");
        public EuemDuration CredentialAuthentication = new EuemDuration("CredentialAuthentication");
        public EuemDuration SessionCreation = new EuemDuration("SessionCreation");
        public EuemDuration LogonScript = new EuemDuration("LogonScript");
        public EuemDuration ProfileLoading = new EuemDuration("ProfileLoading");
    }
}

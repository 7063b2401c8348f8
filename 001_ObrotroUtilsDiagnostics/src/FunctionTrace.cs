/*
 * Routes function entry, exit and message traces both to an optional CDF listener and to the
 * standard .NET Trace listeners, tagging each line with a category string built from a numeric
 * level. Callers get a FunctionTrace from a static Enter or FsmEnter, which takes a pooled
 * instance from a per-thread list and records the calling method's full name. Log, Private,
 * AOLogSupport and Except then write through that instance, and Exit or FsmExit return it to the
 * pool. The CDF listener, created by InitCDF, receives messages regardless of MaxLevel and filters
 * by its own level, while the .NET Trace path is filtered against the shared static MaxLevel.
 * FunctionTraceLevel supplies the levels, with many names sharing each value.
 */
namespace Obrotro.Utils.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Text;

    /// <summary>
    /// Method/message importance for trace
    /// </summary>
    public enum FunctionTraceLevel
    {
        /// <summary>
        /// Several names share one value, so the numeric value, not the name, decides filtering and
        /// the category digit; for example Fatal and CriticalError both become level 0.
        /// </summary>
        CriticalError = 0,
        Fatal = 0,
        Error = 1,
        Warning = 2,
        Fsm = 3,
        Summary = 3,
        Short = 4,
        Info = 4,
        SummaryHidden = 5,
        ShortHidden = 6,
        DefaultHidden = 7,
        /// <summary>
        /// The names the callers use, each on the level of the same meaning above; a digit or
        /// number in the name is its level.
        /// </summary>
        Critical = 0, Alarm = 0,
        ERROR = 1, Fail = 1, AoError = 1, FunctionTraceError = 1, Important = 1, INFO1 = 1,
        Warn = 2, FunctionTraceWarning = 2, FunctionTraceAlert = 2, AoImpacting = 2, DORQA = 2, MIN2 = 2, PROD = 2, Prod = 2,
        BASIC_LOG = 3, High = 3, Notice = 3, DEV3 = 3, Info3 = 3,
        INFO = 4, Info4 = 4, Normal = 4, FunctionTraceNormal = 4, AO_INFO = 4, MODERATE_TRACING = 4, Comment = 4,
        Flow = 5, FUNCTION_LOG = 5, Advanced = 5,
        Detail = 6, Detailed = 6, Diagnose = 6, Diagnostic = 6, Low = 6,
        Trace = 7, TRACE = 7,
        Debug = 9, FunctionTraceDebug = 9, Verbose = 9, VERBOSE = 9, FunctionTraceVerbose = 9, VERBOSE_LOG = 9,
        Trivial = 9, FinestInfo = 9, Lowest = 9, Sensitive = 9,
        /// <summary>
        /// These exceed Full. The MaxLevel setter clamps them to Full, and as categories they
        /// produce two-digit names such as Trace10.
        /// </summary>
        Ten = 10, Twenty = 20, Thirty = 30,
        Full = 9
    }

    /// <summary>
    /// Data type used when the trace object is trace from CDF
    /// </summary>
    /// <param name="message"></param>
    internal delegate void TraceDelegate(string message);


    /// <summary>
    /// Contains trace methods for common trace cases and can route traces to any .NET trace
    /// mechanisms including CDF.
    /// </summary>
    public class FunctionTrace
    {
        private const FunctionTraceLevel DefaultEntryExitLevel = FunctionTraceLevel.DefaultHidden;
        private string _function;
        private FunctionTraceLevel _level;

        // Builder used for serialization without need to create temporary strings
        //
        private StringBuilder _builder;

        // Used for the case where there are no tracing overhead (ship traces), and 
        // where trace should not have the function name in front.
        //
        private bool _bRaw;

        // special cases, used internally
        private static FunctionTraceLevel _MaxLevel = FunctionTraceLevel.Full;
        /// <summary>
        /// Each thread has its own pool of reusable tracers. GetTracer creates the list on first
        /// use on a thread, so Exit or FsmExit should run on the thread that obtained the tracer.
        /// </summary>
        [ThreadStatic]
        private static List<FunctionTrace> _tracers = null;
        /// <summary>
        /// Null until InitCDF runs. While null, messages go only to the .NET Trace listeners.
        /// </summary>
        private static CDFTraceListener _CdfTrace = null;

        private FunctionTrace() : this(false)
        {
        }

        /// <summary>
        /// Raw tracers write formatted messages without the method name in front.
        /// </summary>
        private FunctionTrace(bool bRaw)
        {
            _function = "";
            _level = FunctionTraceLevel.Error;
            _builder = new System.Text.StringBuilder();
            _bRaw = bRaw;
        }

        /// <summary>
        /// Replaces any earlier CDF listener. The level given here is that listener's own filter
        /// and is independent of MaxLevel.
        /// </summary>
        public static void InitCDF(System.Type moduleType, uint level)
        {
            _CdfTrace = new CDFTraceListener(moduleType, level);
        }

        /// <summary>
        /// Highest level routed to the .NET trace listeners.
        /// </summary>
        public static FunctionTraceLevel MaxLevel
        {
            get
            {
                return FunctionTrace._MaxLevel;
            }
            set
            {
                // Values above Full are clamped to it. The uint casts also turn a negative value
                // into a large number, which is clamped as well, so MaxLevel stays within 0 to 9.
                FunctionTrace._MaxLevel = ((uint)value < (uint)FunctionTraceLevel.Full) ? value : FunctionTraceLevel.Full;
            }
        }

        /// <summary>
        /// Entry trace of the calling method, found on the stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FunctionTrace Enter()
        {
            // Frame 1 is the caller of this method. NoInlining keeps this method as its own frame,
            // so the method found is the real caller. The entry trace uses DefaultHidden (7).
            return Enter(new StackFrame(1).GetMethod());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FunctionTrace Enter(FunctionTraceLevel level)
        {
            return Enter(new StackFrame(1).GetMethod(), level);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FunctionTrace Enter(FunctionTraceLevel level, string format, params object[] args)
        {
            return Enter(new StackFrame(1).GetMethod(), level, format, args);
        }

        public static FunctionTrace Enter(System.Reflection.MethodBase method)
        {
            FunctionTrace trace = GetTracer();
            trace._level = FunctionTraceLevel.DefaultHidden;
            trace.TraceEntry(method, null);
            return trace;
        }

        public static FunctionTrace Enter(System.Reflection.MethodBase method, FunctionTraceLevel level)
        {
            FunctionTrace trace = GetTracer();
            trace._level = level;
            trace.TraceEntry(method, null);
            return trace;
        }

        public static FunctionTrace Enter(System.Reflection.MethodBase method, FunctionTraceLevel level,
                                          string format, params object[] args)
        {
            FunctionTrace trace = GetTracer();
            trace._level = level;
            trace.TraceEntry(method, format, args);
            return trace;
        }

        public static FunctionTrace FsmEnter(System.Reflection.MethodBase method)
        {
            // Takes a raw tracer and writes no entry trace. The method argument is not used, so
            // _function stays empty, and FsmExit writes no exit trace either.
            FunctionTrace trace = GetTracer(true);
            trace._level = FunctionTraceLevel.Fsm;
            return trace;
        }

        private void TraceEntry(System.Reflection.MethodBase method, string format, params object[] args)
        {
            // construct parts of trace at creation to speed things up
            _builder.Remove(0, _builder.Length);
            _builder.Append(method.ReflectedType.FullName);
            // Joins type and method name; for example MyNs.Worker and Run give MyNs.Worker.Run.
            // Constructor names already start with a dot, so .ctor gives MyNs.Worker.ctor without
            // a doubled dot.
            if (method.Name[0] != '.')
            {
                _builder.Append('.');
            }
            _builder.Append(method.Name);

            _function = _builder.ToString();

            string strEntry = _function + " Entry ";
            // The custom numeric format prints the level after the literal prefix, so 7 gives
            // Entry7. For 0 the # prints no digit, giving Entry, which the CDF listener maps to
            // its plain entry trace.
            string strTraceLevel = ((uint)_level).ToString("Entry#").Trim();

            if (format == null)
            {
                // The CDF listener gets the message whatever MaxLevel is and applies its own level
                // filter, while the .NET Trace call below is filtered against MaxLevel.
                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(strEntry, strTraceLevel);
                }
                if (_level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(strEntry, strTraceLevel);
                }
            }
            else
            {
                // The builder is reused here after _function was copied out of it, so the entry
                // text and the formatted arguments share one buffer.
                _builder.Remove(0, _builder.Length);
                _builder.Append(strEntry);
                _builder.AppendFormat(format, args);

                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(_builder.ToString(), strTraceLevel);
                }
                if (_level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(_builder.ToString(), strTraceLevel);
                }
            }
        }

        /// <summary>
        /// Writes the exit line and returns this instance to the thread's pool. The caller must not
        /// use it afterwards, since a later Enter on the thread may hand it out again with new
        /// state.
        /// </summary>
        public void Exit()
        {
            string strTraceLevel = ((uint)_level).ToString("Exit#").Trim();
            string strMsg = _function + " Exit ";

            if (_CdfTrace != null)
            {
                _CdfTrace.WriteLine(strMsg, strTraceLevel);
            }

            if (_level <= _MaxLevel)
            {
                System.Diagnostics.Trace.WriteLine(strMsg, strTraceLevel);
            }

            SaveTracer(this);
        }

        public void Exit(string format, params object[] args)
        {
            string strTraceLevel = ((uint)_level).ToString("Exit#").Trim();
            // Formatting happens before the level checks, so a bad format string throws even when
            // no listener would write the message.
            string strMsg = _function + " Exit " + string.Format(format, args);

            if (_CdfTrace != null)
            {
                _CdfTrace.WriteLine(strMsg, strTraceLevel);
            }

            if (_level <= _MaxLevel)
            {
                System.Diagnostics.Trace.WriteLine(strMsg, strTraceLevel);
            }

            SaveTracer(this);
        }

        public void FsmExit()
        {
            SaveTracer(this);
        }

        /// <summary>
        /// Uses the level set at Enter for both the category and the MaxLevel filter; for example
        /// level 4 gives Trace4.
        /// </summary>
        public void Log(string format, params object[] args)
        {
            string strTraceLevel = ((uint)_level).ToString("Trace#").Trim();

            if (!_bRaw)
            {
                string strMsg = _function + " " + string.Format(format, args);

                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(strMsg, strTraceLevel);
                }

                if (_level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(strMsg, strTraceLevel);
                }
            }
            else
            {
                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(string.Format(format, args), strTraceLevel);
                }

                if (_level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(format, args), strTraceLevel);
                }
            }
        }

        /// <summary>
        /// The level given here applies to this one message only; the tracer's own _level is
        /// unchanged.
        /// </summary>
        public void Log(FunctionTraceLevel level, string format, params object[] args)
        {
            string strTraceLevel = ((uint)level).ToString("Trace#").Trim();

            if (!_bRaw)
            {
                string strMsg = _function + " " + string.Format(format, args);

                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(strMsg, strTraceLevel);
                }

                if (level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(strMsg, strTraceLevel);
                }
            }
            else
            {
                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(string.Format(format, args), strTraceLevel);
                }

                if (level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(format, args), strTraceLevel);
                }
            }
        }

        /// <summary>
        /// Maps a level to an AOLogSupport category. Info shares Short's value 4 and so maps to
        /// AOLogSupportInfo, as do all levels not listed. These names end in no digit, so the CDF
        /// listener treats them as level 0 and, not finding them in its table, writes them through
        /// its catch-all trace with the category in front.
        /// </summary>
        public void AOLogSupport(FunctionTraceLevel level, string format, params object[] args)
        {
            string strTraceLevel;

            switch (level)
            {
                case FunctionTraceLevel.Short:
                    strTraceLevel = "AOLogSupportInfo";
                    break;
                case FunctionTraceLevel.Warning:
                    strTraceLevel = "AOLogSupportWarning";
                    break;
                case FunctionTraceLevel.Error:
                    strTraceLevel = "AOLogSupportError";
                    break;
                case FunctionTraceLevel.CriticalError:
                    strTraceLevel = "AOLogSupportFatal";
                    break;
                default:
                    strTraceLevel = "AOLogSupportInfo";
                    break;
            }

            if (!_bRaw)
            {
                // Unlike Log, neither branch puts the method name in front; the branches differ
                // only in this step. Braces are removed after formatting, so placeholders are
                // still filled and only literal braces in the result are dropped.
                string strMsg = string.Format(format, args);
                // C3:212486 - Remove curly braces since they are not displayed in admin console log.
                strMsg = strMsg.Replace("{", "").Replace("}", "");

                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(strMsg, strTraceLevel);
                }

                if (level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(strMsg, strTraceLevel);
                }
            }
            else
            {
                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(string.Format(format, args), strTraceLevel);
                }

                if (level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(format, args), strTraceLevel);
                }
            }
        }

        /// <summary>
        /// Uses the Private prefix, so level 3 gives Private3, which the CDF listener sends to its
        /// private trace for that level.
        /// </summary>
        public void Private(string format, params object[] args)
        {
            string strTraceLevel = ((uint)_level).ToString("Private#").Trim();

            if (!_bRaw)
            {
                _builder.Remove(0, _builder.Length);
                _builder.Append(_function);
                _builder.Append(" ");
                _builder.AppendFormat(format, args);

                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(_builder.ToString(), strTraceLevel);
                }

                if (_level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(_builder.ToString(), strTraceLevel);
                }
            }
            else
            {
                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(string.Format(format, args), strTraceLevel);
                }

                if (_level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(format, args), strTraceLevel);
                }
            }
        }

        public void Private(FunctionTraceLevel level, string format, params object[] args)
        {
            string strTraceLevel = ((uint)level).ToString("Private#").Trim();

            if (!_bRaw)
            {
                _builder.Remove(0, _builder.Length);
                _builder.Append(_function);
                _builder.Append(" ");
                _builder.AppendFormat(format, args);

                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(_builder.ToString(), strTraceLevel);
                }

                if (level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(_builder.ToString(), strTraceLevel);
                }
            }
            else
            {
                if (_CdfTrace != null)
                {
                    _CdfTrace.WriteLine(string.Format(format, args), strTraceLevel);
                }

                if (level <= _MaxLevel)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(format, args), strTraceLevel);
                }
            }
        }

        /// <summary>
        /// Debug traces are not emitted, as CDF doesn't really have a debug trace.
        /// </summary>
        public void Debug(FunctionTraceLevel level, string format, params object[] args)
        {
        }

        /// <summary>
        /// Logs at Error with the method name in front, then writes the bare exception text to the
        /// .NET Trace listeners with no category and no MaxLevel check. This second line appears
        /// even when MaxLevel is 0 and the Error line is filtered out.
        /// </summary>
        public void Except(Exception exception)
        {
            this.Log(FunctionTraceLevel.Error, "Exception: {0}", exception.ToString());
            System.Diagnostics.Trace.WriteLine(exception.ToString());
        }

        private static FunctionTrace GetTracer()
        {
            return GetTracer(false);
        }

        /// <summary>
        /// Takes the oldest pooled instance from the front of the list, or makes a new one when the
        /// pool is empty, and resets its name, level and raw flag. The builder is kept and is
        /// cleared by the next method that uses it.
        /// </summary>
        private static FunctionTrace GetTracer(bool bRaw)
        {
            FunctionTrace trace = null;

            if (_tracers == null)
            {
                _tracers = new List<FunctionTrace>();
            }

            if (_tracers.Count > 0)
            {
                trace = _tracers[0];
                _tracers.RemoveAt(0);
                trace._function = "";
                trace._level = FunctionTraceLevel.Error;
                trace._bRaw = bRaw;
            }
            else
            {
                trace = new FunctionTrace(bRaw);
            }

            return trace;
        }

        private static void SaveTracer(FunctionTrace trace)
        {
            // Exit or FsmExit should run once per tracer, since each call adds the instance to the
            // pool again and two later Enter calls could then share it.
            trace._function = null;
            _tracers.Add(trace);
        }
    }
}

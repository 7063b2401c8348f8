namespace Obrotro.Utils.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    /// <summary>
    /// Data type used when the trace object is trace from CDIAlore
    /// </summary>
    /// <param name="format">trace format</param>
    /// <param name="args">arguments need to written to trace</param>
    internal delegate void AOLogTraceDelegate(string format, params object[] args);

    /// <summary>
    /// Specialized trace listner for CDF/CDIA.
    /// </summary>
    public class CDFTraceListener : TraceListener
    {
        private const string DefaultCategory = "Trace5";
        private Dictionary<string, TraceDelegate> _traceDelegates;
        private Dictionary<string, AOLogTraceDelegate> _traceDelegatesAO;

        private Obrotro.Diagnostics.Trace _trace;

        /// <summary>
        /// Trace level
        /// </summary>
        private uint _maxLevel = 9;
        private bool _disposed = false;

        /// <summary>
        /// Constructor for CDFTraceListener.
        /// </summary>
        /// <param name="moduleType">Assembly type of calling module/component.</param>
        /// <param name="level">Trace level</param>
        public CDFTraceListener(Type moduleType, uint level)
        {
            _trace = new Obrotro.Diagnostics.Trace(moduleType);
            this._maxLevel = level;

            // Build dictionary which is used to locate CDF trace functions
            _traceDelegates = new Dictionary<string, TraceDelegate>();

            _traceDelegatesAO = new Dictionary<string, AOLogTraceDelegate>();

            // Each key is a category string produced by FunctionTrace from a level number and a
            // prefix ("Trace#", "Entry#", "Private#"); adding a key twice would throw here, so
            // each name may appear only once per dictionary.
            _traceDelegates.Add("Trace", new TraceDelegate(_trace.TraceMsg));
            // Trace0 and Trace1 share TraceMsg1, so levels 0 and 1 look the same in CDF; only the
            // AO log tells them apart.
            _traceDelegates.Add("Trace0", new TraceDelegate(_trace.TraceMsg1));
            _traceDelegates.Add("Trace1", new TraceDelegate(_trace.TraceMsg1));
            _traceDelegates.Add("Trace2", new TraceDelegate(_trace.TraceMsg2));
            _traceDelegates.Add("Trace3", new TraceDelegate(_trace.TraceMsg3));
            _traceDelegates.Add("Trace4", new TraceDelegate(_trace.TraceMsg4));
            _traceDelegates.Add(CDFTraceListener.DefaultCategory, new TraceDelegate(_trace.TraceMsg5));
            _traceDelegates.Add("Trace6", new TraceDelegate(_trace.TraceMsg6));
            _traceDelegates.Add("Trace7", new TraceDelegate(_trace.TraceMsg7));
            _traceDelegates.Add("Trace8", new TraceDelegate(_trace.TraceMsg8));
            _traceDelegates.Add("Trace9", new TraceDelegate(_trace.TraceMsg9));

            // Only levels 0 to 4 also reach the admin-console log, and each is written in addition
            // to its CDF trace.
            _traceDelegatesAO.Add("Trace0", new AOLogTraceDelegate(_trace.AOLogCriticalError));
            _traceDelegatesAO.Add("Trace1", new AOLogTraceDelegate(_trace.AOLogImportantError));
            _traceDelegatesAO.Add("Trace2", new AOLogTraceDelegate(_trace.AOLogImportantWarning));
            _traceDelegatesAO.Add("Trace3", new AOLogTraceDelegate(_trace.AOLogCriticalInfo));
            _traceDelegatesAO.Add("Trace4", new AOLogTraceDelegate(_trace.AOLogImportantInfo));

            // Entry0 to Entry3 have no entry here, so those entry traces fall through to the
            // TraceMsg9 fallback with the category name prefixed.
            _traceDelegates.Add("Entry", new TraceDelegate(_trace.TraceEntryExit));
            // Entry4 and Exit4 use the level-5 entry/exit method, so levels 4 and 5 are not told
            // apart in CDF.
            _traceDelegates.Add("Entry4", new TraceDelegate(_trace.TraceEntryExit5));
            _traceDelegates.Add("Entry5", new TraceDelegate(_trace.TraceEntryExit5));
            _traceDelegates.Add("Entry6", new TraceDelegate(_trace.TraceEntryExit6));
            _traceDelegates.Add("Entry7", new TraceDelegate(_trace.TraceEntryExit7));
            _traceDelegates.Add("Entry8", new TraceDelegate(_trace.TraceEntryExit8));
            _traceDelegates.Add("Entry9", new TraceDelegate(_trace.TraceEntryExit9));

            _traceDelegates.Add("Exit", new TraceDelegate(_trace.TraceEntryExit));
            _traceDelegates.Add("Exit4", new TraceDelegate(_trace.TraceEntryExit5));
            _traceDelegates.Add("Exit5", new TraceDelegate(_trace.TraceEntryExit5));
            _traceDelegates.Add("Exit6", new TraceDelegate(_trace.TraceEntryExit6));
            _traceDelegates.Add("Exit7", new TraceDelegate(_trace.TraceEntryExit7));
            _traceDelegates.Add("Exit8", new TraceDelegate(_trace.TraceEntryExit8));
            _traceDelegates.Add("Exit9", new TraceDelegate(_trace.TraceEntryExit9));

            _traceDelegates.Add("Private", new TraceDelegate(_trace.TracePrivate));
            _traceDelegates.Add("Private1", new TraceDelegate(_trace.TracePrivate1));
            _traceDelegates.Add("Private2", new TraceDelegate(_trace.TracePrivate2));
            _traceDelegates.Add("Private3", new TraceDelegate(_trace.TracePrivate3));
            _traceDelegates.Add("Private4", new TraceDelegate(_trace.TracePrivate4));
            _traceDelegates.Add("Private5", new TraceDelegate(_trace.TracePrivate5));
            _traceDelegates.Add("Private6", new TraceDelegate(_trace.TracePrivate6));
            _traceDelegates.Add("Private7", new TraceDelegate(_trace.TracePrivate7));
            _traceDelegates.Add("Private8", new TraceDelegate(_trace.TracePrivate8));
            _traceDelegates.Add("Private9", new TraceDelegate(_trace.TracePrivate9));

            // Info and Warn have no digit, so they are level 0 and pass every filter; both go to
            // TraceMsg.
            _traceDelegates.Add("Info", new TraceDelegate(_trace.TraceMsg));
            _traceDelegates.Add("Warn", new TraceDelegate(_trace.TraceMsg));
            _traceDelegates.Add("Error", new TraceDelegate(_trace.TraceErr));
        }

        /// <summary>
        /// Destructor for CDFTraceListener.
        /// </summary>
        ~CDFTraceListener()
        {
            // The finalizer only empties the tables and sets the flag that makes Write drop
            // further traces; it frees nothing else.
            if (this._traceDelegates != null)
                this._traceDelegates.Clear();
            if (this._traceDelegatesAO != null)
                this._traceDelegatesAO.Clear();
            this._disposed = true;
        }


        /// <summary>
        /// Write trace to CDF using the default category.
        /// </summary>
        public override void Write(string message)
        {
            this.Write(message, CDFTraceListener.DefaultCategory);
        }

        /// <summary>
        /// Write trace to CDF
        /// </summary>
        /// <param name="message">Trace message.</param>
        /// <param name="category">Trace category. From the framework, this is Trace1...Trace9, 
        /// which is translated to the appropriate CDF Trace method name. </param>
        public override void Write(string message, string category)
        {
            // After finalization the tables are empty, so this return avoids tracing into cleared
            // state.
            if (_disposed)
                return;

            // An empty category is replaced before category[Length - 1] is read, since an empty
            // string would make that index throw.
            if ((category == null) || (category.Length == 0))
                category = CDFTraceListener.DefaultCategory;

            // Determine trace level of this message
            uint level = 0;
            // Only the last character of the category sets its level, so "Trace10" counts as level
            // 0 and any category not ending in a digit (Entry, Info, Error, AOLogSupportInfo) is
            // level 0 and always passes the filter.
            char digit = category[category.Length - 1];
            if (char.IsDigit(digit))
            {
                // A single ASCII digit always parses, giving 0 to 9; char.IsDigit also accepts
                // other Unicode decimal digits, which the conversion turns into their value.
                level = System.Convert.ToUInt32(digit.ToString());
            }

            // Filter on level
            if (level <= this._maxLevel)
            {
                // Determine which trace method to use, based on category name
                TraceDelegate traceDelegate;
                if (this._traceDelegates.TryGetValue(category, out traceDelegate))
                {
                    // emit the trace message
                    traceDelegate(message);
                }
                else
                {
                    // Workaround, to output exceptions that come throug here as categories (see FunctionTrace.Log)
                    if (!category.StartsWith("Debug", StringComparison.Ordinal))
                    {
                        // If we didn't find the appropriate trace method, revert to default 
                        // InfoTrace-like level and include category name within the message
                        this._trace.TraceMsg9(category + " " + message);
                    }
                }

                // Trace to AOLog 
                AOLogTraceDelegate aoLogTraceDelegate;
                // The AO log is checked separately from the CDF lookup, so a Trace0 to Trace4
                // message goes to both outputs.
                if (this._traceDelegatesAO.TryGetValue(category, out aoLogTraceDelegate))
                {
                    // emit the trace message
                    aoLogTraceDelegate("{0}", message);
                }
            }
        }

        /// <summary>
        /// Write trace to CDF
        /// </summary>
        /// <param name="message">Trace message.</param>
        public override void WriteLine(string message)
        {
            this.WriteLine(message, CDFTraceListener.DefaultCategory);
        }

        /// <summary>
        /// Write trace to CDF.
        /// </summary>
        /// <param name="message">Trace message.</param>
        /// <category>Trace category (e.g. TraceMsg1) </category>
        public override void WriteLine(string message, string category)
        {
            // Write and WriteLine do the same thing here; CDF entries are whole records, so no
            // newline is added.
            this.Write(message, category);
        }
    }
}

namespace Obrotro.Utils.Diagnostics
{
    using System.Diagnostics;

    /// <summary>
    /// EventTraceListener writes error messages to custom windows event log.
    /// </summary>
    public class EventTraceListener : TraceListener
    {
        private EventLog _log;

        /// <summary>
        /// Default constructor is private and is never used.
        /// </summary>
        private EventTraceListener()
        {
            _log = null;
        }

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="log">EventLog on which to write error messages. </param>
        public EventTraceListener(EventLog log)
        {
            _log = log;
        }

        /// <summary>
        /// Write method is not used
        /// </summary>
        public override void Write(string message)
        {
            // do-nothing
        }

        /// <summary>
        /// WriteLineer method is not used
        /// </summary>
        public override void WriteLine(string message)
        {
            // do-nothing
        }

        /// <summary>
        /// WriteLineer.
        /// </summary>
        /// <param name="message">message to be sent to event log</param>
        /// <param name="category">trace category</param>
        public override void WriteLine(string message, string category)
        {
            // Forwarding here means WriteLine and Write give the same event entry.
            this.Write(message, category);
        }

        /// <summary>
        /// Writes the message to the event log for the Info, Warn and Error categories.
        /// </summary>
        /// <param name="message">Text of message to be written.</param>
        /// <param name="category">trace category</param>
        public override void Write(string message, string category)
        {
            // A null log makes every write do nothing instead of throwing.
            if (this._log != null)
            {
                // Only the exact, case-sensitive names Info, Warn and Error are written; numbered
                // trace categories never reach the event log.
                if (category == "Info")
                {
                    _log.WriteEntry(message, EventLogEntryType.Information);
                }
                else if (category == "Warn")
                {
                    _log.WriteEntry(message, EventLogEntryType.Warning);
                }
                else if (category == "Error")
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
            }
        }
    }
}

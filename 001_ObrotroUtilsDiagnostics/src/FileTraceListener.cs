namespace Obrotro.Utils.Diagnostics
{
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.IO;
    using System.Reflection;

    /// <summary>
    /// TraceListener for writing traces to a file. This listener will add a timestamp
    /// to the beginning of each trace to assist with correllating events.
    /// </summary>
    public class FileTraceListener : TraceListener
    {
        const string DefaultCategory = "Trace5";
        private FileStream _file = null;
        private StreamWriter _log = null;

        /// <summary>
        /// Trace level.
        /// </summary>
        private uint _maxLevel = 9;


        /// <summary>
        /// Constructor for FileTraceListener.
        /// </summary>
        /// <param name="logname">Name of the log file, created in the temporary folder.</param>
        /// <param name="level">Trace level</param>
        public FileTraceListener(string logname, uint level)
        {
            this._maxLevel = level;
            this.CreateLog(logname);
        }

        /// <summary>
        /// Sets up the log file.  This is smart enough to handle multiple instances of each 
        /// ControlPlane component.  New log files will be created for each run, named by
        /// date/time.
        /// </summary>
        /// <param name="logname">Name of log file</param>
        private void CreateLog(string logname)
        {
            // split logname into name + extension
            string ext = ".log";
            // idxext > 0 keeps a leading dot as part of the name, so ".trace" becomes
            // ".trace_<stamp>.log" rather than an empty name.
            int idxext = logname.LastIndexOf('.');
            if (idxext > 0)
            {
                ext = logname.Substring(idxext);
                logname = logname.Substring(0, idxext);
            }

            // Modify file name with date/time so it's unique and sorts nicely
            DateTime now = DateTime.Now;
            // Example: "svc.txt" at 14:05:09 on 3 March 2024 gives
            // "<temp>svc_2024-03-03_14-05-09.txt"; two runs starting in the same second get the
            // same path, and FileMode.Create overwrites the earlier file.
            string path = String.Format("{0}{1}_{2:yyyy-MM-dd}_{2:HH-mm-ss}{3}",
                Path.GetTempPath(), logname, now, ext);

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short,
                "Path: {0}", path);

            // Create trace file and prepare to write trace
            try
            {
                // FileShare.Read lets other processes read the log while this one writes to it.
                this._file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                this._log = new StreamWriter(this._file);
            }
            catch (Exception ex)
            {
                // If opening fails, the listener stays without a writer, and every write method
                // then returns early.
                ft.Except(ex);
                // If the writer fails after the stream opened, the stream is disposed; the fields
                // are still set to the disposed objects.
                if (this._log != null)
                    this._log.Dispose();
                if (this._file != null)
                    this._file.Dispose();
            }

            ft.Exit();
        }

        /// <summary>
        /// Overrides TraceListener.WriteLine
        /// </summary>
        /// <param name="message">Trace message.</param>
        public override void WriteLine(string message)
        {
            this.WriteLine(message, "Trace");
        }

        
        /// <summary>
        /// Overrides TraceListener.WriteLine
        /// </summary>
        /// <param name="message">Trace message.</param>
        public override void WriteLine(string message, string category)
        {
            if (this._log == null)
                return;

            if ((category == null) || (category.Length == 0))
                category = FileTraceListener.DefaultCategory;

            int level = 0;
            // As in CDFTraceListener, only the last character gives the level, and a category
            // without a final digit is level 0 and is always written.
            char digit = category[category.Length - 1];
            if (char.IsDigit(digit))
            {
                level = digit - '0';
            }

            if (level <= this._maxLevel)
            {
                // Each line has the managed thread id in hex, the local time to the millisecond,
                // and the category, so lines from different threads can be matched.
                _log.WriteLine("[{0,4:x}] {1,18} {2,8}: {3}",
                    Thread.CurrentThread.ManagedThreadId,
                    DateTime.Now.ToString("MM/dd HH:mm:ss:fff"),
                    category, message);
                // Flushing after every line keeps the file current if the process ends suddenly,
                // at the cost of one write per trace.
                this._log.Flush();
            }
        }

        
        /// <summary>
        /// Overrides TraceListener.Write
        /// </summary>
        /// <param name="message">Trace message.</param>
        public override void Write(string message)
        {
            if (this._log != null)
            {
                // Raw Write has no level filter and no timestamp; it always goes to the file while
                // the writer exists.
                this._log.Write(message);
                this._log.Flush();
            }
        }

        /// <summary>
        /// Overrides TraceListener.Write
        /// </summary>
        /// <param name="message">Trace message.</param>
        public override void Write(string message, string category)
        {
            if (this._log != null)
            {
                if ((category == null) || (category.Length == 0))
                    category = FileTraceListener.DefaultCategory;

                int level = 0;
                char digit = category[category.Length - 1];
                if (char.IsDigit(digit))
                {
                    level = digit - '0';
                }

                if (level <= this._maxLevel)
                {
                    // Write with a category adds no newline, so the next trace continues on the
                    // same line.
                    this._log.Write(category + ":\t" + message);
                    this._log.Flush();
                }
            }
        }
    }
}

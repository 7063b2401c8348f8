/*
 * Gathers diagnostic text for a user's session and writes it to the user's UEP path. Each source
 * is wrapped in a LogFetcher whose Content getter returns a block of text with a header, or an
 * empty string when the source is missing or cannot be read. The two Collect methods build ordered
 * lists of fetchers only when extended diagnostics are enabled in the layer settings, and they
 * join the blocks in list order. LeaveDiagnosticLogs then joins the post-detach and pre-detach
 * strings and passes them to the attach/detach service inside the request context's AsUser call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Appender;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class DiagnosticLogfileService : IDiagnosticLogfileService
    {
        /// <summary>
        /// One logger serves the outer service and all nested fetchers, because nested classes can
        /// reach this private static field.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IUserLayerService _userLayerService;
        private readonly IUserLayerAttachDetachService _userLayerAttachDetach;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IFileService _fileService;

        public DiagnosticLogfileService(IUserLayerService userLayerService, IUserLayerAttachDetachService userLayerAttachDetachService, ILayerSettingsService layerSettingsService, IFileService fileService)
        {
            _userLayerService = userLayerService;
            _userLayerAttachDetach = userLayerAttachDetachService;
            _layerSettingsService = layerSettingsService;
            _fileService = fileService;
        }

        /// <summary>
        /// Each of these four wrappers reads the current value from the layer settings on every
        /// call, so a changed setting applies to the next collection.
        /// </summary>
        internal protected bool CollectExtendedLogsRequired()
        {
            return _layerSettingsService.CollectExtendedDiags;
        }

        internal protected string ExtendedLogFilter()
        {
            return _layerSettingsService.ExtendedDiagFilter;
        }

        internal protected int DiagLogsEventLogLimit()
        {
            return _layerSettingsService.DiagLogsEventLogLimit;
        }

        internal protected int DiagLogsEventLogTrimLength()
        {
            return _layerSettingsService.DiagLogsEventLogTrimLength;
        }

        /// <summary>
        /// Returns without writing when the user has no UEP path. Any exception from the write is
        /// logged as a warning and not rethrown.
        /// </summary>
        public void LeaveDiagnosticLogs(IRequestContext context, string postDetachLogs, string preDetachLogs)
        {
            var uepPath = _userLayerService.GetUepPath(context.User);
            if (uepPath == null)
            {
                Log.InfoFormat("No uepPath for windowsId '{0}', not leaving logoff.txt on the share", context.User.Name);
                return;
            }

            Log.InfoFormat("Leaving diags for windowsId '{0}' at path '{1}'", context.User.Name, uepPath);

            // In the written text, the post-detach logs come first and the pre-detach logs follow.
            var logs = postDetachLogs + preDetachLogs;
            try
            {
                // The write is wrapped in context.AsUser, and the true the lambda returns is not
                // used here.
                context.AsUser(() =>
                {
                    _userLayerAttachDetach.LeaveDiagnosticFile(uepPath, context.User, false, logs);
                    return true;
                });
            }
            catch (Exception e)
            {
                Log.WarnFormat("Failed leaving logs for windowsId '{0}' at path '{1}', exception\n{2}", context.User.Name, uepPath, e);
            }
        }

        /// <summary>
        /// The base fetcher reads one text file. It also stores the filter and the two event-log
        /// limits so that subclasses share one constructor. Plain file reading uses only the path
        /// and the filter.
        /// </summary>
        internal class LogFetcher
        {
            protected string LogPath;
            protected string LogFilter;
            protected int EventLogLimit;
            protected int EventLogTrimLimit;

            /// <summary>
            /// An empty filter turns off trimming. Both limits default to 0, and an EventLogFetcher
            /// with a limit of 0 formats no events.
            /// </summary>
            internal LogFetcher(string path, string filter = "", int eventLimit = 0, int eventTrimLimit = 0)
            {
                LogPath = path;
                LogFilter = filter;
                EventLogLimit = eventLimit;
                EventLogTrimLimit = eventTrimLimit;
            }

            internal virtual string Content
            {
                get
                {
                    var content = "";
                    // Environment variables in the path, such as %ALLUSERSPROFILE%, are expanded
                    // before the existence check.
                    var expandedPath = Environment.ExpandEnvironmentVariables(LogPath);
                    Log.InfoFormat("Looking for logfile '{0}'", expandedPath);
                    if (File.Exists(expandedPath))
                    {
                        try
                        {
                            // The file is opened read-only with FileShare.ReadWrite so that it can
                            // still be read while another process has it open for writing.
                            using (var fileStream = new FileStream(expandedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) // the file was opened without the FileShare.ReadWrite option: System.IO.IOException "The process cannot access the file 'D:\ulayer.log' because it is being used by another process.
                            using (var streamReader = new StreamReader(fileStream))
                            {
                                content = streamReader.ReadToEnd();
                            }

                            Log.InfoFormat("read {0} chars from {1}", content.Length, expandedPath);

                            // With a filter, only the tail of the file is kept, starting from the
                            // line that holds the last match. Example: content "a\nx START\ny"
                            // with filter "START" gives pos 4. The newline before it is at 1, so
                            // the kept text is "\nx START\ny", and its newlines then become CRLF.
                            // No match, or a match at index 0, keeps the whole content with its
                            // line endings unchanged.
                            if (!string.IsNullOrEmpty(LogFilter))
                            {
                                var pos = content.LastIndexOf(LogFilter, StringComparison.Ordinal);
                                if (pos > 0)
                                {
                                    var linepos = content.LastIndexOf('\n', pos);
                                    // If the match is on the first line there is no earlier
                                    // newline, so the cut starts at the match itself.
                                    if (linepos >= 0) pos = linepos;
                                    content = content.Substring(pos);
                                    content = content.Replace("\n", "\r\n");
                                    Log.InfoFormat("filtered {0} size is {1}", expandedPath, content.Length);
                                }
                            }

                            // The header names the expanded path. A missing file, or a read that
                            // throws, adds an empty string instead of a block.
                            content = expandedPath + " log file:\r\n\r\n" + content + "\r\n";
                        }
                        catch (Exception e)
                        {
                            Log.WarnFormat("Failed to collect file: {0}\r\n {1} ", expandedPath, e);
                        }

                    }
                    else
                    {
                        Log.InfoFormat("logfile {0} not found", expandedPath);
                    }

                    return content;
                }
            }

        }

        /// <summary>
        /// used for ulayer and others that use apache commons logger - gets the actual log file path from log4net appender 
        /// not the environment config/registry which will sometimes contain the wrong path 
        /// </summary>
        internal class RollingAppenderFetcher : LogFetcher
        {
            /// <summary>
            /// The base constructor runs first. The path is then replaced by the file of the first
            /// appender in the logger repository whose type is exactly RollingFileAppender, so a
            /// subclass of that appender does not match. If none is found, the given path is kept.
            /// The filter and limits set by the base constructor stay as they are.
            /// </summary>
            internal RollingAppenderFetcher(string path, string filter = "", int eventLimit = 0, int eventTrimLimit = 0) : base(path, filter, eventLimit, eventTrimLimit)
            {

                LogPath = null;
                // get the actual log file name from the logger appenders, not the environment (which often has the wrong path)
                foreach (var appender in Log.Logger.Repository.GetAppenders())
                {
                    var appenderType = appender.GetType();
                    Log.InfoFormat("found log appender of type {0}", appenderType);
                    if (appenderType != typeof(RollingFileAppender))
                        continue;

                    // The as-cast cannot give null here: the exact type check above guarantees a
                    // RollingFileAppender, which derives from FileAppender.
                    LogPath = (appender as FileAppender).File;
                    Log.InfoFormat("Found ulayer log file at {0}", LogPath);
                    break;
                }

                if (LogPath == null)
                    LogPath = path;

            }
        }


        /// <summary>
        /// Reads a Windows event log by name instead of a file. The filter is always empty, and
        /// Content is overridden to query events instead of reading a path.
        /// </summary>
        internal class EventLogFetcher : LogFetcher
        {
            internal EventLogFetcher(string path, int eventLimit = 0, int eventTrimLimit = 0) : base(path, "", eventLimit, eventTrimLimit) { }
            internal override string Content
            {
                get
                {
                    var content = "";

                    // The XPath query selects events of level 3 or below created within the last
                    // 30 days. The cutoff is written as a UTC round-trip ("o") timestamp.
                    var queryString = "*[System/Level<=3 and System/TimeCreated/@SystemTime >= '" + DateTime.Now.AddDays(-30).ToUniversalTime().ToString("o") + "' ]";
                    Log.InfoFormat("Querying for '{0}' events, query string '{1}", LogPath, queryString);
                    var query = new EventLogQuery(LogPath, PathType.LogName, queryString);
                    Log.InfoFormat("Done querying '{0}' events", LogPath);
                    // Newest events come first, so the count limit below keeps the most recent
                    // ones.
                    query.ReverseDirection = true;

                    var eventLimit = EventLogLimit;
                    var trimLimit = EventLogTrimLimit;

                    try
                    {
                        Log.InfoFormat("Creating the logreader for '{0}' events", LogPath);
                        var eventReader = new EventLogReader(query);
                        Log.InfoFormat("Done creating the logreader for '{0}' events, logging up to {2} entries, trimming entries to {1} characters", LogPath, trimLimit, eventLimit);

                        var count = 0;
                        var ev = eventReader.ReadEvent();
                        // The loop stops at the end of the log or once eventLimit events have been
                        // counted. With a limit of 0, no event is formatted and only the header is
                        // returned.
                        while (ev != null && count < eventLimit)
                        {
                            try
                            {
                                var description = ev.FormatDescription(); // sometimes malformed, causing exceptions
                                // A null description adds no line, but it still counts toward the
                                // limit.
                                if (description != null)
                                {
                                    // Example: with trimLimit 200, a 350-character description
                                    // keeps its first 200 characters. Continuation lines are then
                                    // indented with a tab under the entry line "[time]: provider:
                                    // text".
                                    if (description.Length > trimLimit)
                                        description = description.Substring(0, trimLimit);
                                    description = description.Replace("\n", "\n\t");
                                    content += String.Format("[{1}]: {0}: {2}\r\n", ev.ProviderName, ev.TimeCreated, description);
                                }

                                // An event whose formatting throws is logged and skipped without
                                // being counted, so it does not use up the limit.
                                count++;
                            }
                            catch (Exception e)
                            {
                                Log.WarnFormat("Failed to format {0} event log entry:\r\n {1} ", LogPath, e);
                            }

                            ev = eventReader.ReadEvent();
                        }

                        Log.InfoFormat("done looping over the events, {0} {1} '{2}' events", count == eventLimit  ? "stopped at" : "found", count, LogPath);
                        // The header is added even when no events matched. If creating the reader
                        // or reading events throws, the catch returns an empty string instead; the
                        // query constructor above sits outside this try.
                        content = LogPath + " event log:\r\n\r\n" + content + "\r\n";
                        Log.InfoFormat("formatted {1} '{0}' events for the logfile", LogPath, count);
                    }
                    catch (Exception e)
                    {
                        Log.WarnFormat("Failed to collect event log: {0}\r\n {1} ", LogPath, e);
                    }

                    return content;
                }
            }
        }

        /// <summary>
        /// Lists every file under a directory tree that matches the filter pattern, one full path
        /// per line, with no file contents.
        /// </summary>
        private class DirectoryListingFetcher : LogFetcher
        {
            internal DirectoryListingFetcher(string path, string filter = "*.*") : base(path, filter) { }
            internal override string Content
            {
                get
                {
                    var expandedPath = Environment.ExpandEnvironmentVariables(LogPath);
                    // The heading uses the unexpanded path and pattern, and a missing directory
                    // yields just that heading. Exceptions from enumeration, such as from an
                    // unreadable subfolder, are not caught here and surface in the calling Collect
                    // method.
                    return LogPath + @"\" + LogFilter + "\n" +(Directory.Exists(expandedPath) ?
                        Directory.EnumerateFiles(expandedPath, LogFilter, SearchOption.AllDirectories)
                        .Aggregate(new StringBuilder(), (a, d) => a.AppendLine(d)).ToString() : string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when extended diagnostics are off. Otherwise it returns a
        /// section title followed by the service's own log, cut with the configured filter; a null
        /// filter becomes empty, which turns off filtering. Any exception appends a marker line to
        /// whatever was gathered so far.
        /// </summary>
        public string CollectPostDetachDiagnosticLogs(IWindowsId windowsId = null)
        {
            Log.InfoFormat("Collecting post-detach logs for '{0}'", windowsId != null ? windowsId.Name : "<no Id, no clue>");

            var logs = "";
            try
            {
                if (CollectExtendedLogsRequired())
                {
                    var filter = ExtendedLogFilter() ?? "";
                    logs = "\r\nExtended Diagnostic Logs\r\n";
                    // The hardcoded path is used only when no RollingFileAppender is configured.
                    List<LogFetcher> logFetchers = new List<LogFetcher> {
                        new RollingAppenderFetcher(@"%ALLUSERSPROFILE%\Ralrelia\Logs\ulayersvc.log", filter),
                    };
                    foreach (var lf in logFetchers)
                        logs += lf.Content;
                }
            }
            catch (Exception e)
            {
                Log.WarnFormat("Failed to add ulayer log to diags:\n {0}", e);
                logs += "\r\n<Exception> gathering post-detach logs\r\n";
            }

            return logs;
        }

        /// <summary>
        /// Gathers the pre-detach set only when extended diagnostics are on; otherwise it returns
        /// an empty string. Blocks appear in the order the fetchers are added: user log, service
        /// logs and config, three event logs, profile logs, exclusion files, setup script logs,
        /// then directory listings. Content is read lazily in the final loop, so an exception from
        /// any fetcher stops the rest, keeps the earlier blocks and appends a marker line.
        /// </summary>
        public string CollectPreDetachDiagnosticLogs(IWindowsId windowsId = null)
        {
            Log.InfoFormat("Collecting pre-detach logs for '{0}'", windowsId?.Name);

            var logs = "";
            try
            {
                if (CollectExtendedLogsRequired())
                {
                    var filter = ExtendedLogFilter() ?? "";
                    // The user's own layerinfo log is included only when a user id was given.
                    List<LogFetcher> logFetchers = new List<LogFetcher> {};

                    //user-specific log(s)
                    if (windowsId != null)
                        logFetchers.Add(new LogFetcher($@"c:\Users\{windowsId.CanonicalName()}\AppData\Local\Ralrelia\Logs\layerinfo.log", filter));

                    // These named files get the configured filter, and a file that is absent adds
                    // nothing.
                    logFetchers.Add(new LogFetcher(@"c:\Program Files\Ralrelia\Uniservice\Log\Log0.txt", filter));
                    logFetchers.Add(new LogFetcher(@"c:\Program Files\Ralrelia\Uniservice\Log\UniBilcLogs.txt", filter));
                    logFetchers.Add(new LogFetcher(@"c:\Program Files\Ralrelia\Etc\UserLayer.json", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Program Files\Ralrelia\Uniservice\UserScripts\PrivilegedLogon.log", filter));
                    // All three event logs use the same count and trim limits from the layer
                    // settings.
                    logFetchers.Add(new EventLogFetcher("Application", DiagLogsEventLogLimit(), DiagLogsEventLogTrimLength()));
                    logFetchers.Add(new EventLogFetcher("System", DiagLogsEventLogLimit(), DiagLogsEventLogTrimLength()));
                    logFetchers.Add(new EventLogFetcher("Microsoft-Windows-TWinUI/Operational", DiagLogsEventLogLimit(), DiagLogsEventLogTrimLength()));

                    //user-specific profmgmt log
                    if (windowsId != null)
                    {
                        var profileLogFolder = Environment.ExpandEnvironmentVariables(@"c:\Windows\System32\logfiles\UserProfileManager");
                        if (_fileService.DirectoryExists(profileLogFolder))
                        {
                            // Matches logs in the top folder only whose names start with the
                            // user's domain name and end with "#", this machine's name and
                            // "_pm.log". Each match is read whole, without the filter.
                            var filePattern = $"{windowsId.DomainName()}*#{Environment.MachineName}_pm.log";
                            var litter = _fileService.DirectoryInfoGetFiles(profileLogFolder, filePattern, SearchOption.TopDirectoryOnly);
                            logFetchers.AddRange(litter.Select(f => new LogFetcher(f.FullName)));
                        }
                    }

                    if (_fileService.DirectoryExists(@"C:\Program Files\Ralrelia\Uniservice\UserExclusions"))
                    {
                        var exclusionFile = _fileService.DirectoryEnumerateFiles(@"C:\Program Files\Ralrelia\Uniservice\UserExclusions", "*.txt", SearchOption.TopDirectoryOnly);
                        // Every .txt file in the exclusions folder is read whole, without the
                        // filter.
                        logFetchers.AddRange(exclusionFile.Select(exclusion => new LogFetcher(exclusion)));
                    }

                    logFetchers.Add(new LogFetcher(@"c:\Windows\setup\scripts\kmsdir\PerfGenRecompile.log", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Windows\Setup\Scripts\Kmsdir\kmssetup.log", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Windows\Setup\Scripts\Kmsdir\gposetup.log", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Windows\Setup\Scripts\Kmsdir\runato.log", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Windows\Setup\Scripts\Kmsdir\StartCCMEXEC.log", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Windows\Setup\Scripts\ActivateOfflice_log.txt", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Windows\Setup\Scripts\envsetup.log", filter));
                    logFetchers.Add(new LogFetcher(@"C:\Windows\Setup\Scripts\kmsdir\GenRandomQMID.log", filter));

                    // These listings are recursive and give file paths only, not contents.
                    logFetchers.Add(new DirectoryListingFetcher(@"C:\Program Files\Ralrelia", "*.*"));
                    logFetchers.Add(new DirectoryListingFetcher(@"C:\ProgramData\Ralrelia", "*.*"));
                    logFetchers.Add(new DirectoryListingFetcher(@"C:\Windows\Setup\Scripts\ObrotroDefaultExclusions", "*.*"));

                    // Each fetcher's Content is computed here, one at a time, and appended in list
                    // order.
                    foreach (var lf in logFetchers)
                        logs += lf.Content;
                }
            }
            catch (Exception e)
            {
                Log.WarnFormat("Failed to collect diags:\n {0}", e);
                logs += "\r\n<Exception> gathering pre-detach logs\r\n";
            }

            return logs;
        }
    }
}

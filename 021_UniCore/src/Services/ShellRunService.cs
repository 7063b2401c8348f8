using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Uni.Core.Interfaces;

namespace Uni.Core.Services
{
    public class ShellRunService : IShellRunService
    {
        public IShellRunner Create(string fileName, string arguments, params object[] formatArgs)
        {
            // Arguments are formatted only when format arguments are given, so braces in plain
            // arguments are not taken as placeholders.
            return new ShellRunner(new ProcessStartInfo(fileName, formatArgs == null || formatArgs.Length == 0 ? arguments : string.Format(arguments, formatArgs)));
        }

        /// <summary>
        /// Returns whether the process started. Output lists are filled even on failure, and the
        /// exit code is -1 when none is known.
        /// </summary>
        public bool Run(string workingDirectory, string fileName, string arguments, out IList<string> stdErr, out IList<string> stdOut, out int exitCode)
        {
            var runner = new ShellRunner(new ProcessStartInfo(fileName, arguments ?? string.Empty) { WorkingDirectory = workingDirectory ?? string.Empty });
            ShellRunResult result;
            try
            {
                result = runner.Run();
            }
            catch (Exception e)
            {
                // A start failure is logged and reported through stdErr instead of thrown.
                ShellRunner.Log.ErrorFormat("Could not run '{0}': {1}", fileName, e.Message);
                result = new ShellRunResult();
                result.StdErr.Add(e.Message);
            }
            stdErr = result.StdErr;
            stdOut = result.StdOut;
            exitCode = result.ExitCode ?? -1;
            return runner.Ran;
        }

        public void Run(string workingDirectory, string fileName, string arguments, string verb, bool useShellExecute, bool waitForExit, bool logOutput, bool createNoWindow)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                WorkingDirectory = workingDirectory ?? string.Empty,
                Verb = verb ?? string.Empty,
                CreateNoWindow = createNoWindow,
            };
            // With shell execute nothing is redirected, so the logging handlers never receive
            // lines.
            new ShellRunner(startInfo, useShellExecute).WaitForExit(waitForExit).LogOutput(logOutput, logOutput).Run();
        }

        private class ShellRunner : IShellRunner
        {
            internal static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            private readonly ProcessStartInfo _startInfo;
            private readonly List<Action<string>> _stdOutHandlers = new List<Action<string>>();
            private readonly List<Action<string>> _stdErrHandlers = new List<Action<string>>();
            private bool _wait = true;

            public ShellRunner(ProcessStartInfo startInfo, bool useShellExecute = false)
            {
                _startInfo = startInfo;
                // Redirection needs UseShellExecute false, so both follow it; without the shell,
                // no window is ever shown.
                _startInfo.UseShellExecute = useShellExecute;
                _startInfo.RedirectStandardOutput = !useShellExecute;
                _startInfo.RedirectStandardError = !useShellExecute;
                _startInfo.CreateNoWindow |= !useShellExecute;
            }

            public bool Ran { get; private set; }

            public IShellRunner LogOutput(bool stdOut = true, bool stdErr = true)
            {
                if (stdOut)
                {
                    _stdOutHandlers.Add(s => Log.InfoFormat("{0}: {1}", _startInfo.FileName, s));
                }
                if (stdErr)
                {
                    _stdErrHandlers.Add(s => Log.WarnFormat("{0}: {1}", _startInfo.FileName, s));
                }
                return this;
            }

            public IShellRunner WaitForExit(bool wait)
            {
                _wait = wait;
                return this;
            }

            public IShellRunner HandleStdOut(Action<string> handler)
            {
                _stdOutHandlers.Add(handler);
                return this;
            }

            public IShellRunner HandleStdErr(Action<string> handler)
            {
                _stdErrHandlers.Add(handler);
                return this;
            }

            /// <summary>
            /// Runs the blocking Run on the thread pool.
            /// </summary>
            public Task<ShellRunResult> RunAsync() => Task.Run(() => Run());

            /// <summary>
            /// Starts the program; when waiting, returns its exit code and output once it ends.
            /// </summary>
            public ShellRunResult Run()
            {
                var result = new ShellRunResult();
                var process = new Process { StartInfo = _startInfo };
                // Handlers are attached before Start so no early line is lost.
                Attach(process, true, result.StdOut, _stdOutHandlers);
                Attach(process, false, result.StdErr, _stdErrHandlers);
                process.Start();
                Ran = true;
                // Both streams are redirected together, so one flag covers both reads.
                if (_startInfo.RedirectStandardOutput)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                // Without waiting, the process is not disposed and ExitCode stays null; output may
                // still reach the result afterwards.
                if (_wait)
                {
                    using (process)
                    {
                        // The parameterless wait also waits for redirected output to be read to
                        // its end.
                        process.WaitForExit();
                        result.ExitCode = process.ExitCode;
                    }
                }
                return result;
            }

            private static void Attach(Process process, bool stdOut, IList<string> lines, IList<Action<string>> handlers)
            {
                DataReceivedEventHandler received = (o, e) =>
                {
                    // Null data marks the end of the stream.
                    if (e.Data == null)
                    {
                        return;
                    }
                    // Output and error events arrive on other threads; the lock keeps each
                    // stream's list and handlers in order.
                    lock (lines)
                    {
                        lines.Add(e.Data);
                        foreach (var handler in handlers)
                        {
                            handler(e.Data);
                        }
                    }
                };
                if (stdOut)
                {
                    process.OutputDataReceived += received;
                }
                else
                {
                    process.ErrorDataReceived += received;
                }
            }
        }
    }
}

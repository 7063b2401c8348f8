using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Uni.Core.Interfaces
{
    /// <summary>
    /// Runs programs.
    /// </summary>
    public interface IShellRunService
    {
        /// <summary>
        /// A runner for the program; the arguments are a format filled by formatArgs, if any.
        /// </summary>
        IShellRunner Create(string fileName, string arguments, params object[] formatArgs);

        /// <summary>
        /// Runs the program and waits for it; false when it could not be run.
        /// </summary>
        bool Run(string workingDirectory, string fileName, string arguments, out IList<string> stdErr, out IList<string> stdOut, out int exitCode);

        /// <summary>
        /// Starts the program, through the shell if useShellExecute is true.
        /// </summary>
        void Run(string workingDirectory, string fileName, string arguments, string verb, bool useShellExecute, bool waitForExit, bool logOutput, bool createNoWindow);
    }

    public interface IShellRunner
    {
        /// <summary>
        /// True once the program was started.
        /// </summary>
        bool Ran { get; }
        IShellRunner LogOutput(bool stdOut = true, bool stdErr = true);
        IShellRunner WaitForExit(bool wait);
        IShellRunner HandleStdOut(Action<string> handler);
        IShellRunner HandleStdErr(Action<string> handler);
        ShellRunResult Run();
        Task<ShellRunResult> RunAsync();
    }

    public class ShellRunResult
    {
        /// <summary>
        /// Null when the runner did not wait for the program to end.
        /// </summary>
        public int? ExitCode { get; set; }
        public IList<string> StdOut { get; } = new List<string>();
        public IList<string> StdErr { get; } = new List<string>();
    }
}

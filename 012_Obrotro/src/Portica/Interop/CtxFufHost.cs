using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Obrotro.Portica.Base;
using Obrotro.Utils.HelperFunctions;

namespace Obrotro.Portica.Interop
{

    //
    // Class Name: CtxFufHost
    //
    // Class Description:
    //   Class supporting the launch of the portica's CtxFuf process. Manage stop notifications and restart of the CtxFuf in the event that it 
    //   exits
    //
    class CtxFufHost
    {

        //
        // Event used for signaling the process monitor thread to stop.
        //
        AutoResetEvent _ctxFufMonitorThreadStopEvent;

        //
        // The CtxFuf process
        //
        Process _ctxFufProcess;

        //
        // Name of the event used to tell the CtxFuf process to stop
        //
        const string _ctxFufStopEventName = "Local\\ctxfuf_stop";

        //
        // Executable name of the CtxFuf process
        //
        const string _ctxFufExeName = "CtxFeatureUF.exe";

        //
        // File Name of the process to be executed (should be a file qualified FS path)
        //
        string _ctxFufHostFullPath = "";

        //
        // Monitors the CtxFuf process. The method CtxFufProcessMonitor() is the thread function.
        //
        Thread _ctxFufProcessMonitorThread;

        //
        // CtxFufHost() Object Constructor
        //
        public CtxFufHost()
        {
            // Exceptions are logged and swallowed; on failure the path stays empty or partial and
            // the later Start call fails instead.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The executable lives in the 64-bit bin folder of the install location.
                _ctxFufHostFullPath = Singleton<CtxInstallHelper>.Instance.InstallPathBinFolder64;
                // Plain concatenation, so InstallPathBinFolder64 must end in a separator for the
                // path to be valid.
                _ctxFufHostFullPath += _ctxFufExeName;
                trace.Log(FunctionTraceLevel.High, "CtxFuf Host Path: {0}", _ctxFufHostFullPath);
            }
            catch (Exception exc)
            {
                trace.Except(exc);
            }
            finally
            {
                trace.Exit();
            }
        }

        //
        // StartCtxFufHost()
        //
        public void StartCtxFufHost()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Reset here and set to true only by the monitor thread after a successful start,
                // so a Stop issued before that point does nothing.
                _ctxFufStarted = false;

                // A new event for each start; the monitor lambda reads the field, so calling Start
                // twice replaces the event the earlier thread waits on.
                _ctxFufMonitorThreadStopEvent = new AutoResetEvent(false);

                //
                // Create a new thread who's purpose in life is to monitor the ctxfuf.exe process and restart it 
                // in the event that it exits.
                //
                trace.Log(FunctionTraceLevel.High, "CtxFuf: Starting process monitor thread");
                // The thread only runs the async method up to its first await; the rest continues
                // on thread-pool threads, so Join below returns early and does not show when
                // monitoring has ended.
                _ctxFufProcessMonitorThread = new Thread(() => CtxFufProcessMonitor(_ctxFufMonitorThreadStopEvent));
                _ctxFufProcessMonitorThread.Start();
            }
            catch (Exception exc)
            {
                trace.Except(exc);
            }
        }

        bool _ctxFufStarted = false;

        //
        // StopCtxFufHost()
        //
        // A call to this method results in the CtxFuf.exe process being stopped.
        //
        public void StopCtxFufHost()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log(FunctionTraceLevel.High, "CtxFuf: Signaling process monitor thread Stop Event");

            // Skipped when the process never started, so no stop event is opened that may not
            // exist.
            if (_ctxFufStarted)
            {
                try
                {
                    //
                    // Stop the thread monitoring the ctxfuf.exe process first as it would otherwise restart the
                    // ctxfuf.exe process once it detects that it has exited.
                    //
                    _ctxFufMonitorThreadStopEvent.Set();
                    // Bounded wait so the service stop cannot hang for more than five seconds on
                    // this thread.
                    _ctxFufProcessMonitorThread.Join(5000);

                    trace.Log(FunctionTraceLevel.High, "CtxFuf: Signaling CtxFuf Stop Event");
                    // OpenExisting throws if the process has not created the named event; the
                    // catch below logs that case.
                    if (!EventWaitHandle.OpenExisting(_ctxFufStopEventName).Set())
                        trace.Log(FunctionTraceLevel.High, "CtxFuf: Stop Event Set Failed");
                }
                catch (Exception exc)
                {
                    trace.Except(exc);
                }
            }

            // Logged even when nothing was started or stopping failed.
            trace.Log(FunctionTraceLevel.High, "CtxFuf: process monitor thread exited");
        }

        //
        // CtxFufProcessMonitor()
        //
        // Argument:
        //   StopMonitorThread - Handle() to a Stop Event Object used to indicate that the thread should exit
        //
        // This method monitors the CtxFuf.exe process and ensures that it is restarted whenever it has exited.
        //
        //
        public async void CtxFufProcessMonitor(AutoResetEvent StopMonitorThread)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Created once, outside the loop, so that a single waiter observes the stop event
                // across restarts and the exit log after the loop can check which wait finished.
                Task CtxFufMonitorThreadStopTask = System.Threading.Tasks.Task.Run(() => StopMonitorThread.WaitOne());

                //
                // The CtxFuf.exe process is to be started and monitor
                //
                while (true)
                {
                    // A fresh Process object per launch; the old one is replaced without being
                    // disposed.
                    _ctxFufProcess = new Process();
                    _ctxFufProcess.StartInfo.UseShellExecute = false;
                    _ctxFufProcess.StartInfo.FileName = _ctxFufHostFullPath;

                    // The handler reads _ctxFufProcess, so by the time it runs the field may
                    // already refer to a newer process.
                    _ctxFufProcess.Exited += new EventHandler(CtxFufExited);
                    _ctxFufProcess.EnableRaisingEvents = true;

                    //
                    // Kick off the process
                    //
                    bool bRet = _ctxFufProcess.Start();

                    //
                    // Give up if the process could not be started.
                    //
                    if (!bRet)
                    {
                        trace.Log(FunctionTraceLevel.Low, "CtxFuf: Process start failed");
                        _ctxFufStarted = false;

                        // A failed start ends monitoring for good; no retry is made.
                        return;
                    }

                    _ctxFufStarted = true;

                    //
                    // Wait for the process to exit OR the event to stop monitoring. 
                    //
                    Task processExitTask = Task.Run(() => _ctxFufProcess.WaitForExit());

                    await Task.WhenAny(processExitTask, CtxFufMonitorThreadStopTask);

                    // If both finish together the exit wins and the process is restarted, even
                    // though a stop was requested.
                    if (processExitTask.IsCompleted)
                    {
                        trace.Log(FunctionTraceLevel.High, "CtxFuf: Process exited. Restarting CtxFuf.exe");
                        continue;
                    }
                    else
                        break;
                }

                // After the loop only a break reaches here, and that happens only when the stop
                // wait finished, so the else branch is not expected to run.
                if (CtxFufMonitorThreadStopTask.IsCompleted)
                {
                    trace.Log(FunctionTraceLevel.High, "CtxFuf: Process monitor stop event signaled");
                }
                else
                    trace.Log(FunctionTraceLevel.Low, "CtxFuf: Neither process exit nor manual event occurred within the specified time.");

                
            }
            catch (Exception exc)
            {
                trace.Except(exc);
            }

            trace.Exit();
        }

        //
        // CtxFufExited()
        //
        // This method logs the exit of the ctxfuf.exe process
        //
        private void CtxFufExited(object Sender, EventArgs e)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Runs on a thread-pool thread when the process exits.
            trace.Log(FunctionTraceLevel.High, "CtxFuf: Exit code {0}, Exit Time {1}", _ctxFufProcess.ExitCode, _ctxFufProcess.ExitTime);
            trace.Exit();
        }
    }
}

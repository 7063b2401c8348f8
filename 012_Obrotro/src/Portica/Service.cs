using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class Service
    {
        static ExitHandlers exhs;

        private static CCtxExceptionHandlerLibrary ctxEHLib;

        /// <summary>
        /// The main entry point for the process
        /// </summary>
        static int Main(string[] args)
        {
            // Trace settings are applied before anything else, so even the earliest steps are
            // logged at the chosen level.
            FunctionTrace.MaxLevel = FunctionTraceLevel.MIN2; // Current default is MIN2
            FunctionTrace.InitCDF(typeof(PorticaCDFModule), 9);
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Enable the exception handler extenstions.
            // This makes this application generate a crash dump file and leftover other exception
            // dumps whenever a crash occurs.
            try
            {
                // A failure to load the crash-dump handler is logged, and the service keeps
                // running without it.
                ctxEHLib = new CCtxExceptionHandlerLibrary();
            }
            catch
            {
                ft.Log("CtxExceptionHandler instantiation threw an exception, will not enable it for the service");
            }

            exhs = Singleton<ExitHandlers>.Instance;

            // add handler for unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            // change the current directory to be where this executable is to avoid picking up system32/config dlls
            string assemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!(String.IsNullOrWhiteSpace(assemblyPath)))
            {
                ft.Log("Current directory:{0}", assemblyPath);
                Environment.CurrentDirectory = assemblyPath;
            }

            Trace.AutoFlush = true;

            int exitCode = 0;

            PorticaService service = new PorticaService();
            // An install or uninstall switch performs that action and exits with 1 on failure;
            // with neither switch, the process runs as a service until it is stopped.
            if (Array.IndexOf(args, "-install") >= 0)
            {
                if (!Install())
                    exitCode = 1; // Failed
            }
            else if (Array.IndexOf(args, "-uninstall") >= 0)
            {
                if (!Uninstall())
                    exitCode = 1; // Failed
            }
            else
            {
                ft.Log("Start service");
                ServiceBase.Run(new ServiceBase[] { service });
            }

            ft.Exit();

            return exitCode;
        }

        private static bool Install()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bSuccess = false;

            // Set up the trace to a functional place with a unique fname, else it goes to a lame place
            string[] cmdLine = {@"/LogFile=""" + System.IO.Path.GetTempPath() + "\\PicaSvc2.InstallLog" + @"""" };
            IDictionary savedState = new Hashtable();

            AssemblyInstaller installer = new AssemblyInstaller(System.Reflection.Assembly.GetExecutingAssembly(), cmdLine);
            try 
            {
                installer.UseNewContext = true;
                // Install and Commit share one savedState dictionary, and that same dictionary is
                // what Rollback needs to undo a partial install.
                installer.Install(savedState);
                installer.Commit(savedState);
                bSuccess = true;
            }
            catch (Exception e)
            {
                if (installer != null)
                {
                    installer.Context.LogMessage(Resources.Install_UnexpectedException);
                    installer.Context.LogMessage(String.Format("{0}: {1}", e.GetType(), e.Message));
                    // A failed install is rolled back, so no half-registered service is left
                    // behind.
                    installer.Rollback(savedState);
                }
                ft.Except(e);
            }

            ft.Exit();
            return bSuccess;
        }

        private static bool Uninstall()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bSuccess = false;

            // Set up the trace to a functional place with a unique fname, else it goes to a lame place
            string[] cmdLine = { @"/LogFile=""" + System.IO.Path.GetTempPath() + "\\PicaSvc2.InstallLog" + @"""" };
            IDictionary savedState = new Hashtable();

            AssemblyInstaller installer = new AssemblyInstaller(System.Reflection.Assembly.GetExecutingAssembly(), cmdLine);
            try
            {
                installer.UseNewContext = true;
                installer.Uninstall(savedState);
                bSuccess = true;
            } catch (Exception e)
            {
                installer.Context.LogMessage(Resources.Uninstall_UnexpectedException);
                installer.Context.LogMessage(String.Format("{0}: {1}", e.GetType(), e.Message));
                ft.Except(e);
            }

            ft.Exit();
            return bSuccess;
        }

        /// <summary>
        /// This handler only logs and runs the exit handlers; it does not stop the runtime from
        /// ending the process, so a crash dump is still produced.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The exception object is cast to Exception; a thrown object of any other type would
            // fail this cast.
            Exception e = (Exception) args.ExceptionObject;

            Trace.WriteLine(
                 string.Format("UnhandledException: {0}, message={1}, Source={2} Sender={3}",
                     e.GetType(), e.Message, e.Source, sender.ToString()),
                 "Error");

            Trace.WriteLine(string.Format("Stacktrace {0}", e.StackTrace), "Error");

            // handle all exit handlers
            exhs.Handle(e);

            // IMPORTANT!! -> we need to let the process crash as otherwise the exception will be swallowed and we dont get any diagnose data!
            // this exception handler is a last resort that will be invoked only if (unexpected) exceptions bubble above our API layer! 
            Trace.WriteLine(
                "UnhandledException is fatal!!! => let the process crash (exception might originate from unmanaged code)",
                "Error"
            );
        }
    }

} // namespace Obrotro.Portica

/*
 * Entry point that configures logging and then takes one of two roles. Started from a console, it
 * installs or uninstalls the Windows service according to the first argument, and prints usage for
 * any other or missing argument. Started by the service control manager, it hosts the UplSupport
 * service.
 */
using log4net;
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace upl_support
{
    static class Program
    {
        private static readonly string UplSupportServiceName = "upl-support";

        /// <summary>
        /// Main entry point of the service.
        /// </summary>
        static void Main(string[] args)
        {
            // Loads the log4net settings from the application config file before any logger is
            // used; the started line below is written in every mode, install runs included.
            log4net.Config.XmlConfigurator.Configure();
            log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            logger.InfoFormat("*** upl-support {0} has started. ***", AssemblyVersion.Get());

            // False when the service control manager launches the process, so one executable
            // serves both roles.
            if (Environment.UserInteractive)
            {
                var usage = false;
                var exeName = Assembly.GetExecutingAssembly().Location;

                if (args.Length > 0)
                {
                    switch (args[0])
                    {
                        case "-install":
                            // Runs the installers in this executable that are marked with
                            // RunInstaller, which include ProjectInstaller.
                            ManagedInstallerClass.InstallHelper(new[] { exeName });
                            break;

                        case "-uninstall":
                            // The /u switch makes the same helper undo the installation.
                            ManagedInstallerClass.InstallHelper(new[] { "/u", exeName });
                            break;

                        default:
                            usage = true;
                            break;
                    }
                }
                else
                {
                    usage = true;
                }

                if (usage)
                {
                    Console.WriteLine("Usage: {0} [-install | -uninstall ]", UplSupportServiceName);
                    Console.WriteLine("Specify:");
                    Console.WriteLine("   -install to install the service. Run as administrator.");
                    Console.WriteLine("   -uninstall likewise.");
                }
            }
            else
            {
                ServiceBase.Run(new ServiceBase[]
                {
                    new UplSupport()
                }
                );
            }
        }
    }
}

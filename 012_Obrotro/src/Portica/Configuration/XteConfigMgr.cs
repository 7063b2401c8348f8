/*
 * Rewrites the port and the interrupted-session timeout in an XTE server configuration file, using
 * values held by the shared ConfigurationManager. The constructor reads the server root from a
 * local machine registry value and builds the conf file path. If that fails, the path stays null,
 * and SetConfig and ReadCurrentConfig check for that before touching the file. PushConfigToFile
 * reads both numbers. Only when both reads return 0 does SetConfig validate them, read the whole
 * file, substitute the values with regular expressions and write the file back. A failure there
 * raises an event-log error. The exception types listed in each handler are traced rather than
 * rethrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using Obrotro.Portica.Base;
using Obrotro.Portica.EventLog;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.Portica.Configuration
{
    internal class XteConfigMgr
    {
        #region Constants

        /// <summary>
        /// This is joined to the registry root path. For example, a root of "D:\Xte" gives
        /// "D:\Xte\conf\httpd.conf".
        /// </summary>
        private const string XteConfRelativePath = @"conf\httpd.conf";
        private const string XteRegRoot = "SOFTWARE\\Obrotro\\XTEConfig";
        private const string XteRegKeyName = "ServerRootPath";
        /// <summary>
        /// InjectParameters uses this to turn the stored seconds into the milliseconds written to
        /// the file. For example, 30 becomes 30000.
        /// </summary>
        private const uint SecToMs = 1000;

        #endregion

        #region Readonly Variables

        /// <summary>
        /// This is set only in the constructor. It stays null when the registry key or value cannot
        /// be read.
        /// </summary>
        private readonly string XteConfigFileName;

        #endregion

        #region Constructors

        /// <summary>
        ///     The constructors will set the path for the XTE conf file.
        /// </summary>
        public XteConfigMgr()
        {
            var ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                // OpenSubKey opens the key read-only and yields null when the key is absent. The
                // null case is handled below.
                using (var xteRegKey = Registry.LocalMachine.OpenSubKey(XteRegRoot))
                {
                    if (xteRegKey != null)
                    {
                        var xteRootPath = (string)xteRegKey.GetValue(XteRegKeyName);
                        // An empty or missing value leaves the path unset. Later file operations
                        // then refuse to run.
                        if (!string.IsNullOrEmpty(xteRootPath))
                            XteConfigFileName = Path.Combine(xteRootPath, XteConfRelativePath);
                        else
                            ft.Log("The XTE root path value could not be read from the registry.");
                    }
                    else
                    {
                        ft.Log("The XTEConfig root registry folder could not be opened.");
                    }
                }
            }
            catch (SecurityException e)
            {
                ft.Except(e);
            }
            catch (ObjectDisposedException e)
            {
                ft.Except(e);
            }
            catch (ArgumentException e)
            {
                ft.Except(e);
            }

            ft.Exit();
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Pushes the configuration stored in the registry or if nothing stored sets all to default values into the current
        ///     XTE configuration conf file.
        /// </summary>
        public void PushConfigToFile()
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Both numbers come from the process-wide ConfigurationManager instance.
            var me = Singleton<ConfigurationManager>.Instance;

            uint port = 0, timeout = 0;
            //Get configuration from registry and store in releveant vars.

            var portStatus = me.GetNumberValue(ConfigSystem.CgpPortNumber, ref port);
            var timeoutStatus = me.GetNumberValue(ConfigSystem.CgpTimeout, ref timeout);

            // A status of 0 means the read succeeded. The file is touched only when both values
            // were read.
            if (portStatus == 0 && timeoutStatus == 0)
            {
                if (!SetConfig((ushort)port, timeout))
                {
                    f.Log("Failed to update the CGP/XTE configuration.");
                    // Failure is reported twice: in the function trace and as an event-log entry.
                    LogError();
                }
            }
            else
            {
                f.Log("There is no updated configuration to push out, port status:{0}, timeout status:{1}", portStatus,
                    timeoutStatus);
            }

            f.Exit();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        ///     Sets the XTE configuration.
        /// </summary>
        /// <param name="port">Access port number.</param>
        /// <param name="timeout">Interrupt timeout (in seconds).</param>
        /// <returns>true for success, false for failure.</returns>
        private bool SetConfig(ushort port, uint timeout)
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            var bRes = false;
            var confFile = string.Empty;

            // The checks run in this order: config path, then port at least 1 and timeout at most
            // 999999999, then reading the file. The first failing check decides the log message.
            if (string.IsNullOrEmpty(XteConfigFileName))
                f.Log(FunctionTraceLevel.Error, "The XTE full config file name [{0}] was invalid", XteConfigFileName);
            else if (port < 1 || timeout > 999999999)
                f.Log(FunctionTraceLevel.Error, "The supplied config was invalid, port:{0} timeout:{1}", port, timeout);
            else if (ReadCurrentConfig(ref confFile))
            {
                // The file text is edited in memory. WriteOutConfig then replaces the file in one
                // write.
                InjectParameters(ref confFile, port, timeout);
                if (WriteOutConfig(confFile)) bRes = true;

                else f.Log("Failed to write out new XTE config file");
            }
            else
            {
                f.Log("Unable to read XTE configuration.");
            }

            // The result is traced on exit.
            f.Exit("{0}", bRes);

            return bRes;
        }

        /// <summary>
        ///     Injects the configured parameters into the required config file.
        /// </summary>
        /// <param name="confFile">The conf file.</param>
        /// <param name="port">Access port number.</param>
        /// <param name="timeout">Interrupt timeout (in seconds).</param>
        private void InjectParameters(ref string confFile, ushort port, uint timeout)
        {
            // The doubled braces make string.Format emit "${prefix}" literally. In the regex
            // replacement, that inserts the named prefix group, then the new number, then $1, the
            // unnamed trailing group. For example, port 8080 gives "${prefix}8080$1".
            var portConf = string.Format("${{prefix}}{0}$1", port);
            var timeoutConf = string.Format("${{prefix}}{0}$1", timeout * SecToMs);

            // With Multiline, ^ and $ match at every line. For example, "Listen 443" becomes
            // "Listen 8080". Trailing whitespace is captured and written back, so line endings
            // stay as they were.
            confFile = Regex.Replace(confFile, @"^(?<prefix>Listen\s+)\d+(\s*)$", portConf, RegexOptions.Multiline);
            // For example, "<VirtualHost *:443>" becomes "<VirtualHost *:8080>", and the ">" with
            // anything after it is kept through $1.
            confFile = Regex.Replace(confFile, @"^(?<prefix><VirtualHost\s+\*:)\d+(>\s*)$", portConf,
                RegexOptions.Multiline);
            // Only indented timeout lines match, because the prefix requires leading whitespace. A
            // 30-second timeout is written as 30000.
            confFile = Regex.Replace(confFile, @"^(?<prefix>\s+CgpInterruptedSessionTimeout\s+)\d+(\s*)$", timeoutConf,
                RegexOptions.Multiline);
        }

        /// <summary>
        ///     Simple function to fully write out the tmp config edit, to XTE config path.
        ///     This will fully override the current XTE configuration file.
        /// </summary>
        /// <param name="config">The XTE config file.</param>
        /// <returns>true for success, false for failure.</returns>
        private bool WriteOutConfig(string config)
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            var bRes = false;
            try
            {
                // The StreamWriter creates or truncates the file and writes the whole text
                // directly to it. No temporary copy is made.
                using (var sw = new StreamWriter(XteConfigFileName))
                {
                    sw.Write(config);
                }

                // This is reached only after the writer is disposed, so true means the text was
                // flushed to the file.
                bRes = true;
            }
            catch (UnauthorizedAccessException e)
            {
                f.Except(e);
            }
            catch (DirectoryNotFoundException e)
            {
                f.Except(e);
            }
            catch (PathTooLongException e)
            {
                f.Except(e);
            }
            catch (SecurityException e)
            {
                f.Except(e);
            }
            catch (ObjectDisposedException e)
            {
                f.Except(e);
            }
            catch (NotSupportedException e)
            {
                f.Except(e);
            }
            catch (IOException e)
            {
                f.Except(e);
            }
            catch (ArgumentException e)
            {
                f.Except(e);
            }

            f.Exit("{0}", bRes);

            return bRes;
        }

        /// <summary>
        ///     Reads the current XTE config into a string variable.
        /// </summary>
        /// <param name="config">The config string that is returned on success.</param>
        /// <returns>true for success, false for failure.</returns>
        private bool ReadCurrentConfig(ref string config)
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            var bRes = false;
            try
            {
                // Without a path, the method logs and returns false without attempting to open a
                // file.
                if (!string.IsNullOrEmpty(XteConfigFileName))
                    using (var sr = new StreamReader(XteConfigFileName))
                    {
                        // The whole file is read into one string, which InjectParameters then
                        // edits.
                        config = sr.ReadToEnd();
                        bRes = true;
                    }
                else
                    f.Log("Can't read as no path available for conf file.");
            }
            catch (FileNotFoundException e)
            {
                f.Except(e);
            }
            catch (DirectoryNotFoundException e)
            {
                f.Except(e);
            }
            catch (ArgumentNullException e)
            {
                f.Except(e);
            }
            catch (ArgumentException e)
            {
                f.Except(e);
            }
            catch (OutOfMemoryException e)
            {
                f.Except(e);
            }
            catch (IOException e)
            {
                f.Except(e);
            }

            f.Exit("{0}", bRes);

            return bRes;
        }

        /// <summary>
        ///     Logs the error message for failure.
        /// </summary>
        private void LogError()
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // The event carries the configuration file path that could not be updated.
            ObrotroProvider.EventWriteErrorFailedXteCfgUpdate(XteConfigFileName);
            f.Exit();
        }

        #endregion
    }
}

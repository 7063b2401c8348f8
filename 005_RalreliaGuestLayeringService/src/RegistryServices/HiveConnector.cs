using System.Reflection;
using log4net;
using Microsoft.Win32;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.LayeringService.RegistryServices
{
    /// <summary>
    /// Loads and unloads hives with advapi32's RegLoadKey and RegUnLoadKey. Both need the backup
    /// and restore privileges the service enables at its start.
    /// </summary>
    public class HiveConnector : IHiveConnector
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly INativeMethods _nativeMethods;

        public HiveConnector(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        /// <summary>
        /// A failure throws a Win32Exception.
        /// </summary>
        public void LoadHive(string hiveFile, string keyName, RegistryHive hive)
        {
            Log.InfoFormat("Loading hive '{0}' as {1}\\{2}", hiveFile, hive, keyName);
            // The RegistryHive values are the predefined keys' handle values.
            _nativeMethods.RegLoadKey(unchecked((uint)hive), keyName, hiveFile);
        }

        /// <summary>
        /// A failure is logged, not thrown, so callers go on to unmount the volume the hive file is
        /// on.
        /// </summary>
        public void UnloadHive(string keyName, RegistryHive hive)
        {
            Log.InfoFormat("Unloading hive {0}\\{1}", hive, keyName);
            var error = _nativeMethods.RegUnLoadKey(unchecked((uint)hive), keyName);
            if (error != 0)
            {
                NativeMethodLogger.LogWin32Error(error, "Could not unload hive {0}\\{1}", hive, keyName);
            }
        }
    }
}

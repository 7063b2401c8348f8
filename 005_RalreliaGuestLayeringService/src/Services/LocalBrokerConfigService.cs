/*
 * Raises the AutoLogonTimeout value under a local machine registry key to 900 when it is lower. It
 * logs the value before and after, and swallows any exception.
 */
using System;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class LocalBrokerConfigService : ILocalBrokerConfigService
    {
        /// <summary>
        /// The name of the regkey value to update
        /// </summary>
        public const string AutoLogonTimeoutVal = @"AutoLogonTimeout";

        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly IRegistryRoot registryRoot;

        public LocalBrokerConfigService(IRegistryRoot registryRoot)
        {
            this.registryRoot = registryRoot;
        }

        /// <summary>
        /// Updates the AutoLogonTimeout regkey value if it's <  900 or does not exist
        /// </summary>
        public void UpdateAutoLogonTimeout()
        {
            try
            {
                // The key is opened read-write because the timeout may be written back through the
                // same typed wrapper.
                using (var registryKey = registryRoot.LocalMachine.OpenSubKey(@"Software\Obrotro\PortICA",
                    RegistryKeyPermissionCheck.ReadWriteSubTree).As<IPortIcaKey>())
                {
                    var val = registryKey?.AutoLogonTimeout;
                    Log.InfoFormat("AutoLogonTimeout original value: {0}", val);
                    // A missing key gives a null value, and the lifted comparison null < 900 is
                    // false, so that case returns without writing. A value of 600 is raised to
                    // 900, while 900 or 1200 stay unchanged.
                    if (!(val < 900)) return;

                    registryKey.AutoLogonTimeout = 900;
                    Log.InfoFormat("Extended AutoLogonTimeout, new value: {0}", 900);
                }
            }
            catch (Exception err)
            {
                Log.ErrorFormat("Unexpected exception. Details:\n{0}", err);
            }
        }
    }
}

namespace Obrotro.Portica
{
    using Microsoft.Win32;
    using System;
    using System.Reflection;
    using Obrotro.Portica.Interop;
    using Utils.Diagnostics;

    /// <summary>
    /// A class that contains source code for reading the configuration for supporting the RemotePC feature.
    /// </summary>
    internal static class RemotePc
    {

        public static bool IsEnabled { get; private set; }

        public static bool IsEnabled_SasNotification { get; private set; }

        public static int RpcaTimeOut { get; private set; }

        public static RpcaModes RpcaMode { get; private set; }

        /// <summary>
        /// The static constructor runs once, on first access. The order matters: enablement
        /// overrides are applied first, then the defaults, then the registry policy, then the final
        /// SAS check.
        /// </summary>
        static RemotePc()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //
            // First apply any hardcoded overrides
            //
            if (PicaVdiProviders.IsVM())
            {
                IsEnabled = false;

                if (PorticaService.IsForceEnableRemotePC)
                {
                    IsEnabled = true;
                }
            }
            else
            {
                IsEnabled = true;

                if (PorticaService.IsForceDisableRemotePC)
                {
                    IsEnabled = false;
                }
            }

            IsEnabled_SasNotification = false;
            // The default of 34 matches the 30-second floor plus the same 4 seconds of grace added
            // in ReadPolicySettings.
            RpcaTimeOut = 34;
            RpcaMode = RpcaModes.RemoteUserWins;

            ReadPolicySettings();

            // The SAS setting read from policy is overridden here, so SAS notification is never
            // enabled while RemotePC is disabled.
            if (!IsEnabled)
            {
                // If RemotePc is disabled, for whatever reason, then SasNotification must be disabled as well...
                IsEnabled_SasNotification = false;
            }

            trace.Log("IsEnabled={0}", IsEnabled);
            trace.Log("IsEnabled_SasNotification={0}", IsEnabled_SasNotification);
            trace.Log("RpcaTimeout={0}", RpcaTimeOut);
            trace.Log("RpcaMode={0}", RpcaMode);
        }

        private static void ReadPolicySettings()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string keyPath = @"SOFTWARE\Obrotro\Portica\RemotePC"; // Policy write location...
            string valueNameRpcaMode = "RpcaMode"; // Possible values 1 = User Wins, 2 = Local User Wins
            string valueNameRpcaTimeout = "RpcaTimeout";
            string valueNameSasNotification = "SasNotification"; // Is SasNotification feature Enabled or Disabled

            try
            {
                // A missing key returns null, and every setting keeps its default.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        // Read value for "RpcaTimeOut" 
                        Object value1 = key.GetValue(valueNameRpcaTimeout);
                        // The value-kind check ensures the int casts below succeed; a value of any
                        // other kind is ignored.
                        if ((value1 != null) && (key.GetValueKind(valueNameRpcaTimeout) == RegistryValueKind.DWord))
                        {
                            // Only values above 30 take effect; for example, 60 becomes 64, while
                            // 30 or less leaves the default of 34.
                            if ((int)value1 > 30)
                            {
                                RpcaTimeOut = (int)value1 + 4; // To act as catchup for session agent timeout to finish as upto 30 seconds, plus some grace time                               
                            }
                        }
                        else
                        {
                            trace.Log("Failed to get registry key name value: " + valueNameRpcaTimeout);
                        }

                        // Read value for "RpcaMode" 
                        Object value2 = key.GetValue(valueNameRpcaMode);
                        if ((value2 != null) && (key.GetValueKind(valueNameRpcaMode) == RegistryValueKind.DWord))
                        {
                            // Any value other than 1 or 2 keeps RemoteUserWins.
                            if ((int)value2 == 1)
                            {
                                RpcaMode = RpcaModes.RemoteUserWins;
                            }
                            else if ((int)value2 == 2)
                            {
                                RpcaMode = RpcaModes.LocalUserWins;
                            }
                            else // Invalid value, fallback to default behaviour
                            {
                                trace.Log("Invalid value found for RpcaMode");
                            }
                        }

                        // Read value for "SasNotification" 
                        Object value3 = key.GetValue(valueNameSasNotification);
                        if ((value3 != null) && (key.GetValueKind(valueNameSasNotification) == RegistryValueKind.DWord))
                        {
                            // Any value other than 0 or 1 keeps the default of disabled.
                            if ((int)value3 == 0)
                            {
                                IsEnabled_SasNotification = false;
                            }
                            else if ((int)value3 == 1)
                            {
                                IsEnabled_SasNotification = true;
                            }// Invalid value, fallback to default behaviour (Disabled by default)
                            else
                            {
                                trace.Log("Invalid value found for SasNotification");
                            }
                        }
                    }
                    else
                    {
                        trace.Log("Failed to open subkey");
                    }
                }// end big using
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            return;
        }

    }// end class

}// end namespace

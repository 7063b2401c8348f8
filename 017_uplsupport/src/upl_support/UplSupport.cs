using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using log4net;
using Microsoft.Win32;

namespace upl_support
{
    public class UplSupport : ServiceBase
    {
        /// <summary>
        /// Local instance of <see cref="log4net"/>'s logger
        /// </summary>
        static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private RegistryUtils.NativeMethods NativeMethods;
        private IContainer components;
        private enum ALMode { UPL, ElasticLayeringOnly, Unknown }
        private readonly string SoftwarePoliciesObrotroName = "SOFTWARE\\Policies\\Obrotro";
        private readonly string UplConfigName = "UserPersonalizationLayerConfig";
        private readonly string RepositoryPathName = "RepositoryPath";
        private readonly string CustomUserLayerPathName = "CustomUserLayerPath";
        private readonly string UserLayerSizeInGbName = "UserLayerSizeInGb";
        private readonly string SoftwareRalreliaUlayerKeyName = "SOFTWARE\\Ralrelia\\Ulayer";
        private readonly string ServiceRegistryKeyPath = "SYSTEM\\CurrentControlSet\\services\\ULayer";
        private readonly string DefaultUserLayerSizeInGbName = "DefaultUserLayerSizeInGb";
        private readonly string ElasticLayersEnabled = "ElasticLayersEnabled";
        private readonly string UnikcdrvKeyName = "SYSTEM\\CurrentControlSet\\Services\\unikcdrv";
        private readonly string WinlogonUlayerKeyName = "SYSTEM\\CurrentControlSet\\Control\\Winlogon\\Notifications\\Components\\ULayer";
        private readonly string WinlogonUlayerParentKeyName = "SYSTEM\\CurrentControlSet\\Control\\Winlogon\\Notifications\\Components";
        private readonly string UlayerExePath = "C:\\Program Files\\Ralrelia\\Layering Services\\ULayer.exe";
        private readonly string AlternateElasticLayerRepositoryPathName = "AlternateElasticLayerRepositoryPath";
        private readonly string SoftwareObrotroUserPersonalizationLayer = "SOFTWARE\\Obrotro\\AppLayering\\UserPersonalizationLayer";
        private readonly string ModeValue = "Mode";


        public UplSupport()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Log.DebugFormat("[ OnStart");
            // The long wait hint keeps the service manager from timing out while the registration
            // child process and the registry work run during start.
            var serviceStatus = new RegistryUtils.NativeMethods.ServiceStatus
            {
                dwCurrentState = RegistryUtils.NativeMethods.ServiceState.SERVICE_START_PENDING,
                dwWaitHint = 100000
            };
            RegistryUtils.NativeMethods.ManageServiceStatus(ServiceHandle, ref serviceStatus);
            var mode = GetAppLayeringMode();
            switch (mode)
            {
                case ALMode.UPL:
                    RegisterUnikcdrv();
                    RegisterUniserviceDependencies();
                    SetElasticLayersEnabled(false);
                    break;
                case ALMode.ElasticLayeringOnly:
                    RegisterUnikcdrvELOnly();
                    break;
                default:
                    Log.Error("Unknown mode has been detected. Unable to proceed.");
                    // Returning here skips setting SERVICE_RUNNING, so the reported state stays
                    // start-pending, and no policy monitoring starts.
                    return;
            }
            RegisterWinlogonUlayer();
            // Policies are applied once at start because the monitor reports only later changes.
            PropagateGlobalPolicyObjects();
            // The monitor watches the policy root rather than only the UPL config subkey, so any
            // change under it triggers a full re-propagation.
            NativeMethodsThread();
            serviceStatus.dwCurrentState = RegistryUtils.NativeMethods.ServiceState.SERVICE_RUNNING;
            RegistryUtils.NativeMethods.ManageServiceStatus(ServiceHandle, ref serviceStatus);
            Log.DebugFormat("] OnStart");
        }

        void RegisterUnikcdrv()
        {
            try
            {
                // The driver key is created only when it is absent, so existing driver settings
                // are never overwritten, even after a mode change.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UnikcdrvKeyName))
                {
                    if (key == null)
                    {
                        Log.InfoFormat("Registering Unikcdrv in: '{0}'", UnikcdrvKeyName);
                        try
                        {
                            using (RegistryKey key2 = Registry.LocalMachine.CreateSubKey(UnikcdrvKeyName))
                            {
                                // String values with RegistryValueKind.DWord are converted to
                                // integers by SetValue, so for example "1" is stored as DWORD 1.
                                key2.SetValue("CAIPAddress", "0", RegistryValueKind.DWord);
                                key2.SetValue("DeviceCount", "1", RegistryValueKind.DWord);
                                key2.SetValue("ElasticLayerMode", "1", RegistryValueKind.DWord);
                                key2.SetValue("UserPersistenceEnabled", "1", RegistryValueKind.DWord);
                                key2.SetValue("VolumeCount", "1", RegistryValueKind.DWord);
                                
                                using (RegistryKey key3 = Registry.LocalMachine.CreateSubKey(UnikcdrvKeyName + @"\MachineConfig"))
                                {
                                    key3.SetValue("ControlRuleCount", "0", RegistryValueKind.DWord);
                                    key3.SetValue("State", "3", RegistryValueKind.DWord);
                                }
                                Log.InfoFormat("Registered Unikcdrv in: '{0}'", UnikcdrvKeyName);
                            }
                        }
                        catch (Exception error)
                        {
                            Log.ErrorFormat("Failed to register Unikcdrv in '{0}' : {1}", UnikcdrvKeyName, error.Message);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                Log.ErrorFormat("Error reading '{0}': '{1}'", UnikcdrvKeyName, error.Message);
            }
        }

        void RegisterUnikcdrvELOnly()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UnikcdrvKeyName))
                {
                    if (key == null)
                    {
                        Log.InfoFormat("Registering Unikcdrv in: '{0}'", UnikcdrvKeyName);
                        try
                        {
                            using (RegistryKey key2 = Registry.LocalMachine.CreateSubKey(UnikcdrvKeyName))
                            {
                                key2.SetValue("CAIPAddress", "0", RegistryValueKind.DWord);
                                key2.SetValue("DeviceCount", "1", RegistryValueKind.DWord);
                                // This differs from UPL mode only in ElasticLayerMode 6 instead of
                                // 1 and in UserPersistenceEnabled 0.
                                key2.SetValue("ElasticLayerMode", "6", RegistryValueKind.DWord);
                                key2.SetValue("UserPersistenceEnabled", "0", RegistryValueKind.DWord);
                                key2.SetValue("VolumeCount", "1", RegistryValueKind.DWord);

                                using (RegistryKey key3 = Registry.LocalMachine.CreateSubKey(UnikcdrvKeyName + @"\MachineConfig"))
                                {
                                    key3.SetValue("ControlRuleCount", "0", RegistryValueKind.DWord);
                                    key3.SetValue("State", "3", RegistryValueKind.DWord);
                                }
                                Log.InfoFormat("Registered Unikcdrv in: '{0}'", UnikcdrvKeyName);
                            }
                        }
                        catch (Exception error)
                        {
                            Log.ErrorFormat("Failed to register Unikcdrv in '{0}' : {1}", UnikcdrvKeyName, error.Message);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                Log.ErrorFormat("Error reading '{0}': '{1}'", UnikcdrvKeyName, error.Message);
            }
        }

        void RegisterWinlogonUlayer()
        {
            try
            {

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WinlogonUlayerParentKeyName))
                {

                    //Check if there is Ulayer under notifications, if not we need to install it
                    bool foundUlayer = false;
                    if (key != null)
                    {
                        string[] keys = key.GetSubKeyNames();

                        // Exact-case and case-insensitive lookups are combined so that a key
                        // differing only in case is treated as not found, which triggers
                        // re-registration instead of being accepted as present.
                        bool caseSensitiveContains = keys.Contains("ULayer");
                        bool caseInsensitiveContains = keys.Contains("ULayer", StringComparer.OrdinalIgnoreCase);

                        if (!caseSensitiveContains && caseInsensitiveContains)
                        {
                            Log.InfoFormat("ULayer appears to have changed case, will ask for a re-install :'{0}'", WinlogonUlayerKeyName);
                        }
                        else if (caseSensitiveContains)
                        {
                            foundUlayer = true;
                        }

                    }

                    if (!foundUlayer)
                    {
                        //Not found, register AL
                        Log.InfoFormat("Registering ULayer in:'{0}'", WinlogonUlayerKeyName);

                        try
                        {
                            // The process is waited on so that registration has finished before
                            // policies are propagated and monitoring starts; its exit code is not
                            // checked, so a failed registration is logged as registered.
                            ProcessStartInfo registerAL = new ProcessStartInfo(UlayerExePath, "shazam setup.register");
                            registerAL.CreateNoWindow = true;
                            registerAL.UseShellExecute = false;

                            Process installAL = System.Diagnostics.Process.Start(registerAL);
                            installAL.WaitForExit();

                            Log.InfoFormat("Registered ULayer in:'{0}'", WinlogonUlayerKeyName);
                        }
                        catch (Exception error)
                        {
                            Log.ErrorFormat("Failed to register ULayer in '{0}' : {1}", WinlogonUlayerKeyName, error);
                        }
                    }

                    Log.DebugFormat("Ulayer should be all set for key :'{0}' keyfound : {1}", WinlogonUlayerKeyName, foundUlayer);
                }
            }
            catch (Exception error)
            {
                Log.ErrorFormat("Error reading '{0}': '{1}'", WinlogonUlayerKeyName, error.Message);
            }
        }

        void RegisterUniserviceDependencies()
        {
            foreach (var name in new[] { "appreadiness", "appvstrm", "appvvemgr", "camsvc", "dosvc", "entappsvc", "staterepository", "storsvc", "wpnservice", "wsearch" })
            {
                // Registry.GetValue and SetValue need the full path including the hive name, and
                // SetValue creates the key if it is absent.
                var path = Registry.LocalMachine.Name + @"\SYSTEM\CurrentControlSet\services\" + name;
                var dependOnService = "DependOnService";
                var value = "Uniservice";

                try
                {
                    // A missing value yields an empty array, so the dependency is still added. A
                    // value that is not a multi-string makes the cast throw, which is logged for
                    // that service only, and the loop moves on.
                    var dependList = (string[])Registry.GetValue(path, dependOnService, new string[0]);
                    if (dependList != null)
                    {
                        var list = dependList.ToList();
                        // The check makes the step idempotent across restarts, so Uniservice is
                        // never listed twice.
                        if (!list.Contains(value))
                        {
                            list.Add(value);
                            Registry.SetValue(path, dependOnService, list.ToArray());
                        }
                    }
                }
                catch (Exception error)
                {
                    Log.ErrorFormat("Failed to add Uniservice dependency '{0}' : {1}", name, error);
                }
            }
        }

        void SetElasticLayersEnabled(bool _elasticLayersEnabled)
        {
            try
            {
                // Nothing is written when the service key does not exist, because the key is
                // opened and not created.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceRegistryKeyPath, true))
                {
                    if (key != null)
                    {
                        Log.DebugFormat("SetElasticLayersEnabled 'HKLM\\{0}@{1}'='{2}'", ServiceRegistryKeyPath, ElasticLayersEnabled, _elasticLayersEnabled.ToString());
                        key.SetValue(ElasticLayersEnabled, _elasticLayersEnabled ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception error)
            {
                Log.ErrorFormat("Failed to set the elastic layer mode '{0}'", error);
            }
        }

        /// <summary>
        /// Returns false when the policy key, the config subkey or the repository path is missing,
        /// or when reading fails. The size and alternate path are optional, so missing values still
        /// give true. The out values hold the defaults, null, -1 and null, on every early return.
        /// </summary>
        bool ReadGlobalPolicyObjects(out string userLayerPath, out int defaultUserLayerSizeInGb, out string alternateElasticLayerPath)
        {
            Log.InfoFormat("[ ReadGlobalPolicyObjects '{0}\\{1}'", "HKLM", SoftwarePoliciesObrotroName);

            userLayerPath = null;
            // -1 is the "not configured" sentinel that the caller checks for before writing a
            // size.
            defaultUserLayerSizeInGb = -1;
            alternateElasticLayerPath = null;

            try 
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SoftwarePoliciesObrotroName))
                {
                    if (key == null)
                    {
                        Log.InfoFormat("] ReadGlobalPolicyObjects missing key:'{0}' result:false", SoftwarePoliciesObrotroName);
                        return false;
                    }
                    try
                    {
                        using (RegistryKey uplConfigKey = key.OpenSubKey(UplConfigName))
                        {
                            if (uplConfigKey == null)
                            {
                                Log.InfoFormat("] ReadGlobalPolicyObjects missing key:'{0}\\{1}' result:false", SoftwarePoliciesObrotroName, UplConfigName);
                                return false;
                            }

                            userLayerPath = (string)uplConfigKey.GetValue(RepositoryPathName, null);
                            if (userLayerPath == null)
                            {
                                Log.InfoFormat("] ReadGlobalPolicyObjects missing value:'{0}\\{1}@{2}' result:false", SoftwarePoliciesObrotroName, UplConfigName, RepositoryPathName);
                                return false;
                            }

                            try
                            {
                                // The cast succeeds only for a DWORD value. Any other kind throws,
                                // is caught below, and leaves the size at -1 without failing the
                                // whole read.
                                defaultUserLayerSizeInGb = (int)uplConfigKey.GetValue(UserLayerSizeInGbName, -1);
                                if (defaultUserLayerSizeInGb == -1)
                                {
                                    Log.InfoFormat("] ReadGlobalPolicyObjects missing value:'{0}\\{1}@{2}' result:false", SoftwarePoliciesObrotroName, UplConfigName, UserLayerSizeInGbName);
                                }
                            }
                            catch (Exception error)
                            {
                                Log.ErrorFormat("Error reading the default user layer size.  Will use the default of 10 GB. Value being read was:'{0}\\{1}@{2}': '{3}'",
                                    SoftwarePoliciesObrotroName, UplConfigName, UserLayerSizeInGbName, error.Message);
                            }

                            alternateElasticLayerPath = (string)uplConfigKey.GetValue(AlternateElasticLayerRepositoryPathName, null);
                            if (alternateElasticLayerPath == null)
                            {
                                Log.InfoFormat("] ReadGlobalPolicyObjects missing value:'{0}\\{1}@{2}' result:true as this is an optional setting", SoftwarePoliciesObrotroName, UplConfigName, AlternateElasticLayerRepositoryPathName);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        Log.ErrorFormat("Error reading '{0}\\{1}': '{2}'", SoftwarePoliciesObrotroName, UplConfigName, error.Message);
                        return false;
                    }
                }
            }
            catch (Exception error)
            {
                Log.ErrorFormat("Error reading '{0}': '{1}'", SoftwarePoliciesObrotroName, error.Message);
                return false;
            }
            Log.InfoFormat("] ReadGlobalPolicyObjects userLayerPath:'{0}' DefaultUserLayerSizeInGb:{1:D} alternateElasticLayerPath:'{2}' result:true", userLayerPath, defaultUserLayerSizeInGb, alternateElasticLayerPath);
            return true;
        }

        void NativeMethodsThread()
        {
            NativeMethods = new RegistryUtils.NativeMethods(Microsoft.Win32.RegistryHive.LocalMachine, SoftwarePoliciesObrotroName);
            NativeMethods.RegChanged += OnRegChanged;
            NativeMethods.Error += OnRegError;
            NativeMethods.Start();
        }

        /// <summary>
        /// This is safe to call twice, since the field is cleared after unsubscribing. Both the
        /// error handler and OnStop call it.
        /// </summary>
        void StopNativeMethods()
        {
            if (NativeMethods != null)
            {
                NativeMethods.Stop();
                NativeMethods.RegChanged -= OnRegChanged;
                NativeMethods.Error -= OnRegError;
                NativeMethods = null;
            }
        }
        void OnRegChanged(object sender, EventArgs e)
        {
            // A change notification carries no detail, so every value is reread and rewritten.
            Log.DebugFormat(@"registry key has changed");
            PropagateGlobalPolicyObjects();
        }

        void PropagateGlobalPolicyObjects()
        {
            Log.DebugFormat("[ PropagateGlobalPolicyObjects");

            try
            {
                if (ReadGlobalPolicyObjects(out var userLayerPath, out var defaultUserLayerSizeInGb, out var alternateElasticLayerPath))
                {
                    // Any successful policy read turns elastic layers back on, including in UPL
                    // mode where start-up turned them off, so the value is true again after the
                    // first successful propagation.
                    SetElasticLayersEnabled(true);

                    // Determine which registry key to use depending on whether the user layer path contains tokens
                    var containsTokens = userLayerPath.Contains("%") || userLayerPath.Contains("#");
                    var registryKeytoUse = containsTokens ? CustomUserLayerPathName : RepositoryPathName;
                    Log.InfoFormat(
                        "Checking for a '%' or a '#' in the RepositoryPath GPO string '{0}', {1}, using ULayer value '{2}'",
                        userLayerPath, containsTokens ? "found one" : "not found", registryKeytoUse);

                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SoftwareRalreliaUlayerKeyName))
                    {
                        // Register repositoryPath/CustomUserLayerPath
                        Log.DebugFormat("PropagateGlobalPolicyObjects 'HKLM\\{0}@{1}'='{2}'",
                            SoftwareRalreliaUlayerKeyName, registryKeytoUse, userLayerPath);
                        key.SetValue(registryKeytoUse, userLayerPath, RegistryValueKind.String);

                        // Register defaultUserLayerSizeInGb
                        if (defaultUserLayerSizeInGb > 0)
                        {
                            Log.DebugFormat("PropagateGlobalPolicyObjects 'HKLM\\{0}@{1}'={2:D}",
                                SoftwareRalreliaUlayerKeyName, DefaultUserLayerSizeInGbName, defaultUserLayerSizeInGb);
                            key.SetValue(DefaultUserLayerSizeInGbName, defaultUserLayerSizeInGb, RegistryValueKind.DWord);
                        }

                        // Register alternateElasticLayerPath
                        if (!string.IsNullOrEmpty(alternateElasticLayerPath))
                        {
                            key.SetValue(AlternateElasticLayerRepositoryPathName, alternateElasticLayerPath, RegistryValueKind.String);
                        }
                    }
                    Log.DebugFormat(
                        "UserPersonalizationLayerConfig {0}:'{1}' DefaultUserLayerSizeInGb:{2:D} AlternateElasticLayerRepositoryPath {3}",
                        registryKeytoUse, userLayerPath, defaultUserLayerSizeInGb, alternateElasticLayerPath);
                }
            }
            catch (Exception error)
            {
                Log.ErrorFormat("PropagateGlobalPolicyObjects Exception:'{0}'", error.Message);
            }
            Log.DebugFormat("] PropagateGlobalPolicyObjects");
        }

        void OnRegError(object sender, System.IO.ErrorEventArgs e)
        {
            // After a monitor error, watching stops for the life of the service; policy changes
            // are not picked up again until a restart.
            StopNativeMethods();
            Log.ErrorFormat(@"registry monitor error '{0}'", e.GetException().Message);
        }

        protected override void OnStop()
        {
            Log.DebugFormat("[ OnStop");
            // Elastic layers are switched back on at stop, undoing the UPL-mode disable from
            // start.
            SetElasticLayersEnabled(true);
            
            var serviceStatus = new RegistryUtils.NativeMethods.ServiceStatus
            {
                dwCurrentState = RegistryUtils.NativeMethods.ServiceState.SERVICE_STOP_PENDING,
                dwWaitHint = 100000
            };
            RegistryUtils.NativeMethods.ManageServiceStatus(ServiceHandle, ref serviceStatus);
            // The monitor is stopped before reporting SERVICE_STOPPED so that no change handler
            // runs after the stop is reported.
            StopNativeMethods();
            serviceStatus.dwCurrentState = RegistryUtils.NativeMethods.ServiceState.SERVICE_STOPPED;
            RegistryUtils.NativeMethods.ManageServiceStatus(ServiceHandle, ref serviceStatus);

            Log.DebugFormat("] OnStop");
        }

        ALMode GetAppLayeringMode()
        {
            try
            {
                // CreateSubKey creates the key when it is missing, so an absent mode setting falls
                // through to the default "UPL".
                using (var key = Registry.LocalMachine.CreateSubKey(SoftwareObrotroUserPersonalizationLayer))
                {
                    if (key == null)
                    {
                        return ALMode.UPL;
                    }
                    // A non-string Mode value gives null here and is treated as UPL.
                    var value = key.GetValue(ModeValue, "UPL") as string;
                    if (string.IsNullOrEmpty(value))
                    {
                        return ALMode.UPL;
                    }
                    // Parsing ignores case, so "upl" maps to UPL. An unrecognised string throws
                    // and yields Unknown, which makes OnStart stop before any registration.
                    return (ALMode)System.Enum.Parse(typeof(ALMode), value, true);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("GetAppLayeringMode error: {0}", ex);
                return ALMode.Unknown;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // The monitor may already have been cleared by StopNativeMethods, in which case
                // only the container is disposed.
                if (NativeMethods != null)
                {
                    NativeMethods.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() { }
    }
}

/*
 * Exposes typed policy values, each read by a property getter that passes its own name to the
 * inherited FindSetting, while the attribute on it gives the registry base path, subkey, value
 * name, logon phase, default and secure default. A process-wide instance is created once through
 * Initialize and stored in Settings. The public constructors instead build standalone instances
 * tied to an explicit session id, a session key, or chosen lock and cache settings. Every path
 * sets its options before calling Init.
 */
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    public class SeamlessAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Settings stays null until Initialize runs, and the private setter means only this class
        /// can assign it.
        /// </summary>
        public static SeamlessAccessors Settings { get; private set; }

        /// <summary>
        /// Initializes the static Settings variable without preloading, so settings
        /// will be loaded on demand.
        /// </summary>
        public static void Initialize()
        {
            Initialize(false);
        }

        /// <summary>
        /// Initializes the static Settings variable. If caching is used, all reachable
        /// GPP settings will be loaded and cached in memory immediately.
        /// </summary>
        /// <param name="preload">
        /// If true, GPP settings will be loaded and cached in memory immediately.
        /// If false, settings will be loaded on demand.
        /// </param>
        public static void Initialize(bool preload)
        {
            // A second call throws instead of replacing the instance, so code already holding
            // Settings keeps the same object.
            if (Settings != null)
            {
                throw new System.InvalidOperationException("SeamlessAccessors.Initialize called repeatedly");
            }
            Settings = new SeamlessAccessors();
            // When preload is false, Caching is left as the base class sets it, and only the
            // preload case is forced to Cached.
            if (preload)
            {
                Settings.Caching = CacheSetting.Cached;
            }
            // Init runs after Caching is assigned, so it sees the chosen caching mode.
            Settings.Init();
        }

        /// <summary>
        /// Each public constructor sets its option first and then calls base.Init, so an instance
        /// is initialised before use and is independent of the static Settings.
        /// </summary>
        public SeamlessAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            base.Init();
        }

        public SeamlessAccessors(System.Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            base.Init();
        }

        public SeamlessAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            base.Init();
        }

        /// <summary>
        /// Init is not called here, because Initialize calls it after choosing the caching mode.
        /// </summary>
        private SeamlessAccessors()
        {
        }

        /// <summary>
        /// The getter below passes the property name through nameof, which stays in step if the
        /// property is renamed. The registry value name is given separately in Value.
        /// </summary>
        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"SeamlessFlags",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (int)0x00000000,
            SecureDefault = (int)0x00000000
        )]
        public int SeamlessFlags { get { return FindSetting<int>(nameof(SeamlessFlags)); } }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"LogoffCheckIntervalWin16",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (int)20000,
            SecureDefault = (int)20000
        )]
        public int LogoffCheckIntervalWin16 { get { return FindSetting<int>(nameof(LogoffCheckIntervalWin16)); } }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"WorkerFullCheckInterval",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (int)500,
            SecureDefault = (int)500
        )]
        public int WorkerFullCheckInterval { get { return FindSetting<int>(nameof(WorkerFullCheckInterval)); } }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"WorkerWaitInterval",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (int)50,
            SecureDefault = (int)50
        )]
        public int WorkerWaitInterval { get { return FindSetting<int>(nameof(WorkerWaitInterval)); } }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"LogoffCheckerStartupDelayInSeconds",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (int)0,
            SecureDefault = (int)0
        )]
        public int LogoffCheckerStartupDelayInSeconds { get { return FindSetting<int>(nameof(LogoffCheckerStartupDelayInSeconds)); } }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"LogoffCheckSysModules",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (string)@"",
            SecureDefault = (string)@""
        )]
        public string LogoffCheckSysModules { get { return FindSetting<string>(nameof(LogoffCheckSysModules)); } }

        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"LogoffCheckVisibleSysModules",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (string)@"",
            SecureDefault = (string)@""
        )]
        public string LogoffCheckVisibleSysModules { get { return FindSetting<string>(nameof(LogoffCheckVisibleSysModules)); } }

        /// <summary>
        /// The property name ends in "Flags" but the registry Value is
        /// "PublishedAppCommandLineFlag", so the string passed to FindSetting and the registry
        /// value name differ here.
        /// </summary>
        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"TWI",
            Value = @"PublishedAppCommandLineFlag",
            BasePath = @"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell",
            Default = (int)0,
            SecureDefault = (int)0
        )]
        public int PublishedAppCommandLineFlags { get { return FindSetting<int>(nameof(PublishedAppCommandLineFlags)); } }

        /// <summary>
        /// The attribute declares a bool default, but the getter reads the setting as int and
        /// returns true for any nonzero value, so a stored 1 or 2 both give true and 0 gives false.
        /// </summary>
        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"Seamless",
            Value = @"EnableDesktopWindowMonitoring",
            BasePath = @"SOFTWARE\Obrotro\ICA",
            Default = (bool)false,
            SecureDefault = (bool)false
        )]
        public bool EnableDesktopWindowMonitoring { get { return FindSetting<int>(nameof(EnableDesktopWindowMonitoring)) != 0; } }

        /// <summary>
        /// This setting, like the one above, lives under a different base path and subkey from the
        /// TWI settings before it, with a default of 3.
        /// </summary>
        [PolicySetting(
            Phase = PolicySettingsBase.Phase.Logon,
            Path = @"Seamless",
            Value = @"LogOffLingerDelayInSeconds",
            BasePath = @"SOFTWARE\Obrotro\ICA",
            Default = (int)3,
            SecureDefault = (int)3
        )]
        public int LogOffLingerDelayInSeconds { get { return FindSetting<int>(nameof(LogOffLingerDelayInSeconds)); } }
    }
}

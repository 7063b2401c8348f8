using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Accessors to the client drive mapping settings. The defaults are those the drive redirector
    /// starts from.
    /// </summary>
    public class CDMSettingsAccessors : PolicySettingsBase
    {
        /// <summary>Reads machine-wide values with the given locking and caching.</summary>
        /// <param name="locking">whether local values may override the policy</param>
        /// <param name="caching">when the registry is read</param>
        public CDMSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            // Init applies both, so they are set first.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// The setting is found by property name, not by the registry value name. Default and
        /// SecureDefault are equal here, so secure mode changes nothing.
        /// </summary>
        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "RequestTimeout",
            Default = 600, SecureDefault = 600)]
        public int RequestTimeout { get { return FindSetting<int>(nameof(RequestTimeout)); } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "MaxNetCmds",
            Default = 16, SecureDefault = 16)]
        public int MaxNetCmds { get { return FindSetting<int>(nameof(MaxNetCmds)); } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "CacheTimeout",
            Default = 60, SecureDefault = 60)]
        public int CacheTimeout { get { return FindSetting<int>(nameof(CacheTimeout)); } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "DirCacheTimeout",
            Default = 30, SecureDefault = 30)]
        public int DirCacheTimeout { get { return FindSetting<int>(nameof(DirCacheTimeout)); } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "RemovableCacheTimeout",
            Default = 10, SecureDefault = 10)]
        public int RemovableCacheTimeout { get { return FindSetting<int>(nameof(RemovableCacheTimeout)); } }

        /// <summary>
        /// A raw flag value, passed on as read.
        /// </summary>
        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "CacheFlags",
            Default = 0, SecureDefault = 0)]
        public int CacheFlags { get { return FindSetting<int>(nameof(CacheFlags)); } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "CacheSize",
            Default = 4096, SecureDefault = 4096)]
        public int CacheSize { get { return FindSetting<int>(nameof(CacheSize)); } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "EnableNewTime",
            Default = 0, SecureDefault = 0)]
        public int EnableNewTime { get { return FindSetting<int>(nameof(EnableNewTime)); } }

        /// <summary>
        /// Stored as an integer: any non-zero value reads as true, and absence gives false.
        /// </summary>
        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "DisableAsyncRead",
            Default = false, SecureDefault = false)]
        public bool DisableAsyncRead { get { return FindSetting<int>(nameof(DisableAsyncRead)) != 0; } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "DisableAsyncWrite",
            Default = false, SecureDefault = false)]
        public bool DisableAsyncWrite { get { return FindSetting<int>(nameof(DisableAsyncWrite)) != 0; } }

        [PolicySetting(Phase = Phase.Runtime, Path = "CDMSettings", Value = "ExecuteFromMappedDrive",
            Default = false, SecureDefault = false)]
        public bool ExecuteFromMappedDrive { get { return FindSetting<int>(nameof(ExecuteFromMappedDrive)) != 0; } }
    }
}

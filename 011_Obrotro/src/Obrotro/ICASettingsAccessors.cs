/*
 * Exposes policy settings as boolean properties, each reading an integer through the base class's
 * FindSetting and treating any nonzero value as true. Instances are bound to a session id, a
 * session key, or explicit locking and caching options, and each constructor stores these before
 * calling Init. A single shared instance is created once by Initialize and published through
 * Settings.
 */
using System.Security.Principal;

using Microsoft.Win32;
using Obrotro.GroupPolicy;

namespace Obrotro
{
    public class ICASettingsAccessors : Obrotro.GroupPolicy.Accessors.PolicySettingsBase
    {
        public ICASettingsAccessors(int sessionId) : base()
        {
            ExplicitSession = sessionId;
            Init();
        }

        public ICASettingsAccessors(System.Guid sessionKey) : base()
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        // Construct a policy reader with finely-specified caching behavior
        public ICASettingsAccessors(GroupPolicy.Accessors.LockSetting locking, GroupPolicy.Accessors.CacheSetting caching) : base()
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        public static ICASettingsAccessors Settings { get; private set; }
        /// <summary>
        /// Used only by Initialize, which calls Init itself after setting any caching option.
        /// </summary>
        private ICASettingsAccessors() { }
        public static void Initialize()
        {
            Initialize(preload: false);
        }
        public static void Initialize(bool preload)
        {
            // A second call throws rather than replacing the shared instance.
            if (Settings != null)
                throw new System.InvalidOperationException("ICASettingsAccessors.Initialize called repeatedly");
            Settings = new ICASettingsAccessors();
            if (preload)
                Settings.Caching = GroupPolicy.Accessors.CacheSetting.PreloadDynamic;
            Settings.Init();
        }

        [PolicySetting(Phase = Phase.Logon, Path = "", Value = "ReconnectSame",
            Default = false, SecureDefault = false)]
        public bool ReconnectSame
        {
            // The name passed to FindSetting matches the attribute's Value; a stored 0 gives
            // false, while 1 or any other integer gives true.
            get { return FindSetting<int>("ReconnectSame") != 0; }
        }

        [PolicySetting(Phase = Phase.Logon, Path = "", Value = "EnforceAutoLogon",
            Default = true, SecureDefault = true)]
        public bool EnforceAutoLogon
        {
            get { return FindSetting<int>("EnforceAutoLogon") != 0; }
        }

        [PolicySetting(Phase = Phase.Logon, Path="authentication", Value="DisableSSPI",
            Default=false, SecureDefault=false)]
        public bool DisableSSPI
        {
            get { return FindSetting<int>("DisableSSPI") != 0; }
        }

        [PolicySetting(Phase = Phase.Logon, Path="authentication", Value="DetectDelegation",
            Default=true, SecureDefault=true)]
        public bool DetectDelegation
        {
            get { return FindSetting<int>("DetectDelegation") != 0; }
        }
    }
}

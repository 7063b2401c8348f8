/*
 * Exposes end-user monitoring policy values through one shared instance made by Initialize, or
 * through instances bound to a session id, a session key, or given locking and caching; each
 * constructor sets its options before Init.
 */
using System;
using Obrotro.GroupPolicy.Accessors;


namespace Obrotro.ICA
{
    public class EUEMSettingsAccessors : PolicySettingsBase
    {
        public static EUEMSettingsAccessors Settings { get; private set; }

        public static void Initialize()
        {
            Initialize(false);
        }

        /// <summary>
        /// A second call throws, so Settings is set only once; preload makes the shared instance
        /// cache session values before Init runs.
        /// </summary>
        public static void Initialize(bool preload)
        {
            if (Settings != null)
            {
                throw new InvalidOperationException($"{nameof(EUEMSettingsAccessors)}.{nameof(Initialize)} called repeatedly");
            }

            Settings = new EUEMSettingsAccessors();
            if (preload)
            {
                Settings.Caching = CacheSetting.CacheSessionValues;
            }
            Settings.Init();
        }

        public EUEMSettingsAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        public EUEMSettingsAccessors(Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        public EUEMSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Used only by Initialize, which sets Caching before calling Init itself.
        /// </summary>
        private EUEMSettingsAccessors() {}

        /// <summary>
        /// Looked up by name via FindSetting; the attribute declares 1000 as both default and
        /// secure default.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionVariableReplacementReevaluated, Path = "EndUserMonitoring", Value = "SemsProcessingQueueLengthLimit", Default = 1000, SecureDefault = 1000)]
        public int SemsProcessingQueueLengthLimit => FindSetting<int>("SemsProcessingQueueLengthLimit");
    }
}

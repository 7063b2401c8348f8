using System;
using Obrotro.GroupPolicy.Accessors;

// @COMPONENT WinstationSettings
namespace Obrotro.ICA
{
    /// <summary>
    /// Provides accessors to computation of policies that are related to
    /// how Winstation is configured
    /// </summary>
    public class WinstationAccessors : PolicySettingsBase
    {
        /// <summary>
        /// Singleton settings object.
        /// Widely referenced in the client.
        /// </summary>
        public static WinstationAccessors Settings { get; private set; }

        /// <summary>
        /// @FUNCTION WinStationGpAccessorsInitializeGlobal
        /// @SYNTAX void WinstationAccessors.Initialize()
        /// @PURPOSE Initialize the singleton instance for using session independent accessors
        /// </summary>
        public static void Initialize()
        {
            // This behaves the same as Initialize(false), with the default caching and no preload.
            Initialize(false);
        }

        /// <summary>
        /// @FUNCTION CGPAccessorsInitialize
        /// @SYNTAX void WinstationAccessors.Initialize(bool preload)
        /// @PURPOSE Initialize the singleton instance for using session independent accessors
        /// </summary>
        /// <param name="preload">Load the property framework?</param>
        public static void Initialize(bool preload)
        {
            // The shared instance can be created only once; a second call throws, even when the
            // first call asked for a different preload value.
            if (Settings != null)
                throw new InvalidOperationException("WinstationAccessors.Initialize called repeatedly");

            // Settings is assigned before Caching is set and Init runs, so other code can see the
            // shared instance while it is still being configured. If Init throws, Settings stays
            // set and later Initialize calls will throw as well.
            Settings = new WinstationAccessors();

            // With preload, caching is bypassed before Init runs, so Init sees the bypass setting
            // when it loads.
            if (preload)
                Settings.Caching = CacheSetting.Bypass;

            // The private constructor does not call Init, so Init runs here only after the caching
            // choice is final.
            Settings.Init();
        }

        /// <summary>
        /// @FUNCTION CGPAccessorsInitializeWithSessionId
        /// @SYNTAX WinstationAccessors(int sessionId)
        /// @PURPOSE Create an instance for using session dependent accessors based on a Session ID
        /// </summary>
        /// <param name="sessionId">Session ID of this component</param>
        public WinstationAccessors(int sessionId)
        {
            // The explicit session ID must be set before Init so that Init resolves the
            // session-phase settings for this session.
            this.ExplicitSession = sessionId;

            Init();
        }

        /// <summary>
        /// @FUNCTION CGPAccessorsInitializeWithSessionKey
        /// @SYNTAX WinstationAccessors(Guid sessionKey)
        /// @PURPOSE Create an instance for using session dependent accessors based on a Session Key
        /// </summary>
        /// <param name="sessionKey">Session Key of this component</param>
        public WinstationAccessors(Guid sessionKey)
        {
            // The session key must be set before Init so that Init resolves the session-phase
            // settings for this key.
            this.ExplicitSessionKey = sessionKey;

            Init();
        }

        /// <summary>
        /// @FUNCTION CGPAccessorsInitializeWithSessionIdNoCaching
        /// @SYNTAX WinstationAccessors(LockSetting locking, CacheSetting caching)
        /// @PURPOSE Create an instance with the given locking and caching configuration.
        /// </summary>
        /// <param name="locking">Specifies the locking configuration to apply before returning settings</param>
        /// <param name="caching">Specifies if the local policy settings are to be cached at init or not</param>
        public WinstationAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching must both be set before Init, because Init applies them. Setting
            // them afterwards would have no effect on this load.
            this.Locking = locking;
            this.Caching = caching;

            Init();
        }

        /// <summary>
        /// Create an uninitialized WinstationAccessors, before the user context is available.
        /// </summary>
        private WinstationAccessors() { }

        /// <summary>
        /// @SETTING WsConfigEnable
        /// @FOLDER WinstationSettings
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Core, Path = "WinstationSettings",
            Value = "WsConfigEnable", Default = true, SecureDefault = true)]
        public bool WsConfigEnable { get { return FindSetting<int>("WsConfigEnable") != 0; } }

        /// <summary>
        /// Denotes the size in bytes of the buffers that are submitted to the WinStation layer for receiving data from
        /// the server.
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "WinstationSettings",
            Value = "WsConfigOutputBufferLength", Default = 0x212, SecureDefault = 0x212)]
        public int WsConfigOutputBufferLength { get { return FindSetting<int>("WsConfigOutputBufferLength"); } }
        /// <summary>
        /// Denotes how many output buffers are submitted to the WinStation layer to receive the incoming data from the server.
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "WinstationSettings",
            Value = "WsConfigOutputBufferCount", Default = 0x6, SecureDefault = 0x6)]
        public int WsConfigOutputBufferCount { get { return FindSetting<int>("WsConfigOutputBufferCount"); } }
        /// <summary>
        /// @SETTING WsConfigOutputBufferDelay
        /// @FOLDER WinstationSettings
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "WinstationSettings",
            Value = "WsConfigOutputBufferDelay", Default = 0x64, SecureDefault = 0x64)]
        public int WsConfigOutputBufferDelay { get { return FindSetting<int>("WsConfigOutputBufferDelay"); } }
        /// <summary>
        /// @SETTING WsConfigInteractiveDelay
        /// @FOLDER WinstationSettings
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "WinstationSettings",
            Value = "WsConfigInteractiveDelay", Default = 10, SecureDefault = 10)]
        public int WsConfigInteractiveDelay { get { return FindSetting<int>("WsConfigInteractiveDelay"); } }
        /// <summary>
        /// @SETTING WsConfigCount
        /// @FOLDER WinstationSettings
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "WinstationSettings",
            Value = "WsConfigCount", Default = 1, SecureDefault = 1)]
        public int WsConfigCount { get { return FindSetting<int>("WsConfigCount"); } }

        /// <summary>
        /// @SETTING WsConfigKeepAliveForcePing
        /// @FOLDER WinstationSettings
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Session, Path = "WinstationSettings",
            Value = "WsConfigKeepAliveForcePing", Default = 0, SecureDefault = 0)]
        public int WsConfigKeepAliveForcePing { get { return FindSetting<int>("WsConfigKeepAliveForcePing"); } }

        /// <summary>
        /// @SETTING LocalhostOnlyAccess
        /// @FOLDER WinstationSettings
        /// </summary>
        [PolicySettingsBase.PolicySetting(Phase = PolicySettingsBase.Phase.Core, Path = "WinstationSettings",
            Value = "LocalhostOnlyAccess", Default = false, SecureDefault = false)]
        public bool LocalhostOnlyAccess { get { return FindSetting<int>("LocalhostOnlyAccess") != 0; } }
    }
}

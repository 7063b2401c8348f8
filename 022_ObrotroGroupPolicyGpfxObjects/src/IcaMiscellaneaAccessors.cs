using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Accessors to the ICA policies: listener ports, session reliability, auto client reconnect,
    /// HDX Direct and the session timers.
    /// </summary>
    public class IcaMiscellaneaAccessors : PolicySettingsBase
    {
        /// <summary>Reads machine-wide values, with the default locking and caching.</summary>
        public IcaMiscellaneaAccessors()
        {
            // Nothing is assigned before Init, so Init uses whatever session, locking and caching
            // the base class starts with.
            Init();
        }

        /// <summary>Reads the values of one session, falling back to the machine-wide ones.</summary>
        /// <param name="sessionId">a terminal server session id</param>
        public IcaMiscellaneaAccessors(int sessionId)
        {
            // The session has to be set before Init resolves it.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>Reads machine-wide values with the given locking and caching.</summary>
        /// <param name="locking">whether local values may override the policy</param>
        /// <param name="caching">when the registry is read</param>
        public IcaMiscellaneaAccessors(LockSetting locking, CacheSetting caching)
        {
            // Init applies both, so they are set first.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>TCP port of the main ICA listener.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "IcaListenerPortNumber",
            Default = 1494, SecureDefault = 1494)]
        public int IcaListenerPortNumber { get { return FindSetting<int>(nameof(IcaListenerPortNumber)); } }

        /// <summary>
        /// Bool settings are stored as integers: any non-zero value reads as true and only zero
        /// reads as false. The same holds for every bool property in this class. Defaults and
        /// secure defaults are equal throughout, so the secure profile changes none of these
        /// values.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "AcceptSessionReliabilityConnections",
            Default = true, SecureDefault = true)]
        public bool AcceptSessionReliabilityConnections { get { return FindSetting<int>(nameof(AcceptSessionReliabilityConnections)) != 0; } }

        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "SessionReliabilityPort",
            Default = 2598, SecureDefault = 2598)]
        public int SessionReliabilityPort { get { return FindSetting<int>(nameof(SessionReliabilityPort)); } }

        /// <summary>
        /// WebSockets listening is off by default. WebSocketsPort below is returned whether or not
        /// this flag is on, so callers check the flag first.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "AcceptWebSocketsConnections",
            Default = false, SecureDefault = false)]
        public bool AcceptWebSocketsConnections { get { return FindSetting<int>(nameof(AcceptWebSocketsConnections)) != 0; } }

        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "WebSocketsPort",
            Default = 8008, SecureDefault = 8008)]
        public int WebSocketsPort { get { return FindSetting<int>(nameof(WebSocketsPort)); } }

        /// <summary>"port,priority" pairs separated by ';'; empty means no extra listeners.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "MultiPortPolicy",
            Default = "", SecureDefault = "")]
        public string MultiPortPolicy { get { return FindSetting<string>(nameof(MultiPortPolicy)); } }

        /// <summary>
        /// MultiStreamPolicy is read in the Core phase and MultiStream in the Session phase. They
        /// are separate values, and neither property consults the other.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "MultiStreamPolicy",
            Default = false, SecureDefault = false)]
        public bool MultiStreamPolicy { get { return FindSetting<int>(nameof(MultiStreamPolicy)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "MultiStream",
            Default = false, SecureDefault = false)]
        public bool MultiStream { get { return FindSetting<int>(nameof(MultiStream)) != 0; } }

        /// <summary>Off unless this policy or the ForceHdxDirect registry value switches it on.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "HDXDirect",
            Default = false, SecureDefault = false)]
        public bool HDXDirect { get { return FindSetting<int>(nameof(HDXDirect)) != 0; } }

        /// <summary>
        /// This returns Enabled by default even while HDXDirect reads false. The two are read
        /// separately, so callers have to combine them. The HDXDirect accessor reads only the
        /// HDXDirect value, so any other switch also has to be combined by the caller.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "HDXDirectMode",
            Default = HDXDirectModeEnum.Enabled, SecureDefault = HDXDirectModeEnum.Enabled)]
        public HDXDirectModeEnum HDXDirectMode { get { return FindSetting<HDXDirectModeEnum>(nameof(HDXDirectMode)); } }

        /// <summary>"min,max"; empty keeps the built-in range.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "HDXDirectPortRange",
            Default = "", SecureDefault = "")]
        public string HDXDirectPortRange { get { return FindSetting<string>(nameof(HDXDirectPortRange)); } }

        /// <summary>The broker agent assumes TCP until this policy says otherwise.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "HDXAdaptiveTransport",
            Default = HdxDataTransportEnum.TCP_ONLY, SecureDefault = HdxDataTransportEnum.TCP_ONLY)]
        public HdxDataTransportEnum HDXAdaptiveTransport { get { return FindSetting<HdxDataTransportEnum>(nameof(HDXAdaptiveTransport)); } }

        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "SecureHDX",
            Default = SecureHDXEnum.SECURE_HDX_DISABLED, SecureDefault = SecureHDXEnum.SECURE_HDX_DISABLED)]
        public SecureHDXEnum SecureHDX { get { return FindSetting<SecureHDXEnum>(nameof(SecureHDX)); } }

        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "RendezvousProtocol",
            Default = false, SecureDefault = false)]
        public bool RendezvousProtocol { get { return FindSetting<int>(nameof(RendezvousProtocol)) != 0; } }

        [PolicySetting(Phase = Phase.Core, Path = "ICAPolicies", Value = "RemoteCredentialGuard",
            Default = false, SecureDefault = false)]
        public bool RemoteCredentialGuard { get { return FindSetting<int>(nameof(RemoteCredentialGuard)) != 0; } }

        /// <summary>
        /// Auto client reconnect, its timeout and the keep-alives are read in the Connect phase,
        /// not the Core phase used by the listener settings above. The ACR timeout default of 120
        /// seconds is two minutes, and the keep-alive timeout default of 60 seconds is one minute.
        /// </summary>
        [PolicySetting(Phase = Phase.Connect, Path = "ICAPolicies", Value = "AllowAutoClientReconnect",
            Default = true, SecureDefault = true)]
        public bool AllowAutoClientReconnect { get { return FindSetting<int>(nameof(AllowAutoClientReconnect)) != 0; } }

        /// <summary>Seconds.</summary>
        [PolicySetting(Phase = Phase.Connect, Path = "ICAPolicies", Value = "ACRTimeout",
            Default = 120, SecureDefault = 120)]
        public int ACRTimeout { get { return FindSetting<int>(nameof(ACRTimeout)); } }

        /// <summary>
        /// Default 0 is the enum's zero member, whatever its name. The same goes for ACRLogEvents
        /// below.
        /// </summary>
        [PolicySetting(Phase = Phase.Connect, Path = "ICAPolicies", Value = "ACRRequireAuth",
            Default = 0, SecureDefault = 0)]
        public ACRRequireAuthEnum ACRRequireAuth { get { return FindSetting<ACRRequireAuthEnum>(nameof(ACRRequireAuth)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "ICAPolicies", Value = "ACRLogEvents",
            Default = 0, SecureDefault = 0)]
        public ACRLogEventsEnum ACRLogEvents { get { return FindSetting<ACRLogEventsEnum>(nameof(ACRLogEvents)); } }

        /// <summary>Keep-alives are sent when positive.</summary>
        [PolicySetting(Phase = Phase.Connect, Path = "ICAPolicies", Value = "SendICAKeepAlives",
            Default = 0, SecureDefault = 0)]
        public int SendICAKeepAlives { get { return FindSetting<int>(nameof(SendICAKeepAlives)); } }

        /// <summary>Seconds.</summary>
        [PolicySetting(Phase = Phase.Connect, Path = "ICAPolicies", Value = "ICAKeepAliveTimeout",
            Default = 60, SecureDefault = 60)]
        public int ICAKeepAliveTimeout { get { return FindSetting<int>(nameof(ICAKeepAliveTimeout)); } }

        /// <summary>
        /// This is the only Logon-phase setting in this class, and it is off in both profiles.
        /// </summary>
        [PolicySetting(Phase = Phase.Logon, Path = "ICAPolicies", Value = "AllowDesktopLaunchForNonAdmins",
            Default = false, SecureDefault = false)]
        public bool AllowDesktopLaunchForNonAdmins { get { return FindSetting<int>(nameof(AllowDesktopLaunchForNonAdmins)) != 0; } }

        /// <summary>
        /// Each session timer pairs an enable flag with an interval in minutes. The 1440 default is
        /// 24 hours (1440 / 60). The interval is returned even when its flag is off.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "EnableSessionConnectionTimer",
            Default = false, SecureDefault = false)]
        public bool EnableSessionConnectionTimer { get { return FindSetting<int>(nameof(EnableSessionConnectionTimer)) != 0; } }

        /// <summary>Minutes.</summary>
        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "SessionConnectionTimerInterval",
            Default = 1440, SecureDefault = 1440)]
        public int SessionConnectionTimerInterval { get { return FindSetting<int>(nameof(SessionConnectionTimerInterval)); } }

        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "EnableSessionIdleTimer",
            Default = false, SecureDefault = false)]
        public bool EnableSessionIdleTimer { get { return FindSetting<int>(nameof(EnableSessionIdleTimer)) != 0; } }

        /// <summary>Minutes.</summary>
        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "SessionIdleTimerInterval",
            Default = 1440, SecureDefault = 1440)]
        public int SessionIdleTimerInterval { get { return FindSetting<int>(nameof(SessionIdleTimerInterval)); } }

        /// <summary>
        /// This flag and EnableRemotePCDisconnectTimer share SessionDisconnectTimerPeriod, so
        /// changing that one period changes both timers.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "EnableSessionDisconnectTimer",
            Default = false, SecureDefault = false)]
        public bool EnableSessionDisconnectTimer { get { return FindSetting<int>(nameof(EnableSessionDisconnectTimer)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "EnableRemotePCDisconnectTimer",
            Default = false, SecureDefault = false)]
        public bool EnableRemotePCDisconnectTimer { get { return FindSetting<int>(nameof(EnableRemotePCDisconnectTimer)) != 0; } }

        /// <summary>Minutes, for both disconnect timers.</summary>
        [PolicySetting(Phase = Phase.Session, Path = "ICAPolicies", Value = "SessionDisconnectTimerPeriod",
            Default = 1440, SecureDefault = 1440)]
        public int SessionDisconnectTimerPeriod { get { return FindSetting<int>(nameof(SessionDisconnectTimerPeriod)); } }
    }
}

using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Ica
{
    /// <summary>
    /// The parameters the service records for each session, under
    /// HKLM\SOFTWARE\Obrotro\ICA\Session\&lt;session id&gt; (PolicyWriter): what the client connection
    /// reported under its Connection key, which also holds the ConnectionId that names the session's
    /// CtxConnections entry, and the session's own state, user and applications at the session key.
    /// </summary>
    public class SessionParametersAccessors : PolicySettingsBase
    {
        /// <summary>Reads the values of one session, falling back to the machine-wide ones.</summary>
        /// <param name="sessionId">a terminal server session id</param>
        public SessionParametersAccessors(int sessionId)
        {
            // The session has to be set before Init resolves it.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>Reads machine-wide values with the given locking and caching.</summary>
        /// <param name="locking">whether local values may override the policy</param>
        /// <param name="caching">when the registry is read</param>
        public SessionParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            // Init applies both, so they are set first.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// All values here are in the Session phase. Most absent strings read as empty and absent
        /// numbers as 0.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ClientName",
            Default = "", SecureDefault = "")]
        public string ClientName { get { return FindSetting<string>(nameof(ClientName)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ClientAddress",
            Default = "", SecureDefault = "")]
        public string ClientAddress { get { return FindSetting<string>(nameof(ClientAddress)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ClientAddressFamily",
            Default = 0, SecureDefault = 0)]
        public int ClientAddressFamily { get { return FindSetting<int>(nameof(ClientAddressFamily)); } }

        /// <summary>
        /// ClientBuildNumber is an integer while ClientVersion is text. They are separate values,
        /// and neither is derived from the other.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ClientBuildNumber",
            Default = 0, SecureDefault = 0)]
        public int ClientBuildNumber { get { return FindSetting<int>(nameof(ClientBuildNumber)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ClientVersion",
            Default = "", SecureDefault = "")]
        public string ClientVersion { get { return FindSetting<string>(nameof(ClientVersion)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ClientHardwareId",
            Default = 0, SecureDefault = 0)]
        public int ClientHardwareId { get { return FindSetting<int>(nameof(ClientHardwareId)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ClientProductId",
            Default = 0, SecureDefault = 0)]
        public int ClientProductId { get { return FindSetting<int>(nameof(ClientProductId)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "EncryptionLevel",
            Default = 0, SecureDefault = 0)]
        public int EncryptionLevel { get { return FindSetting<int>(nameof(EncryptionLevel)); } }

        /// <summary>
        /// HRes and VRes both read 0 when absent, so check them before dividing one by the other,
        /// as for an aspect ratio such as 1920 / 1080.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "HRes",
            Default = 0, SecureDefault = 0)]
        public int HRes { get { return FindSetting<int>(nameof(HRes)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "VRes",
            Default = 0, SecureDefault = 0)]
        public int VRes { get { return FindSetting<int>(nameof(VRes)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "WorkDirectory",
            Default = "", SecureDefault = "")]
        public string WorkDirectory { get { return FindSetting<string>(nameof(WorkDirectory)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "UIModuleVersionH",
            Default = 0, SecureDefault = 0)]
        public int UIModuleVersionH { get { return FindSetting<int>(nameof(UIModuleVersionH)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "UIModuleFlags",
            Default = 0, SecureDefault = 0)]
        public int UIModuleFlags { get { return FindSetting<int>(nameof(UIModuleFlags)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "UIPreferredIconBPP",
            Default = 0, SecureDefault = 0)]
        public int UIPreferredIconBPP { get { return FindSetting<int>(nameof(UIPreferredIconBPP)); } }

        /// <summary>
        /// Bool values are stored as integers: any non-zero value reads as true, as for every bool
        /// property here.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "WanScalersPresent",
            Default = false, SecureDefault = false)]
        public bool WanScalersPresent { get { return FindSetting<int>(nameof(WanScalersPresent)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "IsNsapAllowed",
            Default = false, SecureDefault = false)]
        public bool IsNsapAllowed { get { return FindSetting<int>(nameof(IsNsapAllowed)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ConnectedViaIpAddress",
            Default = "", SecureDefault = "")]
        public string ConnectedViaIpAddress { get { return FindSetting<string>(nameof(ConnectedViaIpAddress)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ConnectedViaIpAddressFamily",
            Default = 0, SecureDefault = 0)]
        public int ConnectedViaIpAddressFamily { get { return FindSetting<int>(nameof(ConnectedViaIpAddressFamily)); } }

        /// <summary>
        /// ConnectionId names this session's CtxConnections entry. An absent value reads as 0, so a
        /// stored 0 cannot be told apart from an absent key.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "ConnectionId",
            Default = 0, SecureDefault = 0)]
        public int ConnectionId { get { return FindSetting<int>(nameof(ConnectionId)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "TransactionID",
            Default = "", SecureDefault = "")]
        public string TransactionID { get { return FindSetting<string>(nameof(TransactionID)); } }

        /// <summary>
        /// These two statuses are free text with different defaults, "None" and "N/A", so compare
        /// each against its own default.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "HDXDirectStatus",
            Default = "None", SecureDefault = "None")]
        public string HDXDirectStatus { get { return FindSetting<string>(nameof(HDXDirectStatus)); } }

        [PolicySetting(Phase = Phase.Session, Path = "Connection", Value = "RendezvousStatus",
            Default = "N/A", SecureDefault = "N/A")]
        public string RendezvousStatus { get { return FindSetting<string>(nameof(RendezvousStatus)); } }

        /// <summary>
        /// From here on Path is empty: these values sit at the session key itself, not under its
        /// Connection subkey.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "", Value = "CtxSessionKey",
            Default = "", SecureDefault = "")]
        public string CtxSessionKey { get { return FindSetting<string>(nameof(CtxSessionKey)); } }

        /// <summary>
        /// An absent ProtocolType reads as None and an absent SessionState as INIT, so neither
        /// tells an absent key from a stored value.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "", Value = "ProtocolType",
            Default = Protocol.None, SecureDefault = Protocol.None)]
        public Protocol ProtocolType { get { return FindSetting<Protocol>(nameof(ProtocolType)); } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "SessionState",
            Default = Session_State.INIT, SecureDefault = Session_State.INIT)]
        public Session_State SessionState { get { return FindSetting<Session_State>(nameof(SessionState)); } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "UserSid",
            Default = "", SecureDefault = "")]
        public string UserSid { get { return FindSetting<string>(nameof(UserSid)); } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "UserName",
            Default = "", SecureDefault = "")]
        public string UserName { get { return FindSetting<string>(nameof(UserName)); } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "DomainName",
            Default = "", SecureDefault = "")]
        public string DomainName { get { return FindSetting<string>(nameof(DomainName)); } }

        /// <summary>UTC "year,month,day,hour,minute,second", unpadded.</summary>
        [PolicySetting(Phase = Phase.Session, Path = "", Value = "UserLogonTime",
            Default = "", SecureDefault = "")]
        public string UserLogonTime { get { return FindSetting<string>(nameof(UserLogonTime)); } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "SessionInPreLogoff",
            Default = false, SecureDefault = false)]
        public bool SessionInPreLogoff { get { return FindSetting<int>(nameof(SessionInPreLogoff)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "IsAnonymousSession",
            Default = false, SecureDefault = false)]
        public bool IsAnonymousSession { get { return FindSetting<int>(nameof(IsAnonymousSession)) != 0; } }

        /// <summary>
        /// IsPublishedApp, PublishedName and InitialProgram are read separately, and nothing here
        /// keeps them consistent with one another.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "", Value = "IsPublishedApp",
            Default = false, SecureDefault = false)]
        public bool IsPublishedApp { get { return FindSetting<int>(nameof(IsPublishedApp)) != 0; } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "PublishedName",
            Default = "", SecureDefault = "")]
        public string PublishedName { get { return FindSetting<string>(nameof(PublishedName)); } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "InitialProgram",
            Default = "", SecureDefault = "")]
        public string InitialProgram { get { return FindSetting<string>(nameof(InitialProgram)); } }

        [PolicySetting(Phase = Phase.Session, Path = "", Value = "DesktopName",
            Default = "", SecureDefault = "")]
        public string DesktopName { get { return FindSetting<string>(nameof(DesktopName)); } }

        /// <summary>
        /// AppNames defaults to an empty array rather than null.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "", Value = "AppNames",
            Default = new string[] { }, SecureDefault = new string[] { })]
        public IEnumerable<string> AppNames { get { return FindSetting<IEnumerable<string>>(nameof(AppNames)); } }

        /// <summary>
        /// Default 0 is App_State's zero member, whatever its name.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "", Value = "AppState",
            Default = 0, SecureDefault = 0)]
        public App_State AppState { get { return FindSetting<App_State>(nameof(AppState)); } }

        /// <summary>
        /// AppStateChangeTime is returned as raw text. No format is stated for it, unlike
        /// UserLogonTime above.
        /// </summary>
        [PolicySetting(Phase = Phase.Session, Path = "", Value = "AppStateChangeTime",
            Default = "", SecureDefault = "")]
        public string AppStateChangeTime { get { return FindSetting<string>(nameof(AppStateChangeTime)); } }
    }
}

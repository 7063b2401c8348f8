using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// The service's own parameters, read from the policy, and those of the latest client connection,
    /// which the service writes through PolicyWriter before it hands them on to the session's
    /// SessionParametersAccessors. Written values are kept under
    /// HKLM\SOFTWARE\Obrotro\ICA\Session\PicaSessionParameters, which the service clears at start with
    /// the rest of the session parameters.
    /// </summary>
    public class PicaSessionParametersAccessors : PolicySettingsBase
    {
        /// <summary>Reads machine-wide values, with the default locking and caching.</summary>
        public PicaSessionParametersAccessors()
        {
            Init();
        }

        /// <summary>Reads machine-wide values with the given locking and caching.</summary>
        /// <param name="locking">whether local values may override the policy</param>
        /// <param name="caching">when the registry is read</param>
        public PicaSessionParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            // Init applies both, so they are set first.
            Locking = locking;
            Caching = caching;
            Init();
        }

        [PolicySetting(Phase = Phase.Core, Path = "PicaSessionParameters", Value = "FunctionTraceLevel",
            Default = 0, SecureDefault = 0)]
        public int FunctionTraceLevel { get { return FindSetting<int>(nameof(FunctionTraceLevel)); } }

        [PolicySetting(Phase = Phase.Core, Path = "PicaSessionParameters", Value = "FileLogLevel",
            Default = 0, SecureDefault = 0)]
        public int FileLogLevel { get { return FindSetting<int>(nameof(FileLogLevel)); } }

        [PolicySetting(Phase = Phase.Core, Path = "PicaSessionParameters", Value = "FileLogPath",
            Default = "picaSvc.Log", SecureDefault = "picaSvc.Log")]
        public string FileLogPath { get { return FindSetting<string>(nameof(FileLogPath)); } }

        /// <summary>Milliseconds.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "PicaSessionParameters", Value = "ThreadShutdownTimeout",
            Default = 2000, SecureDefault = 2000)]
        public int ThreadShutdownTimeout { get { return FindSetting<int>(nameof(ThreadShutdownTimeout)); } }

        [PolicySetting(Phase = Phase.Core, Path = "PicaSessionParameters", Value = "WdInputBufferLength",
            Default = 2048, SecureDefault = 2048)]
        public int WdInputBufferLength { get { return FindSetting<int>(nameof(WdInputBufferLength)); } }

        [PolicySetting(Phase = Phase.Core, Path = "PicaSessionParameters", Value = "FarmName",
            Default = "", SecureDefault = "")]
        public string FarmName { get { return FindSetting<string>(nameof(FarmName)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "FullArmorFarm",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = false, SecureDefault = false)]
        public bool FullArmorFarm { get { return FindSetting<int>(nameof(FullArmorFarm)) != 0; } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientName",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string ClientName { get { return FindSetting<string>(nameof(ClientName)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientAddress",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string ClientAddress { get { return FindSetting<string>(nameof(ClientAddress)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientAddressFamily",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int ClientAddressFamily { get { return FindSetting<int>(nameof(ClientAddressFamily)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientDirectory",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string ClientDirectory { get { return FindSetting<string>(nameof(ClientDirectory)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "EncryptionLevel",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int EncryptionLevel { get { return FindSetting<int>(nameof(EncryptionLevel)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientHardwareId",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int ClientHardwareId { get { return FindSetting<int>(nameof(ClientHardwareId)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientProductId",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int ClientProductId { get { return FindSetting<int>(nameof(ClientProductId)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "HRes",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int HRes { get { return FindSetting<int>(nameof(HRes)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "VRes",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int VRes { get { return FindSetting<int>(nameof(VRes)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "WorkDirectory",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string WorkDirectory { get { return FindSetting<string>(nameof(WorkDirectory)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "UIModuleVersionH",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int UIModuleVersionH { get { return FindSetting<int>(nameof(UIModuleVersionH)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "UIPreferredIconBPP",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int UIPreferredIconBPP { get { return FindSetting<int>(nameof(UIPreferredIconBPP)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "PublishedName",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string PublishedName { get { return FindSetting<string>(nameof(PublishedName)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientVersion",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string ClientVersion { get { return FindSetting<string>(nameof(ClientVersion)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ClientBuildNumber",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int ClientBuildNumber { get { return FindSetting<int>(nameof(ClientBuildNumber)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "WanScalersPresent",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = false, SecureDefault = false)]
        public bool WanScalersPresent { get { return FindSetting<int>(nameof(WanScalersPresent)) != 0; } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "IsNsapAllowed",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = false, SecureDefault = false)]
        public bool IsNsapAllowed { get { return FindSetting<int>(nameof(IsNsapAllowed)) != 0; } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "LicensingModel",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string LicensingModel { get { return FindSetting<string>(nameof(LicensingModel)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "IsPublishedApp",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = false, SecureDefault = false)]
        public bool IsPublishedApp { get { return FindSetting<int>(nameof(IsPublishedApp)) != 0; } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ConnectionId",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int ConnectionId { get { return FindSetting<int>(nameof(ConnectionId)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "TransactionID",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string TransactionID { get { return FindSetting<string>(nameof(TransactionID)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "HDXDirectStatus",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "None", SecureDefault = "None")]
        public string HDXDirectStatus { get { return FindSetting<string>(nameof(HDXDirectStatus)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "RendezvousStatus",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "N/A", SecureDefault = "N/A")]
        public string RendezvousStatus { get { return FindSetting<string>(nameof(RendezvousStatus)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "InitialProgram",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string InitialProgram { get { return FindSetting<string>(nameof(InitialProgram)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "UIModuleFlags",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int UIModuleFlags { get { return FindSetting<int>(nameof(UIModuleFlags)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ConnectedViaIpAddress",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = "", SecureDefault = "")]
        public string ConnectedViaIpAddress { get { return FindSetting<string>(nameof(ConnectedViaIpAddress)); } }

        [PolicySetting(Phase = Phase.Connect, Path = "PicaSessionParameters", Value = "ConnectedViaIpAddressFamily",
            BasePath = @"SOFTWARE\Obrotro\ICA\Session", Default = 0, SecureDefault = 0)]
        public int ConnectedViaIpAddressFamily { get { return FindSetting<int>(nameof(ConnectedViaIpAddressFamily)); } }
    }
}

using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Accessors to the winstation driver settings from which the ICA stack's configuration is built.
    /// </summary>
    public class WDSettingsAccessors : PolicySettingsBase
    {
        /// <summary>Reads machine-wide values with the given locking and caching.</summary>
        /// <param name="locking">whether local values may override the policy</param>
        /// <param name="caching">when the registry is read</param>
        public WDSettingsAccessors(LockSetting locking, CacheSetting caching)
        {
            // Init applies both, so they are set first.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Every value here is machine-wide and in the Core phase, since this class has no session
        /// constructor. Defaults equal secure defaults throughout.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "WDName",
            Default = "ICA", SecureDefault = "ICA")]
        public string WDName { get { return FindSetting<string>(nameof(WDName)); } }

        /// <summary>Must be in the stack manager's driver allow-list.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "WdDLL",
            Default = "wdica", SecureDefault = "wdica")]
        public string WdDLL { get { return FindSetting<string>(nameof(WdDLL)); } }

        /// <summary>
        /// WdFlag, like the other integer settings that default to 0, returns 0 when nothing is
        /// configured. The accessor gives no way to tell an absent value from an explicit 0.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "WdFlag",
            Default = 0, SecureDefault = 0)]
        public int WdFlag { get { return FindSetting<int>(nameof(WdFlag)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "WdPrefix",
            Default = "Ica", SecureDefault = "Ica")]
        public string WdPrefix { get { return FindSetting<string>(nameof(WdPrefix)); } }

        /// <summary>
        /// Stored as an integer: any non-zero value reads as true, as for every bool property here.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "IMEFileRemap",
            Default = false, SecureDefault = false)]
        public bool IMEFileRemap { get { return FindSetting<int>(nameof(IMEFileRemap)) != 0; } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "ModifyUnicodeKeyboard",
            Default = false, SecureDefault = false)]
        public bool ModifyUnicodeKeyboard { get { return FindSetting<int>(nameof(ModifyUnicodeKeyboard)) != 0; } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "UnicodeInjectionFlags",
            Default = 0, SecureDefault = 0)]
        public int UnicodeInjectionFlags { get { return FindSetting<int>(nameof(UnicodeInjectionFlags)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "CookieMaxSize",
            Default = 0, SecureDefault = 0)]
        public int CookieMaxSize { get { return FindSetting<int>(nameof(CookieMaxSize)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "CookieQueryTimeout",
            Default = 0, SecureDefault = 0)]
        public int CookieQueryTimeout { get { return FindSetting<int>(nameof(CookieQueryTimeout)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "MaxLargeLVBMemSize",
            Default = 0, SecureDefault = 0)]
        public int MaxLargeLVBMemSize { get { return FindSetting<int>(nameof(MaxLargeLVBMemSize)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "MaxLargeLVBMemNum",
            Default = 0, SecureDefault = 0)]
        public int MaxLargeLVBMemNum { get { return FindSetting<int>(nameof(MaxLargeLVBMemNum)); } }

        /// <summary>Only the low 16 bits are used.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "ReducerOverrideMask",
            Default = 0, SecureDefault = 0)]
        public int ReducerOverrideMask { get { return FindSetting<int>(nameof(ReducerOverrideMask)); } }

        /// <summary>
        /// The three virtual channel lists are returned as string[], not IEnumerable&lt;string&gt;
        /// as in the other accessor classes. Each defaults to an empty array rather than null.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "VirtualChannelPriority",
            Default = new string[] { }, SecureDefault = new string[] { })]
        public string[] VirtualChannelPriority { get { return FindSetting<string[]>(nameof(VirtualChannelPriority)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "VirtualChannelBuffering",
            Default = new string[] { }, SecureDefault = new string[] { })]
        public string[] VirtualChannelBuffering { get { return FindSetting<string[]>(nameof(VirtualChannelBuffering)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "VirtualChannelBandwidthCap",
            Default = new string[] { }, SecureDefault = new string[] { })]
        public string[] VirtualChannelBandwidthCap { get { return FindSetting<string[]>(nameof(VirtualChannelBandwidthCap)); } }

        /// <summary>
        /// The three flow control timeouts are separate values with the same default of 0. The
        /// accessor applies no unit or range to them.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "TWFlowCtrlTimeout",
            Default = 0, SecureDefault = 0)]
        public int TWFlowCtrlTimeout { get { return FindSetting<int>(nameof(TWFlowCtrlTimeout)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "CDMFlowCtrlTimeout",
            Default = 0, SecureDefault = 0)]
        public int CDMFlowCtrlTimeout { get { return FindSetting<int>(nameof(CDMFlowCtrlTimeout)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "CPMFlowCtrlTimeout",
            Default = 0, SecureDefault = 0)]
        public int CPMFlowCtrlTimeout { get { return FindSetting<int>(nameof(CPMFlowCtrlTimeout)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "SessionBandwidthCap",
            Default = 0, SecureDefault = 0)]
        public int SessionBandwidthCap { get { return FindSetting<int>(nameof(SessionBandwidthCap)); } }

        /// <summary>
        /// The value is returned as stored; nothing here limits it to 0–100.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "LineLoadingPercent",
            Default = 0, SecureDefault = 0)]
        public int LineLoadingPercent { get { return FindSetting<int>(nameof(LineLoadingPercent)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "MaxICAPacketLength",
            Default = 0, SecureDefault = 0)]
        public int MaxICAPacketLength { get { return FindSetting<int>(nameof(MaxICAPacketLength)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "CongestionMonitoring",
            Default = false, SecureDefault = false)]
        public bool CongestionMonitoring { get { return FindSetting<int>(nameof(CongestionMonitoring)) != 0; } }

        /// <summary>
        /// The medium and heavy thresholds are read independently, so nothing here keeps medium
        /// below heavy.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "V3MediumThresholdKbitsPerSec",
            Default = 0, SecureDefault = 0)]
        public int V3MediumThresholdKbitsPerSec { get { return FindSetting<int>(nameof(V3MediumThresholdKbitsPerSec)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "V3HeavyThresholdKbitsPerSec",
            Default = 0, SecureDefault = 0)]
        public int V3HeavyThresholdKbitsPerSec { get { return FindSetting<int>(nameof(V3HeavyThresholdKbitsPerSec)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "ActiveLatencyPeriodInSeconds",
            Default = 0, SecureDefault = 0)]
        public int ActiveLatencyPeriodInSeconds { get { return FindSetting<int>(nameof(ActiveLatencyPeriodInSeconds)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "DriveOptimizeDisable",
            Default = 0, SecureDefault = 0)]
        public int DriveOptimizeDisable { get { return FindSetting<int>(nameof(DriveOptimizeDisable)); } }

        /// <summary>
        /// 500 ms, half a second, is the only non-zero timing default in this class.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "DirectoryCachingTimeoutInMs",
            Default = 500, SecureDefault = 500)]
        public int DirectoryCachingTimeoutInMs { get { return FindSetting<int>(nameof(DirectoryCachingTimeoutInMs)); } }

        /// <summary>
        /// The start and stop thresholds are separate values, and no ordering between them is
        /// enforced here.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "MouseClickStartThreshold",
            Default = 0, SecureDefault = 0)]
        public int MouseClickStartThreshold { get { return FindSetting<int>(nameof(MouseClickStartThreshold)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "MouseClickStopThreshold",
            Default = 0, SecureDefault = 0)]
        public int MouseClickStopThreshold { get { return FindSetting<int>(nameof(MouseClickStopThreshold)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "EnableMouseFeedback",
            Default = 0, SecureDefault = 0)]
        public int EnableMouseFeedback { get { return FindSetting<int>(nameof(EnableMouseFeedback)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "CredentialsQueryTimeout",
            Default = 0, SecureDefault = 0)]
        public int CredentialsQueryTimeout { get { return FindSetting<int>(nameof(CredentialsQueryTimeout)); } }

        /// <summary>The stack driver class; 2 is a network transport.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "PicaTdTcpPdClass",
            Default = 2, SecureDefault = 2)]
        public int PicaTdTcpPdClass { get { return FindSetting<int>(nameof(PicaTdTcpPdClass)); } }

        /// <summary>
        /// The transport driver's name and DLL default to "tcp" and "tdica". They are read
        /// separately from PicaTdTcpPdClass above, so changing one default does not change the
        /// others.
        /// </summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "PicaTdTcpPdName",
            Default = "tcp", SecureDefault = "tcp")]
        public string PicaTdTcpPdName { get { return FindSetting<string>(nameof(PicaTdTcpPdName)); } }

        /// <summary>Must be in the stack manager's driver allow-list.</summary>
        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "PicaTdTcpPdDLL",
            Default = "tdica", SecureDefault = "tdica")]
        public string PicaTdTcpPdDLL { get { return FindSetting<string>(nameof(PicaTdTcpPdDLL)); } }

        [PolicySetting(Phase = Phase.Core, Path = "WDSettings", Value = "PicaTdTcpPdFlag",
            Default = 0, SecureDefault = 0)]
        public int PicaTdTcpPdFlag { get { return FindSetting<int>(nameof(PicaTdTcpPdFlag)); } }
    }
}

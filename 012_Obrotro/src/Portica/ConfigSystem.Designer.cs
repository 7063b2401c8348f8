namespace Obrotro.Portica {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ConfigSystem {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ConfigSystem() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Obrotro.Portica.ConfigSystem", typeof(ConfigSystem).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AutoClientReconnectEnabled {
            get {
                return ResourceManager.GetString("AutoClientReconnectEnabled", resourceCulture);
            }
        }
        
        internal static string AutoClientReconnectLogToEventLog {
            get {
                return ResourceManager.GetString("AutoClientReconnectLogToEventLog", resourceCulture);
            }
        }
        
        internal static string AutoClientReconnectReqAuthentication {
            get {
                return ResourceManager.GetString("AutoClientReconnectReqAuthentication", resourceCulture);
            }
        }
        
        internal static string AutoClientReconnectTimeout {
            get {
                return ResourceManager.GetString("AutoClientReconnectTimeout", resourceCulture);
            }
        }
        
        internal static string CallbackDelta {
            get {
                return ResourceManager.GetString("CallbackDelta", resourceCulture);
            }
        }
        
        internal static string CdmAudioAdaptiveBufferEnable {
            get {
                return ResourceManager.GetString("CdmAudioAdaptiveBufferEnable", resourceCulture);
            }
        }
        
        internal static string CdmAudioBufferToLatencyRatio {
            get {
                return ResourceManager.GetString("CdmAudioBufferToLatencyRatio", resourceCulture);
            }
        }
        
        internal static string CdmAudioInitialBufferNumber {
            get {
                return ResourceManager.GetString("CdmAudioInitialBufferNumber", resourceCulture);
            }
        }
        
        internal static string CdmAudioMinBufferNumber {
            get {
                return ResourceManager.GetString("CdmAudioMinBufferNumber", resourceCulture);
            }
        }
        
        internal static string CdmAudioMinPlaybackTime {
            get {
                return ResourceManager.GetString("CdmAudioMinPlaybackTime", resourceCulture);
            }
        }
        
        internal static string CdmLockAndReadQuota {
            get {
                return ResourceManager.GetString("CdmLockAndReadQuota", resourceCulture);
            }
        }
        
        internal static string CdmMaxNetThreads {
            get {
                return ResourceManager.GetString("CdmMaxNetThreads", resourceCulture);
            }
        }
        
        internal static string CdmMaxThreads {
            get {
                return ResourceManager.GetString("CdmMaxThreads", resourceCulture);
            }
        }
        
        internal static string CdmRequestTimeout {
            get {
                return ResourceManager.GetString("CdmRequestTimeout", resourceCulture);
            }
        }
        
        internal static string CgpPortNumber {
            get {
                return ResourceManager.GetString("CgpPortNumber", resourceCulture);
            }
        }
        
        internal static string CgpTimeout {
            get {
                return ResourceManager.GetString("CgpTimeout", resourceCulture);
            }
        }
        
        internal static string ClientAudioQuality {
            get {
                return ResourceManager.GetString("ClientAudioQuality", resourceCulture);
            }
        }
        
        internal static string ClientAudioQualityPolicy {
            get {
                return ResourceManager.GetString("ClientAudioQualityPolicy", resourceCulture);
            }
        }
        
        internal static string ClientDriveDisableMappingAtLogon {
            get {
                return ResourceManager.GetString("ClientDriveDisableMappingAtLogon", resourceCulture);
            }
        }
        
        internal static string ClientDriveInitialClientDrive {
            get {
                return ResourceManager.GetString("ClientDriveInitialClientDrive", resourceCulture);
            }
        }
        
        internal static string ClientDriveLeaveDrivesAlone {
            get {
                return ResourceManager.GetString("ClientDriveLeaveDrivesAlone", resourceCulture);
            }
        }
        
        internal static string DetectDelegation {
            get {
                return ResourceManager.GetString("DetectDelegation", resourceCulture);
            }
        }
        
        internal static string DisableClientAudioMapping {
            get {
                return ResourceManager.GetString("DisableClientAudioMapping", resourceCulture);
            }
        }
        
        internal static string DisableSSPI {
            get {
                return ResourceManager.GetString("DisableSSPI", resourceCulture);
            }
        }
        
        internal static string DoNotShowWindowContentsWhileDragging {
            get {
                return ResourceManager.GetString("DoNotShowWindowContentsWhileDragging", resourceCulture);
            }
        }
        
        internal static string EnableAdaptiveBuffer {
            get {
                return ResourceManager.GetString("EnableAdaptiveBuffer", resourceCulture);
            }
        }
        
        internal static string EnablePCMGovernor {
            get {
                return ResourceManager.GetString("EnablePCMGovernor", resourceCulture);
            }
        }
        
        internal static string FastAcknowledge {
            get {
                return ResourceManager.GetString("FastAcknowledge", resourceCulture);
            }
        }
        
        internal static string LocalhostOnlyAccess {
            get {
                return ResourceManager.GetString("LocalhostOnlyAccess", resourceCulture);
            }
        }
        
        internal static string MaxOutstandingBufferLimit {
            get {
                return ResourceManager.GetString("MaxOutstandingBufferLimit", resourceCulture);
            }
        }
        
        internal static string MaxOutstandingMillisecs {
            get {
                return ResourceManager.GetString("MaxOutstandingMillisecs", resourceCulture);
            }
        }
        
        internal static string MinOutstandingBufferLimit {
            get {
                return ResourceManager.GetString("MinOutstandingBufferLimit", resourceCulture);
            }
        }
        
        internal static string PCMBitsPerSample {
            get {
                return ResourceManager.GetString("PCMBitsPerSample", resourceCulture);
            }
        }
        
        internal static string PCMChannels {
            get {
                return ResourceManager.GetString("PCMChannels", resourceCulture);
            }
        }
        
        internal static string PCMOutputFormat {
            get {
                return ResourceManager.GetString("PCMOutputFormat", resourceCulture);
            }
        }
        
        internal static string PCMSamplesPerSec {
            get {
                return ResourceManager.GetString("PCMSamplesPerSec", resourceCulture);
            }
        }
        
        internal static string PDCrypt1PdClass {
            get {
                return ResourceManager.GetString("PDCrypt1PdClass", resourceCulture);
            }
        }
        
        internal static string PDCrypt1PdDLL {
            get {
                return ResourceManager.GetString("PDCrypt1PdDLL", resourceCulture);
            }
        }
        
        internal static string PDCrypt1PdFlag {
            get {
                return ResourceManager.GetString("PDCrypt1PdFlag", resourceCulture);
            }
        }
        
        internal static string PDCrypt1PdName {
            get {
                return ResourceManager.GetString("PDCrypt1PdName", resourceCulture);
            }
        }
        
        internal static string PDRFramePdClass {
            get {
                return ResourceManager.GetString("PDRFramePdClass", resourceCulture);
            }
        }
        
        internal static string PDRFramePdDLL {
            get {
                return ResourceManager.GetString("PDRFramePdDLL", resourceCulture);
            }
        }
        
        internal static string PDRFramePdFlag {
            get {
                return ResourceManager.GetString("PDRFramePdFlag", resourceCulture);
            }
        }
        
        internal static string PDRFramePdName {
            get {
                return ResourceManager.GetString("PDRFramePdName", resourceCulture);
            }
        }
        
        internal static string PicaShellClipboardDll {
            get {
                return ResourceManager.GetString("PicaShellClipboardDll", resourceCulture);
            }
        }
        
        internal static string PicaShellClipboardNotify {
            get {
                return ResourceManager.GetString("PicaShellClipboardNotify", resourceCulture);
            }
        }
        
        internal static string PicaShellModules {
            get {
                return ResourceManager.GetString("PicaShellModules", resourceCulture);
            }
        }
        
        internal static string PicaTdTcpPdClass {
            get {
                return ResourceManager.GetString("PicaTdTcpPdClass", resourceCulture);
            }
        }
        
        internal static string PicaTdTcpPdDLL {
            get {
                return ResourceManager.GetString("PicaTdTcpPdDLL", resourceCulture);
            }
        }
        
        internal static string PicaTdTcpPdFlag {
            get {
                return ResourceManager.GetString("PicaTdTcpPdFlag", resourceCulture);
            }
        }
        
        internal static string PicaTdTcpPdName {
            get {
                return ResourceManager.GetString("PicaTdTcpPdName", resourceCulture);
            }
        }
        
        internal static string SeamlessFlags {
            get {
                return ResourceManager.GetString("SeamlessFlags", resourceCulture);
            }
        }
        
        internal static string SeamlessFullCheckInterval {
            get {
                return ResourceManager.GetString("SeamlessFullCheckInterval", resourceCulture);
            }
        }
        
        internal static string SeamlessLogoffCheckIntervalWin16 {
            get {
                return ResourceManager.GetString("SeamlessLogoffCheckIntervalWin16", resourceCulture);
            }
        }
        
        internal static string SeamlessLogoffCheckStartupDelayInSeconds {
            get {
                return ResourceManager.GetString("SeamlessLogoffCheckStartupDelayInSeconds", resourceCulture);
            }
        }
        
        internal static string SeamlessLogoffCheckSysModules {
            get {
                return ResourceManager.GetString("SeamlessLogoffCheckSysModules", resourceCulture);
            }
        }
        
        internal static string SeamlessPublishedAppCommandLineFlags {
            get {
                return ResourceManager.GetString("SeamlessPublishedAppCommandLineFlags", resourceCulture);
            }
        }
        
        internal static string SeamlessWorkerWaitInterval {
            get {
                return ResourceManager.GetString("SeamlessWorkerWaitInterval", resourceCulture);
            }
        }
        
        internal static string SendSilence {
            get {
                return ResourceManager.GetString("SendSilence", resourceCulture);
            }
        }
        
        internal static string SndRecSleep {
            get {
                return ResourceManager.GetString("SndRecSleep", resourceCulture);
            }
        }
        
        internal static string SpeedScreen3EnableTextEcho {
            get {
                return ResourceManager.GetString("SpeedScreen3EnableTextEcho", resourceCulture);
            }
        }
        
        internal static string SpeedScreenChunkSize {
            get {
                return ResourceManager.GetString("SpeedScreenChunkSize", resourceCulture);
            }
        }
        
        internal static string SpeedScreenCompressionAuto {
            get {
                return ResourceManager.GetString("SpeedScreenCompressionAuto", resourceCulture);
            }
        }
        
        internal static string SpeedScreenCompressionEnabled {
            get {
                return ResourceManager.GetString("SpeedScreenCompressionEnabled", resourceCulture);
            }
        }
        
        internal static string SpeedScreenCompressionLevel {
            get {
                return ResourceManager.GetString("SpeedScreenCompressionLevel", resourceCulture);
            }
        }
        
        internal static string SpeedScreenEnable {
            get {
                return ResourceManager.GetString("SpeedScreenEnable", resourceCulture);
            }
        }
        
        internal static string SpeedScreenMultimediaEnabled {
            get {
                return ResourceManager.GetString("SpeedScreenMultimediaEnabled", resourceCulture);
            }
        }
        
        internal static string SpeedScreenMultimediaShadowDisable {
            get {
                return ResourceManager.GetString("SpeedScreenMultimediaShadowDisable", resourceCulture);
            }
        }
        
        internal static string SpeedScreenMultimediaUseDefaultBufferSize {
            get {
                return ResourceManager.GetString("SpeedScreenMultimediaUseDefaultBufferSize", resourceCulture);
            }
        }
        
        internal static string SpeedScreenMultimediaUserBufferSize {
            get {
                return ResourceManager.GetString("SpeedScreenMultimediaUserBufferSize", resourceCulture);
            }
        }
        
        internal static string TryMapToClientDriveLetter {
            get {
                return ResourceManager.GetString("TryMapToClientDriveLetter", resourceCulture);
            }
        }
        
        internal static string TurnOffMenuWindowAnimation {
            get {
                return ResourceManager.GetString("TurnOffMenuWindowAnimation", resourceCulture);
            }
        }
        
        internal static string TurnOffWallpaper {
            get {
                return ResourceManager.GetString("TurnOffWallpaper", resourceCulture);
            }
        }
        
        internal static string TurnOnClientAudioMicrophone {
            get {
                return ResourceManager.GetString("TurnOnClientAudioMicrophone", resourceCulture);
            }
        }
        
        internal static string TurnOnClientAudioMicrophonePolicyState {
            get {
                return ResourceManager.GetString("TurnOnClientAudioMicrophonePolicyState", resourceCulture);
            }
        }
        
        internal static string VirtualClipboardAdditionalFormats {
            get {
                return ResourceManager.GetString("VirtualClipboardAdditionalFormats", resourceCulture);
            }
        }
        
        internal static string WdConfigActiveLatencyPeriodInSeconds {
            get {
                return ResourceManager.GetString("WdConfigActiveLatencyPeriodInSeconds", resourceCulture);
            }
        }
        
        internal static string WdConfigBandwidth {
            get {
                return ResourceManager.GetString("WdConfigBandwidth", resourceCulture);
            }
        }
        
        internal static string WdConfigBuffering {
            get {
                return ResourceManager.GetString("WdConfigBuffering", resourceCulture);
            }
        }
        
        internal static string WdConfigCDMFlowCtrlTimeout {
            get {
                return ResourceManager.GetString("WdConfigCDMFlowCtrlTimeout", resourceCulture);
            }
        }
        
        internal static string WdConfigCongestionMonitoring {
            get {
                return ResourceManager.GetString("WdConfigCongestionMonitoring", resourceCulture);
            }
        }
        
        internal static string WdConfigCookieMaxSize {
            get {
                return ResourceManager.GetString("WdConfigCookieMaxSize", resourceCulture);
            }
        }
        
        internal static string WdConfigCookieQueryTimeout {
            get {
                return ResourceManager.GetString("WdConfigCookieQueryTimeout", resourceCulture);
            }
        }
        
        internal static string WdConfigCPMFlowCtrlTimeout {
            get {
                return ResourceManager.GetString("WdConfigCPMFlowCtrlTimeout", resourceCulture);
            }
        }
        
        internal static string WdConfigCredentialsQueryTimeout {
            get {
                return ResourceManager.GetString("WdConfigCredentialsQueryTimeout", resourceCulture);
            }
        }
        
        internal static string WdConfigDirectoryCachingTimeoutInMs {
            get {
                return ResourceManager.GetString("WdConfigDirectoryCachingTimeoutInMs", resourceCulture);
            }
        }
        
        internal static string WdConfigDriveOptimizeDisable {
            get {
                return ResourceManager.GetString("WdConfigDriveOptimizeDisable", resourceCulture);
            }
        }
        
        internal static string WdConfigEnableMouseFeedback {
            get {
                return ResourceManager.GetString("WdConfigEnableMouseFeedback", resourceCulture);
            }
        }
        
        internal static string WdConfigFarm {
            get {
                return ResourceManager.GetString("WdConfigFarm", resourceCulture);
            }
        }
        
        internal static string WdConfigIMEFileRemap {
            get {
                return ResourceManager.GetString("WdConfigIMEFileRemap", resourceCulture);
            }
        }
        
        internal static string WdConfigInputBufferLength {
            get {
                return ResourceManager.GetString("WdConfigInputBufferLength", resourceCulture);
            }
        }
        
        internal static string WdConfigLineLoadingPercent {
            get {
                return ResourceManager.GetString("WdConfigLineLoadingPercent", resourceCulture);
            }
        }
        
        internal static string WdConfigMaxICAPAcketLength {
            get {
                return ResourceManager.GetString("WdConfigMaxICAPAcketLength", resourceCulture);
            }
        }
        
        internal static string WdConfigMaxLargeLVBNum {
            get {
                return ResourceManager.GetString("WdConfigMaxLargeLVBNum", resourceCulture);
            }
        }
        
        internal static string WdConfigMaxLargeLVBSize {
            get {
                return ResourceManager.GetString("WdConfigMaxLargeLVBSize", resourceCulture);
            }
        }
        
        internal static string WdConfigMaxServerLVB {
            get {
                return ResourceManager.GetString("WdConfigMaxServerLVB", resourceCulture);
            }
        }
        
        internal static string WdConfigModifyUnicodeKeyboard {
            get {
                return ResourceManager.GetString("WdConfigModifyUnicodeKeyboard", resourceCulture);
            }
        }
        
        internal static string WdConfigPriority {
            get {
                return ResourceManager.GetString("WdConfigPriority", resourceCulture);
            }
        }
        
        internal static string WdConfigReducerOverrideMask {
            get {
                return ResourceManager.GetString("WdConfigReducerOverrideMask", resourceCulture);
            }
        }
        
        internal static string WdConfigSessionBandwidthCap {
            get {
                return ResourceManager.GetString("WdConfigSessionBandwidthCap", resourceCulture);
            }
        }
        
        internal static string WdConfigStartThreshold {
            get {
                return ResourceManager.GetString("WdConfigStartThreshold", resourceCulture);
            }
        }
        
        internal static string WdConfigStopThreshold {
            get {
                return ResourceManager.GetString("WdConfigStopThreshold", resourceCulture);
            }
        }
        
        internal static string WdConfigThinwireFlags {
            get {
                return ResourceManager.GetString("WdConfigThinwireFlags", resourceCulture);
            }
        }
        
        internal static string WdConfigTWFlowCtrlTimeout {
            get {
                return ResourceManager.GetString("WdConfigTWFlowCtrlTimeout", resourceCulture);
            }
        }
        
        internal static string WdConfigUnicodeInjectionFlag {
            get {
                return ResourceManager.GetString("WdConfigUnicodeInjectionFlag", resourceCulture);
            }
        }
        
        internal static string WdConfigV3HeavyThresholdKbitsPerSec {
            get {
                return ResourceManager.GetString("WdConfigV3HeavyThresholdKbitsPerSec", resourceCulture);
            }
        }
        
        internal static string WdConfigV3MediumThresholdKbitsPerSec {
            get {
                return ResourceManager.GetString("WdConfigV3MediumThresholdKbitsPerSec", resourceCulture);
            }
        }
        
        internal static string WdConfigWdDLL {
            get {
                return ResourceManager.GetString("WdConfigWdDLL", resourceCulture);
            }
        }
        
        internal static string WdConfigWdFlag {
            get {
                return ResourceManager.GetString("WdConfigWdFlag", resourceCulture);
            }
        }
        
        internal static string WdConfigWdName {
            get {
                return ResourceManager.GetString("WdConfigWdName", resourceCulture);
            }
        }
        
        internal static string WdConfigWdPrefix {
            get {
                return ResourceManager.GetString("WdConfigWdPrefix", resourceCulture);
            }
        }
        
        internal static string WsConfigCount {
            get {
                return ResourceManager.GetString("WsConfigCount", resourceCulture);
            }
        }
        
        internal static string WsConfigEnable {
            get {
                return ResourceManager.GetString("WsConfigEnable", resourceCulture);
            }
        }
        
        internal static string WsConfigInteractiveDelay {
            get {
                return ResourceManager.GetString("WsConfigInteractiveDelay", resourceCulture);
            }
        }
        
        internal static string WsConfigKeepAliveEnabled {
            get {
                return ResourceManager.GetString("WsConfigKeepAliveEnabled", resourceCulture);
            }
        }
        
        internal static string WsConfigKeepAliveForcePing {
            get {
                return ResourceManager.GetString("WsConfigKeepAliveForcePing", resourceCulture);
            }
        }
        
        internal static string WsConfigKeepAliveTimeout {
            get {
                return ResourceManager.GetString("WsConfigKeepAliveTimeout", resourceCulture);
            }
        }
        
        internal static string WsConfigOEMId {
            get {
                return ResourceManager.GetString("WsConfigOEMId", resourceCulture);
            }
        }
        
        internal static string WsConfigOutputBufferCount {
            get {
                return ResourceManager.GetString("WsConfigOutputBufferCount", resourceCulture);
            }
        }
        
        internal static string WsConfigOutputBufferDelay {
            get {
                return ResourceManager.GetString("WsConfigOutputBufferDelay", resourceCulture);
            }
        }
        
        internal static string WsConfigOutputBufferLength {
            get {
                return ResourceManager.GetString("WsConfigOutputBufferLength", resourceCulture);
            }
        }
        
        internal static string WsConfigPortNumber {
            get {
                return ResourceManager.GetString("WsConfigPortNumber", resourceCulture);
            }
        }
    }
}

namespace Ralrelia.Guest.Core
{
    public class GuestConstants
    {
        #region static variables

        public const string PelbenorService = "uniservice";
        public const string Unifltr = "unifltr";
        public const string Unirsd = "unirsd";
        public const string DriverUpdate = "DriverUpdate";
        public const string DriverTest = "DriverTest";
        public const string x64Dir = "x64";
        public const string x32Dir = "x32";

        public const string SettingsRegistryKeyPath = @"SYSTEM\CurrentControlSet\services\ULayer\Parameters";
        public const string VolatileSettingsRegistryKeyPath = @"SYSTEM\CurrentControlSet\services\ULayer\Parameters\Volatile";
        public const string WindowsServiceName = @"ULayer";
        public const string ServicesRegistryKeyPath = @"SYSTEM\CurrentControlSet\services";
        public const string ServiceRegistryKeyPath = @"SYSTEM\CurrentControlSet\services\ULayer";
        public const string UplSoftwareSettingsPath = @"SOFTWARE\Obrotro\AppLayering\UserPersonalizationLayer";
        public const string ObrotroStudioPoliciesSettingsPath = @"SOFTWARE\Policies\Obrotro\UserPersonalizationLayerConfig";
        public const string UserProfileListPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        public const string SoftwareRegistryKeyPath = @"SOFTWARE\Ralrelia\ULayer";

        public const string EtcRelativePath = @"Program Files\Ralrelia\Etc";

        public const string UserLayerHiveFilename = "PUEPTemplate.hive";
        public const string UserLayerHiveOnlyMountPath = "RSD_UepMount";
        public const string UserLayerHiveMountPath = @"\Registry\Machine\RSD_UepMount";
        public const string UserLayerDiskName = "UserLayerVolume";
        public const string UserLayerMetadataFilename = "UserLayer.json";
        public const string UserLayerMetadataPath = @"Program Files\Ralrelia\Etc\UserLayer.json";
        // Version "1" represents the original VHD-based UL, Version "2" represents the VHDX-based UL.  A missing file indicates Version "1".
        public const string UserLayerFormatVersion = "1";

        // The Fall Creators Edition version number is 16299.
        // See: https://msdn.microsoft.com/en-us/library/mt643961.aspx
        public const string FallCreatorsEditionVersion = @"16299";

        public const string UepMountPath = @"Program Files\Ralrelia\Etc\uep_mount\";
        public const string AppLayerMountPath = @"Program Files\Ralrelia\Etc\applayer_mount\";
        public const string UniserviceMoveDbDir = @"Program Files\Ralrelia\Uniservice\MoveDB";

        //services
        public const string WindowsSearch = "WSearch";
        public const string WindowsSearchKeyPath = @"SOFTWARE\Microsoft\Windows Search\";
        public const string WindowsStoreKeyPath = @"SOFTWARE\Policies\Microsoft\WindowsStore\";
        public const string CcmexecServiceName = "CcmExec";

        //mcs kernel path
        public const string McsConfigIni = @"C:\Program Files\Obrotro\PvsVm\Service\PersistedData\PvsVm\CTXSOSID.INI";
        public const string ShutdownPublishedImageTrigger = @"C:\Windows\setup\scripts\kmsdir\Shutdown_published_Image.txt";

        // Uniservice
        public const string UniserviceRelativeRootPath = @"Program Files\Ralrelia\Uniservice";
        public const string UniserviceRootPath = @"C:\Program Files\Ralrelia\Uniservice";
        public const string UserLogonScriptFile = UniserviceRootPath + @"\UserScripts\PrivilegedLogon.cmd";
        public const string UserLogonLogFile = UniserviceRootPath + @"\UserScripts\PrivilegedLogon.log";

        public const string PerfCounterDir = @"PerfCounter\";
        public const string PerfCounterUepFileName = "userlayerperfmoncounters.txt";

        // Obrotro Studio policy exclusions
        public const string ObrotroStudioPolicyExclusionsDir = @"C:\Program Files\Ralrelia\Uniservice\UserExclusions";
        public const string ObrotroStudioPolicyExclusionsFile = @"C:\Program Files\Ralrelia\Uniservice\UserExclusions\ObrotroStudioPolicyExclusions.txt";

        public const string FsLogixSoftwareProfilesPath = @"SOFTWARE\FsLogix\Profiles";

        public static readonly string[] UserLayerDeferredServices = {
            "StateRepository", "WpnService", "AppVClient", "AppReadiness",
            "EntAppSvc", "DoSvc", "StorSvc", "CamSvc", "AppxSvc"
        };

        public static readonly string[] UserLayerDeferredServicesAlreadyRunningOk = { };

        public static readonly string[] UserLayerRestartServices = {
            "docker", "spooler", "cpsvc"
        };

        // In 1810, the VDI Server software was waiting 240 sec for the AutoLogon to finish.  The user logon occurred just a few seconds after that timeout.
        // We've extended the VdiAutoLogon timeout to give the Uniservice a little more time.
        public const int VdiAutoLogonTimeout = 900; // In seconds!

        public const string PackagesRegistryKey = @"SOFTWARE\Ralrelia\ULayer\Packages";

        public const string ObrotroPolicySid = @"ObrotroPolicy";
        public const string DefragServiceName = "defragsvc";

        public const int FileLockErrorCode = 33;  // 33 == ERROR_LOCK_VIOLATION - The process cannot access the file because another process has locked a portion of the file.
        public const int ProcessLockErrorCode = 32; // The process cannot access the file because it is being used by another process.

        public const int MaxExtendedDiagRetentionCount = 30;

        public const string RsdDeleteTokenPost = @"";
        #endregion
    }
}

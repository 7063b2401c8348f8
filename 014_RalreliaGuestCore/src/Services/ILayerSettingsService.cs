/*
 * Describes layering settings as one interface of string paths, counts, timeouts, switches and
 * nullable overrides, most of them get-only. A few int members are settable, and two methods read
 * and write a cleared-volumes flag, so the interface also carries writable state. Nullable ints
 * let callers tell an unset value apart from zero.
 */
using System;
using Uni.Core.Collections;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Services
{
    public interface ILayerSettingsService
    {
        string LogonCaptureDomainAndUserName { get; }

        int LogonCaptureLogonSeconds { get; }

        int LogonCaptureLogoffSeconds { get; }

        string LogonCaptureScriptToRun { get; }

        string CustomUserLayerPath { get; }

        string UserLayerSharePath { get; }

        string LayerRepositoryPath { get; }

        string LayerRepositoryPathFromStudio { get; }

        string AssignmentFile { get; }

        string ShareAssignmentFile { get; }

        string MachineNameOverride { get; }

        string ResetUserLayerStoreAppsReason { get; }
        void EnsureTempDiskDirectoryExists();
        string GetTempDiskPath();
        /// <summary>
        /// HaveVolumesBeenCleared and SetClearedVolumesState read and write one boolean state, and
        /// no argument names which volumes it covers.
        /// </summary>
        bool HaveVolumesBeenCleared();
        void SetClearedVolumesState(bool cleared);
        bool UseQuotaIfAvailable { get; }

        int DefaultUserLayerSizeInGb { get; }

        int QuotaQuerySleepMS { get; }

        bool CollectExtendedDiags { get; }

        string ExtendedDiagFilter { get; }

        int ExtendedDiagRetentionCount { get; }

        bool OverrideMaxExtendedDiagRetentionCount { get; }

        int DiagLogsEventLogLimit { get; }

        int DiagLogsEventLogTrimLength { get; }
        /// <summary>
        /// DomainLogon and LogMoveFileDeletes are settable ints, unlike most of the read-only
        /// members around them, so callers can write them back.
        /// </summary>
        int DomainLogon { get; set; }

        int LogMoveFileDeletes { get; set; }

        bool ElasticLayersEnabled { get; }

        /// <summary>
        /// Each TimeSpan member here matches by name a value in ISoftwareLayerSettings whose
        /// default is a string such as 00:05:00.
        /// </summary>
        TimeSpan WaitForShellTimeout { get; }

        int RefreshEnvironmentAttempts { get; }

        TimeSpan RefreshEnvironmentInterval { get; }

        bool SccmServiceAutoStartDisabled { get; }

        bool TaskScheduleAutoUpdateDisabled { get; }

        bool SkipLayeredTasksOnImageDisabled { get; }

        bool ExtraUserFontsDisabled { get; }

        bool UserServicesAutoStartDisabled { get; }

        bool ObrotroStudioPoliciesDisabled { get; }

        bool WindowsStoreDisabled { get; }

        bool StaleUserProfileCleanupDisabled { get; }

        int WindowsSearchSetupComplete { get; set; }

        /// <summary>
        /// This is exposed as a bool, while ISoftwareLayerSettings declares ForceSearchSetup as an
        /// int that defaults to 0.
        /// </summary>
        bool ForceSearchSetup { get; }

        CompositingPhaseSettings CompositingPhaseSettings { get; }

        string UplPerInstallId { get; }

        int ExtraUserFontsFound { get; set; }

        bool FontCacheRestartDisabled { get; }

        bool AsSelfAppAttach { get; }

        bool BasicAADScrubEnabled { get; }

        bool ExtendedAADScrubEnabled { get; }

        int UserLayerCreationTimeoutSec { get; }

        TimeSpan GroupRefreshInterval { get; }

        TimeSpan StartupGroupRefreshInterval { get; }

        /// <summary>
        /// Null is kept distinct from 0, so callers can tell an absent override from a zero one.
        /// </summary>
        int? AllocationSizeOverrideBytes { get; }

        /// <summary>
        /// Disables the usage of Windows performance monitoring counters.
        /// These counters are used to get info about the degree of Windows page table fragmentation.
        /// </summary>
        bool PerfMonCountersDisabled { get; }

        /// <summary>
        /// Enables the removal of 
        /// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Perflib\009\Counter
        /// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Perflib\009\Help
        /// </summary>
        bool EnablePerfGenValueRemoval { get; }

        bool OemDriverConflictServiceDisabled { get; }

        string ElasticLayerRepositoryPath { get; }

        string JsonDataRepositoryPath { get; }

        string[] UserExclusions { get; }

        bool AdAttributesInPathDisabled { get; }

        bool FsLogixProfilesEnabled { get; }

        /// <summary>
        /// This is nullable like AllocationSizeOverrideBytes, and the group list below is a string
        /// array that may be empty.
        /// </summary>
        int? UplCustomizedUserLayerSizeInGb { get; }

        string[] UplGroupsUsingCustomizedUserLayerSize { get; }

        bool ObrotroPolicyElasticLayerAssignmentDisabled { get; }

        bool DefaultUserLayerVHDXDisabled { get; }

        bool UtilizeTokenGroups { get; }

        bool UserLayerCompactionEnabled { get; }

        int ElasticLayerOpenDiskRetries { get; }

        int ElasticLayerAttachRetries { get; }

        int ElasticLayerReadVolumeRetries { get; }
    }
}

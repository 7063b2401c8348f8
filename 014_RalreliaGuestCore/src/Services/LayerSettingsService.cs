using System;
using System.IO;
using Microsoft.Win32;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// The merged view of the layering settings, read from the registry on each access so a change
    /// made by another process is seen at once. Reads open the keys read-only, so a user without
    /// write access to them can read the settings too; writes open them for writing.
    /// </summary>
    public class LayerSettingsService : ILayerSettingsService
    {
        private readonly IRegistryRoot _registryRoot;

        public LayerSettingsService(IRegistryRoot registryRoot)
        {
            _registryRoot = registryRoot;
        }

        /// <summary>
        /// Every property opens the key again on each access and caches nothing, so two reads in a
        /// row may see different values.
        /// </summary>
        public string LogonCaptureDomainAndUserName => Software(s => s.LogonCaptureDomainAndUserName);

        public int LogonCaptureLogonSeconds => Software(s => s.LogonCaptureLogonSeconds);

        public int LogonCaptureLogoffSeconds => Software(s => s.LogonCaptureLogoffSeconds);

        public string LogonCaptureScriptToRun => Software(s => s.LogonCaptureScriptToRun);

        public string CustomUserLayerPath => Software(s => s.CustomUserLayerPath);

        public string UserLayerSharePath => Software(s => s.UserLayerSharePath);

        public string LayerRepositoryPath => Software(s => s.RepositoryPath);

        /// <summary>
        /// This reads the same value name as LayerRepositoryPath, but under the studio policies key
        /// instead of the software key.
        /// </summary>
        public string LayerRepositoryPathFromStudio => Studio(s => s.RepositoryPath);

        public string AssignmentFile => Software(s => s.AssignmentFile);

        public string ShareAssignmentFile => Software(s => s.ShareAssignmentFile);

        public string MachineNameOverride => Software(s => s.MachineNameOverride);

        public string ResetUserLayerStoreAppsReason => Software(s => s.ResetUserLayerStoreAppsReason);

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so this can be called
        /// before each use.
        /// </summary>
        public void EnsureTempDiskDirectoryExists() => Directory.CreateDirectory(GetTempDiskPath());

        /// <summary>
        /// The differencing disks of non-persistent opens are made in a folder of the process's
        /// temporary directory.
        /// </summary>
        public string GetTempDiskPath() => Path.Combine(Path.GetTempPath(), GuestConstants.WindowsServiceName);

        /// <summary>
        /// The state is kept in the volatile key of the service parameters, so it is lost, and the
        /// volumes are cleared again, after a restart.
        /// </summary>
        public bool HaveVolumesBeenCleared() => Write<ILayerSettings, bool>(GuestConstants.SettingsRegistryKeyPath, s => s.Volatile.ClearedVolumes != 0);

        /// <summary>
        /// Stored as 1 or 0, which HaveVolumesBeenCleared tests against zero. That check also opens
        /// the key through Write, so reading the state creates the key when it is missing.
        /// </summary>
        public void SetClearedVolumesState(bool cleared) => Write<ILayerSettings, int>(GuestConstants.SettingsRegistryKeyPath, s => s.Volatile.ClearedVolumes = cleared ? 1 : 0);

        public bool UseQuotaIfAvailable => Software(s => s.UseQuotaIfAvailable);

        public int DefaultUserLayerSizeInGb => Software(s => s.DefaultUserLayerSizeInGb);

        public int QuotaQuerySleepMS => Software(s => s.QuotaQuerySleepMS);

        /// <summary>
        /// This flag and the other int flags below count any nonzero value as set.
        /// </summary>
        public bool CollectExtendedDiags => Software(s => s.EnableExtendedDiags != 0);

        public string ExtendedDiagFilter => Software(s => s.ExtendedDiagFilter);

        public int ExtendedDiagRetentionCount => Software(s => s.ExtendedDiagRetentionCount);

        public bool OverrideMaxExtendedDiagRetentionCount => Software(s => s.OverrideMaxExtendedDiagRetentionCount != 0);

        public int DiagLogsEventLogLimit => Software(s => s.DiagLogsEventLogLimit);

        public int DiagLogsEventLogTrimLength => Software(s => s.DiagLogsEventLogTrimLength);

        /// <summary>
        /// Read from and written to the service key. The setter creates the key when it is missing.
        /// </summary>
        public int DomainLogon
        {
            get => Service(s => s.DomainLogon);
            set => Write<IUlayerServiceSettings, int>(GuestConstants.ServiceRegistryKeyPath, s => s.DomainLogon = value);
        }

        public int LogMoveFileDeletes
        {
            get => Service(s => s.LogMoveFileDeletes);
            set => Write<IUlayerServiceSettings, int>(GuestConstants.ServiceRegistryKeyPath, s => s.LogMoveFileDeletes = value);
        }

        public bool ElasticLayersEnabled => Service(s => s.ElasticLayersEnabled != 0);

        public TimeSpan WaitForShellTimeout => Software(s => s.WaitForShellTimeout);

        public int RefreshEnvironmentAttempts => Software(s => s.RefreshEnvironmentAttempts);

        public TimeSpan RefreshEnvironmentInterval => Software(s => s.RefreshEnvironmentInterval);

        public bool SccmServiceAutoStartDisabled => Service(s => s.SCCMServiceAutoStartDisabled != 0);

        public bool TaskScheduleAutoUpdateDisabled => Service(s => s.TaskScheduleAutoUpdateDisabled != 0);

        public bool SkipLayeredTasksOnImageDisabled => Service(s => s.SkipLayeredTasksOnImageDisabled != 0);

        public bool ExtraUserFontsDisabled => Service(s => s.ExtraUserFontsDisabled != 0);

        public bool UserServicesAutoStartDisabled => Service(s => s.UserServicesAutoStartDisabled != 0);

        public bool ObrotroStudioPoliciesDisabled => Service(s => s.ObrotroStudioPoliciesDisabled != 0);

        /// <summary>
        /// This flag lives under the Windows Store key rather than the service key. A nonzero
        /// RemoveWindowsStore reads as disabled.
        /// </summary>
        public bool WindowsStoreDisabled => Read<IWindowsStoreSettings, bool>(GuestConstants.WindowsStoreKeyPath, s => s.RemoveWindowsStore != 0);

        public bool StaleUserProfileCleanupDisabled => Service(s => s.StaleUserProfileCleanupDisabled != 0);

        public int WindowsSearchSetupComplete
        {
            get => Read<IWindowsSearchSettings, int>(GuestConstants.WindowsSearchKeyPath, s => s.SetupCompletedSuccessfully);
            set => Write<IWindowsSearchSettings, int>(GuestConstants.WindowsSearchKeyPath, s => s.SetupCompletedSuccessfully = value);
        }

        public bool ForceSearchSetup => Software(s => s.ForceSearchSetup != 0);

        /// <summary>
        /// Both phase values are read through one open of the software key.
        /// </summary>
        public CompositingPhaseSettings CompositingPhaseSettings => Software(s => new CompositingPhaseSettings(s.DefaultCompositingPhase, s.MaxCompositingPhase));

        public string UplPerInstallId => Read<IUplSoftwareSettings, string>(GuestConstants.UplSoftwareSettingsPath, s => s.PerInstallId);

        public int ExtraUserFontsFound
        {
            get => Software(s => s.ExtraUserFontsFound);
            set => Write<ISoftwareLayerSettings, int>(GuestConstants.SoftwareRegistryKeyPath, s => s.ExtraUserFontsFound = value);
        }

        public bool FontCacheRestartDisabled => Service(s => s.FontCacheRestartDisabled);

        public bool AsSelfAppAttach => Software(s => s.AsSelfAppAttach);

        public bool BasicAADScrubEnabled => Software(s => s.BasicAADScrubEnabled);

        public bool ExtendedAADScrubEnabled => Software(s => s.ExtendedAADScrubEnabled);

        public int UserLayerCreationTimeoutSec => Software(s => s.UserLayerCreationTimeoutSec);

        public TimeSpan GroupRefreshInterval => Software(s => s.GroupRefreshInterval);

        public TimeSpan StartupGroupRefreshInterval => Software(s => s.StartupGroupRefreshInterval);

        public int? AllocationSizeOverrideBytes => Software(s => s.AllocationSizeOverrideBytes);

        public bool PerfMonCountersDisabled => Service(s => s.PerfMonCountersDisabled);

        public bool EnablePerfGenValueRemoval => Service(s => s.EnablePerfGenValueRemoval);

        public bool OemDriverConflictServiceDisabled => Service(s => s.OemDriverConflictServiceDisabled);

        /// <summary>
        /// The alternate repository holds the layer disks when one is set; the layer files stay in
        /// the repository.
        /// </summary>
        public string ElasticLayerRepositoryPath => Software(s => string.IsNullOrEmpty(s.AlternateElasticLayerRepositoryPath) ? s.RepositoryPath : s.AlternateElasticLayerRepositoryPath);

        /// <summary>
        /// The JSON data shares the layer repository, so this follows LayerRepositoryPath on every
        /// read.
        /// </summary>
        public string JsonDataRepositoryPath => LayerRepositoryPath;

        public string[] UserExclusions => Studio(s => s.UserExclusions);

        public bool AdAttributesInPathDisabled => Service(s => s.AdAttributesInPathDisabled);

        /// <summary>
        /// Read from the FSLogix profiles path, which is separate from the keys the other
        /// properties use.
        /// </summary>
        public bool FsLogixProfilesEnabled => Read<IFsLogixSoftwareProfiles, bool>(GuestConstants.FsLogixSoftwareProfilesPath, s => s.Enabled);

        public int? UplCustomizedUserLayerSizeInGb => Studio(s => s.UplCustomizedUserLayerSizeInGb);

        public string[] UplGroupsUsingCustomizedUserLayerSize => Studio(s => s.UplGroupsUsingCustomizedUserLayerSize);

        public bool ObrotroPolicyElasticLayerAssignmentDisabled => Service(s => s.ObrotroPolicyElasticLayerAssignmentDisabled);

        public bool DefaultUserLayerVHDXDisabled => Service(s => s.DefaultUserLayerVHDXDisabled);

        public bool UtilizeTokenGroups => Software(s => s.UtilizeTokenGroups);

        public bool UserLayerCompactionEnabled => Studio(s => s.UserLayerCompactionEnabled);

        public int ElasticLayerOpenDiskRetries => Software(s => s.ElasticLayerOpenDiskRetries);

        public int ElasticLayerAttachRetries => Software(s => s.ElasticLayerAttachRetries);

        public int ElasticLayerReadVolumeRetries => Software(s => s.ElasticLayerReadVolumeRetries);

        /// <summary>
        /// Each helper pins one key path, so a property states only which value it reads.
        /// </summary>
        private T Software<T>(Func<ISoftwareLayerSettings, T> read) => Read(GuestConstants.SoftwareRegistryKeyPath, read);

        private T Service<T>(Func<IUlayerServiceSettings, T> read) => Read(GuestConstants.ServiceRegistryKeyPath, read);

        private T Studio<T>(Func<IObrotroStudioPoliciesSettings, T> read) => Read(GuestConstants.ObrotroStudioPoliciesSettingsPath, read);

        /// <summary>
        /// A key that does not exist is read as the hive's root, which holds no values, so each of
        /// its settings takes its default.
        /// </summary>
        private TValue Read<TSettings, TValue>(string path, Func<TSettings, TValue> read) where TSettings : class, IDisposable
        {
            var hive = _registryRoot.LocalMachine;
            // ReadSubTree opens the key read-only, so no write access is needed. The fallback to
            // the hive keeps As from being given null when the key is missing.
            using (var settings = (hive.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree) ?? hive.OpenSubKey("", RegistryKeyPermissionCheck.ReadSubTree)).As<TSettings>())
            {
                return read(settings);
            }
        }

        private TValue Write<TSettings, TValue>(string path, Func<TSettings, TValue> write) where TSettings : class, IDisposable
        {
            // CreateSubKey opens the key or creates it, so writing to a missing key succeeds. It
            // needs write access to the key under HKLM.
            using (var settings = _registryRoot.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree).As<TSettings>())
            {
                return write(settings);
            }
        }
    }
}

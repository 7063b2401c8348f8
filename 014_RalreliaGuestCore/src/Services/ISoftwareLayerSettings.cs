/*
 * Declares the software layer settings as typed values whose defaults come from DefaultValue
 * attributes. Converter attributes handle booleans and enums, and registry attributes cover values
 * that need special handling. Most members are get-only, but a few, such as QuotaQuerySleepMS,
 * MaxCompositingPhase and the AAD scrub switches, also have setters, and the interface is
 * disposable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using Uni.Core.Collections;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Converters;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Services
{
    public interface ISoftwareLayerSettings : IDisposable
    {
        [DefaultValue("")]
        string LogonCaptureDomainAndUserName { get; }

        [DefaultValue(150)]
        int LogonCaptureLogonSeconds { get; }

        [DefaultValue(0)]
        int LogonCaptureLogoffSeconds { get; }

        /// <summary>
        /// The default is a full path under Program Files, which applies when no value is present.
        /// </summary>
        [DefaultValue(@"c:\Program Files\Ralrelia\Logon-Capture\logon-capture.bat")]
        string LogonCaptureScriptToRun { get; }

        [DefaultValue("")]
        string CustomUserLayerPath { get; }

        [DefaultValue("")]
        string UserLayerSharePath { get; }

        [DefaultValue("")]
        string RepositoryPath { get; }

        [DefaultValue("")]
        string AssignmentFile { get; }

        /// <summary>
        /// The default is a bare file name with no directory part.
        /// </summary>
        [DefaultValue("ShareAssignments.json")]
        string ShareAssignmentFile { get; }

        string MachineNameOverride { get; }

        string ResetUserLayerStoreAppsReason { get; }

        [DefaultValue(true)]
        bool UseQuotaIfAvailable { get; }

        /// <summary>
        /// Defaults to 10 GB, going by the name, and asks for ThrowException when the stored value
        /// fails to convert.
        /// </summary>
        [RegistryValue(ConversionErrorBehavior = ConversionErrorBehavior.ThrowException)]
        [DefaultValue(10)]
        int DefaultUserLayerSizeInGb { get; }

        /// <summary>
        /// 2500 milliseconds, so 2.5 seconds by default.
        /// </summary>
        [DefaultValue(2500)]
        int QuotaQuerySleepMS { get; set; }

        [DefaultValue(1)]
        int EnableExtendedDiags { get; }

        string ExtendedDiagFilter { get; }
 
        [DefaultValue(5)]
        int ExtendedDiagRetentionCount { get; }

        [DefaultValue(0)]
        int OverrideMaxExtendedDiagRetentionCount { get; }

        [DefaultValue(500)]
        int DiagLogsEventLogLimit { get; }

        [DefaultValue(300)]
        int DiagLogsEventLogTrimLength { get; }

        /// <summary>
        /// The default string reads as hours:minutes:seconds, so 00:05:00 is five minutes and
        /// RefreshEnvironmentInterval below is 15 seconds.
        /// </summary>
        [DefaultValue("00:05:00")]
        TimeSpan WaitForShellTimeout { get; }

        [DefaultValue(4)]
        int RefreshEnvironmentAttempts { get; }

        [DefaultValue("00:00:15")]
        TimeSpan RefreshEnvironmentInterval { get; }

        /// <summary>
        /// Stored as an int that defaults to 0, whereas ILayerSettingsService exposes the same name
        /// as a bool.
        /// </summary>
        [DefaultValue(0)]
        int ForceSearchSetup { get; }

        /// <summary>
        /// EnumConverterEx turns the stored text into a CompositingPhase. This default starts at
        /// Boot, while MaxCompositingPhase defaults to All.
        /// </summary>
        [TypeConverter(typeof(EnumConverterEx))]
        [DefaultValue(CompositingPhase.Boot)]
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        CompositingPhase DefaultCompositingPhase { get; }

        [TypeConverter(typeof (EnumConverterEx))]
        [DefaultValue(CompositingPhase.All)]
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        CompositingPhase MaxCompositingPhase { get; set; }

        [RegistryKey(Options = RegistryOptions.Volatile)]
        int ExtraUserFontsFound { get; set; }

        [TypeConverter(typeof(BooleanConverterEx))]
        [DefaultValue(false)]
        bool AsSelfAppAttach { get; set; }

        [TypeConverter(typeof (BooleanConverterEx))]
        [DefaultValue(true)]
        bool BasicAADScrubEnabled { get; set; }

        [TypeConverter(typeof (BooleanConverterEx))]
        [DefaultValue(false)]
        bool ExtendedAADScrubEnabled { get; set; }

        [DefaultValue(10)]
        int UserLayerCreationTimeoutSec { get; }

        /// <summary>
        /// Ten minutes, compared with 30 seconds for StartupGroupRefreshInterval below.
        /// </summary>
        [DefaultValue("00:10:00")]
        TimeSpan GroupRefreshInterval { get; }

        [DefaultValue("00:00:30")]
        TimeSpan StartupGroupRefreshInterval { get; }

        int? AllocationSizeOverrideBytes { get; }

        string AlternateElasticLayerRepositoryPath { get; }

        [TypeConverter(typeof (BooleanConverterEx))]
        [DefaultValue(false)]
        bool UtilizeTokenGroups { get; }

        /// <summary>
        /// Each of the three retry counts defaults to 2.
        /// </summary>
        [DefaultValue(2)]
        int ElasticLayerOpenDiskRetries { get; }

        [DefaultValue(2)]
        int ElasticLayerAttachRetries { get; }

        [DefaultValue(2)]
        int ElasticLayerReadVolumeRetries { get; }
    }
}

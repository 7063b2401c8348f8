/*
 * Declares a set of integer and boolean switches, read-only apart from DomainLogon and
 * LogMoveFileDeletes, which can also be set. Each member records its default through DefaultValue:
 * the int members default to 0 except ElasticLayersEnabled at 1, and the bool members default to
 * false except ObrotroPolicyElasticLayerAssignmentDisabled at true. Every bool member also carries
 * BooleanConverterEx as its TypeConverter attribute. The interface extends IDisposable, so whoever
 * holds an instance disposes it when done.
 */
using System;
using System.ComponentModel;
using Uni.Core.Converters;

namespace Ralrelia.Guest.Core.Services
{
    public interface IUlayerServiceSettings : IDisposable
    {
        [DefaultValue(0)]
        int DomainLogon { get; set; }

        [DefaultValue(0)]
        int LogMoveFileDeletes { get; set; }

        [DefaultValue(1)]
        int ElasticLayersEnabled { get; }

        [DefaultValue(0)]
        int SCCMServiceAutoStartDisabled { get; }

        [DefaultValue(0)]
        int TaskScheduleAutoUpdateDisabled { get; }

        [DefaultValue(0)]
        int SkipLayeredTasksOnImageDisabled { get; }

        [DefaultValue(0)]
        int ExtraUserFontsDisabled { get; }

        [DefaultValue(0)]
        int UserServicesAutoStartDisabled { get; }

        [DefaultValue(0)]
        int ObrotroStudioPoliciesDisabled { get; }

        [DefaultValue(0)]
        int StaleUserProfileCleanupDisabled { get; }

        [TypeConverter(typeof (BooleanConverterEx))]
        [DefaultValue(false)]
        bool FontCacheRestartDisabled { get; }

        [TypeConverter(typeof (BooleanConverterEx))]
        [DefaultValue(false)]
        bool PerfMonCountersDisabled { get; }

        [TypeConverter(typeof(BooleanConverterEx))]
        [DefaultValue(false)]
        bool EnablePerfGenValueRemoval { get; }

        [TypeConverter(typeof(BooleanConverterEx))]
        [DefaultValue(false)]
        bool OemDriverConflictServiceDisabled { get; }

        [TypeConverter(typeof(BooleanConverterEx))]
        [DefaultValue(false)]
        bool AdAttributesInPathDisabled { get; }

        [TypeConverter(typeof(BooleanConverterEx))]
        [DefaultValue(true)]
        bool ObrotroPolicyElasticLayerAssignmentDisabled { get; }

        [TypeConverter(typeof(BooleanConverterEx))]
        [DefaultValue(false)]
        bool DefaultUserLayerVHDXDisabled { get; }
    }
}

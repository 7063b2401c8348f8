/*
 * Reads studio policy values as disposable, get-only settings. Attributes supply defaults of an
 * empty string, null, empty arrays and false, and they keep environment names in the path and list
 * values unexpanded.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using Uni.Core.Converters;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Services
{
    public interface IObrotroStudioPoliciesSettings : IDisposable
    {
        [RegistryValue(Options = RegistryValueOptions.DoNotExpandEnvironmentNames)]
        [DefaultValue("")]
        string RepositoryPath { get; }

        [DefaultValue(null)]
        int? UserLayerSizeInGb { get; }

        [RegistryValue(Options = RegistryValueOptions.DoNotExpandEnvironmentNames)]
        [DefaultValue(new string[] {})]
        string[] UserExclusions { get; }

        [RegistryValue(Options = RegistryValueOptions.DoNotExpandEnvironmentNames)]
        [DefaultValue(new string[] {})]
        string[] UplGroupsUsingCustomizedUserLayerSize { get; }

        /// <summary>
        /// Unlike UserLayerSizeInGb, this nullable has no default attribute and asks for
        /// ThrowException when a value fails to convert.
        /// </summary>
        [RegistryValue(ConversionErrorBehavior = ConversionErrorBehavior.ThrowException)]
        int? UplCustomizedUserLayerSizeInGb { get; }

        [TypeConverter(typeof (BooleanConverterEx))]
        [DefaultValue(false)]
        bool UserLayerCompactionEnabled { get; }
    }
}

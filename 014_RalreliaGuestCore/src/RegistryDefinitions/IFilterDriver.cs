/*
 * Disposable registry view of a filter driver: a nullable start mode converted through
 * EnumConverterEx, and instances keyed by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using Uni.Core.Converters;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IFilterDriver : IDisposable
    {
        [TypeConverter(typeof(EnumConverterEx))]
        ServiceStartMode? Start { get; }
        IDictionary<string, IFilterDriverInstance> Instances { get; }
    }
}

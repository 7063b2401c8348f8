/*
 * Exposes one read-only switch, off by default and parsed through BooleanConverterEx, on a
 * disposable object.
 */
using System;
using System.ComponentModel;
using Uni.Core.Converters;

namespace Ralrelia.Guest.Core.Services
{
    public interface IFsLogixSoftwareProfiles : IDisposable
    {
        [TypeConverter(typeof (BooleanConverterEx))]
        [DefaultValue(false)]
        bool Enabled { get; }
    }
}

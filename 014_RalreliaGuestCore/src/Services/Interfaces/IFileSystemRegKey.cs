/*
 * Reads NtfsDisable8Dot3NameCreation as a ShortFileNameMode converted by EnumConverterEx, with
 * EnabledForAllVolumes recorded as its default.
 */
using System;
using System.ComponentModel;
using Uni.Core.Converters;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface IFileSystemRegKey : IDisposable
    {
        [TypeConverter(typeof(EnumConverterEx))]
        [DefaultValue(ShortFileNameMode.EnabledForAllVolumes)]
        ShortFileNameMode NtfsDisable8Dot3NameCreation { get; }
    }
}

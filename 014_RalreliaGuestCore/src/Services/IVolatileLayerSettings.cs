/*
 * Holds layer state: AttachedVhdPaths defaults to an empty array rather than null, and the
 * read-only Users map holds one IUserInfo per string key under a volatile registry key.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using Uni.Core.Services;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Services
{
    public interface IVolatileLayerSettings
    {
        [DefaultValue(new string[] {})]
        string[] AttachedVhdPaths { get; set; }

        int ClearedVolumes { get; set; }

        string RepositoryPath { get; set; }

        [RegistryKey(Options = RegistryOptions.Volatile)]
        IDictionary<string, IUserInfo> Users { get; }
    }
}

/*
 * Disposable registry view holding device and volume counts, an optional maximum volume count, a
 * nested machine configuration and volume entries keyed by integer.
 */
using System;
using System.Collections.Generic;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IUnikcdrvKey : IDisposable
    {
        int DeviceCount { get; set; }

        int VolumeCount { get; set; }

        int? MaximumVolumeCount { get; set; }

        IMachineConfig MachineConfig { get; }

        int RescanVolumes { get; set; }

        int ElasticLayerMode { get; }

        /// <summary>
        /// The volume entries are read through a RegistryKey attribute marked IsSelfReference.
        /// </summary>
        [RegistryKey(IsSelfReference = true)]
        IDictionary<int, IVolumeInfo> Volumes { get; }

        /// <summary>
        /// Restricted user entries, keyed by string.
        /// </summary>
        IDictionary<string, IRestrictedUserInfo> RestrictedUserList { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// The members of the VDS interfaces that hand back what their native call leaves to read:
    /// the objects of an enumerator, a service that is ready, the properties in a block to free.
    /// </summary>
    public static class VdsInterfaceExtensions
    {
        /// <summary>
        /// Loads the VDS service of this machine and waits until it is ready to be used.
        /// </summary>
        public static IVdsService LoadService(this IVdsServiceLoader loader)
        {
            loader.LoadService(null, out var service);
            service.WaitForServiceReady();
            return service;
        }

        public static IEnumerable<IVdsProvider> QueryProviders(this IVdsService service, ProviderType masks)
        {
            service.QueryProviders(masks, out var providers);
            return Enumerate<IVdsProvider>(providers);
        }

        public static IEnumerable<VdsDisk> QueryUnallocatedDisks(this IVdsService service)
        {
            service.QueryUnallocatedDisks(out var disks);
            return Enumerate<VdsDisk>(disks);
        }

        public static IEnumerable<VdsPack> QueryPacks(this IVdsSwProvider provider)
        {
            provider.QueryPacks(out var packs);
            return Enumerate<VdsPack>(packs);
        }

        public static IEnumerable<VdsVolume> QueryVolumes(this IVdsPack pack)
        {
            pack.QueryVolumes(out var volumes);
            return Enumerate<VdsVolume>(volumes);
        }

        public static IEnumerable<VdsDisk> QueryDisks(this IVdsPack pack)
        {
            pack.QueryDisks(out var disks);
            return Enumerate<VdsDisk>(disks);
        }

        public static IEnumerable<IVdsVolumePlex> QueryPlexes(this IVdsVolume volume)
        {
            volume.QueryPlexes(out var plexes);
            return Enumerate<IVdsVolumePlex>(plexes);
        }

        /// <summary>
        /// Reads the volume properties and frees the unique ID block that VDS allocated for them.
        /// </summary>
        public static VolumeProperties2 GetProperties2(this IVdsVolume2 volume)
        {
            volume.GetProperties2(out var native);
            var uniqueId = new byte[native.UniqueIdLength];
            if (native.UniqueId != IntPtr.Zero)
            {
                Marshal.Copy(native.UniqueId, uniqueId, 0, uniqueId.Length);
                Marshal.FreeCoTaskMem(native.UniqueId);
            }

            return new VolumeProperties2 {Name = native.Name, Status = native.Status, Flags = native.Flags, UniqueId = uniqueId};
        }

        /// <summary>
        /// Reads the whole enumerator at once, one object at a time, so that the list outlives it.
        /// </summary>
        private static IEnumerable<T> Enumerate<T>(IEnumVdsObject objects)
        {
            var results = new List<T>();
            while (objects.Next(1, out var item, out var fetched) == 0 && fetched == 1)
            {
                results.Add((T)item);
            }

            return results;
        }
    }
}

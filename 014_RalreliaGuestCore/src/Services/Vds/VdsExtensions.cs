/*
 * Adds extension methods that turn VDS query calls, which hand back an array and a count through
 * out parameters, into sequences. Each method wraps its call in a lambda and passes it to one
 * private helper, which runs the query at once and returns the array.
 */
using System.Collections.Generic;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds
{
    public static class VdsExtensions
    {
        public static IEnumerable<string> EnumerateAccessPaths(this IVdsVolumeMF volume)
        {
            return Enumerate((out string[] results, out int count) => volume.QueryAccessPaths(out results, out count));
        }

        public static IEnumerable<string> EnumerateGuidPaths(this IVdsVolumeMF3 volume)
        {
            return Enumerate((out string[] results, out uint count) => volume.QueryVolumeGuidPathnames(out results, out count));
        }

        public static IEnumerable<PartitionProperties> EnumeratePartitions(this IVdsAdvancedDisk disk)
        {
            return Enumerate((out PartitionProperties[] results, out int count) => disk.QueryPartitions(out results, out count));
        }

        public static IEnumerable<DiskExtent> EnumerateExtents(this IVdsVolumePlex plex)
        {
            return Enumerate((out DiskExtent[] results, out int count) => plex.QueryExtents(out results, out count));
        }

        public static IEnumerable<DiskExtent> EnumerateExtents(this IVdsDisk disk)
        {
            return Enumerate((out DiskExtent[] results, out int count) => disk.QueryExtents(out results, out count));
        }

        /// <summary>
        /// The align value goes to QueryFreeExtents unchanged; 0 is used when the caller gives
        /// none.
        /// </summary>
        public static IEnumerable<DiskFreeExtent> EnumerateFreeExtents(this IVdsDisk3 disk, uint align = 0)
        {
            return Enumerate((out DiskFreeExtent[] results, out int count) => disk.QueryFreeExtents(align, out results, out count));
        }

        public static IEnumerable<FileSystemFormatSupportProperties> EnumerateFileSystemFormatSupport(this IVdsVolumeMF2 volume)
        {
            return Enumerate((out FileSystemFormatSupportProperties[] results, out int count) => volume.QueryFileSystemFormatSupport(out results, out count));
        }

        /// <summary>
        /// The count the query reports is dropped, so callers see exactly the array's elements; a
        /// null array becomes an empty one, so callers can enumerate without a null check.
        /// </summary>
        private static T[] Enumerate<T, TCount>(QueryDelegate<T, TCount> query) where TCount : struct
        {
            query(out T[] results, out TCount count);
            // Sometimes QueryXXX return null as results
            return results ?? new T[0];
        }

        /// <summary>
        /// A custom delegate is needed because Func cannot declare out parameters; TCount lets the
        /// same helper accept int counts and the uint count from QueryVolumeGuidPathnames.
        /// </summary>
        private delegate void QueryDelegate<T, TCount>(out T[] results, out TCount count);
    }
}

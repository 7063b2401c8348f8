/*
 * Maps device paths to URIs with the "disk" or "volume" scheme on host "localhost", and maps them
 * back. The extension methods build URIs from the name or device path of a disk or volume object,
 * and ToLocalPath turns them back into "\\?" prefixed device paths.
 */
using System;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Utilities
{
    public static class DeviceUri
    {
        public const string DiskScheme = "disk";
        public const string VolumeScheme = "volume";

        public static string ToLocalPath(this Uri uri)
        {
            switch (uri.Scheme)
            {
                case DiskScheme:
                case VolumeScheme:
                    return @"\\?" + uri.LocalPath.Replace('/', '\\');
                default:
                    return uri.LocalPath;
            }
        }

        public static Uri GetUri(this DiskProperties  diskProperties)
        {
            return CreateDiskUri(diskProperties.Name);
        }

        public static Uri GetUri(this IVdsDisk disk)
        {
            return disk.GetProperties().GetUri();
        }

        public static Uri GetUri(this IVirtualDisk disk)
        {
            return CreateDiskUri(disk.PhysicalDevicePath);
        }

        public static Uri CreateDiskUri(string path)
        {
            return Create(DiskScheme, path);
        }

        public static Uri GetUri(this VolumeProperties volumeProperties)
        {
            return CreateVolumeUri(volumeProperties.Name);
        }

        public static Uri GetUri(this IVdsVolume volume)
        {
            return volume.GetProperties().GetUri();
        }

        public static Uri CreateVolumeUri(string path)
        {
            return Create(VolumeScheme, path);
        }

        /// <summary>
        /// Disk URIs built from a session device use its LegacyName as the path.
        /// </summary>
        internal static Uri GetUri(this DeviceOnSession dos)
        {
            return Create(DiskScheme, dos.LegacyName);
        }

        private static Uri Create(string type, string path)
        {
            var builder = new UriBuilder();
            builder.Scheme = type;
            builder.Host = "localhost";
            // Trimming leading '\', '/', '?' and '.' removes both "\\?\" and "\\.\" prefixes, so
            // the path becomes the URI path.
            builder.Path = path.TrimStart(new[]{ '\\', '/','?','.' });
            return builder.Uri;
        }
    }
}

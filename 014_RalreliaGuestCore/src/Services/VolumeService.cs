/*
 * Base for volume services that enumerate system volumes and map each one to the physical drive
 * holding its first extent. It also manages labels, mount points, short-name settings and online
 * state through an injected native-method wrapper. EnumerateVolumes walks the volume names lazily.
 * GetVolumeList pairs each name with GetPhysicalDriveInfo, whose results stay cached per volume
 * path until RemoveVolumeFromCache drops them, and returns one drive's volumes ordered by disk
 * offset. Win61VolumeService and Win62VolumeService each wait in their own way before calling
 * GetVolumeList.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Microsoft.Win32;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;
using static Ralrelia.Guest.Core.Services.NativeMethodLogger;

namespace Ralrelia.Guest.Core.Services
{
    public abstract class VolumeService : IVolumeService
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        protected readonly INativeMethods NativeMethods;
        /// <summary>
        /// The cache also holds null for volumes whose extents could not be read, and those entries
        /// stay until RemoveVolumeFromCache removes them.
        /// </summary>
        protected readonly ConcurrentDictionary<string, PhysicalDriveInfo> VolumePathCache = new ConcurrentDictionary<string, PhysicalDriveInfo>();
        private readonly IRegistryRoot _registryRoot;

        private const string ShortNamesEnabledRegKeyPath = @"SYSTEM\CurrentControlSet\Control\FileSystem";

        protected VolumeService(INativeMethods nativeMethods, IRegistryRoot registryRoot)
        {
            NativeMethods = nativeMethods;
            _registryRoot = registryRoot;
        }

        public abstract IEnumerable<string> EnumerateVolumesOnDrive(string physicalDrivePath);

        /// <summary>
        /// Returns 0 together with a usable handle, or returns the last Win32 error when the
        /// wrapper hands back the invalid find handle.
        /// </summary>
        private int FindFirstVolume(StringBuilder name, out IntPtr handle)
        {
            handle = NativeMethods.FindFirstVolume(name, (uint)name.Capacity);
            return handle.ToInt64() == INVALID_FIND_HANDLE ? NativeMethods.GetLastWin32Error() : 0;
        }

        /// <summary>
        /// This is an iterator, so nothing is called until enumeration starts. The finally block
        /// closes the find handle when enumeration ends or the enumerator is disposed early. Each
        /// name is copied out with ToString before the next call reuses the same 200-character
        /// builder.
        /// </summary>
        public virtual IEnumerable<string> EnumerateVolumes()
        {
            var invalid = new IntPtr(INVALID_FIND_HANDLE);
            var handle = invalid;
            try
            {
                var sb = new StringBuilder(200);
                var err = FindFirstVolume(sb, out handle);
                while (err == 0)
                {
                    yield return sb.ToString();
                    err = NativeMethods.FindNextVolume(handle, sb, (uint)sb.Capacity);
                }

                // ERROR_NO_MORE_FILES is the normal end of the list. Any other code throws after
                // the volumes already yielded.
                if (err != ERROR_NO_MORE_FILES)
                    NativeMethodLogger.LogWin32ErrorAndThrow(err, "Enumerating volumes failed.");
            }
            finally
            {
                if (handle != invalid)
                {
                    var e = NativeMethods.FindVolumeClose(handle);
                    // A failed close is only logged, so it does not replace an exception already
                    // leaving the try block.
                    if (e != 0)
                        Log.WarnFormat("Failed to close FindVolume handle: Error {0}", e);
                }
            }
        }

        public string GetLabel(string volumePath)
        {
            var sb = new StringBuilder(256);
            var result = NativeMethods.GetVolumeInformation(NormalizeMountPath(volumePath), sb, sb.Capacity, out _, out _, out _, null, 0);
            // The wrapper's nonzero result is treated as failure, and the last Win32 error is
            // logged and thrown. Only the label buffer is kept, and the other outputs are
            // discarded.
            if (result != 0)
            {
                var err = NativeMethods.GetLastWin32Error();
                Log.WarnFormat("Failed to get volume information for '{0}': winerror {1}", volumePath, err);
                throw new Win32Exception(err);
            }
            return sb.ToString();
        }

        public void SetLabel(string volumePath, string label)
        {
            NativeMethods.SetVolumeLabel(NormalizeMountPath(volumePath), label);
        }

        public IEnumerable<string> GetMountPoints(string volumePath)
        {
            // The first pass uses a 50-character buffer. On ERROR_MORE_DATA, len holds the size
            // the call reported, and the next pass allocates exactly that.
            var len = (uint)50;
            char[] path;
            int err;
            do
            {
                path = new char[len];
                err = NativeMethods.GetVolumePathNamesForVolumeName(volumePath, path, (uint)path.Length, out len);

            } while (err == ERROR_MORE_DATA);

            if (err != 0)
                throw new Win32Exception(err);
            if( len == 0 )
                return new string[0];

            // The result is a run of NUL-terminated paths, and splitting on NUL while dropping
            // empty entries yields the mount points. For example, C:\ NUL E:\data\ NUL NUL gives
            // "C:\" and "E:\data\".
            var paths = new string(path, 0, (int)len);
            return paths.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string Mount(string volumePath, string dirMountPoint = null)
        {
            // With no directory given, the first free drive letter from C to Z is used. The
            // returned path always ends in a backslash.
            var mp = NormalizeMountPath(dirMountPoint ?? GetFreeDriveLetter());
            NativeMethods.SetVolumeMountPoint(mp, volumePath);

            return mp;
        }

        public string NormalizeMountPath(string mountPath)
        {
            // "E:" becomes "E:\" and "E:\" is left alone. A null path throws
            // NullReferenceException from EndsWith.
            if (!mountPath.EndsWith("\\"))
                mountPath += "\\";

            return mountPath;
        }

        public string GetVolumePathName(string path)
        {
            var sb = new StringBuilder(path.Length + 2);
            NativeMethods.GetVolumePathName(path, sb, sb.Capacity);

            return sb.ToString();
        }

        public bool TryGetFreeDriveLetter(out string driveLetter)
        {
            driveLetter = null;

            var mask = NativeMethods.GetLogicalDrives();
            // A zero mask is the failure return, so it is logged with the last error rather than
            // read as every letter being free.
            if (mask == 0)
            {
                Log.ErrorFormat("Error getting logical drives mask: 0x{0:x8}", NativeMethods.GetLastWin32Error());
                return false;
            }

            // Bit n of the mask stands for letter 'A' + n, and the scan starts at C so A and B are
            // never offered. With mask 0x0D (A, C and D in use), the first clear bit from C onward
            // is bit 4, so the result is "E:\".
            for(char c = 'C'; c <= 'Z'; c++)
            {
                if ( (mask & (1 << (c - 'A'))) == 0 )
                {
                    driveLetter = $"{c}:\\";
                    return true;
                }
            }

            return false;
        }

        private string GetFreeDriveLetter()
        {
            string driveLetter;
            if (!TryGetFreeDriveLetter(out driveLetter))
                throw new InvalidOperationException("There are no free drive letters under which to mount the volume");

            return driveLetter;
        }

        public void Unmount(string dirMountPoint)
        {
            NativeMethods.DeleteVolumeMountPoint(NormalizeMountPath(dirMountPoint));
        }

        public virtual unsafe PhysicalDriveInfo GetPhysicalDriveInfo(string volumePath)
        {
            try
            {
                // GetOrAdd stores whatever the factory returns, so a null from a failed IOCTL
                // stays cached. An exception, such as one from OpenVolume, leaves nothing cached
                // and is caught below. Under concurrency the factory can run more than once for
                // the same key.
                return VolumePathCache.GetOrAdd(volumePath, key =>
                {
                    using (var volumeHandle = OpenVolume(key))
                    {
                        var extents = new VolumeDiskExtents();
                        // The output buffer holds a single VolumeDiskExtents, so a volume spanning
                        // several extents can report ERROR_MORE_DATA. That case is accepted, and
                        // only the first extent is read.
                        var err = NativeMethods.DeviceIoControl(volumeHandle,
                            DeviceControlCodes.GetVolumeDiskExtents,
                            IntPtr.Zero,
                            0,
                            new IntPtr(&extents),
                            (uint)sizeof(VolumeDiskExtents),
                            out _, IntPtr.Zero);

                        switch (err)
                        {
                            case 0:
                            case ERROR_MORE_DATA:
                                // The disk number becomes a \\.\PhysicalDriveN path so it can be
                                // compared with the drive paths callers pass to GetVolumeList.
                                // Offset and Length locate the volume on that disk.
                                return new PhysicalDriveInfo
                                {
                                    Path = $@"\\.\PhysicalDrive{extents.FirstExtent.DiskNumber}",
                                    Length = extents.FirstExtent.ExtentLength,
                                    Offset = extents.FirstExtent.StartingOffset
                                };
                            default:
                                Log.DebugFormat("Failed to get volume disk extents for {0}: error {1}", key,
                                    err);
                                return null;
                        }
                    }

                });
            }
            catch (Exception ex)
            {
                Log.DebugFormat("Volume {0} cannot be opened: {1}", volumePath, ex);
                return null;
            }
        }

        private SafeHandle OpenVolume(string volumePath, FileAccess access = FileAccess.Read)
        {
            // Trailing backslashes are trimmed because opening a volume name that ends in a
            // backslash opens its root directory instead of the volume device the IOCTLs need.
            var volumeHandle = NativeMethods.CreateFile(volumePath.TrimEnd('\\'), access, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
            if (volumeHandle.IsInvalid)
            {
                LogWin32ErrorAndThrow(NativeMethods.GetLastWin32Error(), "Failed to open handle to volume '{0}'", volumePath);
            }
            return volumeHandle;
        }

        protected internal virtual List<string> GetVolumeList(string physicalDrivePath)
        {
            // Only volumes whose first extent lies on physicalDrivePath are kept, compared
            // case-insensitively, and volumes with null drive info are skipped. The result is
            // sorted by starting offset on the disk.
            return EnumerateVolumes()
                .Select(v => new { v, drive = GetPhysicalDriveInfo(v) })
                .Where(a => a.drive != null && string.Equals(a.drive.Path, physicalDrivePath, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.drive.Offset)
                .Select(a => a.v)
                .ToList();

        }

        public void RemoveVolumeFromCache(string volumePath)
        {
            PhysicalDriveInfo info;
            VolumePathCache.TryRemove(volumePath, out info);
        }

        public unsafe void EnableShortFileNames(string volumePath, bool shouldEnable)
        {
            using (var volHandle = OpenVolume(volumePath, FileAccess.Read))
            {
                // FlagMask limits the change to the short-name bit. VolumeFlags carries 1 to set
                // that bit, which disables short names, or 0 to clear it.
                var flags = new FileFsPersistentVolumeInformation
                {
                    FlagMask = PersistentVolumeStateFlags.ShortNameCreationDisabled,
                    VolumeFlags = (PersistentVolumeStateFlags)(shouldEnable ? 0 : 1),
                    Version = 1
                };

                uint bytesWritten;
                var err = NativeMethods.DeviceIoControl(volHandle, DeviceControlCodes.SetPersistentVolumeState, new IntPtr(&flags), (uint)sizeof(FileFsPersistentVolumeInformation),
                                      IntPtr.Zero, 0, out bytesWritten, IntPtr.Zero);
                if (err != 0)
                    LogWin32ErrorAndThrow(err, "Failed to {0} short names on volume {1}", shouldEnable ? "enable" : "disable", volumePath);
            }
        }

        public unsafe bool AreShortFileNamesEnabled(string volumePath)
        {
            using (var volHandle = OpenVolume(volumePath, FileAccess.Read))
            {
                var flags = new FileFsPersistentVolumeInformation
                {
                    FlagMask = PersistentVolumeStateFlags.ShortNameCreationDisabled,
                    Version = 1
                };

                uint bytesWritten;
                // The same struct is both input and output: the mask and version go in, and the
                // query writes the current flags back into it.
                var err = NativeMethods.DeviceIoControl(volHandle, DeviceControlCodes.QueryPersistentVolumeState, new IntPtr(&flags), (uint)sizeof(FileFsPersistentVolumeInformation),
                            new IntPtr(&flags), (uint)sizeof(FileFsPersistentVolumeInformation), out bytesWritten, IntPtr.Zero);
                if (err != 0)
                    LogWin32ErrorAndThrow(err, "Failed to determine short filename setting for {0}", volumePath);

                return !flags.VolumeFlags.HasFlag(PersistentVolumeStateFlags.ShortNameCreationDisabled);
            }
        }

        public ShortFileNameMode GetShortFileNameMode()
        {
            // This reads the machine-wide registry setting, which is separate from the per-volume
            // state that AreShortFileNamesEnabled queries.
            using (var fileSys = _registryRoot.LocalMachine.OpenSubKey(ShortNamesEnabledRegKeyPath, RegistryKeyPermissionCheck.ReadSubTree).As<IFileSystemRegKey>(true))
            {
                return fileSys.NtfsDisable8Dot3NameCreation;
            }
        }

        public void Online(string volumePath)
        {
            using (var volHandle = OpenVolume(volumePath, FileAccess.ReadWrite))
            {
                uint bytesReturned;
                var err = NativeMethods.DeviceIoControl(volHandle, DeviceControlCodes.OnlineVolume, IntPtr.Zero, 0,
                    IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
                if (err != 0)
                {
                    LogWin32ErrorAndThrow(err, "Failed to online volume {0}", volumePath);
                }
            }

        }
    }
}

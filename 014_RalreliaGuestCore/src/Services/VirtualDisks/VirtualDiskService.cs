/*
 * Chooses access masks and attach options for virtual disks and hands creation and opening to
 * VirtualDiskHolder and the disk factory. It tracks the file paths of permanently attached disks
 * in a case-insensitive dictionary, updated by Attach, Detach and attach rollback. A
 * non-persistent open creates a uniquely named differencing disk in the layer temp directory on
 * top of the requested file. That temp disk is deleted when its holder is disposed, unless it is
 * still permanently attached by then.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    public class VirtualDiskService : IVirtualDiskService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Filled with a new Guid and the parent's extension, e.g. "ULS_" + 36-character Guid +
        /// ".vhdx".
        /// </summary>
        public const string TempDiskNameFormat = "ULS_{0}{1}";

        /// <summary>
        /// Matches only names that follow a slash or backslash, are built from TempDiskNameFormat
        /// with a Guid in hyphenated form, and end in .vhd or .vhdx; DeleteIfTempDisk deletes
        /// nothing else.
        /// </summary>
        public static readonly Regex TempDiskPattern = new Regex(@"[\\/]ULS_[a-f\d]{8}-([a-f\d]{4}-){3}[a-f\d]{12}\.vhdx?$", RegexOptions.IgnoreCase);

        private readonly IVirtualDiskFactory _virtualDiskFactory;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IFileService _filePassthrough;
        /// <summary>
        /// Keys and values are both the disk's FilePath; only membership is checked.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _permanentlyAttached = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public VirtualDiskService(IVirtualDiskFactory virtualDiskFactory, ILayerSettingsService layerSettingsService, IFileService filePassthrough)
        {
            _virtualDiskFactory = virtualDiskFactory;
            _layerSettingsService = layerSettingsService;
            _filePassthrough = filePassthrough;
        }

        public IVirtualDiskHolder Create(string path, ulong size, DeviceType type = DeviceType.VHD)
        {
            // Sized disks get create, read-write, detach and info access.
            return VirtualDiskHolder.Create(_virtualDiskFactory, path, size, VirtualDiskAccess.ReadWrite | VirtualDiskAccess.Detach | VirtualDiskAccess.GetInfo | VirtualDiskAccess.Create, CreateVirtualDiskFlag.None, type);
        }

        public IVirtualDiskHolder CreateDiff(string path, string parentPath)
        {
            // No type is passed, so the holder infers it from the parent path's extension.
            return VirtualDiskHolder.Create(_virtualDiskFactory, path, parentPath, VirtualDiskAccess.ReadWrite | VirtualDiskAccess.Detach | VirtualDiskAccess.GetInfo | VirtualDiskAccess.Create);
        }

        public IVirtualDiskHolder Open(string path, VirtualDiskOpenMode mode = VirtualDiskOpenMode.ReadWrite, bool openForDetach = false)
        {
            if (mode == VirtualDiskOpenMode.NonPersistent)
            {
                return OpenNonPersistently(path);
            }

            // Use a restricted set of access so we don't lock down the VHD too much. @See http://technet.microsoft.com/en-us/library/dn338939.aspx
            if (mode == VirtualDiskOpenMode.Compact)
            {
                return VirtualDiskHolder.Open(_virtualDiskFactory, path, VirtualDiskAccess.ReadOnly | VirtualDiskAccess.MetaOps);
            }

            // Detach and GetInfo are always included. openForDetach leaves out read and write
            // access entirely, and any mode other than ReadWrite opens read-only.
            var access = VirtualDiskAccess.Detach | VirtualDiskAccess.GetInfo;

            if (!openForDetach)
            {
                access |= mode == VirtualDiskOpenMode.ReadWrite ? VirtualDiskAccess.ReadWrite : VirtualDiskAccess.ReadOnly;
            }

            return VirtualDiskHolder.Open(_virtualDiskFactory, path, access);
        }

        public ITransaction Attach(IVirtualDisk disk, VirtualDiskAttachOptions options = VirtualDiskAttachOptions.NoDriveLetter | VirtualDiskAttachOptions.Permanent)
        {
            Log.InfoFormat("Attaching virtual disk '{0}'", disk.FilePath);
            disk.Attach(options);

            // A non-permanent attach removes any earlier entry for the same path, so the
            // dictionary reflects the latest attach.
            if (options.HasFlag(VirtualDiskAttachOptions.Permanent))
            {
                _permanentlyAttached.AddOrUpdate(disk.FilePath, disk.FilePath, (k, v) => disk.FilePath);
            }
            else
            {
                string oldFilePath;
                _permanentlyAttached.TryRemove(disk.FilePath, out oldFilePath);
            }

            // Rollback detaches the disk and drops its path from the dictionary; errors are
            // logged, not thrown.
            return new DelegatedTransaction(
                "Attach Disk",
                null,
                () =>
                {
                    try
                    {
                        disk.Detach(VirtualDiskDetachOptions.None);
                        string oldFilePath;
                        _permanentlyAttached.TryRemove(disk.FilePath, out oldFilePath);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Error rolling back attach of '{0}'", ex);
                    }
                }
                );
        }

        /// <summary>
        /// Failures are logged and swallowed. If the native detach throws, the path stays in the
        /// dictionary, because the removal comes after it.
        /// </summary>
        public void Detach(IVirtualDisk disk)
        {
            Log.InfoFormat("Detaching virtual disk '{0}'", disk.FilePath);

            try
            {
                disk.Detach(VirtualDiskDetachOptions.None);
                string oldFilePath;
                _permanentlyAttached.TryRemove(disk.FilePath, out oldFilePath);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error detaching disk '{0}'", ex);
            }
        }

        private VirtualDiskHolder OpenNonPersistently(string path)
        {
            // The temp name uses the parent's extension, so the child file has the same format as
            // the disk it layers over.
            var tempDiskPath = Path.Combine(_layerSettingsService.GetTempDiskPath(), string.Format(TempDiskNameFormat, Guid.NewGuid(), Path.GetExtension(path)));
            var disk = VirtualDiskHolder.Create(
                _virtualDiskFactory,
                tempDiskPath,
                path,
                VirtualDiskAccess.ReadWrite | VirtualDiskAccess.GetInfo | VirtualDiskAccess.Create);

            // The check runs at dispose time, so a temp disk that was permanently attached in the
            // meantime is kept; the key matches because the disk's FilePath is tempDiskPath.
            disk.Disposed += (o, e) =>
            {
                if (!_permanentlyAttached.ContainsKey(tempDiskPath))
                {
                    DeleteIfTempDisk(tempDiskPath);
                }
            };

            return disk;
        }

        /// <summary>
        /// Names that do not match TempDiskPattern, including temp disks built over a parent with
        /// another extension such as .iso, are left in place; delete errors are logged, not thrown.
        /// </summary>
        private void DeleteIfTempDisk(string path)
        {
            try
            {
                if (TempDiskPattern.IsMatch(path))
                {
                    _filePassthrough.DeleteFile(path);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error deleting tempoary disk '{0}':\n{1}", path, ex);
            }
        }
    }
}

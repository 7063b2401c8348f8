/*
 * Wraps one native virtual disk handle. The constructors either create a differencing or
 * fixed-size disk or open an existing one through INativeMethods, and keep the resulting handle in
 * _disk for every later call. Attach, Detach, the size queries, expansion and compaction all pass
 * that handle to native calls, and failures go through NativeMethodLogger with the file path in
 * the message. The physical device path is fetched on demand and cached. FilePath can be rebuilt
 * from the device's storage dependency information when none was given. GetVolumes feeds the
 * device path to IVolumeService, and Detach uses that to drop cached volumes before the disk goes
 * away.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Uni.Core.Base.Extensions;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    public class VirtualDisk : IVirtualDisk
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so attach calls from every VirtualDisk instance in the process are serialized,
        /// not just calls on one disk.
        /// </summary>
        private static readonly object _attachDiskMutex = new object();
        /// <summary>
        /// Per-instance lock guarding the cached _filePath and _devicePath and the size calls.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// Handle from the native create or open call; Dispose releases it and sets it to null.
        /// </summary>
        private SafeHandle _disk;
        private readonly INativeMethods _nativeMethods;
        private readonly IVolumeService _volumeService;
        /// <summary>
        /// Set by the public constructors; if it is null or empty, FilePath rebuilds it from
        /// dependency information and caches it here.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Cached result of PhysicalDevicePath; null means either not fetched yet or not attached.
        /// </summary>
        private string _devicePath;

        /// <summary>
        /// Builds parameters for a differencing disk: MaximumSize is 0 and ParentPath is set, so
        /// the native call creates a child of parentDiskPath rather than a sized disk.
        /// </summary>
        private static SafeHandle Create(INativeMethods nativeMethods, string filePath, string parentDiskPath, VirtualDiskAccess access, CreateVirtualDiskFlag flags, DeviceType type)
        {
            var parameters = new CreateVirtualDiskParameters()
            {
                BlockSizeInBytes = VirtualDiskBlockSize.Default,
                MaximumSize = 0,
                ParentPath = parentDiskPath,
                SectorSizeInBytes = VirtualDiskSectorSize.Default,
                Version = CreateVirtualDiskVersion.V1
            };

            return Create(nativeMethods, filePath, access, flags, parameters, type);
        }

        /// <summary>
        /// Builds parameters for a standalone disk of the given size, with no parent.
        /// </summary>
        private static SafeHandle Create(INativeMethods nativeMethods, string filePath, ulong size, VirtualDiskAccess access, CreateVirtualDiskFlag flags, DeviceType type)
        {
            var parameters = new CreateVirtualDiskParameters()
            {
                BlockSizeInBytes = VirtualDiskBlockSize.Default,
                MaximumSize = size,
                ParentPath = null,
                SectorSizeInBytes = VirtualDiskSectorSize.Default,
                Version = CreateVirtualDiskVersion.V1
            };

            return Create(nativeMethods, filePath, access, flags, parameters, type);
        }

        /// <summary>
        /// Shared by both Create overloads. It tags the storage type with the Microsoft vendor id,
        /// calls the native create, and treats any non-zero return code as failure. On success it
        /// returns the handle from the out parameter.
        /// </summary>
        private static SafeHandle Create(INativeMethods nativeMethods, string filePath, VirtualDiskAccess access, CreateVirtualDiskFlag flags, CreateVirtualDiskParameters parameters, DeviceType type)
        {
            var storageType = new VirtualStorageType()
            {
                Type = type, VendorId = NativeMethodConstants.VenderMicrosoft
            };

            SafeHandle handle;
            var result = nativeMethods.CreateVirtualDisk(
                ref storageType,
                filePath,
                access,
                IntPtr.Zero,
                flags,
                0,
                ref parameters,
                IntPtr.Zero,
                out handle);

            if (result != 0)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(result, "Failed to create virtual disk '{0}' with access '{1}'", filePath, access);
            }

            return handle;
        }

        /// <summary>
        /// Opens an existing disk file of the given device type with no extra open flags; a
        /// non-zero result is reported through LogWin32ErrorAndThrow.
        /// </summary>
        private static SafeHandle Open(INativeMethods nativeMethods, string filePath, VirtualDiskAccess access, DeviceType type)
        {
            var storageType = new VirtualStorageType()
            {
                Type = type,
                VendorId = NativeMethodConstants.VenderMicrosoft
            };

            SafeHandle handle;
            var result = nativeMethods.OpenVirtualDisk(ref storageType, filePath, access, OpenVirtualDiskFlag.None, IntPtr.Zero, out handle);

            if (result != 0)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(result, "Failed to open virtual disk '{0}' with access '{1}'", filePath, access);
            }

            return handle;
        }

        /// <summary>
        /// Takes over an already created or opened handle; filePath may be null, in which case
        /// FilePath derives it later.
        /// </summary>
        private VirtualDisk(SafeHandle disk, INativeMethods nativeMethods, IVolumeService volumeService, string filePath = null)
        {
            _disk = disk;
            _nativeMethods = nativeMethods;
            _volumeService = volumeService;
            _filePath = filePath;
        }

        /// <summary>
        /// The native create runs in the constructor chain before the object exists, so a failed
        /// create leaves no instance to dispose.
        /// </summary>
        public VirtualDisk(string filePath, string parentDiskPath, VirtualDiskAccess access, CreateVirtualDiskFlag flags, DeviceType type, INativeMethods nativeMethods, IVolumeService volumeService)
            : this(Create(nativeMethods, filePath, parentDiskPath, access, flags, type), nativeMethods, volumeService, filePath)
        {
        }

        public VirtualDisk(string filePath, ulong size, VirtualDiskAccess access, CreateVirtualDiskFlag flags, DeviceType type, INativeMethods nativeMethods, IVolumeService volumeService)
            : this(Create(nativeMethods, filePath, size, access, flags, type), nativeMethods, volumeService, filePath)
        {
        }

        public VirtualDisk(string filePath, VirtualDiskAccess access, DeviceType type, INativeMethods nativeMethods, IVolumeService volumeService)
            : this(Open(nativeMethods, filePath, access, type), nativeMethods, volumeService, filePath)
        {
        }

        /// <summary>
        /// Only the native attach runs under the static lock; the result check and error reporting
        /// happen after the lock is released, so other attaches are not held during them.
        /// </summary>
        public void Attach(VirtualDiskAttachOptions options)
        {
            int result;
            lock (_attachDiskMutex)
            {
                result = _nativeMethods.AttachVirtualDisk(_disk, IntPtr.Zero, options, 0, IntPtr.Zero, IntPtr.Zero);
            }

            if (result != 0)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(result, "Failed to attach virtual disk '{0}' with options '{1}'", _filePath, options);
            }
        }

        public void Detach(VirtualDiskDetachOptions options)
        {
            // We need to clear the volume cache before the disk is detached. Otherwise, the volumes may become unreachable before the volume cache is cleared and there is no way to clear them manually.
            UpdateVolumeCache();
            // If this native detach fails, the volume cache entries removed just before are
            // already gone.
            var result = _nativeMethods.DetachVirtualDisk(_disk, options, 0);
            if (result != 0)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(result, "Failed to detach virtual disk '{0}' with options '{1}'", _filePath, options);
            }
        }

        /// <summary>
        /// Walks the volumes currently on this disk's device and drops each from the volume
        /// service's cache. Volumes whose query failed are built from an exception, have no Path,
        /// and are skipped.
        /// </summary>
        private void UpdateVolumeCache()
        {
            foreach (var volume in GetVolumes())
            {
                if (!string.IsNullOrEmpty(volume.Path))
                {
                    Log.InfoFormat("Removing volume cache entry '{0}'", volume.Path);
                    _volumeService.RemoveVolumeFromCache(volume.Path);
                }
            }
        }

        public string FilePath
        {
            get
            {
                lock (_mutex)
                {
                    // Only the first read on a disk without a known path does the device lookup;
                    // later reads return the cached value.
                    if (string.IsNullOrEmpty(_filePath))
                    {
                        var devicePath = PhysicalDevicePath;

                        // Desired access 0 opens the device without read or write rights, which is
                        // all the dependency query below needs.
                        using (var handle = _nativeMethods.CreateFile(devicePath, 0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero))
                        {
                            if (handle.IsInvalid)
                            {
                                NativeMethodLogger.LogWin32ErrorAndThrow(Marshal.GetLastWin32Error(), "Failed to open handle to device '{0}'", devicePath);
                            }

                            // Single requires exactly one non-parent dependency entry; zero or
                            // several throw InvalidOperationException. The backing file is the
                            // host volume name and the relative path concatenated as they are,
                            // e.g. volume "X" plus "disks\a.vhdx".
                            var virtualDiskInfo = GetDependencyInformation(handle, GetStorageDependencyFlags.HostVolumes | GetStorageDependencyFlags.DiskHandle)
                                .Single(i => !i.DependencyTypeFlags.HasFlag(DependentDiskFlag.Parent));

                            _filePath = virtualDiskInfo.HostVolumeName + virtualDiskInfo.DependentVolumeRelativePath;
                        }
                    }

                    return _filePath;
                }
            }
        }

        /// <summary>
        /// Each read clears the cache first and forces a fresh native lookup, so a disk detached
        /// since the last read reports false instead of a stale path.
        /// </summary>
        public bool IsAttached
        {
            get
            {
                lock (_mutex)
                {
                    // clobber any cached device path in case we detached
                    _devicePath = null;
                    return PhysicalDevicePath != null;
                }
            }
        }

        public string PhysicalDevicePath
        {
            get
            {
                lock (_mutex)
                {
                    if (_devicePath == null)
                    {
                        var builder = new StringBuilder();
                        // The size is in bytes and the StringBuilder capacity is in two-byte
                        // characters, so 50 bytes gives room for 25 characters.
                        uint bufferSize = 50;

                        int result;
                        // bufferSize is passed by reference, so on ERROR_INSUFFICIENT_BUFFER the
                        // loop retries with the size the call wrote back and resizes the builder
                        // to match.
                        do
                        {
                            builder.Capacity = (int)bufferSize / 2;
                            result = _nativeMethods.GetVirtualDiskPhysicalPath(_disk, ref bufferSize, builder);
                        } while (result == NativeMethodConstants.ERROR_INSUFFICIENT_BUFFER);

                        // On success the path is cached. The one other result exempt from throwing
                        // leaves _devicePath null, which the getter returns and IsAttached reads
                        // as not attached. Every remaining code goes to LogWin32ErrorAndThrow.
                        if (result == NativeMethodConstants.ERROR_SUCCESS)
                        {
                            _devicePath = builder.ToString();
                        }
                        else if (result != 55)
                        {
                            NativeMethodLogger.LogWin32ErrorAndThrow(result, "Failed to get device path for virtual disk '{0}'", _filePath);
                        }
                    }

                    return _devicePath;
                }
            }
        }

        public ulong VirtualSize
        {
            get
            {
                lock (_mutex)
                {
                    var returnCode = 0;
                    ulong size = 0;
                    var diskInfo = new GetVirtualDiskInfo();
                    // The struct size serves as both the buffer size and the initial size-used
                    // value; the version field selects the size information from the native query.
                    var bufferSize = (uint)Marshal.SizeOf(typeof(GetVirtualDiskInfo));
                    var sizeUsed = bufferSize;

                    diskInfo.Version = GetVirtualDiskInfoVersion.GetVirtualDiskInfoSize;
                    returnCode = _nativeMethods.GetVirtualDiskInformation(_disk.DangerousGetHandle(), ref bufferSize, ref diskInfo, ref sizeUsed);

                    if (returnCode != 0)
                    {
                        NativeMethodLogger.LogWin32ErrorAndThrow(returnCode, "Failed to get VirtualSize for disk '{0}'", _filePath);
                    }
                    else
                    {
                        size = diskInfo.VirtualSize;
                    }

                    return size;
                }
            }
            // Passes value to the native expand call as NewSize with no flags, under the same lock
            // as the getter.
            set
            {
                lock (_mutex)
                {
                    var returnCode = 0;
                    var size = value;
                    var expandParam = new ExpandVirtualDiskParameters();

                    expandParam.Version = ExpandVirtualDiskVersion.ExpandVirtualDiskVersion1;
                    expandParam.NewSize = size;

                    returnCode = _nativeMethods.ExpandVirtualDisk(_disk.DangerousGetHandle(), ExpandVirtualDiskFlag.ExpandVirtualDiskFlagNone, ref expandParam, IntPtr.Zero);

                    if (returnCode != 0)
                    {
                        NativeMethodLogger.LogWin32ErrorAndThrow(returnCode, "Failed to expand Virtual Disk Size for disk {0}", _filePath);
                    }
                }
            }
        }

        /// <summary>
        /// A plain auto-property with no link to VirtualSize or the native disk; it holds only what
        /// a caller stores.
        /// </summary>
        public ulong ConfiguredSize { get; set; }

        /// <summary>
        /// PhysicalDevicePath is read when GetVolumes is called, but the Select runs lazily, so
        /// label and mount points are queried again each time the result is enumerated. A
        /// Win32Exception on one volume turns it into an invalid VolumeInfo instead of ending the
        /// enumeration.
        /// </summary>
        public IEnumerable<VolumeInfo> GetVolumes()
        {
            return _volumeService.EnumerateVolumesOnDrive(PhysicalDevicePath).Select(v =>
            {
                try
                {
                    var label = _volumeService.GetLabel(v);
                    var mountPoints = _volumeService.GetMountPoints(v);
                    return new VolumeInfo(v, label, mountPoints);
                }
                catch (Win32Exception ex)
                {
                    return new VolumeInfo(ex);
                }
            });
        }

        /// <summary>
        /// A second call does nothing, because _disk is set to null after the first.
        /// </summary>
        public void Dispose()
        {
            if (_disk != null)
            {
                _disk.Dispose();
                _disk = null;
            }
        }

        /// <summary>
        /// Starts with a buffer sized for the header plus one entry. Each pass writes the header
        /// (version 2, zero entries) into a fresh pinned buffer and calls the native query. On
        /// ERROR_INSUFFICIENT_BUFFER it repeats with the size the call wrote back into bufferSize.
        /// On success it reads the header back to learn NumberEntries and copies that many entries
        /// laid out after it.
        /// </summary>
        private IEnumerable<StorageDependencyInfoType2> GetDependencyInformation(SafeHandle handle, GetStorageDependencyFlags flags)
        {
            int returnCode;
            var dependencyInfo = new StorageDependencyInfo()
            {
                Version = StorageDependencyInfoVersion.Version2,
                NumberEntries = 0
            };

            var bufferSize = (uint)(Marshal.SizeOf(dependencyInfo) + Marshal.SizeOf(typeof(StorageDependencyInfoType2)));

            var results = new List<StorageDependencyInfoType2>();
            do
            {
                unsafe
                {
                    var buffer = new byte[bufferSize];

                    fixed (byte* bufferPtr = buffer)
                    {
                        Marshal.StructureToPtr(dependencyInfo, new IntPtr(bufferPtr), false);

                        unchecked
                        {
                            returnCode = _nativeMethods.GetStorageDependencyInformation(handle.DangerousGetHandle(), flags, (uint)buffer.Length, new IntPtr(bufferPtr), ref bufferSize);
                        }

                        if (returnCode != 0)
                        {
                            // In a do-while, continue jumps to the loop condition: an insufficient
                            // buffer retries, and any other failure leaves the loop and is
                            // reported after it.
                            continue;
                        }

                        // Fills the existing dependencyInfo object in place, which requires
                        // StorageDependencyInfo to be a class; only NumberEntries is used from it
                        // afterwards.
                        Marshal.PtrToStructure(new IntPtr(bufferPtr), dependencyInfo);
                        var infoSize = Marshal.SizeOf(typeof(StorageDependencyInfoType2));
                        // Entries follow the header directly, so entry i sits at header size + i ×
                        // entry size.
                        var entryPtr = bufferPtr + (Marshal.SizeOf(typeof(StorageDependencyInfo)));

                        // Entries are added only on a successful pass, and success ends the loop,
                        // so results never mixes entries from two passes.
                        for (uint i = 0; i < dependencyInfo.NumberEntries; i++)
                        {
                            var entry = new StorageDependencyInfoType2();
                            Marshal.PtrToStructure(new IntPtr(entryPtr), entry);
                            results.Add(entry);
                            entryPtr += infoSize;
                        }
                    }
                }
          
            } while (returnCode == NativeMethodConstants.ERROR_INSUFFICIENT_BUFFER);

            if (returnCode != 0)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(returnCode, "Failed to get dependency information for '{0}' with flags '{1}'", _filePath, flags);
            }

            return results;
        }

        public void Compact()
        {
            _nativeMethods.CompactVirtualDisk(_disk.DangerousGetHandle(), CompactVirtualDiskFlags.None, IntPtr.Zero, IntPtr.Zero);
        }
    }
}

/*
 * Command-line verbs for VHD files: listing volumes, attaching with a chosen mode and optional
 * mounting, detaching, and creating a disk that can be formatted. Disks are opened either through
 * VirtualDiskHolder with the factory (for volume listing and detach) or through the virtual disk
 * service (for attach and create). An Attach call from the service returns an action that takes
 * effect only when Commit is called. Create always attaches the new disk so it can be formatted,
 * but commits the attach only when asked to.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Castle.Windsor;
using CLAP;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Uni.Core.Base.Extensions;


namespace Ralrelia.Guest.LayeringService.CmdLine.Targets
{
    [ExcludeFromCodeCoverage]
    public class Disk
    {
        private readonly IVirtualDiskFactory _virtualDiskFactory;
        private readonly IVirtualDiskService _virtualDiskService;
        private readonly IVolumeService _volumeService;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IVdsServiceLoader _vdsLoader;

        public Disk(IVirtualDiskFactory virtualDiskFactory, IVirtualDiskService virtualDiskService, IVolumeService volumeService,
            ILayerSettingsService layerSettingsService, IVdsServiceLoader vdsLoader)
        {
            _virtualDiskFactory = virtualDiskFactory;
            _virtualDiskService = virtualDiskService;
            _volumeService = volumeService;
            _layerSettingsService = layerSettingsService;
            _vdsLoader = vdsLoader;
        }

        [Verb(Description = "Reports the labels of the volumes contained by the given vhd")]
        public void Volumes(string path)
        {
            using (var diskHolder = VirtualDiskHolder.Open(_virtualDiskFactory, path, VirtualDiskAccess.AttachReadOnly))
            {
                var disk = diskHolder.Disk;
                // Attaches only when the disk isn't already attached, so a disk that is already in
                // use is read as it is.
                if (!disk.IsAttached) disk.Attach();
                foreach (var volume in disk.GetVolumes())
                {
                    Console.WriteLine(volume);
                }
            }
        }

        /// <summary>
        /// Selects both the open mode and whether the ReadOnly attach flag is added in Attach.
        /// </summary>
        public enum AttachType : int
        {
            NonPersistent = 0,
            ReadOnly = 1,
            ReadWrite = 2,
        }

        [Verb(Description = "Attaches the given vhd")]
        public void Attach(
            [Parameter(Required = true)] string path,
            [Parameter(Default = AttachType.ReadOnly)]AttachType type,
            [Parameter(Default = false)] bool mount,
            [Parameter(Required = false, Description = "The directory to mount the disk volumes under (implies mount).")]
            string directory)
        {
            VirtualDiskOpenMode mode;

            // make sure the temp disk directory exists if this is a non-persistent attach
            if (type == AttachType.NonPersistent)
            {
                // The temporary disk directory is checked only for a non-persistent attach. A
                // failure is printed and then rethrown, so the disk is never opened.
                try
                {
                    _layerSettingsService.EnsureTempDiskDirectoryExists();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Unable to create temporary disk directory: {0}", e);
                    throw;
                }
            }
            // Every attach suppresses drive letters and uses NoLocalHost. Only the ReadOnly type
            // adds the ReadOnly flag; NonPersistent and ReadWrite attach writable.
            var attachFlags = VirtualDiskAttachOptions.NoDriveLetter | VirtualDiskAttachOptions.NoLocalHost;
            switch (type)
            {
                case AttachType.NonPersistent:
                    mode = VirtualDiskOpenMode.NonPersistent;
                    break;
                case AttachType.ReadOnly:
                    mode = VirtualDiskOpenMode.ReadOnly;
                    attachFlags |= VirtualDiskAttachOptions.ReadOnly;
                    break;
                case AttachType.ReadWrite:
                    mode = VirtualDiskOpenMode.ReadWrite;
                    break;
                default:
                    // Reached only by an integer cast outside the enum values, such as 5. It
                    // throws before the disk is opened.
                    throw new InvalidOperationException($"Invalid attach type: {type}");
            }
            using (var diskHolder = _virtualDiskService.Open(path, mode))
            {
                _virtualDiskService.Attach(diskHolder.Disk, attachFlags).Commit();
                var volumes = diskHolder.Disk.GetVolumes().ToList();
                Console.WriteLine("Attached '{0}' containing volumes {{{1}}}", path, volumes.ToStringWithSeparator());

                // Giving a directory turns mounting on even when the mount flag is false.
                mount |= directory != null;

                if (mount)
                {
                    foreach (var volume in volumes)
                    {
                        // Without a directory, GetMountPoint returns null, and the choice of mount
                        // point is left to the volume service.
                        var mountedPath = _volumeService.Mount(volume.Path, GetMountPoint(directory, volume));
                        Console.WriteLine("Mounted volume {0} as {1}", volume.Path, mountedPath);
                    }
                }
            }
        }

	    private static string GetMountPoint (string parentDir, VolumeInfo volume)
	    {
	        if (parentDir == null)
	            return null;

	        // Uses the volume label as the folder name, or a new GUID when the label is empty. For
	        // example, directory C:\m with label "Data" gives C:\m\Data. Volumes with the same
	        // label share one folder, because CreateDirectory does nothing when the folder already
	        // exists.
	        var path = Path.Combine(parentDir, string.IsNullOrEmpty(volume.Label) ? Guid.NewGuid().ToString() : volume.Label);

	        Directory.CreateDirectory(path);

	        return path;
	    }

	    [Verb(Description = "Detaches the given vhd")]
        public void Detach(string path)
        {
            using (var diskHolder = VirtualDiskHolder.Open(_virtualDiskFactory, path, VirtualDiskAccess.DetachReadWrite))
            {
                diskHolder.Disk.Detach();
            }
            // Printed only if Detach returned without throwing.
            Console.WriteLine("Detached volumes");
        }

        [Verb(Description = "Creates new vhd and optionally formats it.")] 
        public void Create(
            [Parameter(Required=true, Description = "The path of the vhd to create.")]string path,
            [Parameter(Required=true, Description = "The size of the new disk in GB")] uint size, 
            [Parameter(Description = "Specifies that the disk should be formatted (NTFS)")]bool format,
            [Parameter(Description = "Specifies that the disk should be attached after it is created")]bool attach,
            [Parameter(Description = "Specifies that the disk should be assigned a drive letter when it is attached")]bool mount)
        {
            // The ulong multipliers keep the arithmetic 64-bit. For example, size 10 gives
            // 10,737,418,240 bytes, which would overflow a uint.
            using (var diskHolder = _virtualDiskService.Create(path, size*1024ul*1024ul*1024ul, DeviceType.File))
            using (var action = _virtualDiskService.Attach(diskHolder.Disk,VirtualDiskAttachOptions.NoDriveLetter | VirtualDiskAttachOptions.NoLocalHost))
            {
                if (format)
                {
                    var vdsService = _vdsLoader.LoadService();
                    vdsService.WaitForServiceReady();
                    // First throws InvalidOperationException if no software provider matches the
                    // basic provider id.
                    var provider = (IVdsSwProvider)vdsService.QueryProviders(ProviderType.Software).First(x => x.GetProperties().Id == Ralrelia.Guest.Core.Services.Disks.Constants.BasicProviderId);
                    // Replaces every '.' with '?', so "\\.\PhysicalDrive3" becomes
                    // "\\?\PhysicalDrive3" to match the VDS disk names it is compared with.
                    var deviceName = diskHolder.Disk.PhysicalDevicePath.Replace('.', '?');
                    // Searches only unallocated disks, and First throws if none has the matching
                    // name.
                    var disk = vdsService.QueryUnallocatedDisks().Select(d => new {d, p = d.GetProperties()}).Where(a => string.Equals(a.p.Name, deviceName, StringComparison.OrdinalIgnoreCase)).Select(a => a.p).First();
                    var swPack = provider.CreatePack();
                    swPack.AddDisk(disk.Id, PartitionStyle.Mbr, false);
                    // The volume size is the disk size minus 2 MiB (2,097,152 bytes). A 10 GiB
                    // disk gives 10,735,321,088 bytes. .Result blocks until the volume is created.
                    var unf = swPack.CreateVolume(VolumeType.Simple, new[] { new Ralrelia.Guest.Core.Services.Vds.Structs.InputDisk() { DiskId = disk.Id, Size = disk.Size - 2 * 1024 * 1024 } }, 1, 0).Result;
                    Console.WriteLine("Format volume {0} using allocation size {1}",deviceName, disk.BytesPerSector);
                    // Formats as NTFS with the label "TestVolume" and the sector size as the
                    // allocation unit, blocking until formatting finishes.
                    unf.Format(FileSystemType.NTFS, "TestVolume", (uint)disk.BytesPerSector, true, true, false).Wait();
                }

                // Mounting happens only when format, attach and mount are all set. The mount flag
                // alone does nothing.
                if (format && attach && mount)
                {
                    _volumeService.Mount(diskHolder.Disk.GetVolumes().First().Path);
                }

                // When attach is false, the action is disposed without Commit.
                if (attach) action.Commit();
            }
        }
    }
}

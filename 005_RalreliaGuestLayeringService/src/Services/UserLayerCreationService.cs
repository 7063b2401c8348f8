/*
 * Creates and prepares a new user layer virtual disk. CreateUserLayerAt creates the disk file
 * through the request context, attaches it without a drive letter, and adds it to a new basic pack
 * as MBR. CreateVolume then partitions the first aligned free extent and quick-formats it NTFS,
 * using the label from CreateVolumeLabel. The new volume gets the same short-file-name setting as
 * the Program Files drive when that mode is active, is mounted, and is passed with the Program
 * Files root to the layer initialization service. Both disk handles are disposed when the using
 * block ends, on success or on an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.Vds;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Services.Vds.Structs;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Contract;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class UserLayerCreationService : IUserLayerCreationService
    {
        /// <summary>
        /// Labels longer than this keep only their last 32 characters (see CreateVolumeLabel).
        /// </summary>
        public const int MaxLabelLength = 32;

        private readonly IVirtualDiskService _virtualDiskService;
        private readonly IVdsUtility _vds;
        private readonly IVolumeService _volumeService;
        private readonly IEnvironment _environment;
        private readonly IUserLayerInitializationService _userLayerInitializationService;
        private readonly IMachineIdentityService _identityService;
        private readonly ILayerSettingsService _layerSettingsService;

        public UserLayerCreationService(IVirtualDiskService virtualDiskService,
                                        IVdsUtility vds,
                                        IVolumeService volumeService,
                                        IEnvironment environment,
                                        IUserLayerInitializationService userLayerInitializationService,
                                        IMachineIdentityService identityService,
                                        ILayerSettingsService layerSettingsService)
        {
            _virtualDiskService = virtualDiskService;
            _vds = vds;
            _volumeService = volumeService;
            _environment = environment;
            _userLayerInitializationService = userLayerInitializationService;
            _identityService = identityService;
            _layerSettingsService = layerSettingsService;
        }

        public void CreateUserLayerAt(IRequestContext context, string filename, ulong sizeInBytes)
        {
            // The VHD format is used only when the setting turns off the VHDX default, and VHDX is
            // used otherwise.
            var deviceType = _layerSettingsService.DefaultUserLayerVHDXDisabled ? DeviceType.Vhd : DeviceType.Vhdx;

            // Bytes are divided by 2^30 for the log, so 10737418240 bytes prints as "10.0".
            Log.InfoFormat("Creating a {0:F1} GB layer for user {1} at {2} using {3} format", sizeInBytes / 1073741824.0, context.User.Name, filename, deviceType);
            
            // The create call runs through context.AsUser. The attach uses a timeout in seconds
            // taken from settings. The attached disk is disposed before the virtual disk, the
            // reverse of their creation order.
            using (var vdsVirtualDisk = context.AsUser(() => _virtualDiskService.Create(filename, sizeInBytes, deviceType)))
            using (var vdsDisk = _vds.Attach(vdsVirtualDisk.Disk, VirtualDiskAttachOptions.PersistWithoutDriveLetter | VirtualDiskAttachOptions.NoDriveLetter, TimeSpan.FromSeconds(_layerSettingsService.UserLayerCreationTimeoutSec)))
            {
                var label = CreateVolumeLabel(context.User);
                var diskProperties = vdsDisk.Value.GetProperties();
                // The disk must join a pack with MBR style before CreateVolume adds an MBR
                // partition to it.
                _vds.BasicProvider.CreatePack().AddDisk(diskProperties.Id, PartitionStyle.Mbr, false);
                
                var volume = CreateVolume(vdsDisk.Value, label);
                Log.InfoFormat("Format disk completed, label '{0}'", label);
                
                // Configure the volume
                var volumePath = volume.EnumerateGuidPaths().First();
                // Keeps only the root of the Program Files folder: "C:\Program Files" gives "C:\".
                var pfPath = Path.GetPathRoot(_environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

                if (_volumeService.GetShortFileNameMode() == ShortFileNameMode.DISABLE_FOR_INSTALL_DIR)
                {
                    // Copies the system drive's short-name setting onto the new volume. "C:\" is
                    // trimmed to "C:", and the prefix then makes "\\.\C:".
                    _volumeService.EnableShortFileNames(volumePath, _volumeService.AreShortFileNamesEnabled(@"\\.\" + pfPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                }

                // The mount point returned here, rather than the GUID path, is the one handed to
                // the initializer.
                var mountPoint = _volumeService.Mount(volumePath);

                // The Program Files root is passed as the system mount point argument.
                _userLayerInitializationService.InitializeLayer(mountPoint, pfPath);
            }

            Log.InfoFormat($"Finished creating new User Layer VHD");
        }

        /// <summary>
        /// Partitions and formats the disk, then returns the resulting volume. Each First call
        /// throws if there is no aligned free extent or the volume reports no NTFS support.
        /// </summary>
        private VdsVolume CreateVolume(VdsDisk disk, string label)
        {
            var freeExtent = disk.EnumerateFreeExtents(DiskProperties.UserLayerAlignment).First();
            var cpp = new CreatePartitionParameters()
            {
                Style = PartitionStyle.Mbr,
                Mbr = new MbrPartitionCreateParameters()
                {
                    Type = MbrPartitionType.Ifs
                }
            };

            // Blocks synchronously on the asynchronous partition creation. The whole free extent
            // is used, so the partition fills the disk.
            var result = disk.CreatePartition(freeExtent.Offset, freeExtent.Size, ref cpp).GetAwaiter().GetResult();
            // The new volume is looked up by the VolumeId in the partition result.
            var volume = (VdsVolume) _vds.Service.GetObject(result.VolumeId, ObjectType.Volume);

            var fileSystemFormatInfo = volume.EnumerateFileSystemFormatSupport().First(f => f.Name.Equals("NTFS", StringComparison.OrdinalIgnoreCase));
            var volumeFileSystemAllocationSize = fileSystemFormatInfo.DefaultAllocationSize;
            // The override applies only when the setting holds an int. A null value keeps NTFS's
            // default allocation size.
            if (_layerSettingsService.AllocationSizeOverrideBytes is int allocationSizeOverrideBytes)
            {
                volumeFileSystemAllocationSize = (uint) allocationSizeOverrideBytes;
                Log.InfoFormat("Format using an override size of {0} instead of the default allocation size of {1}", volumeFileSystemAllocationSize, fileSystemFormatInfo.DefaultAllocationSize);
            }

            Log.InfoFormat("Format disk with label '{0}' using allocation size {1}", label, volumeFileSystemAllocationSize);
            // A forced quick format runs synchronously. The method returns only after it
            // completes.
            volume.FormatEx2(fileSystemFormatInfo.Name, 0, volumeFileSystemAllocationSize, label, FormatOptions.QuickFormat | FormatOptions.ForceFormat).GetAwaiter().GetResult();
            return volume;
        }

        /// <summary>
        /// Returns a fixed label unless the mode is FullUserLayer. In that mode the label is the
        /// SID with every non-alphanumeric character removed. Example:
        /// "S-1-5-21-1111111111-2222222222-3333333333-1001" becomes 39 characters, so the overflow
        /// is 7 and Substring(7, 32) keeps the last 32.
        /// </summary>
        public string CreateVolumeLabel(IWindowsId windowsId)
        {
            //check if the volume is created for a full user layer
            if (_identityService.ElasticLayerMode != ElasticLayerMode.FullUserLayer)
            {
                return "UserLayerVolume";
            }
           
            var label = Regex.Replace(windowsId.Sid, "[^a-zA-Z0-9]", "");
            //volume label max length is 32
            if (label.Length > MaxLabelLength)
            {
                var overflow = label.Length - MaxLabelLength;
                label = label.Substring(overflow, MaxLabelLength);
            }

            return label;
        }

        /// <summary>
        /// Logger shared by every method of this class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
    }
}

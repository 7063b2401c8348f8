using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Uni.Core.Collections;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Services.Win32Registry;
using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.Core.Services
{
    // DEVICE TYPES
    public enum DeviceType:uint
    {
        Unknown = 0,
        ISO = 1,
        VHD = 2,
        VHDX = 3,
        /// <summary>
        /// The format follows the file's extension.
        /// </summary>
        File = Unknown,
        Vhd = VHD,
        Vhdx = VHDX
    }

    // DOS-DEVICE NAMES
    [Flags]
    public enum DosDeviceOptions
    {
        /// <summary>
        /// These values match the DDD_ flags of the Win32 DefineDosDevice call. The wrapper casts
        /// them straight to uint, so they must not be renumbered.
        /// </summary>
        RawTargetPath = 0x00000001,
        RemoveDefinition = 0x00000002,
        ExactMatchOnRemove = 0x00000004,
        NoBroadcastSystem = 0x00000008
    }

    // Service Control Manager Object-Specific Access Rights
    [Flags]
    public enum ScManagerAccessRights:uint
    {
        /// <summary>
        /// Bits match the Win32 service control manager access masks and are passed unchanged to
        /// OpenSCManager.
        /// </summary>
        Connect = 0x0001,
        CreateService = 0x0002,
        EnumerateService = 0x0004,
        Lock = 0x0008,
        QueryLockStatus = 0x0010,
        ModifyBootConfig = 0x00020,
        /// <summary>
        /// SC_MANAGER_ALL_ACCESS: the six bits above with the standard rights 0xF0000, 0xF003F.
        /// </summary>
        AllAccess = 0xF0000 | Connect | CreateService | EnumerateService | Lock |
             QueryLockStatus | ModifyBootConfig
    }

    public static class FileFlags
    {
        /// <summary>
        /// This Win32 create flag has no member in FileAttributes, so it is cast in. It can be
        /// OR-ed into the flagsAndAttributes argument of CreateFile.
        /// </summary>
        public const FileAttributes DeleteOnClose = (FileAttributes)0x04000000;
    }

    [Flags]
    public enum GetStorageDependencyFlags
    {
        /// <summary>
        /// Values match the Win32 GET_STORAGE_DEPENDENCY_FLAG bits and are passed unchanged to
        /// GetStorageDependencyInformation.
        /// </summary>
        None = 0x00000000,
        HostVolumes = 0x00000001, // Retrieve the host volumes.
        DiskHandle = 0x00000002 // Retrieve the physical disk handle information.
    }

    [Flags]
    public enum DependentDiskFlag
    {
        /// <summary>
        /// Values match the Win32 DEPENDENT_DISK_FLAG bits read back from the storage dependency
        /// buffer. A disk can report several at once.
        /// </summary>
        None = 0x00000000,
        MultBackingFiles = 0x00000001, //  The virtual storage device is dependent on a chain of storage devices.
        FullyAllocated = 0x00000002, // The backing storage for the virtual device is fully allocated.
        ReadOnly = 0x00000004, // The backing storage for the virtual device is read only.
        Remote = 0x00000008, // The host storage for the virtual device is remote.
        SystemVolume = 0x00000010, // The host storage for the virtual device is also the boot volume.
        SystemVolumeParent = 0x00000020, // The host storage for the virtual device contains the boot disk.
        Removable = 0x00000040, // The host storage for the virtual device is for removable media.
        NoDriveLetter = 0x00000080, // The host storage for the virtual device does not have a drive letter.
        Parent = 0x00000100, // The backing storage for the virtual device is a parent device.
        NoHostDisk = 0x00000200, // No volume on the host device.
        PermanentLifetime = 0x00000400, // The lifetime of the backing storage for the virtual device is static making caching and memory mapping possible.
    }

    public struct VolumeDiskExtent
    {
        public uint DiskNumber;
        public long StartingOffset;
        public long ExtentLength;
    }

    /// <summary>
    /// Field order and types must follow the native create parameters for the V1 version, because
    /// the struct is passed by ref to CreateVirtualDisk. C# structs are laid out sequentially by
    /// default.
    /// </summary>
    public struct CreateVirtualDiskParameters
    {
       public CreateVirtualDiskVersion Version;
       public Guid UniqueId;
       public ulong MaximumSize;
       public VirtualDiskBlockSize BlockSizeInBytes;
       public VirtualDiskSectorSize SectorSizeInBytes;
       /// <summary>
       /// Both paths are marshaled as UTF-16 pointers. A null string is passed as a null pointer.
       /// </summary>
       [MarshalAs(UnmanagedType.LPWStr)] public string ParentPath;
       [MarshalAs(UnmanagedType.LPWStr)] public string SourcePath;
    }

    /// <summary>
    /// Version selects which union member the native call fills. With GetVirtualDiskInfoSize the
    /// four size fields receive the virtual, physical, block and sector sizes in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GetVirtualDiskInfo  
   {
       public GetVirtualDiskInfoVersion Version;   
       public UInt64 VirtualSize;   
       public UInt64 PhysicalSize;   
       public UInt32 BlockSize;   
       public UInt32 SectorSize; 
   }

    /// <summary>
    /// Passed to and from the file system as a raw buffer, so field order and widths must stay as
    /// they are.
    /// </summary>
    public struct FileFsPersistentVolumeInformation
    {
        public PersistentVolumeStateFlags VolumeFlags;

        public PersistentVolumeStateFlags FlagMask;

        public uint Version;   

        public uint Reserved;
    }

    public enum CreateVirtualDiskVersion
    {
        Invalid = 0,
        V1 = 1
    }

    public enum GetVirtualDiskInfoVersion
    {
        /// <summary>
        /// Members rely on implicit numbering from 0. Inserting or reordering a member shifts every
        /// later value the native call receives.
        /// </summary>
        GetVirtualDiskInfoUnspecified = 0,
        GetVirtualDiskInfoSize,
        GetVirtualDiskInfoIdentifier,
        GetVirtualDiskInfoParentLocation,
        GetVirtualDiskInfoParentIdentifier,
        GetVirtualDiskInfoParentTimestamp,
        GetVirtualDiskInfoVirtualStorageType,
        GetVirtualDiskInfoProviderSubtype,
        GetVirtualDiskInfoIs4KAligned,
        GetVirtualDiskInfoPhysicalDisk,
        GetVirtualDiskInfoVhdPhysicalSectorSize,
        GetVirtualDiskInfoSmallestSafeVirtualSize,
        GetVirtualDiskInfoFragmentation,
        GetVirtualDiskInfoIsLoaded,
        GetVirtualDiskInfoVirtualDiskId,
        GetVirtualDiskInfoChangeTrackingState,
    }

    public enum ExpandVirtualDiskVersion
    {
        ExpandVirtualDiskVersionUnspecified = 0,
        /// <summary>
        /// Implicitly 1, the only version the ExpandVirtualDiskParameters layout here supports.
        /// </summary>
        ExpandVirtualDiskVersion1
    }

    [Flags]
    public enum ExpandVirtualDiskFlag
    {
        ExpandVirtualDiskFlagNone = 0x00000000
    };

    /// <summary>
    /// NewSize is in bytes and must not be smaller than the current virtual size for an expand.
    /// </summary>
    public struct ExpandVirtualDiskParameters
    {
        public ExpandVirtualDiskVersion Version;
        public UInt64 NewSize;
    }

    [Flags]
    public enum CompactVirtualDiskFlags
    {
        None = 0x0,
        NoZeroScan = 0x1,
        NoBlockMoves = 0x2
    }
}

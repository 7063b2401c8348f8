/*
 * Gives names to the failure HRESULTs returned by the VDS disk-management interfaces, so a COM
 * error code can be cast to a member and then compared or logged by name. Each member's value is
 * the signed 32-bit form of its HRESULT. Its System.ComponentModel Description attribute holds the
 * readable message for that code. The type has no logic of its own: a raw code becomes a member by
 * a plain cast, and the message is read from the member's field by reflection. A code with no
 * member still casts without error, but it then has no name and no Description.
 */
using log4net;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;

namespace Ralrelia.Guest.Core.Services.Vds
{
    /// <summary>
    /// via vds.h
    /// </summary>
    public enum VdsErrors
    {
        /// <summary>
        /// Values are negative because each HRESULT has its top bit set and the enum's underlying
        /// type is int. For example, 0x80042400 is 2147755008 as an unsigned number, and 2147755008
        /// − 4294967296 = −2147212288. A hex literal such as 0x80042400 is a uint constant in C#,
        /// so it cannot be assigned to an int-backed member without an unchecked cast; the decimal
        /// form needs none.
        /// </summary>
        [Description("The operation is not supported by the object.")] NotSupported = -2147212288, /* 0x80042400 */
        /// <summary>
        /// Read as an HRESULT, 0x80042400 splits into severity bit 1 (failure), facility 4 in bits
        /// 16–26 and code 0x2400 in the low 16 bits. InitializedFailed, one above NotSupported at
        /// −2147212287, keeps the same severity and facility and carries code 0x2401.
        /// </summary>
        [Description("VDS or the provider failed to initialize.")] InitializedFailed = -2147212287, /* 0x80042401 */
        /// <summary>
        /// InitializeNotCalled means the hardware provider's initialization method was never
        /// invoked. InitializedFailed reports an initialization that ran and failed, and
        /// ProviderInitializationFailed further down narrows that failure to the provider alone.
        /// </summary>
        [Description("VDS did not call the hardware provider's initialization method.")] InitializeNotCalled = -2147212286, /* 0x80042402 */
        [Description("The provider is already registered.")] AlreadyRegistered = -2147212285, /* 0x80042403 */
        /// <summary>
        /// AnotherCallInProgress rejects a second call that overlaps an unfinished one on the same
        /// object, and the first call is still outstanding when this code comes back.
        /// OperationPending is different: it reports that a single started operation has not
        /// finished yet.
        /// </summary>
        [Description("A concurrent second call is made on an object before the first call is completed.")] AnotherCallInProgress = -2147212284, /* 0x80042404 */
        [Description("The specified object was not found.")] ObjectNotFound = -2147212283, /* 0x80042405 */
        [Description("The specified space is neither free nor valid.")] InvalidSpace = -2147212282, /* 0x80042406 */
        [Description("No more partitions can be created on the specified disk.")] PartitionLimitReached = -2147212281, /* 0x80042407 */
        [Description("The extended partition is not empty.")] PartitionNotEmpty = -2147212280, /* 0x80042408 */
        /// <summary>
        /// OperationPending, CancelTooLate and OperationCanceled describe an operation that keeps
        /// running after the call returns. A cancel request sent while it is pending can meet
        /// CancelTooLate if the work can no longer be stopped, or OperationCanceled if a cancel has
        /// already taken effect.
        /// </summary>
        [Description("The operation is still in progress.")] OperationPending = -2147212279, /* 0x80042409 */
        [Description("The operation is not permitted on the specified disk, partition, or volume.")] OperationDenied = -2147212278, /* 0x8004240A */
        [Description("The object no longer exists.")] ObjectDeleted = -2147212277, /* 0x8004240B */
        [Description("The operation can no longer be canceled.")] CancelTooLate = -2147212276, /* 0x8004240C */
        [Description("The operation has already been canceled.")] OperationCanceled = -2147212275, /* 0x8004240D */
        /// <summary>
        /// CannotExtend and CannotShrink report that the volume's file system refuses that kind of
        /// resize. ExtendFileSystemFailed reports an extend that was attempted and failed.
        /// ExtendUnknownFilesystem and ShrinkUnknownFilesystem cover a volume with no recognized
        /// file system at all.
        /// </summary>
        [Description("The file system does not support extending this volume.")] CannotExtend = -2147212274, /* 0x8004240E */
        /// <summary>
        /// Several members report a lack of space, each at a different scope. NotEnoughSpace covers
        /// the operation as a whole and NotEnoughDrive the free drives in a subsystem. NoFreeSpace
        /// covers one named disk, and ExtentExceedsDiskFreeSpace a requested extent larger than the
        /// disk's free space.
        /// </summary>
        [Description("There is not enough space to complete the operation.")] NotEnoughSpace = -2147212273, /* 0x8004240F */
        [Description("There are not enough free disk drives in the subsystem to complete the operation.")] NotEnoughDrive = -2147212272, /* 0x80042410 */
        [Description("The cookie was not found.")] BadCookie = -2147212271, /* 0x80042411 */
        [Description("There is no removable media in the drive.")] NoMedia = -2147212270, /* 0x80042412 */
        [Description("The device is currently in use.")] DeviceInUse = -2147212269, /* 0x80042413 */
        [Description("The disk contains partitions or volumes.")] DiskNotEmpty = -2147212268, /* 0x80042414 */
        [Description("The specified operation is not valid.")] InvalidOperation = -2147212267, /* 0x80042415 */
        [Description("The specified path was not found.")] PathNotFound = -2147212266, /* 0x80042416 */
        [Description("The specified disk has not been initialized.")] DiskNotInitialized = -2147212265, /* 0x80042417 */
        [Description("The specified disk is not an unallocated disk.")] NotAnUnallocatedDisk = -2147212264, /* 0x80042418 */
        /// <summary>
        /// UnrecoverableError and UnrecoverableProviderError both say the service must shut down.
        /// The first concerns the service itself, the second a failure inside one provider, so a
        /// check for a required shutdown needs both values.
        /// </summary>
        [Description("An unrecoverable error occurred. The service MUST shut down.")] UnrecoverableError = -2147212263, /* 0x80042419 */
        /// <summary>
        /// The values have gaps: UnrecoverableError is −2147212263 and this member is −2147212261,
        /// so −2147212262 names no member. Casting that number to VdsErrors still succeeds, but
        /// Enum.IsDefined returns false for it and ToString returns the digits "-2147212262"
        /// instead of a name.
        /// </summary>
        [Description("The provider failed to connect to the Logical Disk Manager Administrative service.")] DmAdminServiceConnectionFailed = -2147212261, /* 0x8004241B */
        [Description("The provider failed to initialize.")] ProviderInitializationFailed = -2147212260, /* 0x8004241C */
        [Description("The object already exists.")] ObjectExists = -2147212259, /* 0x8004241D */
        [Description("No disks were found on the target machine.")] NoDisksFound = -2147212258, /* 0x8004241E */
        [Description("The cache for a provider is corrupt.")] ProviderCacheCorrupt = -2147212257, /* 0x8004241F */
        [Description("A method call to the Logical Disk Manager Administrative service failed.")] DmAdminMethodCallFailed = -2147212256, /* 0x80042420 */
        [Description("The device form of the volume pathname could not be retrieved.")] ProviderVolDeviceNameNotFound = -2147212254, /* 0x80042422 */
        [Description("Failed to open the volume device")] ProviderVolOpen = -2147212253, /* 0x80042423 */
        [Description("A corrupt notification was sent from the Logical Disk Manager Administrative service.")] DmAdminCorruptNotification = -2147212252, /* 0x80042424 */
        [Description("The file system is incompatible with the specified operation.")] IncompatibleFileSystem = -2147212251, /* 0x80042425 */
        [Description("The media is incompatible with the specified operation.")] IncompatibleMedia = -2147212250, /* 0x80042426 */
        /// <summary>
        /// AccessDenied has its own value inside the VDS range, separate from the general Windows
        /// E_ACCESSDENIED code 0x80070005. A comparison against only the general code will
        /// therefore not match this one.
        /// </summary>
        [Description("Access is denied. A VDS operation MUST run under the Backup Operator or Administrators group account.")] AccessDenied = -2147212249, /* 0x80042427 */
        [Description("The media is write-protected.")] MediaWriteProtected = -2147212248, /* 0x80042428 */
        [Description("The volume label is not valid.")] BadLabel = -2147212247, /* 0x80042429 */
        [Description("The volume cannot be quick-formatted.")] CantQuickFormat = -2147212246, /* 0x8004242A */
        [Description("An I/O error occurred during the operation.")] IoError = -2147212245, /* 0x8004242B */
        [Description("The volume size is too small.")] VolumeTooSmall = -2147212244, /* 0x8004242C */
        [Description("The volume size is too large.")] VolumeTooBig = -2147212243, /* 0x8004242D */
        /// <summary>
        /// ClusterSizeTooSmall, ClusterSizeTooBig and ClusterCountBeyond32Bits are linked by volume
        /// size divided by cluster size. A 16 TiB volume with 4 KiB clusters needs 2^44 / 2^12 =
        /// 2^32 clusters, which does not fit in 32 bits, while 16 KiB clusters bring the count down
        /// to 2^30.
        /// </summary>
        [Description("The cluster size is too small.")] ClusterSizeTooSmall = -2147212242, /* 0x8004242E */
        [Description("The cluster size is too large.")] ClusterSizeTooBig = -2147212241, /* 0x8004242F */
        [Description("The number of clusters is too large to be represented as a 32-bit integer.")] ClusterCountBeyond32Bits = -2147212240, /* 0x80042430 */
        [Description("The component that the object represents has failed and is unable to perform the requested operation.")] ObjectStatusFailed = -2147212239, /* 0x80042431 */
        [Description("The volume is incomplete.")] VolumeIncomplete = -2147212238, /* 0x80042432 */
        [Description("The specified extent size is too small.")] ExtentSizeLessThanMin = -2147212237, /* 0x80042433 */
        [Description("The boot partition's partition number will change as a result of the migration operation.")] BootPartitionNumberChange = -2147212234, /* 0x80042436 */
        [Description("The specified disk does not have enough free space to complete the operation.")] NoFreeSpace = -2147212233, /* 0x80042437 */
        [Description("An active partition was detected on the selected disk, and it is not the active partition that was used to boot the active operating system.")] ActivePartition = -2147212232, /* 0x80042438 */
        [Description("The partition information cannot be read.")] PartitionOfUnknownType = -2147212231, /* 0x80042439 */
        [Description("A partition with an unknown type was detected on the specified disk.")] LegacyVolumeFormat = -2147212230, /* 0x8004243A */
        [Description("The selected GPT disk contains two basic data partitions that are separated by an OEM partition.")] NonContiguousDataPartitions = -2147212229, /* 0x8004243B */
        [Description("A volume on the specified disk could not be opened.")] MigrateOpenVolume = -2147212228, /* 0x8004243C */
        [Description("The volume is not online.")] VolumeNotOnline = -2147212227, /* 0x8004243D */
        [Description("The volume is failing or has failed.")] VolumeNotHealthy = -2147212226, /* 0x8004243E */
        [Description("The volume spans multiple disks.")] VolumeSpansDisks = -2147212225, /* 0x8004243F */
        /// <summary>
        /// VolumeSpansDisks is about the number of disks and RequiresContiguousDiskSpace about the
        /// number of extents. A volume made of two extents on one disk therefore meets the extent
        /// condition without spanning disks.
        /// </summary>
        [Description("The volume consists of multiple disk extents. The operation failed because it requires the volume to consist of a single disk extent.")] RequiresContiguousDiskSpace = -2147212224, /* 0x80042440 */
        [Description("A provider returned bad data.")] BadProviderData = -2147212223, /* 0x80042441 */
        [Description("A provider failed to complete an operation.")] ProviderFailure = -2147212222, /* 0x80042442 */
        [Description("The pack is offline.")] PackOffline = -2147212220, /* 0x80042444 */
        [Description("The volume is not a mirror.")] VolumeNotAMirror = -2147212219, /* 0x80042445 */
        [Description("No extents were found for the volume.")] NoExtentsForVolume = -2147212218, /* 0x80042446 */
        [Description("The migrated disk failed to load to the cache.")] DiskNotLoadedToCache = -2147212217, /* 0x80042447 */
        /// <summary>
        /// InternalError, DriverInternalError, ProviderInternalError and ProviderFailure separate
        /// failures by where they arose: the service, the volume management driver, a provider's
        /// internals, or an operation a provider could not complete.
        /// </summary>
        [Description("VDS encountered an internal error. For more information, see the Windows Event Log.")] InternalError = -2147212216, /* 0x80042448 */
        [Description("The method call is not supported for the specified provider type.")] ProviderTypeNotSupported = -2147212214, /* 0x8004244A */
        [Description("One or more of the specified disks are not online.")] DiskNotOnline = -2147212213, /* 0x8004244B */
        [Description("One or more extents of the disk are already being used by the volume.")] DiskInUseByVolume = -2147212212, /* 0x8004244C */
        [Description("Failure initializing the asynchronous object.")] AsyncObjectFailure = -2147212210, /* 0x8004244E */
        [Description("The volume is not mounted.")] VolumeNotMounted = -2147212209, /* 0x8004244F */
        [Description("The pack was not found.")] PackNotFound = -2147212208, /* 0x80042450 */
        /// <summary>
        /// ImportSetIncomplete and DiskNotImported concern importing a foreign pack. Importing only
        /// a subset of its disks gives the first, and a disk of the source pack that was left out
        /// gives the second.
        /// </summary>
        [Description("An attempt was made to import a subset of the disks in the foreign pack.")] ImportSetIncomplete = -2147212207, /* 0x80042451 */
        [Description("A disk in the import's source pack was not imported.")] DiskNotImported = -2147212206, /* 0x80042452 */
        [Description("The reference to the object might be stale.")] ObjectOutOfSync = -2147212205, /* 0x80042453 */
        [Description("The specified disk could not be found.")] MissingDisk = -2147212204, /* 0x80042454 */
        [Description("The provider's list of PnP registered disks has become corrupted.")] DiskPnpRegCorrupt = -2147212203, /* 0x80042455 */
        [Description("The provider does not support the VDS_VF_LBN REMAP_ENABLED volume flag.")] LbnRemapEnabledFlag = -2147212202, /* 0x80042456 */
        [Description("The provider does not support the VDS_VF_NO DRIVELETTER volume flag.")] NoDriveletterFlag = -2147212201, /* 0x80042457 */
        /// <summary>
        /// RevertOnClose, RevertOnCloseSet, RevertOnCloseMismatch and FlagAlreadySet together
        /// govern the bRevertOnClose path of IVdsVolume::SetFlags. The parameter is accepted only
        /// alongside the four flags listed here. Flags already set must first be cleared, a
        /// revert-on-close flag cannot be set twice, and a later clear must name exactly the flags
        /// that were set.
        /// </summary>
        [Description("The bRevertOnClose parameter can only be set to TRUE if the VDS_VF_HIDDEN, VDS_VF_READONLY, VDS_VF_NO_DEFAULT_DRIVE_LETTER, or VDS_VF_SHADOW_COPY volume flag is set in the ulFlags parameter. For more information, see IVdsVolume::SetFlags.")] RevertOnClose = -2147212200, /* 0x80042458 */
        [Description("Some volume flags are already set. The software clears these flags first, then calls IVdsVolume::SetFlags again, specifying TRUE for the bRevertOnClose parameter.")] RevertOnCloseSet = -2147212199, /* 0x80042459 */
        [Description("Not used. The boot volume has been mirrored on a GPT disk to an MBR disk. The machine will not be bootable from the secondary plex.")] Ia64BootMirroredToMbr = -2147212198, /* 0x8004245A */
        /// <summary>
        /// VolumeTemporarilyDismounted, VolumePermanentlyDismounted and VolumeHasPath describe
        /// dismount states. A temporary dismount is refused on a volume already dismounted either
        /// way, and a permanent dismount is refused while the volume still has an access path.
        /// </summary>
        [Description("The volume is already dismounted temporarily.")] VolumeTemporarilyDismounted = -2147212196, /* 0x8004245C */
        [Description("The volume is already permanently dismounted. It cannot be dismounted temporarily until it becomes mountable.")] VolumePermanentlyDismounted = -2147212195, /* 0x8004245D */
        [Description("The volume cannot be dismounted permanently because it still has an access path.")] VolumeHasPath = -2147212194, /* 0x8004245E */
        /// <summary>
        /// Timeout, LdmTimeout and Retry tell the caller different things. LdmTimeout names the
        /// Logical Disk Manager Administrative service as the part that timed out and, like Retry,
        /// its text asks for the same operation again. Timeout's text gives no such advice.
        /// </summary>
        [Description("The operation timed out.")] Timeout = -2147212193, /* 0x8004245F */
        [Description("The volume plex cannot be repaired. The volume and plex MUST be online, and MUST not be healthy or rebuilding.")] RepairVolumestate = -2147212192, /* 0x80042460 */
        [Description("The operation timed out in the Logical Disk Manager Administrative service. Retry the operation.")] LdmTimeout = -2147212191, /* 0x80042461 */
        /// <summary>
        /// As an example of a mismatch, if SetFlags set the hidden and read-only flags with
        /// bRevertOnClose TRUE, a later clear that names only the hidden flag does not match the
        /// earlier set and returns this code.
        /// </summary>
        [Description("The flags to be cleared do not match the flags that were set previously when the IVdsVolume::SetFlags method was called with the bRevertOnClose parameter set to TRUE.")] RevertOnCloseMismatch = -2147212190, /* 0x80042462 */
        [Description("The operation failed. Retry the operation.")] Retry = -2147212189, /* 0x80042463 */
        [Description("The operation failed, because an online pack object already exists.")] OnlinePackExists = -2147212188, /* 0x80042464 */
        [Description("The file system failed to extend.")] ExtendFileSystemFailed = -2147212186, /* 0x80042466 */
        /// <summary>
        /// The 2 TB limit follows from MBR's 32-bit sector addresses: with 512-byte sectors, 2^32 ×
        /// 512 = 2,199,023,255,552 bytes (2 TiB), so on a 3 TB disk the space past that mark cannot
        /// hold partitions. −2147212184 is 0x80042468, which is code 0x2468 in facility 4.
        /// </summary>
        [Description("Only the first 2TB are usable on large MBR disks. Cannot create partitions beyond the 2TB mark, nor convert the disk to dynamic.")] MaxUsableMbr = -2147212184, /* 0x80042468 */
        [Description("There are no software providers loaded.")] NoSoftwareProvidersLoaded = -2147212032, /* 0x800424C0 */
        [Description("The disk is not missing.")] DiskNotMissing = -2147212031, /* 0x800424C1 */
        [Description("The volume's layout could not be retrieved.")] NoVolumeLayout = -2147212030, /* 0x800424C2 */
        [Description("The volume's driver information is corrupted.")] CorruptVolumeInfo = -2147212029, /* 0x800424C3 */
        [Description("The enumerator is corrupted")] InvalidEnumerator = -2147212028, /* 0x800424C4 */
        [Description("An internal error occurred in the volume management driver.")] DriverInternalError = -2147212027, /* 0x800424C5 */
        [Description("The volume name is not valid.")] VolumeInvalidName = -2147212025, /* 0x800424C7 */
        [Description("The disk's partition information is corrupted.")] CorruptPartitionInfo = -2147212023, /* 0x800424C9 */
        [Description("The disk's extent information is corrupted.")] CorruptExtentInfo = -2147212021, /* 0x800424CB */
        /// <summary>
        /// DupEmptyPackGuid allows at most one empty pack at a time. Creating a second empty pack
        /// while the first is still held returns this code until the first one is released.
        /// </summary>
        [Description("An empty pack already exists. Release the existing empty pack before creating another empty pack.")] DupEmptyPackGuid = -2147212020, /* 0x800424CC */
        [Description("The volume management driver did not return a pack name. Internal driver error.")] DriverNoPackName = -2147212019, /* 0x800424CD */
        [Description("The PNP service sent a corrupted notification to the provider.")] BadPnpMessage = -2147212017, /* 0x800424CF */
        [Description("No disk arrival notification was received.")] NoPnpDiskArrive = -2147212016, /* 0x800424D0 */
        [Description("No volume arrival notification was received.")] NoPnpVolumeArrive = -2147212015, /* 0x800424D1 */
        [Description("No disk removal notification was received.")] NoPnpDiskRemove = -2147212014, /* 0x800424D2 */
        [Description("No volume removal notification was received.")] NoPnpVolumeRemove = -2147212013, /* 0x800424D3 */
        [Description("The provider is exiting.")] ProviderExiting = -2147212012, /* 0x800424D4 */
        [Description("The specified disk extent size is larger than the amount of free disk space.")] ExtentExceedsDiskFreeSpace = -2147212011, /* 0x800424D5 */
        [Description("The specified plex member size is not valid.")] MemberSizeInvalid = -2147212010, /* 0x800424D6 */
        [Description("The specified disk is not valid.")] InvalidDisk = -2147212007, /* 0x800424D9 */
        [Description("The specified disk pack is not valid.")] InvalidPack = -2147212006, /* 0x800424DA */
        [Description("This operation is not allowed on disks with volumes.")] VolumeOnDisk = -2147212005, /* 0x800424DB */
        [Description("The driver returned an invalid parameter error.")] DriverInvalidParam = -2147212004, /* 0x800424DC */
        [Description("The target pack is not empty.")] TargetPackNotEmpty = -2147212003, /* 0x800424DD */
        [Description("The file system does not support shrinking this volume.")] CannotShrink = -2147212002, /* 0x800424DE */
        /// <summary>
        /// MultiplePacks and DiskNotFoundInPack check that the given disks share one pack, and
        /// VolumeNotFoundInPack checks the same for volumes. SourceIsTargetPack rejects a request
        /// whose source and target name the same pack.
        /// </summary>
        [Description("Specified disks are not all from the same pack.")] MultiplePacks = -2147212001, /* 0x800424DF */
        [Description("This operation is not allowed on online packs. The pack MUST be offline.")] PackOnline = -2147212000, /* 0x800424E0 */
        /// <summary>
        /// InvalidPlexCount and InvalidMemberCount reject a count of zero. A layout of 2 plexes
        /// with 3 members each passes both checks, while 0 plexes fails the first.
        /// </summary>
        [Description("The plex count for the volume MUST be greater than zero.")] InvalidPlexCount = -2147211999, /* 0x800424E1 */
        [Description("The member count for the volume MUST be greater than zero.")] InvalidMemberCount = -2147211998, /* 0x800424E2 */
        /// <summary>
        /// Plex and member indexes must run 0, 1, 2, … in order. 0,1,2 passes, while 0,2 (an index
        /// skipped) or 1,2 (no zero) returns InvalidPlexOrder or InvalidMemberOrder.
        /// </summary>
        [Description("The plex indexes MUST start at zero and increase monotonically.")] InvalidPlexOrder = -2147211997, /* 0x800424E3 */
        [Description("The member indexes MUST start at zero and increase monotonically.")] InvalidMemberOrder = -2147211996, /* 0x800424E4 */
        /// <summary>
        /// A power of two has exactly one bit set, so a stripe size s passes when s &gt; 0 and (s
        /// &amp; (s − 1)) == 0. For example, 65536 passes and 65000 fails, and simple or spanned
        /// volumes must pass 0.
        /// </summary>
        [Description("The stripe size in bytes MUST be a power of 2 for striped and RAID-5 volume types and zero for all other volume types.")] InvalidStripeSize = -2147211995, /* 0x800424E5 */
        [Description("The number of disks specified is not valid for this operation.")] InvalidDiskCount = -2147211994, /* 0x800424E6 */
        [Description("An invalid number of extents was specified for at least one disk.")] InvalidExtentCount = -2147211993, /* 0x800424E7 */
        [Description("The source and target packs MUST be distinct.")] SourceIsTargetPack = -2147211992, /* 0x800424E8 */
        /// <summary>
        /// A spanned, striped or RAID-5 volume on 32 disks is within the limit, and one on 33
        /// returns this code. The limit counts disks, not extents; InvalidExtentCount applies its
        /// own check per disk.
        /// </summary>
        [Description("The specified number of disks is too large. VDS imposes a 32-disk limit on spanned, striped, and striped with parity (RAID-5) volumes.")] VolumeDiskCountMaxExceeded = -2147211991, /* 0x800424E9 */
        [Description("The driver's notification information is corrupt.")] CorruptNotificationInfo = -2147211990, /* 0x800424EA */
        [Description("GUID_NULL is not a valid plex GUID.")] InvalidPlexGuid = -2147211988, /* 0x800424EC */
        [Description("The specified disks do not belong to the same pack.")] DiskNotFoundInPack = -2147211987, /* 0x800424ED */
        /// <summary>
        /// DuplicateDisk and OneExtentPerDisk both refuse to reuse a disk. The first applies when
        /// one disk is listed twice in a request, the second when one disk would supply two members
        /// or two plexes of the same volume, so a 3-member stripe needs 3 distinct disks.
        /// </summary>
        [Description("The same disk was specified more than once.")] DuplicateDisk = -2147211986, /* 0x800424EE */
        [Description("The operation cannot be completed because there is only one valid disk in the pack.")] LastValidDisk = -2147211985, /* 0x800424EF */
        /// <summary>
        /// Mixed sector sizes fail here: a volume with extents on a 512-byte-sector disk and a
        /// 4096-byte-sector disk returns this code, while two 4096-byte disks pass.
        /// </summary>
        [Description("All disks holding extents for a given volume MUST have the same valid sector size.")] InvalidSectorSize = -2147211984, /* 0x800424F0 */
        [Description("A single disk cannot contribute to multiple members or multiple plexes of the same volume.")] OneExtentPerDisk = -2147211983, /* 0x800424F1 */
        /// <summary>
        /// InvalidBlockSize and InvalidPlexBlockSize both fail on zero. The first applies when
        /// neither the stripe size nor the sector size is nonzero, the second when the plex block
        /// size itself is zero.
        /// </summary>
        [Description("Neither the volume stripe size nor the disk sector size was found to be non-zero.")] InvalidBlockSize = -2147211982, /* 0x800424F2 */
        [Description("The size of the volume plex is invalid.")] PlexSizeInvalid = -2147211981, /* 0x800424F3 */
        [Description("No extents were found for the plex.")] NoExtentsForPlex = -2147211980, /* 0x800424F4 */
        [Description("The plex type is invalid.")] InvalidPlexType = -2147211979, /* 0x800424F5 */
        [Description("The plex block size MUST be nonzero.")] InvalidPlexBlockSize = -2147211978, /* 0x800424F6 */
        [Description("All of the disks involved in the operation are either missing or failed.")] NoHealthyDisks = -2147211977, /* 0x800424F7 */
        /// <summary>
        /// ConfigLimit and the three DiskConfiguration members concern the Logical Disk Management
        /// database. The DiskConfiguration members differ by whether the stored data is damaged,
        /// disagrees with the in-memory copy, or could not be written to one or more disks.
        /// </summary>
        [Description("The Logical Disk Management database is full and no more volumes or disks can be configured.")] ConfigLimit = -2147211976, /* 0x800424F8 */
        [Description("The disk configuration data is corrupted.")] DiskConfigurationCorrupted = -2147211975, /* 0x800424F9 */
        [Description("The disk configuration is not in sync with the in-memory configuration.")] DiskConfigurationNotInSync = -2147211974, /* 0x800424FA */
        [Description("One or more disks failed to be updated with the new configuration.")] DiskConfigurationUpdateFailed = -2147211973, /* 0x800424FB */
        /// <summary>
        /// DiskDynamic reports a disk that is already dynamic. DynamicDisksNotSupported reports a
        /// system that cannot hold dynamic disks at all, and its text names clusters as one such
        /// case.
        /// </summary>
        [Description("The disk is already dynamic.")] DiskDynamic = -2147211972, /* 0x800424FC */
        [Description("The object was not found in the driver cache.")] DriverObjectNotFound = -2147211971, /* 0x800424FD */
        [Description("The disk layout contains partitions which are not cylinder aligned.")] PartitionNotCylinderAligned = -2147211970, /* 0x800424FE */
        [Description("The disk layout contains partitions which are less than the minimum required size.")] DiskLayoutPartitionsTooSmall = -2147211969, /* 0x800424FF */
        [Description("The IO to the disk is failing.")] DiskIoFailing = -2147211968, /* 0x80042500 */
        [Description("Dynamic disks are not supported by this operating system or server configuration. Dynamic disks are not supported on clusters.")] DynamicDisksNotSupported = -2147211967, /* 0x80042501 */
        [Description("The fault tolerant disks are not supported by this operating system.")] FaultTolerantDisksNotSupported = -2147211966, /* 0x80042502 */
        [Description("Invalid GPT attributes were specified.")] GptAttributesInvalid = -2147211965, /* 0x80042503 */
        /// <summary>
        /// MemberIsHealthy and PlexIsHealthy refuse an action aimed at a part that is neither stale
        /// nor detached. MemberRegenerating and PlexRegenerating refuse one while a rebuild is
        /// running, and PlexLastActive refuses to remove the one remaining healthy plex.
        /// </summary>
        [Description("The member is not stale or detached.")] MemberIsHealthy = -2147211964, /* 0x80042504 */
        [Description("The member is regenerating.")] MemberRegenerating = -2147211963, /* 0x80042505 */
        [Description("The pack name is invalid.")] PackNameInvalid = -2147211962, /* 0x80042506 */
        [Description("The plex is not stale or detached.")] PlexIsHealthy = -2147211961, /* 0x80042507 */
        [Description("The last healthy plex cannot be removed.")] PlexLastActive = -2147211960, /* 0x80042508 */
        [Description("The plex is missing.")] PlexMissing = -2147211959, /* 0x80042509 */
        [Description("The member is missing.")] MemberMissing = -2147211958, /* 0x8004250A */
        [Description("The plex is regenerating.")] PlexRegenerating = -2147211957, /* 0x8004250B */
        [Description("An unexpected layout change occurred external to the volume manager.")] UnexpectedDiskLayoutChange = -2147211955, /* 0x8004250D */
        [Description("The volume length is invalid.")] InvalidVolumeLength = -2147211954, /* 0x8004250E */
        /// <summary>
        /// The volume length must divide evenly by the sector size. With 512-byte sectors,
        /// 1,048,576 bytes is 2048 sectors and passes, while 1,000,000 bytes is 1953.125 sectors
        /// and returns this code.
        /// </summary>
        [Description("The volume length is not a multiple of the sector size.")] VolumeLengthNotSectorSizeMultiple = -2147211953, /* 0x8004250F */
        [Description("The volume does not have a retained partition association.")] VolumeNotRetained = -2147211952, /* 0x80042510 */
        [Description("The volume already has a retained partition association.")] VolumeRetained = -2147211951, /* 0x80042511 */
        /// <summary>
        /// Alignment values face several rules, each with its own code. Zero is its own case; 3000
        /// breaks the power-of-two rule; 256 is a power of two but not a multiple of 512-byte
        /// sectors; and 1,048,576 meets both rules yet can still lie beyond the first cylinder of a
        /// disk with small cylinders.
        /// </summary>
        [Description("The specified alignment is beyond the first cylinder.")] AlignBeyondFirstCylinder = -2147211949, /* 0x80042513 */
        [Description("The specified alignment is not a multiple of the sector size.")] AlignNotSectorSizeMultiple = -2147211948, /* 0x80042514 */
        /// <summary>
        /// AlignNotZero applies to partition types that take only a zero alignment, so the same
        /// nonzero value can pass for one partition type and fail for another.
        /// </summary>
        [Description("The specified partition type cannot be created with a non-zero alignment.")] AlignNotZero = -2147211947, /* 0x80042515 */
        [Description("The service's cache has become corrupt.")] CacheCorrupt = -2147211946, /* 0x80042516 */
        [Description("The specified volume flag cannot be cleared.")] CannotClearVolumeFlag = -2147211945, /* 0x80042517 */
        [Description("The operation is not allowed on a disk that is in the process of being cleaned.")] DiskBeingCleaned = -2147211944, /* 0x80042518 */
        /// <summary>
        /// DiskNotConvertible concerns the kind of device, such as optical drives.
        /// DiskNotConvertibleSize concerns a disk smaller than GPT requires. Both refuse
        /// conversion, for different causes.
        /// </summary>
        [Description("The specified disk is not convertible. CDROMs and DVDs are examples of disk that are not convertible.")] DiskNotConvertible = -2147211943, /* 0x80042519 */
        /// <summary>
        /// DiskRemoveable rejects the operation on any removable media. DiskRemoveableNotEmpty
        /// rejects it only while the removable disk holds something, so emptying the disk can clear
        /// the second condition but never the first.
        /// </summary>
        [Description("The operation is not supported on removable media.")] DiskRemoveable = -2147211942, /* 0x8004251A */
        [Description("The operation is not supported on a non-empty removable disk.")] DiskRemoveableNotEmpty = -2147211941, /* 0x8004251B */
        [Description("The specified drive letter is not free to be assigned.")] DriveLetterNotFree = -2147211940, /* 0x8004251C */
        [Description("Extending the volume onto multiple disks is not supported by this provider.")] ExtendMultipleDisksNotSupported = -2147211939, /* 0x8004251D */
        [Description("The specified drive letter is not valid.")] InvalidDriveLetter = -2147211938, /* 0x8004251E */
        [Description("The specified number of drive letters to retrieve is not valid.")] InvalidDriveLetterCount = -2147211937, /* 0x8004251F */
        [Description("The specified file system flag is not valid.")] InvalidFsFlag = -2147211936, /* 0x80042520 */
        [Description("The specified file system is not valid.")] InvalidFsType = -2147211935, /* 0x80042521 */
        [Description("The specified object type is not valid.")] InvalidObjectType = -2147211934, /* 0x80042522 */
        [Description("The specified partition layout is invalid.")] InvalidPartitionLayout = -2147211933, /* 0x80042523 */
        /// <summary>
        /// InvalidPartitionStyle covers a disk that is neither MBR nor GPT. PartitionStyleMismatch
        /// covers a request whose style differs from the disk's, such as GPT partition parameters
        /// passed for an MBR disk.
        /// </summary>
        [Description("VDS only supports MBR or GPT partition style disks.")] InvalidPartitionStyle = -2147211932, /* 0x80042524 */
        [Description("The specified partition type is not valid for this operation.")] InvalidPartitionType = -2147211931, /* 0x80042525 */
        [Description("The specified provider clsid cannot be a NULL GUID.")] InvalidProviderClsid = -2147211930, /* 0x80042526 */
        [Description("The specified provider id cannot be a NULL GUID.")] InvalidProviderId = -2147211929, /* 0x80042527 */
        [Description("The specified provider name is invalid.")] InvalidProviderName = -2147211928, /* 0x80042528 */
        [Description("The specified provider type is invalid.")] InvalidProviderType = -2147211927, /* 0x80042529 */
        [Description("The specified provider version GUID cannot be a NULL GUID.")] InvalidProviderVersionGuid = -2147211926, /* 0x8004252A */
        [Description("The specified provider version string is invalid.")] InvalidProviderVersionString = -2147211925, /* 0x8004252B */
        [Description("The specified query provider flag is invalid.")] InvalidQueryProviderFlag = -2147211924, /* 0x8004252C */
        [Description("The specified service flag is invalid.")] InvalidServiceFlag = -2147211923, /* 0x8004252D */
        [Description("The specified volume flag is invalid.")] InvalidVolumeFlag = -2147211922, /* 0x8004252E */
        /// <summary>
        /// PartitionNotOem, PartitionProtected, PartitionMsr and PartitionLdm limit which kinds of
        /// partition an operation may touch. Of these, only the protected case names a parameter,
        /// bForceProtected, that lets the delete go ahead.
        /// </summary>
        [Description("The operation is only supported on an OEM, ESP, or unknown partition.")] PartitionNotOem = -2147211921, /* 0x8004252F */
        [Description("Cannot delete a protected partition without the force protected parameter set, (see bForceProtected parameter in IVdsAdvancedDisk::DeletePartition).")] PartitionProtected = -2147211920, /* 0x80042530 */
        [Description("The specified partition style is not the same as the disk's partition style.")] PartitionStyleMismatch = -2147211919, /* 0x80042531 */
        [Description("An internal error has occurred in the provider.")] ProviderInternalError = -2147211918, /* 0x80042532 */
        /// <summary>
        /// A shrink request has two bounds. On a 100 GB volume whose minimum size is 10 GB,
        /// shrinking by more than 90 GB returns ShrinkSizeTooBig, and a request below the smallest
        /// allowed shrink amount returns ShrinkSizeLessThanMin.
        /// </summary>
        [Description("The specified shrink size is less than the minimum shrink size allowed.")] ShrinkSizeLessThanMin = -2147211917, /* 0x80042533 */
        [Description("The specified shrink size is too large and will cause the volume to be smaller than the minimum volume size.")] ShrinkSizeTooBig = -2147211916, /* 0x80042534 */
        [Description("An unrecoverable error occurred in a provider.  The service MUST be shut down to regain full functionality.")] UnrecoverableProviderError = -2147211915, /* 0x80042535 */
        [Description("Cannot assign a mount point to a hidden volume.")] VolumeHidden = -2147211914, /* 0x80042536 */
        [Description("Cannot set the specified flag as revert-on-close because it is already set. For more information, see the bRevertOnClose parameter of IVdsVolume::SetFlags.")] FlagAlreadySet = -2147211911, /* 0x80042539 */
        [Description("The input volume id cannot be the id of the volume that is the target of the operation.")] DistinctVolume = -2147211909, /* 0x8004253B */
        [Description("The specified volumes do not belong to the same pack.")] VolumeNotFoundInPack = -2147211908, /* 0x8004253C */
        [Description("The specified partition is a not a primary or logical volume.")] PartitionNonData = -2147211907, /* 0x8004253D */
        [Description("The specified plex is the current system or boot plex.")] CriticalPlex = -2147211906, /* 0x8004253E */
        /// <summary>
        /// VolumeSynchronizing and VolumeRegenerating report a volume in the middle of background
        /// work. VolumeNotHealthy is different: it reports a volume that is failing or has already
        /// failed.
        /// </summary>
        [Description("The operation cannot be completed because the volume is synchronizing.")] VolumeSynchronizing = -2147211905, /* 0x8004253F */
        [Description("The operation cannot be completed because the volume is regenerating.")] VolumeRegenerating = -2147211904, /* 0x80042540 */
        [Description("The volume is read only.")] Readonly = -2147211900, /* 0x80042544 */
        [Description("The volume type is invalid for this operation.")] InvalidVolumeType = -2147211899, /* 0x80042545 */
        [Description("The boot disk experienced failures when the driver attempted to online the pack.")] BadBootDisk = -2147211898, /* 0x80042546 */
        [Description("The driver failed to update the log on at least one disk.")] LogUpdate = -2147211897, /* 0x80042547 */
        [Description("This operation is not supported on a mirrored volume.")] VolumeMirrored = -2147211896, /* 0x80042548 */
        [Description("The operation is only supported on simple or spanned volumes.")] VolumeSimpleSpanned = -2147211895, /* 0x80042549 */
        [Description("This pack has no valid log copies.")] NoValidLogCopies = -2147211894, /* 0x8004254A */
        [Description("This plex is present in the driver, but has not yet been loaded to the provider cache. A volume modified notification will be sent by the service once the plex has been loaded to the provider cache.")] PlexNotLoadedToCache = -2147211893, /* 0x8004254B */
        [Description("The operation is not supported on MSR partitions.")] PartitionMsr = -2147211892, /* 0x8004254C */
        [Description("The operation is not supported on LDM partitions.")] PartitionLdm = -2147211891, /* 0x8004254D */
        [Description("The alignment is not a power of two.")] AlignNotAPowerOfTwo = -2147211889, /* 0x8004254F */
        [Description("The alignment is zero.")] AlignIsZero = -2147211888, /* 0x80042550 */
        /// <summary>
        /// Shrink and defragmentation exclude each other, and this code is returned when either one
        /// is already running. ShrinkUserCancelled and ShrinkDirtyVolume end a shrink that has
        /// started, one for a user cancel and one for a volume that may be corrupt.
        /// </summary>
        [Description("A defragmentation or volume shrink operation is already in progress. Only one of these operations can run at a time.")] ShrinkInProgress = -2147211887, /* 0x80042551 */
        [Description("BitLocker encryption could not be disabled for the volume.")] CantInvalidateFve = -2147211886, /* 0x80042552 */
        [Description("The default file system could not be determined.")] FsNotDetermined = -2147211885, /* 0x80042553 */
        /// <summary>
        /// DiskNotOffline is the code for a disk that is already online, the opposite condition to
        /// DiskIsOffline. FailedToOnlineDisk and FailedToOfflineDisk report a state change that was
        /// attempted and failed.
        /// </summary>
        [Description("This disk is already online.")] DiskNotOffline = -2147211883, /* 0x80042555 */
        [Description("The online operation failed.")] FailedToOnlineDisk = -2147211882, /* 0x80042556 */
        [Description("The offline operation failed.")] FailedToOfflineDisk = -2147211881, /* 0x80042557 */
        [Description("The operation could not be completed because the specified revision number is not supported.")] BadRevisionNumber = -2147211880, /* 0x80042558 */
        [Description("The shrink operation was canceled by the user.")] ShrinkUserCancelled = -2147211879, /* 0x80042559 */
        [Description("The volume selected for shrink might be corrupted. Use a file system repair utility to fix the corruption problem and then try to shrink the volume again.")] ShrinkDirtyVolume = -2147211878, /* 0x8004255A */
        [Description("The specified name is not unique.")] NameNotUnique = -2147211519, /* 0x80042601 */
        /// <summary>
        /// AddressesIncompletelySet and SecurityIncompletelySet are partial results: at least one
        /// portal did not take the setting, so other portals in the same request may already hold
        /// the new values.
        /// </summary>
        [Description("At least one portal's tunnel address, which is the address of a portal that is running IPsec in tunnel mode, is not set successfully.")] AddressesIncompletelySet = -2147211517, /* 0x80042603 */
        [Description("At least one portal's security settings are not set successfully.")] SecurityIncompletelySet = -2147211515, /* 0x80042605 */
        /// <summary>
        /// TargetSpecificNotSupported and InitiatorSpecificNotSupported mirror each other. In the
        /// first, the initiator service refuses per-target shared secrets; in the second, the
        /// target refuses per-initiator shared secrets.
        /// </summary>
        [Description("The initiator service does not support setting target-specific shared secrets.")] TargetSpecificNotSupported = -2147211514, /* 0x80042606 */
        [Description("The target does not support setting initiator-specific shared secrets.")] InitiatorSpecificNotSupported = -2147211513, /* 0x80042607 */
        [Description("Another operation is in progress. This operation cannot proceed until the previous operations are complete.")] IscsiLoginFailed = -2147211512, /* 0x80042608 */
        [Description("The attempt to log out from the specified iSCSI session failed.")] IscsiLogoutFailed = -2147211511, /* 0x80042609 */
        [Description("VDS could not find a session matching the specified iSCSI target.")] IscsiSessionNotFound = -2147211510, /* 0x8004260A */
        /// <summary>
        /// AssociatedLunsExist and AssociatedPortalsExist fix an order for deletion: every LUN must
        /// be disassociated before its target is deleted, and every portal before its portal group.
        /// </summary>
        [Description("LUNs are associated with this target. All LUNs MUST be disassociated from this target before the target can be deleted.")] AssociatedLunsExist = -2147211509, /* 0x8004260B */
        [Description("Portals are associated with this portal group. All portals MUST be disassociated from this portal group before the portal group can be deleted.")] AssociatedPortalsExist = -2147211508, /* 0x8004260C */
        /// <summary>
        /// NoDiscoveryDomain and MultipleDiscoveryDomains cover an initiator in zero iSNS discovery
        /// domains or in two or more. Neither applies when the initiator belongs to exactly one.
        /// </summary>
        [Description("The initiator does not exist in an iSNS discovery domain.")] NoDiscoveryDomain = -2147211507, /* 0x8004260D */
        [Description("The initiator exists in more than one iSNS discovery domain.")] MultipleDiscoveryDomains = -2147211506, /* 0x8004260E */
        [Description("The disk's path could not be retrieved. Some operations on the disk might fail.")] NoDiskPathname = -2147211505, /* 0x8004260F */
        /// <summary>
        /// IscsiLogoutFailed concerns the one session named in the call. IscsiLogoutIncomplete
        /// means at least one of several logouts failed, so some of those sessions may already be
        /// logged out.
        /// </summary>
        [Description("At least one iSCSI session logout operation did not complete successfully.")] IscsiLogoutIncomplete = -2147211504, /* 0x80042610 */
        [Description("The path could not be retrieved for one or more volumes.")] NoVolumePathname = -2147211503, /* 0x80042611 */
        [Description("The provider's cache is not in sync with the driver cache.")] ProviderCacheOutofsync = -2147211502, /* 0x80042612 */
        [Description("No import target was set for the subsystem.")] NoImportTarget = -2147211501, /* 0x80042613 */
        /// <summary>
        /// UnableToFindBootDisk, IncorrectBootVolumeExtentInfo and their system-disk counterparts
        /// report that the extent lookup identifying those disks failed or returned too many
        /// extents: more than two for the boot volume, more than one for the system volume.
        /// BootDisk and SystemDisk then refuse attribute changes on the disks found.
        /// </summary>
        [Description("Volume disk extent information could not be retrieved for the boot volume.")] UnableToFindBootDisk = -2147211261, /* 0x800427C3 */
        [Description("More than two disk extents were reported for the boot volume. This is a system error.")] IncorrectBootVolumeExtentInfo = -2147211260, /* 0x800427C4 */
        [Description("A driver error was reported when getting the SAN policy.")] GetSanPolicy = -2147211259, /* 0x800427C5 */
        [Description("A driver error was reported when setting the SAN policy.")] SetSanPolicy = -2147211258, /* 0x800427C6 */
        [Description("Disk attributes cannot be changed on the boot disk.")] BootDisk = -2147211257, /* 0x800427C7 */
        /// <summary>
        /// DiskIsOffline, DiskIsReadOnly, PagefileDisk, HibernationFileDisk and CrashDumpDisk each
        /// name one disk condition that blocks the operation, so the exact blocker can be reported
        /// instead of a general failure.
        /// </summary>
        [Description("The operation cannot be performed on a disk that is offline.")] DiskIsOffline = -2147211254, /* 0x800427CA */
        [Description("The operation cannot be performed on a disk that is read-only.")] DiskIsReadOnly = -2147211253, /* 0x800427CB */
        [Description("The operation cannot be performed on a disk that contains a pagefile volume.")] PagefileDisk = -2147211252, /* 0x800427CC */
        [Description("The operation cannot be performed on a disk that contains a hibernation file volume.")] HibernationFileDisk = -2147211251, /* 0x800427CD */
        [Description("The operation cannot be performed on a disk that contains a crashdump file volume.")] CrashDumpDisk = -2147211250, /* 0x800427CE */
        [Description("A system error occurred while retrieving the system disk information.")] UnableToFindSystemDisk = -2147211249, /* 0x800427CF */
        [Description("Multiple disk extents reported for the system volume - system error.")] IncorrectSystemVolumeExtentInfo = -2147211248, /* 0x800427D0 */
        [Description("Disk attributes cannot be changed on the current system disk or BIOS disk 0.")] SystemDisk = -2147211247, /* 0x800427D1 */
        /// <summary>
        /// The shrink codes here and the extend codes further down form matching sets of four
        /// BitLocker states: locked, locked by an error, marked for recovery, and Fveapi.dll not
        /// loadable. VolumeShrinkFveLocked pairs with VolumeExtendFveLocked, and the rest pair up
        /// in the same order.
        /// </summary>
        [Description("The volume could not be shrunken because it is locked by BitLocker. Unlock the volume and try again.")] VolumeShrinkFveLocked = -2147211246, /* 0x800427D2 */
        [Description("The volume could not be shrunken because it is locked due to a BitLocker error. Use BitLocker tools to recover the volume and try again.")] VolumeShrinkFveCorrupt = -2147211245, /* 0x800427D3 */
        [Description("The volume could not be shrunken because it is marked for BitLocker recovery. Use BitLocker tools to recover the volume and try again.")] VolumeShrinkFveRecovery = -2147211244, /* 0x800427D4 */
        [Description("The volume could not be shrunken because it is encrypted by BitLocker and Fveapi.dll could not be loaded to determine its status. For this operation to succeed, Fveapi.dll MUST be available in %SystemRoot%\\System32\\.")] VolumeShrinkFve = -2147211243, /* 0x800427D5 */
        /// <summary>
        /// ShrinkOverData and InvalidShrinkSize check the size requested for a LUN shrink. A size
        /// larger than the LUN returns InvalidShrinkSize, and a size that would cut into volumes
        /// holding user data returns ShrinkOverData.
        /// </summary>
        [Description("The SHRINK operation against the selected LUN cannot be completed. Completing the operation using the specified parameters will overwrite volumes containing user data.")] ShrinkOverData = -2147211242, /* 0x800427D6 */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The specified size is greater than the size of the LUN.")] InvalidShrinkSize = -2147211241, /* 0x800427D7 */
        /// <summary>
        /// Some of the LUN shrink codes describe the state of the disk the LUN appears as (missing,
        /// failed, not ready, no media, read only, dynamic, dynamic offline). Others describe the
        /// LUN itself (not ready, offline, failed). Every one of them stops a shrink against that
        /// LUN.
        /// </summary>
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the disk associated with the LUN is MISSING.")] LunDiskMissing = -2147211240, /* 0x800427D8 */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the disk associated with the LUN is FAILED.")] LunDiskFailed = -2147211239, /* 0x800427D9 */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the disk associated with the LUN is NOT READY.")] LunDiskNotReady = -2147211238, /* 0x800427DA */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the disk associated with the LUN is NO MEDIA.")] LunDiskNoMedia = -2147211237, /* 0x800427DB */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the LUN is NOT READY.")] LunNotReady = -2147211236, /* 0x800427DC */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the LUN is OFFLINE.")] LunOffline = -2147211235, /* 0x800427DD */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the LUN is FAILED.")] LunFailed = -2147211234, /* 0x800427DE */
        [Description("The volume could not be extended because it is locked by BitLocker. Unlock the volume and retry the operation.")] VolumeExtendFveLocked = -2147211233, /* 0x800427DF */
        [Description("The volume could not be extended because it is locked due to a BitLocker error. Use BitLocker tools to recover the volume and retry the operation.")] VolumeExtendFveCorrupt = -2147211232, /* 0x800427E0 */
        [Description("The volume could not be extended because it is marked for BitLocker recovery. Use BitLocker tools to recover the volume and retry the operation.")] VolumeExtendFveRecovery = -2147211231, /* 0x800427E1 */
        [Description("The volume could not be extended because it is encrypted by BitLocker and Fveapi.dll could not be loaded to determine its status. For this operation to succeed, Fveapi.dll MUST be available in %SystemRoot%\\System32\\.")] VolumeExtendFve = -2147211230, /* 0x800427E2 */
        /// <summary>
        /// A sector size must be nonzero, a power of two and below the maximum. 512 and 4096 meet
        /// the first two rules, while 520 fails the power-of-two rule because 520 &amp; 519 = 512,
        /// not 0.
        /// </summary>
        [Description("The sector size MUST be non-zero, a power of 2, and less than the maximum sector size.")] SectorSizeError = -2147211229, /* 0x800427E3 */
        /// <summary>
        /// InitiatorAdapterNotFound and TargetPortalNotFound refer to the two ends of a path from
        /// GetPathInfo(). This block starts at −2147211008, which is 0x80042900 because 4294967296
        /// − 2147211008 = 2147756288 = 0x80042900.
        /// </summary>
        [Description("The initiator adapter was not found. For calls to GetPathInfo(), the initiator adapter is associated with the path end point.")] InitiatorAdapterNotFound = -2147211008, /* 0x80042900 */
        [Description("The target portal was not found. For calls to GetPathInfo(), the target portal is associated with the path end point.")] TargetPortalNotFound = -2147211007, /* 0x80042901 */
        /// <summary>
        /// InvalidPortPath, InvalidPath and InvalidIscsiPath reject a malformed path record. Port
        /// paths fail on a wrong port type or missing HBA port properties, LUN paths on a wrong
        /// path type, and iSCSI LUN paths also on missing initiator portal properties.
        /// </summary>
        [Description("The path returned for the port is invalid. Either it has an incorrect port type specified, or, the HBA port properties structure is NULL.")] InvalidPortPath = -2147211006, /* 0x80042902 */
        [Description("An invalid iSCSI target name was returned from the provider.")] InvalidIscsiTargetName = -2147211005, /* 0x80042903 */
        [Description("Call to set the iSCSI tunnel mode outer address failed.")] SetTunnelModeOuterAddress = -2147211004, /* 0x80042904 */
        [Description("Call to get the iSCSI IKE info failed.")] IscsiGetIkeInfo = -2147211003, /* 0x80042905 */
        [Description("Call to set the iSCSI IKE info failed.")] IscsiSetIkeInfo = -2147211002, /* 0x80042906 */
        [Description("The provider returned a NULL subsystem identification string.")] SubsystemIdIsNull = -2147211001, /* 0x80042907 */
        [Description("Failed to get the iSCSI initiator node name.")] IscsiInitiatorNodeName = -2147211000, /* 0x80042908 */
        [Description("Failed to set iSCSI group pre-shared key.")] IscsiGroupPreshareKey = -2147210999, /* 0x80042909 */
        [Description("Failed to set iSCSI initiator CHAP secret.")] IscsiChapSecret = -2147210998, /* 0x8004290A */
        [Description("An invalid IP address was encountered.")] InvalidIpAddress = -2147210997, /* 0x8004290B */
        /// <summary>
        /// RebootRequired's text rules out any further operation until a reboot. Retry and
        /// LdmTimeout are unlike it, since their texts invite repeating the same call.
        /// </summary>
        [Description("A reboot is required before any further operations are initiated. Without a reboot, machine behavior and machine state are undefined for any further operations.")] RebootRequired = -2147210996, /* 0x8004290C */
        [Description("Volume GUID pathnames are not valid input to this method.")] VolumeGuidPathnameNotAllowed = -2147210995, /* 0x8004290D */
        /// <summary>
        /// BootPagefileDriveLetter, DeleteWithCritical, CleanWithCritical and FormatCritical
        /// protect volumes the running system depends on. Unlike CleanWithData and CleanWithOem,
        /// their texts name no force flag that overrides them.
        /// </summary>
        [Description("Assigning or removing drive letters on the current boot or pagefile volume is not allowed.")] BootPagefileDriveLetter = -2147210994, /* 0x8004290E */
        [Description("Delete is not allowed on the current boot, system, pagefile, crashdump or hibernation volume.")] DeleteWithCritical = -2147210993, /* 0x8004290F */
        /// <summary>
        /// CleanWithData and CleanWithOem correspond to two separate parameters of
        /// IVdsAdvancedDisk::Clean. A disk with a data volume needs bForce, one with an OEM volume
        /// needs bForceOEM, and a disk holding both kinds needs both set.
        /// </summary>
        [Description("The FORCE parameter, (see the bForce parameter in IVdsAdvancedDisk::Clean), MUST be set to TRUE in order to clean a disk that contains a data volume.")] CleanWithData = -2147210992, /* 0x80042910 */
        [Description("The FORCE parameter, (see the bForceOEM parameter in IVdsAdvancedDisk::Clean), MUST be set to TRUE in order to clean a disk that contains an OEM volume.")] CleanWithOem = -2147210991, /* 0x80042911 */
        [Description("Clean is not allowed on the disk containing the current boot, system, pagefile, crashdump or hibernation volume.")] CleanWithCritical = -2147210990, /* 0x80042912 */
        [Description("Format is not allowed on the current boot, system, pagefile, crashdump or hibernation volume.")] FormatCritical = -2147210989, /* 0x80042913 */
        /// <summary>
        /// NtfsFormatNotSupported, Fat32FormatNotSupported and FatFormatNotSupported name the file
        /// system the volume refused. FormatNotSupported means the volume cannot be formatted with
        /// any file system, and CompressionNotSupported concerns compression for the chosen file
        /// system.
        /// </summary>
        [Description("The NTFS file system format is not supported on this volume.")] NtfsFormatNotSupported = -2147210988, /* 0x80042914 */
        [Description("The FAT32 file system format is not supported on this volume.")] Fat32FormatNotSupported = -2147210987, /* 0x80042915 */
        [Description("The FAT file system format is not supported on this volume.")] FatFormatNotSupported = -2147210986, /* 0x80042916 */
        [Description("The volume is not formattable.")] FormatNotSupported = -2147210985, /* 0x80042917 */
        [Description("The specified file system does not support compression.")] CompressionNotSupported = -2147210984, /* 0x80042918 */
        /// <summary>
        /// VdiskNotOpen and VdDiskNotOpen describe nearly the same condition but have different
        /// values. A test for a virtual disk that is not open therefore has to compare against both
        /// members to catch either code.
        /// </summary>
        [Description("The virtual disk object has not been opened yet.")] VdiskNotOpen = -2147210983, /* 0x80042919 */
        [Description("The requested operation cannot be performed on the virtual disk object, because it is not in a state that permits it.")] VdiskInvalidOpState = -2147210982, /* 0x8004291A */
        [Description("The path returned for the LUN is invalid. It has an incorrect path type specified.")] InvalidPath = -2147210981, /* 0x8004291B */
        [Description("The path returned for the LUN is invalid. Either it has an incorrect path type specified, or, the initiator portal properties structure is NULL.")] InvalidIscsiPath = -2147210980, /* 0x8004291C */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The LUN is not unmasked to the local server.")] ShrinkLunNotUnmasked = -2147210979, /* 0x8004291D */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the disk associated with the LUN is READ ONLY.")] LunDiskReadOnly = -2147210978, /* 0x8004291E */
        [Description("The operation against the selected LUN completed, but there was a failure updating the status of the disk associated with the LUN. Call REFRESH to retry the status update for the disk.")] LunUpdateDisk = -2147210977, /* 0x8004291F */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the disk associated with the LUN is DYNAMIC.")] LunDynamic = -2147210976, /* 0x80042920 */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The current state of the disk associated with the LUN is DYNAMIC OFFLINE.")] LunDynamicOffline = -2147210975, /* 0x80042921 */
        [Description("The SHRINK operation against the selected LUN cannot be completed. The disk has the GPT partitioning format. The specified new LUN size does not allow space for a new GPT backup header to be created. Please increase the resulting LUN size.")] LunShrinkGptHeader = -2147210974, /* 0x80042922 */
        [Description("Mirrored volumes are not supported by this operating system.")] MirrorNotSupported = -2147210973, /* 0x80042923 */
        [Description("RAID-5 volumes are not supported by this operating system.")] Raid5NotSupported = -2147210972, /* 0x80042924 */
        [Description("The specified disk is not convertible because the size is less than the minimum size required for GPT disks.")] DiskNotConvertibleSize = -2147210971, /* 0x80042925 */
        [Description("The volume does not support offlining.")] OfflineNotSupported = -2147210970, /* 0x80042926 */
        [Description("The pathname for a virtual disk MUST be fully qualified.")] VdiskPathnameInvalid = -2147210969, /* 0x80042927 */
        [Description("The volume cannot be extended because the number of clusters will exceed the maximum number of clusters supported by the file system.")] ExtendTooManyClusters = -2147210968, /* 0x80042928 */
        [Description("The volume cannot be extended because the volume does not contain a recognized file system.")] ExtendUnknownFilesystem = -2147210967, /* 0x80042929 */
        [Description("The volume cannot be shrunken because the volume does not contain a recognized file system.")] ShrinkUnknownFilesystem = -2147210966, /* 0x8004292A */
        [Description("The requested operation requires that the virtual disk be opened.")] VdDiskNotOpen = -2147210965, /* 0x8004292B */
        /// <summary>
        /// The virtual disk state codes mostly come in pairs. An Is... code rejects a request while
        /// an expand, compact, merge, attach or detach is under way, and the matching Already...
        /// code rejects a repeat of an operation that is already running or already done.
        /// </summary>
        [Description("The requested operation cannot be performed while the virtual disk is expanding.")] VdDiskIsExpanding = -2147210964, /* 0x8004292C */
        [Description("The requested operation cannot be performed while the virtual disk is compacting.")] VdDiskIsCompacting = -2147210963, /* 0x8004292D */
        [Description("The requested operation cannot be performed while the virtual disk is merging.")] VdDiskIsMerging = -2147210962, /* 0x8004292E */
        [Description("The requested operation cannot be performed while the virtual disk is attached.")] VdIsAttached = -2147210961, /* 0x8004292F */
        /// <summary>
        /// VdDiskAlreadyOpen concerns open handles rather than an operation. Its text says the
        /// condition clears only once every client that opened the virtual disk has closed it.
        /// </summary>
        [Description("The virtual disk is already open and cannot be opened a second time. Please close all clients that have opened the virtual disk and retry.")] VdDiskAlreadyOpen = -2147210960, /* 0x80042930 */
        [Description("The virtual disk is already in the process of expanding.")] VdDiskAlreadyExpanding = -2147210959, /* 0x80042931 */
        [Description("The virtual disk is already in the process of compacting.")] VdAlreadyCompacting = -2147210958, /* 0x80042932 */
        [Description("The virtual disk is already in the process of merging.")] VdAlreadyMerging = -2147210957, /* 0x80042933 */
        [Description("The virtual disk is already attached.")] VdAlreadyAttached = -2147210956, /* 0x80042934 */
        [Description("The virtual disk is already detached.")] VdAlreadyDetached = -2147210955, /* 0x80042935 */
        /// <summary>
        /// VdNotAttachedReadonly requires a read-only attachment, so a virtual disk attached
        /// read-write still gets this code even though it is attached.
        /// </summary>
        [Description("The requested operation requires that the virtual disk be attached read only.")] VdNotAttachedReadonly = -2147210954, /* 0x80042936 */
        [Description("The requested operation cannot be performed while the virtual disk is being attached.")] VdIsBeingAttached = -2147210953, /* 0x80042937 */
        /// <summary>
        /// The last member, −2147210952, is 0x80042938: 0x80000000 (2147483648) plus 0x42938
        /// (272696) gives 2147756344, and 2147756344 − 4294967296 = −2147210952. Only the int value
        /// comes back inside an HRESULT; the name and Description come from this enum alone.
        /// </summary>
        [Description("The requested operation cannot be performed while the virtual disk is being detached.")] VdIsBeingDetached = -2147210952, /* 0x80042938 */
    }
}

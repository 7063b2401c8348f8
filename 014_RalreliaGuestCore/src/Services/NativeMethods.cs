using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Ralrelia.Guest.Core.Tools;

namespace Ralrelia.Guest.Core.Services
{
    #region enums
    public enum NetResourceType : uint
    {
        Any = 0,
        Disk = 1,
        Print = 2
    }

    /// <summary>
    /// Bit flags; values are powers of two so they can be combined.
    /// </summary>
    [Flags]
    public enum OpenVirtualDiskFlag
    {
        None = 0,
        NoParents = 1,
        BlankFile = 2,
        BootDrive = 4,
        CachedIO = 8,
        CustomDiffChain = 16
    }

    public enum VirtualDiskSectorSize
    {
        Default = 512
    }

    /// <summary>
    /// Default is zero rather than a size; 512 KB is 524288 bytes and 2 MB is 2097152 bytes.
    /// </summary>
    public enum VirtualDiskBlockSize
    {
        Default = 0,
        Kb512 = 512*1024,
        Mb2 = 2*1024*1024
    }

    public struct VirtualStorageType
    {
        public DeviceType Type;
        public Guid VendorId;
    }

    /// <summary>
    /// Only the first extent is declared inline; when NumberOfDiskExtents is above one, the extra
    /// entries follow it in native memory and must be read from the buffer.
    /// </summary>
    public struct VolumeDiskExtents
    {
        public uint NumberOfDiskExtents;
        public DiskExtent FirstExtent;
    }

    /// <summary>
    ///     struct LUID
    /// </summary>
    public struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// Pack = 1 keeps the fields adjacent with no padding, so the layout is 4 + 8 + 4 = 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TokPriv1Luid
    {
        /// <summary>
        /// Matches a token privileges block holding exactly one entry, so Count is expected to be
        /// 1.
        /// </summary>
        public int Count;
        public Luid Luid;
        public uint Attr;
    }

    public enum SeObjectType
    {
        UnknownObjectType = 0,
        FileObject = 1,
        Service = 2,
        Printer = 3,
        RegistryKey = 4,
        Lmshare = 5,
        KernelObject = 6,
        WindowObject = 7,
        DsObject = 8,
        DsObjectAll = 9,
        ProviderDefinedObject = 10,
        WmiguidObject = 11,
        RegistryWow6432Key = 12
    }

    /// <summary>
    /// The protect and unprotect bits sit in the high bits of the value and combine with Owner,
    /// Group, Dacl and Sacl.
    /// </summary>
    [Flags]
    public enum SecurityInformation : uint
    {
        Owner = 0x00000001,
        Group = 0x00000002,
        Dacl = 0x00000004,
        Sacl = 0x00000008,
        ProtectedDacl = 0x80000000,
        ProtectedSacl = 0x40000000,
        UnprotectedDacl = 0x20000000,
        UnprotectedSacl = 0x10000000
    }

    [Flags]
    public enum SecurityDescriptorControl : uint
    {
        OwnerDefaulted = 0x0001,
        GroupDefaulted = 0x0002,
        DaclPresent = 0x0004,
        DaclDefaulted = 0x0008,
        SaclPresent = 0x0010,
        SaclDefaulted = 0x0020,
        DaclAutoInheritReq = 0x0100,
        SaclAutoInheritReq = 0x0200,
        DaclAutoInherited = 0x0400,
        SaclAutoInherited = 0x0800,
        DaclProtected = 0x1000,
        SaclProtected = 0x2000
    }

    public enum StorageDependencyInfoVersion
    {
        VersionUnspecified = 0,
        Version2 = 2
    }

    [Flags]
    public enum PersistentVolumeStateFlags : uint
    {
        None = 0,
        ShortNameCreationDisabled = 0x1,
        VolumeScrubDisabled = 0x2,
        GlobalMetadataNoSeekPenalty = 0x4,
        LocalMetadataNoSeekPenalty = 0x8,
        NoHeatGathering = 0x10,
        ContainsBackingWim = 0x20,
        BackedByWim = 0x40
    }

    /// <summary>
    /// AllAccess is 983103, which is 0xF003F: the low access bits 0x3F together with the standard
    /// rights 0xF0000.
    /// </summary>
    [Flags]
    public enum ScManagerAccessRights
    {
        AllAccess = 983103,
        CreateService = 2,
        Connect = 1,
        EnumService = 4
    }

    [Flags]
    public enum NetConnectOptions : uint
    {
        None = 0,
        UpdateProfile = 0x00000001,
        UpdateRecent = 0x00000002,
        Temporary = 0x00000004,
        Interactive = 0x00000008,
        Prompt = 0x00000010,
        NeedDrive = 0x00000020,
        Refcount = 0x00000040,
        Redirect = 0x00000080,
        Localdrive = 0x00000100,
        CurrentMedia = 0x00000200,
        Deferred = 0x00000400,
        Commandline = 0x00000800,
        CmdSaveCred = 0x00001000,
        CredReset = 0x00002000
    }

    [Flags]
    public enum LockFileFlags
    {
        None = 0,
        FailImmediately = 1,
        ExclusiveLock = 2,
    }

    /// <summary>
    /// LargeIcon is zero, so it cannot be tested with a bitwise AND; it is simply the absence of
    /// SmallIcon.
    /// </summary>
    [Flags]
    public enum ShellFileInfoOptions
    {
        AddOverlays = 0x000000020, // apply the appropriate overlays
        AttributesSpecified = 0x000020000, // get the attributes specified by dwAttributes
        Attributes = 0x000000800, // get file attributes
        DisplayName = 0x000000200, // get the displayname
        ExeType = 0x000002000,
        Icon = 0x000000100, // get icon
        IconLocation = 0x000001000, // return icon location
        LargeIcon = 0x000000000, // get large icon
        LinkOverlay = 0x000008000, // return the shortcut overlay
        OpenIcon = 0x000000002, // get open icon
        OverlayIndex = 0x000000040, // get the index of the overlay
        Pidl = 0x000000008, // pszPath is a pidl
        Selected = 0x000010000, // return the selected icon
        ShellIconSize = 0x000000004, // get shell size icon
        SmallIcon = 0x000000001, // get small icon
        SystemIconIndex = 0x000004000, // get system icon index
        TypeName = 0x000000400, // get the type name
        UseFileAttributes = 0x000000010 // use passed dwFileAttribute
    }

    [Flags]
    public enum RegNotifyChangeOptions : uint
    {
        Name = 0x00000001,
        Attributes = 0x00000002,
        LastSet = 0x00000004,
        Security = 0x00000008,
        Agnostic = 0x10000000
    }

    [Flags]
    public enum NativeRegistryOptions
    {
        NonVolatile = 0,
        Volatile = 1,
        CreateLink = 2,
        BackupRestore = 4,
        OpenLink = 8,
        DoNotVirtualize = 16
    }
    #endregion

    #region structs
    /// <summary>
    /// The field order must match the native structure, because it is passed by layout.
    /// </summary>
    public struct NetResource
    {
        public uint Scope;
        public NetResourceType Type;
        public uint DisplayType;
        public uint Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }
    #endregion

    /// <summary>
    /// The return value and both pointers are passed back to native code as they are.
    /// </summary>
    public delegate int SystemNotificationDelegate(IntPtr rpcCall, IntPtr args);

    /// <summary>
    /// The order and count of the fields must match the native callback table. Only OnLogon and
    /// OnLogoff are marshalled as delegates; every other slot is a raw pointer.
    /// </summary>
    public struct SystemNotifyCallbacks
    {
        public int Reserved;
        public IntPtr OnCreateSession;
        public IntPtr OnSomething1;
        public IntPtr OnSomething2;
        /// <summary>
        /// The delegate object has to be kept referenced while native code may call it, or the
        /// garbage collector can reclaim it.
        /// </summary>
        public SystemNotificationDelegate OnLogon;
        public IntPtr OnSomething3;
        public IntPtr OnSomething4;
        public IntPtr OnSomething5;
        public IntPtr OnSomething6;
        public IntPtr OnSomething7;
        public IntPtr OnSomething8;
        public SystemNotificationDelegate OnLogoff;
        public IntPtr OnSomething9;
        public IntPtr OnStartShell;
        public IntPtr OnEndShell;
    }
}

/*
 * Gathers enums and structs laid out to match native values and records, plus the NativeMethods
 * class that wraps virtual disk, volume, file, token, security, registry, service, network and
 * shell calls. Thin wrappers adapt types on the way: out SafeFileHandle and SafeRegistryHandle
 * become SafeHandle, FileAccess becomes generic rights, a 32-bit predefined registry key becomes a
 * sign-extended IntPtr, and a 16-bit control word becomes an enum. ErrorOf turns BOOL results into
 * 0 or an error code. The one piece of shared state is the calling thread's last Win32 error,
 * which has to be read straight after the call that set it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Ralrelia.Guest.Core.Marshallers;
using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.Core.Services
{
    #region enums
    /// <summary>
    /// The values are the native resource-type numbers placed in NetResource.Type, so they must not
    /// be renumbered.
    /// </summary>
    public enum NetResourceType : uint
    {
        Any = 0,
        Disk = 1,
        Print = 2
    }

    /// <summary>
    /// Each member is its own bit (1, 2, 4, 8, 16), so options combine with |; for example
    /// NoParents | CachedIO is 9. The value goes to OpenVirtualDisk unchanged.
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

    /// <summary>
    /// Only one size is declared: 512 bytes per sector.
    /// </summary>
    public enum VirtualDiskSectorSize
    {
        Default = 512
    }

    /// <summary>
    /// Block sizes in bytes: Kb512 is 512 × 1024 = 524,288 and Mb2 is 2 × 1024 × 1024 = 2,097,152,
    /// while Default is 0.
    /// </summary>
    public enum VirtualDiskBlockSize
    {
        Default = 0,
        Kb512 = 512*1024,
        Mb2 = 2*1024*1024
    }

    /// <summary>
    /// Passed by ref to CreateVirtualDisk and OpenVirtualDisk in the native field order, device
    /// type first and then vendor GUID; reordering the fields changes what the native side reads.
    /// </summary>
    public struct VirtualStorageType
    {
        public DeviceType Type;
        public Guid VendorId;
    }

    /// <summary>
    /// The native structure ends in an array, and only its first element is declared here, so
    /// reading more than one extent means walking the returned buffer past FirstExtent by
    /// NumberOfDiskExtents entries.
    /// </summary>
    public struct VolumeDiskExtents
    {
        public uint NumberOfDiskExtents;
        public VolumeDiskExtent FirstExtent;
    }

    /// <summary>
    ///     struct LUID
    /// </summary>
    public struct Luid
    {
        /// <summary>
        /// An unsigned low 32 bits and a signed high 32 bits, which together make the 8-byte
        /// identifier that LookupPrivilegeValue fills.
        /// </summary>
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// With Pack = 1 there is no padding: Count (4 bytes), Luid (8) and Attr (4) make 16 bytes, one
    /// privilege entry after its count, which is the shape AdjustTokenPrivileges reads through
    /// newState.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TokPriv1Luid
    {
        /// <summary>
        /// The struct has room for one entry only, so a count above 1 makes the native side read
        /// past Attr.
        /// </summary>
        public int Count;
        public Luid Luid;
        public uint Attr;
    }

    /// <summary>
    /// Ordinal values of the native object-type list given to SetNamedSecurityInfo, numbered 0 to
    /// 12 without gaps; inserting a member would shift every later value.
    /// </summary>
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
    /// Selects which parts of a security descriptor SetNamedSecurityInfo writes; the flags combine
    /// with |, for example Dacl | ProtectedDacl = 0x80000004.
    /// </summary>
    [Flags]
    public enum SecurityInformation : uint
    {
        Owner = 0x00000001,
        Group = 0x00000002,
        Dacl = 0x00000004,
        Sacl = 0x00000008,
        /// <summary>
        /// The four high bits change how the DACL or SACL inherits, and only act alongside Dacl or
        /// Sacl.
        /// </summary>
        ProtectedDacl = 0x80000000,
        ProtectedSacl = 0x40000000,
        UnprotectedDacl = 0x20000000,
        UnprotectedSacl = 0x10000000
    }

    /// <summary>
    /// Every value fits in 16 bits, which GetSecurityDescriptorControl below depends on when it
    /// widens the native word.
    /// </summary>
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

    /// <summary>
    /// Each member is a distinct bit, so several can be tested or set at once with &amp; and |.
    /// </summary>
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
    /// Options for WNetAddConnection2 and WNetCancelConnection2, one bit each and combined with |.
    /// </summary>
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

    /// <summary>
    /// None asks for a shared lock that waits until it is granted; FailImmediately returns at once
    /// if the range is held, and ExclusiveLock takes the range exclusively; the two together are 3.
    /// </summary>
    [Flags]
    public enum LockFileFlags
    {
        None = 0,
        FailImmediately = 1,
        ExclusiveLock = 2,
    }

    /// <summary>
    /// Flags for SHGetFileInfo, combined with |.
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
        /// <summary>
        /// LargeIcon is 0, so it means only the absence of SmallIcon and ShellIconSize: (flags
        /// &amp; LargeIcon) != 0 is never true and HasFlag(LargeIcon) is always true.
        /// </summary>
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

    /// <summary>
    /// Change filters for RegNotifyChangeKeyValue: the low bits choose which changes to report, and
    /// Agnostic sits apart in a high bit.
    /// </summary>
    [Flags]
    public enum RegNotifyChangeOptions : uint
    {
        Name = 0x00000001,
        Attributes = 0x00000002,
        LastSet = 0x00000004,
        Security = 0x00000008,
        Agnostic = 0x10000000
    }

    /// <summary>
    /// Options for RegCreateKeyEx and RegOpenKeyEx; NonVolatile is 0 and so applies whenever
    /// Volatile is not set, while Volatile (1) makes a key that is not written to disk.
    /// </summary>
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
    /// The fields follow the native network-resource record in order and size, and
    /// WNetAddConnection2 takes it by ref, so reordering them breaks the call.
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
    /// Signature of the OnLogon and OnLogoff entries of SystemNotifyCallbacks: two raw pointers in
    /// and an int result out.
    /// </summary>
    public delegate int SystemNotificationDelegate(IntPtr rpcCall, IntPtr args);

    /// <summary>
    /// Passed by ref to SysNotifyRegisterCallbacks, where field order decides which slot each entry
    /// fills; counting Reserved, OnLogon must stay fifth and OnLogoff twelfth.
    /// </summary>
    public struct SystemNotifyCallbacks
    {
        public int Reserved;
        public IntPtr OnCreateSession;
        public IntPtr OnSomething1;
        public IntPtr OnSomething2;
        /// <summary>
        /// Delegate fields are marshalled as function pointers, so the caller must keep these
        /// delegates referenced for as long as the registration lasts, or the collector may free
        /// them while native code still calls in.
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

    /// <summary>
    /// The P/Invoke declarations behind INativeMethods. Each public member has the name and
    /// parameters of its interface member, so the container can implement the interface with
    /// them. Where callers read an int as a Win32 error code (0 for success), a BOOL call is
    /// wrapped to return 0 or the last error; where the interface member returns void, the native
    /// result is returned for NativeMethodInterceptor to check.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The Win32 GENERIC_READ and GENERIC_WRITE access rights, which CreateFile uses to map
        /// FileAccess bits.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;

        // Virtual Disks

        public static int CreateVirtualDisk(ref VirtualStorageType type, string path, VirtualDiskAccess access, IntPtr pSecurity,
            CreateVirtualDiskFlag flags, uint providerFlags, ref CreateVirtualDiskParameters parameters, IntPtr overlapped, out SafeHandle handle)
        {
            // C# accepts an out argument only of the exact parameter type, so the native
            // SafeFileHandle lands in a local first and is then handed out as SafeHandle.
            var result = CreateVirtualDiskNative(ref type, path, access, pSecurity, flags, providerFlags, ref parameters, overlapped, out var fileHandle);
            handle = fileHandle;
            // The native result is already a status code rather than a BOOL, so it is returned as
            // is, with no last-error lookup.
            return result;
        }

        public static int OpenVirtualDisk(ref VirtualStorageType type, string path, VirtualDiskAccess access, OpenVirtualDiskFlag flags,
            IntPtr parameters, out SafeHandle handle)
        {
            // Same out-handle adaptation as CreateVirtualDisk, with the native status returned
            // unchanged.
            var result = OpenVirtualDiskNative(ref type, path, access, flags, parameters, out var fileHandle);
            handle = fileHandle;
            return result;
        }

        /// <summary>
        /// EntryPoint maps the private name back to the native function, which leaves the public
        /// name free for the wrapper above.
        /// </summary>
        [DllImport("virtdisk.dll", EntryPoint = "CreateVirtualDisk", CharSet = CharSet.Unicode)]
        private static extern int CreateVirtualDiskNative(ref VirtualStorageType type, string path, VirtualDiskAccess access, IntPtr pSecurity,
            CreateVirtualDiskFlag flags, uint providerFlags, ref CreateVirtualDiskParameters parameters, IntPtr overlapped, out SafeFileHandle handle);

        [DllImport("virtdisk.dll", EntryPoint = "OpenVirtualDisk", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDiskNative(ref VirtualStorageType type, string path, VirtualDiskAccess access, OpenVirtualDiskFlag flags,
            IntPtr parameters, out SafeFileHandle handle);

        /// <summary>
        /// Returns the native status; parameters is a raw pointer, so the caller builds and frees
        /// any parameter block it passes.
        /// </summary>
        [DllImport("virtdisk.dll")]
        public static extern int AttachVirtualDisk(SafeHandle handle, IntPtr pSecurity, VirtualDiskAttachOptions options, uint providerFlags, IntPtr parameters, IntPtr overlapped);

        [DllImport("virtdisk.dll")]
        public static extern int DetachVirtualDisk(SafeHandle handle, VirtualDiskDetachOptions options, uint providerFlags);

        /// <summary>
        /// buffSizeInBytes is in bytes, two per UTF-16 character: for a builder of 260 characters
        /// pass 520. It is updated by the native call.
        /// </summary>
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        public static extern int GetVirtualDiskPhysicalPath(SafeHandle handle, ref uint buffSizeInBytes, StringBuilder buffer);

        /// <summary>
        /// This call and the next three take the handle as a raw IntPtr, so the caller must keep
        /// the owning SafeHandle alive and unreleased for the whole call.
        /// </summary>
        [DllImport("virtdisk.dll")]
        public static extern int ExpandVirtualDisk(IntPtr handle, ExpandVirtualDiskFlag flags, ref ExpandVirtualDiskParameters parameters, IntPtr overlapped);

        /// <summary>
        /// bufferSize is the size of info, and bufferSizeUsed reports how much of it the native
        /// side wrote.
        /// </summary>
        [DllImport("virtdisk.dll")]
        public static extern int GetVirtualDiskInformation(IntPtr handle, ref uint bufferSize, ref GetVirtualDiskInfo info, ref uint bufferSizeUsed);

        [DllImport("virtdisk.dll")]
        public static extern int CompactVirtualDisk(IntPtr virtualDiskHandle, CompactVirtualDiskFlags flags, IntPtr parameters, IntPtr overlapped);

        /// <summary>
        /// buffer is raw memory of at least bufferSize bytes that the caller allocates; bytesUsed
        /// reports the bytes written or needed.
        /// </summary>
        [DllImport("virtdisk.dll")]
        public static extern int GetStorageDependencyInformation(IntPtr handle, GetStorageDependencyFlags flags, uint bufferSize, IntPtr buffer, ref uint bytesUsed);

        // Storage Management

        public static int GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber,
            out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize)
        {
            // Passing the BOOL through ErrorOf gives 0 on success or the thread's last error, so
            // callers read this int like the status codes of the virtual disk calls.
            return ErrorOf(GetVolumeInformationNative(rootPathName, volumeNameBuffer, volumeNameSize, out volumeSerialNumber, out maximumComponentLength,
                out fileSystemFlags, fileSystemNameBuffer, nFileSystemNameSize));
        }

        public static int GetVolumePathNamesForVolumeName(string lpszVolumeName, char[] lpszVolumePathNames, uint cchBuferLength, out uint lpcchReturnLength)
        {
            // Both lengths count characters; when the buffer is too small the result is the last
            // error, and lpcchReturnLength holds the length needed.
            return ErrorOf(GetVolumePathNamesForVolumeNameNative(lpszVolumeName, lpszVolumePathNames, cchBuferLength, out lpcchReturnLength));
        }

        /// <summary>
        /// SetLastError = true is what gives ErrorOf a meaningful code to read after this call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationNative(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber,
            out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// The paths come back in the char array, each ending in a null character, with one more
        /// null after the last.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNamesForVolumeNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNamesForVolumeNameNative(string lpszVolumeName, [Out] char[] lpszVolumePathNames, uint cchBuferLength,
            out uint lpcchReturnLength);

        /// <summary>
        /// The BOOL is returned directly, so on false the caller reads GetLastWin32Error right
        /// away.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetVolumePathName(string fileName, [Out] StringBuilder volumeName, int bufferLength);

        /// <summary>
        /// volumeName receives the volume GUID path, and bufferLength is the builder's capacity in
        /// characters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, [Out] StringBuilder volumeName, int bufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetVolumeLabel(string volumePath, string label);

        // File Management

        /// <summary>
        /// FileAccess is turned into the generic rights; FileShare and FileMode have the native
        /// values already, and FileOptions may be OR-ed into the attributes.
        /// </summary>
        public static SafeHandle CreateFile(string fileName, FileAccess fileAccess, FileShare fileShare, IntPtr securityAttributes,
            FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr template)
        {
            // FileAccess.Read gives 0x80000000, Write gives 0x40000000 and ReadWrite gives both,
            // 0xC0000000.
            var access = ((fileAccess & FileAccess.Read) != 0 ? GenericRead : 0) | ((fileAccess & FileAccess.Write) != 0 ? GenericWrite : 0);
            // A failed open gives an invalid handle, not null, so callers test IsInvalid and then
            // read the last error.
            return CreateFileNative(fileName, access, fileShare, securityAttributes, creationDisposition, flagsAndAttributes, template);
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileNative(string fileName, uint desiredAccess, FileShare fileShare, IntPtr securityAttributes,
            FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr template);

        public static int LockFileEx(IntPtr hFile, LockFileFlags flags, uint dwReserved, uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh,
            ref NativeOverlapped lpOverlapped)
        {
            // hFile is a raw handle, so the caller keeps its owner open; the start of the range
            // sits in lpOverlapped and the length is split into 32-bit halves, so 5 GiB is low
            // 0x40000000 and high 1.
            return ErrorOf(LockFileExNative(hFile, flags, dwReserved, nNumberOfBytesToLockLow, nNumberOfBytesToLockHigh, ref lpOverlapped));
        }

        public static int UnlockFileEx(IntPtr hFile, uint dwReserved, uint nNumberOfBytesToUnlockLow, uint nNumberOfBytesToUnlockHigh,
            ref NativeOverlapped lpOverlapped)
        {
            // The range, by offset and length, must be the same one the matching LockFileEx call
            // locked.
            return ErrorOf(UnlockFileExNative(hFile, dwReserved, nNumberOfBytesToUnlockLow, nNumberOfBytesToUnlockHigh, ref lpOverlapped));
        }

        [DllImport("kernel32.dll", EntryPoint = "LockFileEx", SetLastError = true)]
        private static extern bool LockFileExNative(IntPtr hFile, LockFileFlags flags, uint dwReserved, uint nNumberOfBytesToLockLow,
            uint nNumberOfBytesToLockHigh, ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "UnlockFileEx", SetLastError = true)]
        private static extern bool UnlockFileExNative(IntPtr hFile, uint dwReserved, uint nNumberOfBytesToUnlockLow, uint nNumberOfBytesToUnlockHigh,
            ref NativeOverlapped lpOverlapped);

        /// <summary>
        /// Not for handles held by a SafeHandle, which closes its own on release.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Returns a pseudo-handle for the current process that needs no closing.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// The token comes back as a raw IntPtr, so the caller closes it with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        /// <summary>
        /// Resolves a privilege name to its Luid; a null system name means the local machine.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out Luid lpLuid);

        /// <summary>
        /// newState holds one TokPriv1Luid, and with prev and relen as IntPtr.Zero no earlier state
        /// is returned. A true result can still hide a partial failure, which shows up as a
        /// non-zero last error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr htok, bool disableAllPrivileges, ref TokPriv1Luid newState, int len, IntPtr prev, IntPtr relen);

        /// <summary>
        /// Returns non-zero for success, declared as int; dacl points inside sd, so it stays valid
        /// only while sd does.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int GetSecurityDescriptorDacl(IntPtr sd, out bool daclPresent, out IntPtr dacl, out bool daclDefaulted);

        /// <summary>
        /// Returns the status code directly, 0 on success, so it needs no SetLastError.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int SetNamedSecurityInfo(string pObjectName, SeObjectType objectType, SecurityInformation securityInfo, IntPtr psidOwner,
            IntPtr psidGroup, IntPtr pDacl, IntPtr pSacl);

        /// <summary>
        /// The native control is a 16-bit word.
        /// </summary>
        public static bool GetSecurityDescriptorControl(IntPtr sd, out SecurityDescriptorControl sdControl, out uint dwRevision)
        {
            var success = GetSecurityDescriptorControlNative(sd, out var control, out dwRevision);
            // The cast widens the 16-bit word, so bits above 15 never appear, matching the values
            // SecurityDescriptorControl declares.
            sdControl = (SecurityDescriptorControl)control;
            return success;
        }

        [DllImport("advapi32.dll", EntryPoint = "GetSecurityDescriptorControl", SetLastError = true)]
        private static extern bool GetSecurityDescriptorControlNative(IntPtr sd, out ushort sdControl, out uint dwRevision);

        /// <summary>
        /// Only the bits named in sdControlBitsOfInterest change, each taking its value from
        /// sdControlBitsToSet: DaclProtected in both sets that bit, and DaclProtected in the first
        /// alone clears it.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetSecurityDescriptorControl(IntPtr sd, SecurityDescriptorControl sdControlBitsOfInterest,
            SecurityDescriptorControl sdControlBitsToSet);

        // Registry Management. The predefined keys are given as their 32-bit values, which a
        // handle carries sign-extended.

        public static int RegLoadKey(uint hKey, string lpSubKey, string lpFile)
        {
            // The unchecked cast to int sign-extends the key: 0x80000001 becomes int -2147483647,
            // and the IntPtr built from it is 0xFFFFFFFF80000001 in a 64-bit process, the form a
            // handle carries.
            return RegLoadKeyNative(new IntPtr(unchecked((int)hKey)), lpSubKey, lpFile);
        }

        public static int RegUnLoadKey(uint hKey, string lpSubKey)
        {
            // Same sign-extending conversion as RegLoadKey, with the registry status returned
            // unchanged.
            return RegUnLoadKeyNative(new IntPtr(unchecked((int)hKey)), lpSubKey);
        }

        public static int RegDeleteTree(uint hKey, string subKey)
        {
            // Same sign-extending conversion as RegLoadKey.
            return RegDeleteTreeNative(new IntPtr(unchecked((int)hKey)), subKey);
        }

        /// <summary>
        /// Registry functions return their status code, so these declarations have no SetLastError
        /// and the wrappers pass the int straight through.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegLoadKeyW", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKeyNative(IntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", EntryPoint = "RegUnLoadKeyW", CharSet = CharSet.Unicode)]
        private static extern int RegUnLoadKeyNative(IntPtr hKey, string lpSubKey);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteTreeW", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteTreeNative(IntPtr hKey, string subKey);

        public static int RegCreateKeyEx(SafeHandle key, string subKey, int reserved, string @class, NativeRegistryOptions options, int access,
            IntPtr security, out SafeHandle result, out int disposition)
        {
            // Same out-handle adaptation as the virtual disk calls, with SafeRegistryHandle stored
            // in a local; disposition reports whether the key was created or an existing one
            // opened.
            var error = RegCreateKeyExNative(key, subKey, reserved, @class, options, access, security, out var created, out disposition);
            result = created;
            return error;
        }

        public static int RegOpenKeyEx(SafeHandle key, string subKey, NativeRegistryOptions options, int access, out SafeHandle result)
        {
            // Same out-handle adaptation as RegCreateKeyEx, with the status returned unchanged.
            var error = RegOpenKeyExNative(key, subKey, options, access, out var opened);
            result = opened;
            return error;
        }

        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyExNative(SafeHandle key, string subKey, int reserved, string @class, NativeRegistryOptions options, int access,
            IntPtr security, out SafeRegistryHandle result, out int disposition);

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyExNative(SafeHandle key, string subKey, NativeRegistryOptions options, int access, out SafeRegistryHandle result);

        [DllImport("advapi32.dll")]
        public static extern int RegNotifyChangeKeyValue(SafeHandle key, bool watchSubTree, RegNotifyChangeOptions options, SafeHandle @event, bool asynchronous);

        /// <summary>
        /// lpcbClass is passed both ways; the counts and maximum lengths come back through the
        /// outs, and lpftLastWriteTime is the last write time as a 64-bit FILETIME value.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegQueryInfoKey(SafeHandle hkey, StringBuilder lpClass, ref uint lpcbClass, IntPtr lpReserved, out uint lpcSubKeys,
            out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues, out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen,
            out uint lpcbSecurityDescriptor, out long lpftLastWriteTime);

        /// <summary>
        /// Returns an NTSTATUS rather than a Win32 error, so 0 means success and a failure is not a
        /// last-error code.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtDeleteKey(SafeHandle keyHandle);

        /// <summary>
        /// Returns a bit mask of the drive letters in use: bit 0 is A and bit 2 is C, so 0x5 means
        /// A and C exist.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetLogicalDrives();

        /// <summary>
        /// Both strings have to end in a backslash, as the native call requires.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetVolumeMountPoint(string mountPoint, string volumeName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteVolumeMountPoint(string mountPoint);

        // Winlogon notifications

        public static int SysNotifyStartServer(string serviceName, int sizeOfCallbacks, ref SystemNotifyCallbacks callbacks, IntPtr context, out IntPtr cookie)
        {
            // Gives the native registration call the name the interface uses; the cookie it
            // returns is what SysNotifyStopServer later passes back.
            return SysNotifyRegisterCallbacks(serviceName, sizeOfCallbacks, ref callbacks, context, out cookie);
        }

        public static int SysNotifyStopServer(ref IntPtr cookie)
        {
            // Only the cookie's value is passed on; the ref keeps the interface's parameter shape,
            // and the cookie is not cleared here.
            return SysNotifyUnRegisterCallbacks(cookie);
        }

        /// <summary>
        /// sizeOfCallbacks tells the native side how many bytes of the callbacks record to read, so
        /// it has to match the marshalled size of SystemNotifyCallbacks.
        /// </summary>
        [DllImport("sysntfy.dll", CharSet = CharSet.Unicode)]
        public static extern int SysNotifyRegisterCallbacks(string serviceName, int sizeOfCallbacks, ref SystemNotifyCallbacks callbacks, IntPtr context,
            out IntPtr cookie);

        [DllImport("sysntfy.dll")]
        public static extern int SysNotifyUnRegisterCallbacks(IntPtr cookie);

        /// <summary>
        /// Called inside an RPC callback with its binding handle; the thread then runs as the
        /// client until RpcRevertToSelf, which must follow on every path.
        /// </summary>
        [DllImport("rpcrt4.dll")]
        public static extern int RpcImpersonateClient(IntPtr bindingHandle);

        [DllImport("rpcrt4.dll")]
        public static extern int RpcRevertToSelf();

        public static int DeviceIoControl(SafeHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer,
            uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped)
        {
            // Returns the BOOL as an error code; lpBytesReturned gives the bytes placed in
            // lpOutBuffer, and an output buffer that is too small shows up as a non-zero code.
            return ErrorOf(DeviceIoControlNative(hDevice, dwIoControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, out lpBytesReturned,
                lpOverlapped));
        }

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControlNative(SafeHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer,
            uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Returns a search handle, or INVALID_HANDLE_VALUE (-1) rather than IntPtr.Zero on
        /// failure; the raw handle has to reach FindVolumeClose.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindFirstVolumeW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindFirstVolume(StringBuilder lpszVolumeName, uint cchBufferLength);

        public static int FindNextVolume(IntPtr hFindVolume, StringBuilder lpszVolumeName, uint cchBufferLength)
        {
            // 0 means the next volume name is in the builder; once the list is exhausted the code
            // is the no-more-files error, which ends the loop and does not indicate a fault.
            return ErrorOf(FindNextVolumeNative(hFindVolume, lpszVolumeName, cchBufferLength));
        }

        public static int FindVolumeClose(IntPtr hFindVolume)
        {
            // Closes the search handle from FindFirstVolume, giving 0 on success.
            return ErrorOf(FindVolumeCloseNative(hFindVolume));
        }

        [DllImport("kernel32.dll", EntryPoint = "FindNextVolumeW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextVolumeNative(IntPtr hFindVolume, StringBuilder lpszVolumeName, uint cchBufferLength);

        [DllImport("kernel32.dll", EntryPoint = "FindVolumeClose", SetLastError = true)]
        private static extern bool FindVolumeCloseNative(IntPtr hFindVolume);

        // Services

        public static int ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl, string lpBinaryPathName,
            string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName)
        {
            // Returns the BOOL as an error code; a null string argument leaves that setting of the
            // service unchanged.
            return ErrorOf(ChangeServiceConfigNative(hService, nServiceType, nStartType, nErrorControl, lpBinaryPathName, lpLoadOrderGroup, lpdwTagId,
                lpDependencies, lpServiceStartName, lpPassword, lpDisplayName));
        }

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfigNative(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl, string lpBinaryPathName,
            string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        /// <summary>
        /// Returns the BOOL: non-zero for success.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QueryServiceConfig(IntPtr hService, IntPtr queryServiceConfig, int bufferSize, out int bytesNeeded);

        /// <summary>
        /// Returns a raw handle, IntPtr.Zero on failure, which is later closed with
        /// CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, ScManagerAccessRights desiredAccess);

        /// <summary>
        /// Returns IntPtr.Zero on failure, with the reason in the last error; the service handle it
        /// returns must also go to CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr hScMgr, string serviceName, string displayName, uint desiredAccess, uint nServiceType,
            uint nStartType, uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,
            string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr handle);

        public static int GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes)
        {
            // 0 on success; lpFreeBytesAvailable can be less than lpTotalNumberOfFreeBytes when
            // quotas limit the calling user.
            return ErrorOf(GetDiskFreeSpaceExNative(lpDirectoryName, out lpFreeBytesAvailable, out lpTotalNumberOfBytes, out lpTotalNumberOfFreeBytes));
        }

        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceExNative(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// lpSecurityAttributes is handed to a custom marshaller typed over
        /// NativeSecurityAttributes and SecurityAttributes, which builds the native form for the
        /// call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateDirectoryEx(string templateDirectory, string newDirectory,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<NativeSecurityAttributes, SecurityAttributes>))]
            SecurityAttributes lpSecurityAttributes);

        public static int ReadFile(SafeHandle handle, IntPtr buffer, uint numBytesToRead, out uint numBytesRead, IntPtr overlapped)
        {
            // Returns an error code; on a synchronous handle, 0 with numBytesRead of 0 means end
            // of file.
            return ErrorOf(ReadFileNative(handle, buffer, numBytesToRead, out numBytesRead, overlapped));
        }

        public static int WriteFile(SafeHandle handle, IntPtr buffer, uint numBytesToWrite, out uint numBytesWritten, IntPtr overlapped)
        {
            // Same error-code form as ReadFile, with numBytesWritten reporting how much was
            // written.
            return ErrorOf(WriteFileNative(handle, buffer, numBytesToWrite, out numBytesWritten, overlapped));
        }

        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern bool ReadFileNative(SafeHandle handle, IntPtr buffer, uint numBytesToRead, out uint numBytesRead, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool WriteFileNative(SafeHandle handle, IntPtr buffer, uint numBytesToWrite, out uint numBytesWritten, IntPtr overlapped);

        /// <summary>
        /// origin is passed as the native move method: SeekOrigin's Begin, Current and End are 0, 1
        /// and 2, the same order the native call uses.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetFilePointerEx(SafeHandle handle, long offset, out long newPointer, SeekOrigin origin);

        /// <summary>
        /// size comes back as the file length in bytes, as a 64-bit value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileSizeEx(SafeHandle handle, out long size);

        public static int CancelIoEx(SafeHandle handle, IntPtr overlapped)
        {
            // With overlapped as IntPtr.Zero, all I/O this process has pending on handle is
            // cancelled; a not-found code means nothing was pending.
            return ErrorOf(CancelIoExNative(handle, overlapped));
        }

        [DllImport("kernel32.dll", EntryPoint = "CancelIoEx", SetLastError = true)]
        private static extern bool CancelIoExNative(SafeHandle handle, IntPtr overlapped);

        /// <summary>
        /// The ANSI entry point, since NetResource carries its strings as ANSI.
        /// </summary>
        [DllImport("mpr.dll")]
        public static extern int WNetAddConnection2(ref NetResource resource, string password, string username, NetConnectOptions options);

        /// <summary>
        /// force true drops the connection even with files open on it; name is either the local
        /// device or the remote path.
        /// </summary>
        [DllImport("mpr.dll")]
        public static extern int WNetCancelConnection2(string name, NetConnectOptions options, bool force);

        // Misc

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FlushFileBuffers(IntPtr file);

        /// <summary>
        /// Returns an icon handle, IntPtr.Zero when there is no icon at that index, or 1 when the
        /// file holds no icons; the caller destroys a returned icon.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr ExtractIcon(IntPtr hInst, string fileName, int iconIndex);

        /// <summary>
        /// cbFileInfo is the marshalled size of ShellFileInfo; when uFlags asks for an icon, the
        /// handle placed in psfi has to be destroyed by the caller.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string path, uint fileAttributes, out ShellFileInfo psfi, int cbFileInfo, ShellFileInfoOptions uFlags);

        /// <summary>
        /// timeout is in seconds, and the BOOL is returned for the caller to check.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool InitiateSystemShutdown(string machineName, string message, uint timeout, bool forceAppsClosed, bool rebootAfterShutdown);

        public static bool DefineDosDevice(DosDeviceOptions flags, string deviceName, string targetPath)
        {
            // The cast to uint is what selects the extern overload below; without it the call
            // would resolve to this method and recurse.
            return DefineDosDevice((uint)flags, deviceName, targetPath);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DefineDosDevice(uint flags, string deviceName, string targetPath);

        public static int GetLastWin32Error()
        {
            // Reads the error saved by the last P/Invoke on this thread that was declared with
            // SetLastError = true; call it straight after the failing call, before another such
            // call replaces it.
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Returns the characters needed, terminating null included; when that exceeds size the
        /// builder is too small and the call is repeated with a larger one, and 0 means failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int ExpandEnvironmentStrings(string sourceString, [Out] StringBuilder expandedString, uint size);

        /// <summary>
        /// Maps a BOOL to 0 or the last error. Every native call passed to it is declared with
        /// SetLastError = true, and the call sits in the same expression, so nothing in between can
        /// overwrite the error.
        /// </summary>
        private static int ErrorOf(bool success)
        {
            return success ? 0 : Marshal.GetLastWin32Error();
        }
    }
}

/*
 * Wraps Windows native calls behind one interface: virtual disks, volumes, files, process tokens
 * and security descriptors, the registry, services, RPC impersonation, network connections and
 * shell icons. Callers depend on INativeMethods, so another implementation can be substituted.
 * WindowsNativeMethods is the implementation. Every member except GetLastWin32Error forwards to
 * the static NativeMethods class, passing its arguments through apart from the few cases marked at
 * those members. Members that return int or bool hand the native status back to the caller, while
 * void members give no status here. Many of the calls run in sequences of open or find, then use,
 * then close.
 */
using System;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Uni.Core.Logging;
using Uni.Core.Registry;
using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// This service wraps the native methods used by the guest OS in Ralrelia
    /// Note: Generally you should use FileUtils, StorageUtils or RegistryUtils instead of this directly
    /// </summary>
    public interface INativeMethods
    {
        // Virtual Disks
        //  https://msdn.microsoft.com/en-us/library/windows/desktop/dd323700(v=vs.85).aspx

        int CreateVirtualDisk( ref VirtualStorageType type,
                               string path,
                               VirtualDiskAccess access,
                               IntPtr pSecurity,
                               CreateVirtualDiskFlag flags,
                               uint providerFlags,
                               ref CreateVirtualDiskParameters parameters,
                               IntPtr overlapped,
                               out SafeHandle handle );

        /// <summary>
        /// Opens an existing virtual disk file and hands back the SafeHandle that
        /// AttachVirtualDisk, DetachVirtualDisk and GetVirtualDiskPhysicalPath take. The native
        /// function reports a Win32 error code, 0 on success, rather than setting the last error.
        /// </summary>
        int OpenVirtualDisk( ref VirtualStorageType type,
                             string path,
                             VirtualDiskAccess access,
                             OpenVirtualDiskFlag flags,
                             IntPtr parameters,
                             out SafeHandle handle );

        /// <summary>
        /// Attaching surfaces the opened disk as a device. Passing IntPtr.Zero for parameters
        /// selects the native defaults, and passing IntPtr.Zero for overlapped makes the call
        /// synchronous.
        /// </summary>
        int AttachVirtualDisk( SafeHandle handle, IntPtr pSecurity, VirtualDiskAttachOptions options, uint providerFlags, IntPtr parameters, IntPtr overlapped );

        /// <summary>
        /// Undoes AttachVirtualDisk on the same handle. Detaching does not close the handle, so the
        /// caller still has to dispose it.
        /// </summary>
        int DetachVirtualDisk( SafeHandle handle, VirtualDiskDetachOptions options, uint providerFlags );

        /// <summary>
        /// buffSizeInBytes is in bytes, not characters, so a StringBuilder with capacity 260 needs
        /// 520 here. On return it holds the size the native call used, or the size it needs.
        /// </summary>
        int GetVirtualDiskPhysicalPath( SafeHandle handle, ref uint buffSizeInBytes, StringBuilder buffer );

        /// <summary>
        /// Takes a raw IntPtr rather than a SafeHandle, so whoever owns the handle must keep it
        /// open until the call returns. NewSize is in bytes, so 20 GB is 21474836480.
        /// </summary>
        int ExpandVirtualDisk( IntPtr handle,
                               ExpandVirtualDiskFlag flags,
                               ref ExpandVirtualDiskParameters parameters,
                               IntPtr overlapped );

        /// <summary>
        /// bufferSize goes in as the struct size, which is 32 bytes in sequential layout because
        /// Version is padded to 8 bytes ahead of the 64-bit fields. Set Version first, since it
        /// selects what comes back, and bufferSizeUsed returns the number of bytes written.
        /// </summary>
        int GetVirtualDiskInformation( IntPtr handle,
                                       ref uint bufferSize,
                                       ref GetVirtualDiskInfo GetVirtualDiskInfo,
                                       ref uint bufferSizeUsed );

        /// <summary>
        /// Declared void even though the native function returns a status, so no result comes back
        /// through this interface. The flags can skip the zero scan or the block moves.
        /// </summary>
        void CompactVirtualDisk( IntPtr virtualDiskHandle,
                                 CompactVirtualDiskFlags flags,
                                 IntPtr parameters,
                                 IntPtr overlapped );

        /// <summary>
        /// buffer must hold at least bufferSize bytes. If it is too small, the native call fails
        /// with an insufficient-buffer error and bytesUsed gives the size needed, so callers can
        /// allocate that much and call again.
        /// </summary>
        int GetStorageDependencyInformation( IntPtr handle,
                                             GetStorageDependencyFlags flags,
                                             uint bufferSize,
                                             IntPtr buffer,
                                             ref uint bytesUsed );

        // Storage Management

        int GetVolumeInformation( string rootPathName,
                                  StringBuilder volumeNameBuffer,
                                  int volumeNameSize,
                                  out uint volumeSerialNumber,
                                  out uint maximumComponentLength,
                                  out uint fileSystemFlags,
                                  StringBuilder fileSystemNameBuffer,
                                  int nFileSystemNameSize );

        /// <summary>
        /// The result is a multi-string counted in characters, with paths separated by one null and
        /// ended by two. For example, C:\ alone comes back as 5 characters counting both nulls. If
        /// the buffer is too short, lpcchReturnLength gives the length needed.
        /// </summary>
        int GetVolumePathNamesForVolumeName( string lpszVolumeName,
                                             char[] lpszVolumePathNames,
                                             uint cchBuferLength,
                                             out uint lpcchReturnLength );

        /// <summary>
        /// bufferLength counts characters. The result is the mount root of the path, including its
        /// trailing backslash, so C:\Windows\System32 gives C:\.
        /// </summary>
        void GetVolumePathName( string fileName, [Out] StringBuilder volumeName, int bufferLength );

        /// <summary>
        /// volumeMountPoint must end in a backslash. A volume GUID path is 49 characters plus a
        /// terminating null, so a bufferLength of 50 is enough.
        /// </summary>
        void GetVolumeNameForVolumeMountPoint( string volumeMountPoint, [Out] StringBuilder volumeName, int bufferLength );

        /// <summary>
        /// Declared void, so a failure is not returned here. A null label removes the existing
        /// label.
        /// </summary>
        void SetVolumeLabel( string volumePath, string label );

        // File Management
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa363858

        SafeHandle CreateFile( string fileName, FileAccess fileAccess, FileShare fileShare,
            IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr template );

        /// <summary>
        /// The byte count is split into two 32-bit halves, so 5 GB (5368709120) becomes high 1 and
        /// low 1073741824. The start offset comes from the offset fields of lpOverlapped, not from
        /// a parameter.
        /// </summary>
        int LockFileEx( IntPtr hFile, LockFileFlags flags, uint dwReserved,
            uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh, ref NativeOverlapped lpOverlapped );

        /// <summary>
        /// This must name the same offset and length as the earlier LockFileEx call, because
        /// unlocking only part of a locked range fails.
        /// </summary>
        int UnlockFileEx( IntPtr hFile, uint dwReserved, uint nNumberOfBytesToUnlockLow,
            uint nNumberOfBytesToUnlockHigh, ref NativeOverlapped lpOverlapped );

        /// <summary>
        /// Use this for raw IntPtr handles such as the token from OpenProcessToken. Handles already
        /// wrapped in a SafeHandle are released by disposing the wrapper instead.
        /// </summary>
        bool CloseHandle( IntPtr h );

        /// <summary>
        /// Returns a pseudo-handle for the calling process, which does not need to be closed.
        /// </summary>
        IntPtr GetCurrentProcess();

        /// <summary>
        /// The token handle must be closed with CloseHandle. The privilege calls chain as
        /// GetCurrentProcess, OpenProcessToken, LookupPrivilegeValue, AdjustTokenPrivileges and
        /// then CloseHandle, and the token needs adjust-privileges access for the adjust step.
        /// </summary>
        bool OpenProcessToken( IntPtr processHandle, uint desiredAccess,
            out IntPtr tokenHandle );

        /// <summary>
        /// Turns a privilege name into the Luid that AdjustTokenPrivileges expects. A null system
        /// name looks the name up on the local machine.
        /// </summary>
        bool LookupPrivilegeValue( string lpSystemName, string lpName,
            [Out] out Luid lpLuid );

        /// <summary>
        /// A true result does not mean every privilege was granted. In that case GetLastWin32Error
        /// reports a not-all-assigned code.
        /// </summary>
        bool AdjustTokenPrivileges( IntPtr htok,
                                    bool disableAllPrivileges,
                                    ref TokPriv1Luid newState,
                                    int len, // the size of the PREVIOUS TOKEN_PRIVILEGES structure - this is passed to CLR as an opaque IntPtr
                                    IntPtr prev, // passed to the CLR as an opaque IntPtr representing the previous TOKEN_PRIVILEGES structure
                                    IntPtr relen ); // IntPtr used instead of a pointer to int - sizeof(int) == sizeof(Int32) == sizeof(IntPtr) on both x86 and x64 architectures
        /// <summary>
        /// daclPresent false means the descriptor has no DACL at all. A present DACL with a zero
        /// dacl pointer is a null DACL, which is a different case.
        /// </summary>
        int GetSecurityDescriptorDacl( IntPtr sd,
                                       out bool daclPresent,
                                       out IntPtr dacl,
                                       out bool daclDefaulted );


        /// <summary>
        /// Only the parts flagged in securityInfo are read, so pointers for an unused owner, group,
        /// DACL or SACL can be IntPtr.Zero. The native function returns a Win32 error code, 0 on
        /// success.
        /// </summary>
        int SetNamedSecurityInfo( string pObjectName,
                                  SeObjectType objectType,
                                  SecurityInformation securityInfo,
                                  IntPtr psidOwner,
                                  IntPtr psidGroup,
                                  IntPtr pDacl,
                                  IntPtr pSacl );

        /// <summary>
        /// Declared void, so the control bits and the revision come back only through the out
        /// parameters.
        /// </summary>
        void GetSecurityDescriptorControl( IntPtr sd, out SecurityDescriptorControl sdControl,
            out uint dwRevision );

        /// <summary>
        /// Only the bits set in sdControlBitsOfInterest change, and each takes its value from
        /// sdControlBitsToSet. A bit that is in the first mask but not the second is therefore
        /// cleared.
        /// </summary>
        void SetSecurityDescriptorControl( IntPtr sd, SecurityDescriptorControl sdControlBitsOfInterest,
            SecurityDescriptorControl sdControlBitsToSet );


        // Registry Management
        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724836(v=vs.85).aspx

        void RegLoadKey( uint hKey, string lpSubKey, string lpFile );

        /// <summary>
        /// hKey is a predefined root given as a uint; for example, HKEY_LOCAL_MACHINE is
        /// 0x80000002. A hive loaded by RegLoadKey stays in place until this call succeeds. Loading
        /// and unloading both need the backup and restore privileges enabled on the token.
        /// </summary>
        int RegUnLoadKey( uint hKey, string lpSubKey );

        /// <summary>
        /// Deletes the subkey together with all of its subkeys and values, and returns a Win32
        /// status code, 0 on success.
        /// </summary>
        int RegDeleteTree( uint hKey, string subKey );

        /// <summary>
        /// disposition tells whether a key was created (1) or an existing key was opened (2). The
        /// result SafeHandle owns the key handle.
        /// </summary>
        void RegCreateKeyEx( SafeHandle key, string subKey, int reserved, string @class, NativeRegistryOptions options, int access,
            IntPtr security, out SafeHandle result, out int disposition );

        /// <summary>
        /// Unlike RegCreateKeyEx, this returns the status, 0 on success, and does not create a
        /// missing key.
        /// </summary>
        int RegOpenKeyEx( SafeHandle key, string subKey, NativeRegistryOptions options, int access, out SafeHandle result );
        /// <summary>
        /// Each registration reports one change only, so a watcher must call again after every
        /// signal. With asynchronous true, the call returns at once and the event is signaled
        /// later.
        /// </summary>
        void RegNotifyChangeKeyValue(SafeHandle key, bool watchSubTree, RegNotifyChangeOptions options, SafeHandle @event, bool asynchronous);

        /// <summary>
        /// lpcbClass counts characters. lastWriteTime is a FILETIME count of 100-nanosecond
        /// intervals since 1601, which DateTime.FromFileTimeUtc converts.
        /// </summary>
        void RegQueryInfoKey(SafeHandle hkey, StringBuilder lpClass, ref uint lpcbClass, IntPtr lpReserved,
            out uint lpcSubKeys,
            out uint lpcbMaxSubKeyLen,
            out uint lpcbMaxClassLen,
            out uint lpcValues,
            out uint lpcbMaxValueNameLen,
            out uint lpcbMaxValueLen,
            out uint lpcbSecurityDescriptor,
            out long lpftLastWriteTime );


        /// <summary>
        /// The key is marked for deletion and disappears once every handle to it is closed. The
        /// handle passed in needs delete access.
        /// </summary>
        void NtDeleteKey( SafeHandle keyHandle );


        /// <summary>
        /// Bit 0 stands for A: and bit 1 for B:, and so on, so 0x0C means that C: and D: exist.
        /// </summary>
        uint GetLogicalDrives();


        /// <summary>
        /// Both arguments end in a backslash. The first is a folder or drive root, and the second
        /// is a volume GUID path such as those returned by GetVolumeNameForVolumeMountPoint or
        /// FindFirstVolume.
        /// </summary>
        void SetVolumeMountPoint( string mountPoint, string volumeName );

        /// <summary>
        /// Removes the mount point only, and the volume and its data stay in place.
        /// </summary>
        void DeleteVolumeMountPoint( string mountPoint );


        /// <summary>
        /// Registers callbacks for serviceName. The cookie handed back is the one
        /// SysNotifyStopServer takes to unregister them.
        /// </summary>
        int SysNotifyStartServer( string serviceName,
                                   int sizeOfCallbacks,
                                   ref SystemNotifyCallbacks callbacks,
                                   IntPtr context,
                                   out IntPtr cookie);

        int SysNotifyStopServer( ref IntPtr cookie);

        /// <summary>
        /// Must be paired with RpcRevertToSelf on the same thread before that thread does unrelated
        /// work. Both calls return an RPC status, 0 on success.
        /// </summary>
        int RpcImpersonateClient( IntPtr bindingHandle );

        int RpcRevertToSelf();

        /// <summary>
        /// Returns a Win32 error code, where 0 is success. Buffer sizes are in bytes, and both
        /// buffers must stay valid for the whole call.
        /// </summary>
        int DeviceIoControl( SafeHandle hDevice,
                              uint dwIoControlCode,
                              IntPtr lpInBuffer,
                              uint nInBufferSize,
                              IntPtr lpOutBuffer,
                              uint nOutBufferSize,
                              out uint lpBytesReturned,
                              IntPtr lpOverlapped );

        /// <summary>
        /// Starts the volume walk by returning a search handle and the first volume GUID path, or
        /// an invalid handle value on failure. Continue with FindNextVolume until it fails with no
        /// more files, then release the handle with FindVolumeClose.
        /// </summary>
        IntPtr FindFirstVolume( StringBuilder lpszVolumeName, uint cchBufferLength );

        int FindNextVolume( IntPtr hFindVolume, StringBuilder lpszVolumeName, uint cchBufferLength );

        int FindVolumeClose( IntPtr hFindVolume );

        /// <summary>
        /// Pass null strings, and 0xFFFFFFFF for the numeric settings, to leave a setting
        /// unchanged, so that only the values that differ are written.
        /// </summary>
        int ChangeServiceConfig( IntPtr hService,
                                 uint nServiceType,
                                 uint nStartType,
                                 uint nErrorControl,
                                 string lpBinaryPathName,
                                 string lpLoadOrderGroup,
                                 IntPtr lpdwTagId,
                                 string lpDependencies,
                                 string lpServiceStartName,
                                 string lpPassword,
                                 string lpDisplayName);

        /// <summary>
        /// The usual pattern is two calls: first with a zero-size buffer to learn bytesNeeded, then
        /// again with a buffer of that size.
        /// </summary>
        int QueryServiceConfig( IntPtr hService,
                                IntPtr queryServiceConfig,
                                int bufferSize,
                                ref int bytesNeeded );

        /// <summary>
        /// Returns IntPtr.Zero on failure. A non-zero handle must be released through
        /// CloseServiceHandle, not CloseHandle.
        /// </summary>
        IntPtr OpenSCManager(string machineName, string databaseName, ScManagerAccessRights desiredAccess);

        /// <summary>
        /// IntPtr.Zero means failure. A returned service handle is also released with
        /// CloseServiceHandle.
        /// </summary>
        IntPtr CreateService( IntPtr hScMgr,
                              string serviceName,
                              string displayName,
                              uint desiredAccess,
                              uint nServiceType,
                              uint nStartType,
                              uint nErrorControl,
                              string lpBinaryPathName,
                              string lpLoadOrderGroup,
                              IntPtr lpdwTagId,
                              string lpDependencies,
                              string lpServiceStartName,
                              string lpPassword );
        bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// lpFreeBytesAvailable counts only what the calling user may use, so it can be lower than
        /// lpTotalNumberOfFreeBytes when quotas apply.
        /// </summary>
        int GetDiskFreeSpaceEx( string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// The new directory copies its attributes from templateDirectory, while
        /// lpSecurityAttributes sets its security.
        /// </summary>
        void CreateDirectoryEx( string templateDirectory, string newDirectory, SecurityAttributes lpSecurityAttributes );

        /// <summary>
        /// buffer must point to at least numBytesToRead bytes. In a synchronous read, success with
        /// numBytesRead of 0 means end of file.
        /// </summary>
        int ReadFile( SafeHandle handle, IntPtr buffer, uint numBytesToRead, out uint numBytesRead, IntPtr overlapped );

        int WriteFile( SafeHandle handle, IntPtr buffer, uint numBytesToWrite, out uint numBytesWritten, IntPtr overlapped );

        /// <summary>
        /// SeekOrigin's values Begin 0, Current 1 and End 2 match the native move methods.
        /// </summary>
        void SetFilePointerEx( SafeHandle handle, long offset, out long newPointer, SeekOrigin origin );

        void GetFileSizeEx( SafeHandle handle, out long size );

        /// <summary>
        /// Passing IntPtr.Zero for overlapped cancels every pending I/O that the process issued on
        /// the handle.
        /// </summary>
        int CancelIoEx( SafeHandle handle, IntPtr overlapped );

        /// <summary>
        /// Null password and username connect with the current user's credentials.
        /// </summary>
        void WNetAddConnection2( ref NetResource resource, string password, string username, NetConnectOptions options );

        /// <summary>
        /// Passing force as true disconnects even when files on the connection are still open.
        /// </summary>
        void WNetCancelConnection2( string name, NetConnectOptions options, bool force );

        // Misc

        void FlushFileBuffers( IntPtr file );

        /// <summary>
        /// Returns an icon handle. An index of -1 returns the number of icons instead, and zero
        /// means the file has none.
        /// </summary>
        IntPtr ExtractIcon( IntPtr hInst, string fileName, int iconIndex );

        /// <summary>
        /// cbFileInfo must equal the marshalled size of ShellFileInfo, and uFlags decides which of
        /// its fields get filled.
        /// </summary>
        IntPtr SHGetFileInfo( string path, uint fileAttributes, out ShellFileInfo psfi, int cbFileInfo,
            ShellFileInfoOptions uFlags );

        /// <summary>
        /// Needs the shutdown privilege enabled on the caller's token. timeout is in seconds, and a
        /// null machineName targets the local computer.
        /// </summary>
        void InitiateSystemShutdown( string machineName, string message, uint timeout, bool forceAppsClosed,
            bool rebootAfterShutdown );

        /// <summary>
        /// Combine RemoveDefinition with ExactMatchOnRemove to drop only the mapping whose target
        /// matches targetPath.
        /// </summary>
        void DefineDosDevice(DosDeviceOptions flags, string deviceName, string targetPath);

        /// <summary>
        /// Must run right after the failing call and on the same thread, because any later native
        /// call that tracks last errors overwrites the value.
        /// </summary>
        int GetLastWin32Error();

        /// <summary>
        /// Both size and the int result count characters including the terminating null. A result
        /// above size is the count a retry needs, and 0 means failure.
        /// </summary>
        int ExpandEnvironmentStrings(string sourceString, [Out] StringBuilder expandedString, uint size);
    }

    /// <summary>
    /// Has no fields, so one instance can serve any number of callers. The places where it departs
    /// from a plain pass-through are marked below.
    /// </summary>
    public class WindowsNativeMethods : INativeMethods
    {
        // Virtual Disks
        public int CreateVirtualDisk(ref VirtualStorageType type, string path, VirtualDiskAccess access, IntPtr pSecurity,
            CreateVirtualDiskFlag flags, uint providerFlags, ref CreateVirtualDiskParameters parameters, IntPtr overlapped,
            out SafeHandle handle)
        {
            return NativeMethods.CreateVirtualDisk(ref type, path, access, pSecurity, flags,
                providerFlags, ref parameters, overlapped,
                out handle);
        }

        public int OpenVirtualDisk(ref VirtualStorageType type, string path, VirtualDiskAccess access, OpenVirtualDiskFlag flags,
            IntPtr parameters, out SafeHandle handle)
        {
            return NativeMethods.OpenVirtualDisk(ref type, path, access, flags, parameters, out handle);
        }

        public int AttachVirtualDisk
        (
           SafeHandle handle,
           IntPtr pSecurity,
           VirtualDiskAttachOptions options,
           uint providerFlags,
           IntPtr parameters,
           IntPtr overlapped
        )
        {
            return NativeMethods.AttachVirtualDisk(handle, pSecurity, options, providerFlags, parameters, overlapped);
        }

        public int DetachVirtualDisk(SafeHandle handle, VirtualDiskDetachOptions options, uint providerFlags)
        {
            return NativeMethods.DetachVirtualDisk(handle, options, providerFlags);
        }

        public int GetVirtualDiskPhysicalPath(SafeHandle handle, ref uint buffSizeInBytes, StringBuilder buffer)
        {
            return NativeMethods.GetVirtualDiskPhysicalPath(handle, ref buffSizeInBytes, buffer);
        }

        public int ExpandVirtualDisk(
            IntPtr handle,
            ExpandVirtualDiskFlag flags,
            ref ExpandVirtualDiskParameters parameters,
            IntPtr overlapped
            )
        {
            return NativeMethods.ExpandVirtualDisk(handle, flags, ref parameters, overlapped);
        }

        public int GetVirtualDiskInformation(
           IntPtr handle, 
           ref uint bufferSize,
           ref GetVirtualDiskInfo GetVirtualDiskInfo,
           ref uint bufferSizeUsed
       )
        {
            return NativeMethods.GetVirtualDiskInformation(handle, ref bufferSize, ref GetVirtualDiskInfo, ref bufferSizeUsed);
        }

        public void CompactVirtualDisk
        (
            IntPtr virtualDiskHandle,
            CompactVirtualDiskFlags flags,
            IntPtr parameters,
            IntPtr overlapped
        )
        {
            NativeMethods.CompactVirtualDisk(virtualDiskHandle, flags, parameters, overlapped);
        }

        public int GetStorageDependencyInformation(
            IntPtr handle, 
            GetStorageDependencyFlags flags, 
            uint bufferSize,
            IntPtr buffer,
            ref uint bytesUsed)
        {
            return NativeMethods.GetStorageDependencyInformation(handle, flags, bufferSize, buffer, ref bytesUsed);
        }

        public int GetVolumeInformation(
            string rootPathName, 
            StringBuilder volumeNameBuffer, 
            int volumeNameSize, 
            out uint volumeSerialNumber, 
            out uint maximumComponentLength,
            out uint fileSystemFlags, 
            StringBuilder fileSystemNameBuffer, 
            int nFileSystemNameSize)
        {
            return NativeMethods.GetVolumeInformation(rootPathName, volumeNameBuffer, volumeNameSize, out volumeSerialNumber, out maximumComponentLength, out fileSystemFlags,
                fileSystemNameBuffer, nFileSystemNameSize);
        }

        public int GetVolumePathNamesForVolumeName(string lpszVolumeName, char[] lpszVolumePathNames, uint cchBuferLength,
            out uint lpcchReturnLength)
        {
            return NativeMethods.GetVolumePathNamesForVolumeName(lpszVolumeName, lpszVolumePathNames, cchBuferLength, out lpcchReturnLength);
        }


        public void GetVolumePathName( string fileName, [Out] StringBuilder volumeName, int bufferLength )
        {
             NativeMethods.GetVolumePathName(fileName, volumeName, bufferLength);
        }

        public void GetVolumeNameForVolumeMountPoint( string volumeMountPoint, [Out] StringBuilder volumeName,
            int bufferLength )
        {
            NativeMethods.GetVolumeNameForVolumeMountPoint(volumeMountPoint, volumeName, bufferLength);
        }

        public void SetVolumeLabel( string volumePath, string label )
        {
            NativeMethods.SetVolumeLabel(volumePath, label);
        }

        // File Management
        public SafeHandle CreateFile( string fileName, FileAccess fileAccess, FileShare fileShare,
            IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr template )
        {
            return NativeMethods.CreateFile(fileName, fileAccess, fileShare, securityAttributes, creationDisposition,
                flagsAndAttributes, template);
        }

        public int LockFileEx( IntPtr hFile, LockFileFlags flags, uint dwReserved,
             uint nNumberOfBytesToLockLow,
             uint nNumberOfBytesToLockHigh, ref NativeOverlapped lpOverlapped )
        {
            return NativeMethods.LockFileEx(hFile, flags, dwReserved, nNumberOfBytesToLockLow,
                nNumberOfBytesToLockHigh,
                ref lpOverlapped);
        }

        public int UnlockFileEx( IntPtr hFile, uint dwReserved, uint nNumberOfBytesToUnlockLow,
            uint nNumberOfBytesToUnlockHigh, ref NativeOverlapped lpOverlapped )
        {
            return NativeMethods.UnlockFileEx(hFile, dwReserved, nNumberOfBytesToUnlockLow,
                nNumberOfBytesToUnlockHigh, ref lpOverlapped);
        }

        public bool CloseHandle( IntPtr h )
        {
            return NativeMethods.CloseHandle(h);
        }


        public IntPtr GetCurrentProcess()
        {
            return NativeMethods.GetCurrentProcess();
        }

        public bool OpenProcessToken( IntPtr processHandle, uint desiredAccess,
            out IntPtr tokenHandle )
        {
            return NativeMethods.OpenProcessToken(processHandle, desiredAccess, out tokenHandle);
        }

        public bool LookupPrivilegeValue( string lpSystemName, string lpName, out Luid lpLuid )
        {
            return NativeMethods.LookupPrivilegeValue(lpSystemName, lpName, out lpLuid);
        }

        public bool AdjustTokenPrivileges( IntPtr htok, bool disableAllPrivileges, ref TokPriv1Luid newState, int len,
             IntPtr prev, IntPtr relen )
        {
            return NativeMethods.AdjustTokenPrivileges(htok, disableAllPrivileges, ref newState, len, prev, relen);
        }

        public int GetSecurityDescriptorDacl( IntPtr sd, out bool daclPresent, out IntPtr dacl, out bool daclDefaulted )
        {
            return NativeMethods.GetSecurityDescriptorDacl(sd, out daclPresent, out dacl, out daclDefaulted);
        }

        public int SetNamedSecurityInfo( string pObjectName, SeObjectType objectType, SecurityInformation securityInfo,
            IntPtr psidOwner, IntPtr psidGroup, IntPtr pDacl, IntPtr pSacl )
        {
            return NativeMethods.SetNamedSecurityInfo(pObjectName, objectType, securityInfo, psidOwner, psidGroup, pDacl,
                pSacl);
        }

        public void GetSecurityDescriptorControl( IntPtr sd, out SecurityDescriptorControl sdControl,
            out uint dwRevision )
        {
            NativeMethods.GetSecurityDescriptorControl(sd, out sdControl, out dwRevision);
        }

        public void SetSecurityDescriptorControl( IntPtr sd, SecurityDescriptorControl sdControlBitsOfInterest,
            SecurityDescriptorControl sdControlBitsToSet )
        {
            NativeMethods.SetSecurityDescriptorControl(sd, sdControlBitsOfInterest, sdControlBitsToSet);
        }


        // Registry Management

        public void RegLoadKey( uint hKey, string lpSubKey, string lpFile )
        {
            NativeMethods.RegLoadKey(hKey, lpSubKey, lpFile);
        }

        public int RegUnLoadKey( uint hKey, string lpSubKey )
        {
            return NativeMethods.RegUnLoadKey(hKey, lpSubKey);
        }

        public int RegDeleteTree( uint hKey, string subKey )
        {
            return NativeMethods.RegDeleteTree(hKey, subKey);
        }

        public void RegCreateKeyEx( SafeHandle key, string subKey, int reserved, string @class,
            NativeRegistryOptions options, int access, IntPtr security, out SafeHandle result, out int disposition )
        {
            NativeMethods.RegCreateKeyEx(key, subKey, reserved, @class, options, access, security,
                out result,
                out disposition);
        }

        public int RegOpenKeyEx( SafeHandle key, string subKey,
            NativeRegistryOptions options, int access, out SafeHandle result )
        {
            return NativeMethods.RegOpenKeyEx(key, subKey, options, access, out result);
        }

        public void RegNotifyChangeKeyValue(SafeHandle key, bool watchSubTree, RegNotifyChangeOptions options, SafeHandle @event, bool asynchronous)
        {
            NativeMethods.RegNotifyChangeKeyValue(key, watchSubTree, options, @event, asynchronous);
        }

        public void RegQueryInfoKey( SafeHandle key, StringBuilder className, ref uint classNameSize, IntPtr reserved,
            out uint subKeys,
            out uint maxSubKeySize, out uint maxClassNameSize, out uint values, out uint maxValueNameSize,
            out uint maxValueSize, out uint securityDescriptorSize, out long lastWriteTime )
        {
            // The reserved argument is dropped and IntPtr.Zero is passed in its place.
            NativeMethods.RegQueryInfoKey(key, className, ref classNameSize, IntPtr.Zero, out subKeys,
                out maxSubKeySize,
                out maxClassNameSize, out values, out maxValueNameSize, out maxValueSize,
                out securityDescriptorSize,
                out lastWriteTime);
        }


        public void NtDeleteKey( SafeHandle keyHandle )
        {
            NativeMethods.NtDeleteKey(keyHandle);
        }

        public uint GetLogicalDrives()
        {
            return NativeMethods.GetLogicalDrives();
        }

        public void SetVolumeMountPoint( string mountPoint, string volumeName )
        {
            NativeMethods.SetVolumeMountPoint(mountPoint, volumeName);
        }

        public void DeleteVolumeMountPoint( string mountPoint )
        {
            NativeMethods.DeleteVolumeMountPoint(mountPoint);
        }

        public int SysNotifyStartServer( string serviceName,
                                         int sizeOfCallbacks,
                                          ref SystemNotifyCallbacks callbacks,
                                          IntPtr context,
                                          out IntPtr cookie )
        {
            // The interface name differs from the native one, because registration happens in
            // SysNotifyRegisterCallbacks.
            return NativeMethods.SysNotifyRegisterCallbacks(serviceName, sizeOfCallbacks, ref callbacks, context, out cookie);
        }

        public int SysNotifyStopServer( ref IntPtr cookie )
        {
            // The cookie is passed on by value, so the caller's variable keeps its value after the
            // call returns.
            return NativeMethods.SysNotifyUnRegisterCallbacks(cookie);
        }

        public int RpcImpersonateClient( IntPtr bindingHandle )
        {
            return NativeMethods.RpcImpersonateClient(bindingHandle);
        }

        public int RpcRevertToSelf()
        {
            return NativeMethods.RpcRevertToSelf();
        }

        public int DeviceIoControl( SafeHandle hDevice, 
                                     uint dwIoControlCode, 
                                     IntPtr lpInBuffer,
                                     uint nInBufferSize, 
                                     IntPtr lpOutBuffer, 
                                     uint nOutBufferSize, 
                                     out uint lpBytesReturned,
                                     IntPtr lpOverlapped )
        {
            return NativeMethods.DeviceIoControl(hDevice, dwIoControlCode, lpInBuffer, nInBufferSize, lpOutBuffer,
                nOutBufferSize,
                out lpBytesReturned, lpOverlapped);
        }

        public IntPtr FindFirstVolume( StringBuilder lpszVolumeName, uint cchBufferLength )
        {
            return NativeMethods.FindFirstVolume(lpszVolumeName, cchBufferLength);
        }

        public int FindNextVolume( IntPtr hFindVolume, StringBuilder lpszVolumeName, uint cchBufferLength )
        {
            return NativeMethods.FindNextVolume(hFindVolume, lpszVolumeName, cchBufferLength);
        }

        public int FindVolumeClose( IntPtr hFindVolume )
        {
            return NativeMethods.FindVolumeClose(hFindVolume);
        }

        public int ChangeServiceConfig( IntPtr hService,
                                          uint nServiceType,
                                          uint nStartType,
                                          uint nErrorControl,
                                          string lpBinaryPathName,
                                          string lpLoadOrderGroup,
                                          IntPtr lpdwTagId,
                                          string lpDependencies,
                                          string lpServiceStartName,
                                          string lpPassword,
                                          string lpDisplayName )
        {
            return NativeMethods.ChangeServiceConfig(hService, nServiceType, nStartType, nErrorControl, lpBinaryPathName,
                lpLoadOrderGroup, lpdwTagId, lpDependencies, lpServiceStartName, lpPassword, lpDisplayName);
        }

        public int QueryServiceConfig( IntPtr hService,
                                        IntPtr queryServiceConfig,
                                        int bufferSize,
                                       ref int bytesNeeded )
        {
            // The native side takes bytesNeeded as out, so the value the caller passes in is never
            // read and is overwritten on return.
            return NativeMethods.QueryServiceConfig(hService, queryServiceConfig, bufferSize,
                out bytesNeeded);
        }

        public IntPtr OpenSCManager( string machineName, string databaseName, ScManagerAccessRights desiredAccess )
        {
            return NativeMethods.OpenSCManager(machineName, databaseName, desiredAccess);
        }

        public IntPtr CreateService( IntPtr hScMgr, string serviceName, string displayName, uint desiredAccess,
            uint nServiceType, uint nStartType,
            uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,
            string lpServiceStartName, string lpPassword )
        {
            return NativeMethods.CreateService(hScMgr, serviceName, displayName, desiredAccess, nServiceType, nStartType,
                nErrorControl,
                lpBinaryPathName, lpLoadOrderGroup, lpdwTagId, lpDependencies, lpServiceStartName, lpPassword);
        }

        public bool CloseServiceHandle( IntPtr handle )
        {
            return NativeMethods.CloseServiceHandle(handle);
        }

        public int GetDiskFreeSpaceEx( string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes)
        {
            return NativeMethods.GetDiskFreeSpaceEx(lpDirectoryName, out lpFreeBytesAvailable, out lpTotalNumberOfBytes, out lpTotalNumberOfFreeBytes);
        }

        public void CreateDirectoryEx( string templateDirectory, string newDirectory, [In] SecurityAttributes lpSecurityAttributes )
        {
            NativeMethods.CreateDirectoryEx(templateDirectory, newDirectory, lpSecurityAttributes);
        }

        public int ReadFile( SafeHandle handle, IntPtr buffer, uint numBytesToRead, out uint numBytesRead, IntPtr overlapped )
        {
            return NativeMethods.ReadFile(handle, buffer, numBytesToRead, out numBytesRead, overlapped);
        }

        public int WriteFile( SafeHandle handle, IntPtr buffer, uint numBytesToWrite, out uint numBytesWritten, IntPtr overlapped )
        {
            return NativeMethods.WriteFile(handle, buffer, numBytesToWrite, out numBytesWritten, overlapped);
        }

        public void SetFilePointerEx( SafeHandle handle, long offset, out long newPointer, SeekOrigin origin )
        {
            NativeMethods.SetFilePointerEx(handle, offset, out newPointer, origin);
        }

        public void GetFileSizeEx( SafeHandle handle, out long size )
        {
           NativeMethods.GetFileSizeEx(handle, out size);
        }

        public int CancelIoEx( SafeHandle handle, IntPtr overlapped )
        {
            return NativeMethods.CancelIoEx(handle, overlapped);
        }

        public void WNetAddConnection2( ref NetResource resource, string password, string username,
            NetConnectOptions options )
        {
            NativeMethods.WNetAddConnection2(ref resource, password,username, options);
        }

        public void WNetCancelConnection2( string name, NetConnectOptions options, bool force )
        {
            NativeMethods.WNetCancelConnection2(name, options, force);
        }

        public void FlushFileBuffers( IntPtr file )
        {
            NativeMethods.FlushFileBuffers(file);
        }

        public IntPtr SHGetFileInfo( string path, uint fileAttributes, out ShellFileInfo psfi, int cbFileInfo,
            ShellFileInfoOptions uFlags )
        {
            return NativeMethods.SHGetFileInfo(path, fileAttributes, out psfi, cbFileInfo, uFlags);
        }

        public IntPtr ExtractIcon( IntPtr hInst, string fileName, int iconIndex )
        {
            return NativeMethods.ExtractIcon(hInst, fileName, iconIndex);
        }

        public void InitiateSystemShutdown( string machineName, string message, uint timeout, bool forceAppsClosed,
             bool rebootAfterShutdown )
        {
            NativeMethods.InitiateSystemShutdown(machineName, message, timeout,
                forceAppsClosed, rebootAfterShutdown);
        }

        public void DefineDosDevice(DosDeviceOptions flags, string deviceName, string targetPath)
        {
            // The flags reach the native call as a plain uint, so RawTargetPath combined with
            // RemoveDefinition arrives as 3.
            NativeMethods.DefineDosDevice((uint)flags, deviceName, targetPath);
        }

        public int GetLastWin32Error()
        {
            // Reads the error through Marshal.GetLastWin32Error rather than NativeMethods. It only
            // sees values saved by P/Invoke declarations that set the last error.
            return Marshal.GetLastWin32Error();
        }

        public int ExpandEnvironmentStrings(string sourceString, [Out] StringBuilder expandedString, uint size)
        {
            return NativeMethods.ExpandEnvironmentStrings(sourceString, expandedString, size);
        }
    }
}

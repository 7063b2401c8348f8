using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Uni.Core.Interfaces;
using Uni.Core.Services.Win32Registry;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.Core.Registry
{
    public class BackupRegistryRoot : IBackupRegistryRoot
    {
        private readonly INativeMethods _nativeMethods;

        public BackupRegistryRoot(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        /// <summary>
        /// Each read builds a new writable wrapper over the machine hive.
        /// </summary>
        public IRegKey LocalMachine => new BackupRegKey(Microsoft.Win32.Registry.LocalMachine, true, _nativeMethods);
    }

    /// <summary>
    /// A key whose sub-keys are opened and created with REG_OPTION_BACKUP_RESTORE, which takes
    /// the access the caller's backup and restore privileges give instead of the access asked for.
    /// Its values are read and written as any key's.
    /// </summary>
    internal class BackupRegKey : RegKey, IRegKey
    {
        private const int ErrorFileNotFound = 2;
        private const int KeyRead = 0x20019;
        private const int KeyAllAccess = 0xF003F;

        private readonly INativeMethods _nativeMethods;

        public BackupRegKey(RegistryKey key, bool writable, INativeMethods nativeMethods) : base(key, writable)
        {
            _nativeMethods = nativeMethods;
        }

        /// <summary>
        /// Null when the sub-key does not exist.
        /// </summary>
        private IRegKey OpenSubKey(string name, bool writable)
        {
            var error = _nativeMethods.RegOpenKeyEx(Handle, name, NativeRegistryOptions.BackupRestore, writable ? KeyAllAccess : KeyRead, out var handle);
            // A missing key gives null, but any other non-zero status throws.
            if (error == ErrorFileNotFound)
            {
                return null;
            }
            if (error != 0)
            {
                throw new Win32Exception(error);
            }
            return Wrap(handle, writable);
        }

        /// <summary>
        /// Only ReadWriteSubTree asks for full access; Default and ReadSubTree both open the
        /// sub-key read-only.
        /// </summary>
        public new IRegKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) =>
            OpenSubKey(name, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree);

        public new IRegKey CreateSubKey(string name) => CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);

        public new IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck) => CreateSubKey(name, permissionCheck, RegistryOptions.None);

        public new IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions options)
        {
            // Any option other than Volatile, including None, creates a key that persists.
            var nativeOptions = NativeRegistryOptions.BackupRestore | (options == RegistryOptions.Volatile ? NativeRegistryOptions.Volatile : NativeRegistryOptions.NonVolatile);
            // The key is always requested with full access and wrapped as writable, whatever
            // permissionCheck says.
            _nativeMethods.RegCreateKeyEx(Handle, name, 0, null, nativeOptions, KeyAllAccess, IntPtr.Zero, out var handle, out _);
            return Wrap(handle, true);
        }

        /// <summary>
        /// Wrapping in BackupRegKey again means sub-keys opened from the result also use the backup
        /// and restore option.
        /// </summary>
        private IRegKey Wrap(SafeHandle handle, bool writable) =>
            new BackupRegKey(RegistryKey.FromHandle((SafeRegistryHandle)handle), writable, _nativeMethods);
    }
}

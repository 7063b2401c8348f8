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

        public IRegKey LocalMachine => new BackupRegKey(Microsoft.Win32.Registry.LocalMachine, _nativeMethods);
    }

    /// <summary>
    /// A key whose sub-keys are opened and created with REG_OPTION_BACKUP_RESTORE, which takes
    /// the access the caller's backup and restore privileges give instead of the access asked for.
    /// Its values are read and written as any key's.
    /// </summary>
    internal class BackupRegKey : IRegKey
    {
        private const int ErrorFileNotFound = 2;
        private const int KeyRead = 0x20019;
        private const int KeyAllAccess = 0xF003F;

        private readonly IRegKey _key;
        private readonly INativeMethods _nativeMethods;

        public BackupRegKey(RegistryKey key, INativeMethods nativeMethods)
        {
            _key = new RegKey(key, true);
            _nativeMethods = nativeMethods;
        }

        public string Name => _key.Name;

        public SafeRegistryHandle Handle => _key.Handle;

        public IRegKey OpenSubKey(string name) => OpenSubKey(name, false);

        /// <summary>
        /// Null when the sub-key does not exist.
        /// </summary>
        public IRegKey OpenSubKey(string name, bool writable)
        {
            var error = _nativeMethods.RegOpenKeyEx(_key.Handle, name, NativeRegistryOptions.BackupRestore, writable ? KeyAllAccess : KeyRead, out var handle);
            if (error == ErrorFileNotFound)
            {
                return null;
            }
            if (error != 0)
            {
                throw new Win32Exception(error);
            }
            return Wrap(handle);
        }

        public IRegKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) =>
            OpenSubKey(name, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree);

        public IRegKey CreateSubKey(string name) => CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);

        public IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck) => CreateSubKey(name, permissionCheck, RegistryOptions.None);

        public IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions options)
        {
            var nativeOptions = NativeRegistryOptions.BackupRestore | (options == RegistryOptions.Volatile ? NativeRegistryOptions.Volatile : NativeRegistryOptions.NonVolatile);
            _nativeMethods.RegCreateKeyEx(_key.Handle, name, 0, null, nativeOptions, KeyAllAccess, IntPtr.Zero, out var handle, out _);
            return Wrap(handle);
        }

        public void DeleteSubKeyTree(string name) => _key.DeleteSubKeyTree(name);

        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey) => _key.DeleteSubKeyTree(name, throwOnMissingSubKey);

        public bool RenameSubKey(string name, string newName) => _key.RenameSubKey(name, newName);

        public string[] GetSubKeyNames() => _key.GetSubKeyNames();

        public string[] GetValueNames() => _key.GetValueNames();

        public object GetValue(string name) => _key.GetValue(name);

        public object GetValue(string name, object defaultValue) => _key.GetValue(name, defaultValue);

        public object GetValue(string name, object defaultValue, RegistryValueOptions options) => _key.GetValue(name, defaultValue, options);

        public RegistryValueKind GetValueKind(string name) => _key.GetValueKind(name);

        public void SetValue(string name, object value) => _key.SetValue(name, value);

        public void SetValue(string name, object value, RegistryValueKind kind) => _key.SetValue(name, value, kind);

        public void DeleteValue(string name) => _key.DeleteValue(name);

        public void DeleteValue(string name, bool throwOnMissingValue) => _key.DeleteValue(name, throwOnMissingValue);

        public void Dispose() => _key.Dispose();

        private IRegKey Wrap(SafeHandle handle) => new BackupRegKey(RegistryKey.FromHandle((SafeRegistryHandle)handle), _nativeMethods);
    }
}

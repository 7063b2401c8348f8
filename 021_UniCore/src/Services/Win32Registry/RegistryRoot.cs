using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Uni.Core.Interfaces;

namespace Uni.Core.Services.Win32Registry
{
    public class RegistryRoot : IRegistryRoot
    {
        /// <summary>
        /// A new wrapper on every read, always marked writable.
        /// </summary>
        public IRegKey LocalMachine => new RegKey(Microsoft.Win32.Registry.LocalMachine, true);
    }

    /// <summary>
    /// A Microsoft.Win32 registry key; it remembers whether it was opened for writing.
    /// </summary>
    public class RegKey : IRegKey
    {
        private readonly RegistryKey _key;

        public RegKey(RegistryKey key, bool writable)
        {
            _key = key;
            IsWritable = writable;
        }

        public bool IsWritable { get; }

        public string Name => _key.Name;

        public SafeRegistryHandle Handle => _key.Handle;

        /// <summary>
        /// Writable only for ReadWriteSubTree, or Default on a writable parent.
        /// </summary>
        public IRegKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) =>
            Wrap(_key.OpenSubKey(name, permissionCheck), Writable(permissionCheck));

        /// <summary>
        /// This overload opens the sub-key for writing.
        /// </summary>
        public IRegKey CreateSubKey(string name) => Wrap(_key.CreateSubKey(name), true);

        public IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck) =>
            Wrap(_key.CreateSubKey(name, permissionCheck), Writable(permissionCheck));

        public IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions options) =>
            Wrap(_key.CreateSubKey(name, permissionCheck, options), Writable(permissionCheck));

        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey) => _key.DeleteSubKeyTree(name, throwOnMissingSubKey);

        /// <summary>
        /// True only when RegRenameKey returns 0; failures are reported as false, not thrown.
        /// </summary>
        public bool RenameSubKey(string name, string newName) => RegRenameKey(_key.Handle, name, newName) == 0;

        public string[] GetSubKeyNames() => _key.GetSubKeyNames();

        public string[] GetValueNames() => _key.GetValueNames();

        public object GetValue(string name) => _key.GetValue(name);

        public object GetValue(string name, object defaultValue) => _key.GetValue(name, defaultValue);

        public object GetValue(string name, object defaultValue, RegistryValueOptions options) => _key.GetValue(name, defaultValue, options);

        public RegistryValueKind GetValueKind(string name) => _key.GetValueKind(name);

        public void SetValue(string name, object value) => _key.SetValue(name, value);

        public void SetValue(string name, object value, RegistryValueKind kind) => _key.SetValue(name, value, kind);

        public void DeleteValue(string name, bool throwOnMissingValue) => _key.DeleteValue(name, throwOnMissingValue);

        public void Dispose() => _key.Dispose();

        /// <summary>
        /// Default inherits the parent's writability.
        /// </summary>
        private bool Writable(RegistryKeyPermissionCheck check) =>
            check == RegistryKeyPermissionCheck.ReadWriteSubTree || (check == RegistryKeyPermissionCheck.Default && IsWritable);

        /// <summary>
        /// A null key, such as a missing sub-key, stays null instead of being wrapped.
        /// </summary>
        private static IRegKey Wrap(RegistryKey key, bool writable) => key == null ? null : new RegKey(key, writable);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegRenameKey(SafeRegistryHandle key, string subKeyName, string newKeyName);
    }
}

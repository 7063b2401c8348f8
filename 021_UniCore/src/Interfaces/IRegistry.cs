using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Uni.Core.Interfaces
{
    /// <summary>
    /// The roots of the registry.
    /// </summary>
    public interface IRegistryRoot
    {
        IRegKey LocalMachine { get; }
    }

    /// <summary>
    /// A registry key, as Microsoft.Win32.RegistryKey has it.
    /// </summary>
    public interface IRegKey : IDisposable
    {
        string Name { get; }
        SafeRegistryHandle Handle { get; }
        /// <summary>
        /// Returns null when the sub-key is missing; RegistryKeyDictionary.ContainsKey relies on
        /// that.
        /// </summary>
        IRegKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck);
        IRegKey CreateSubKey(string name);
        IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck);
        IRegKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions options);
        /// <summary>
        /// With throwOnMissingSubKey false, a missing sub-key is not an error.
        /// </summary>
        void DeleteSubKeyTree(string name, bool throwOnMissingSubKey);

        /// <summary>
        /// False when the key could not be renamed.
        /// </summary>
        bool RenameSubKey(string name, string newName);
        string[] GetSubKeyNames();
        string[] GetValueNames();
        object GetValue(string name);
        object GetValue(string name, object defaultValue);
        /// <summary>
        /// The options can keep %NAME% references in expandable strings unexpanded.
        /// </summary>
        object GetValue(string name, object defaultValue, RegistryValueOptions options);
        RegistryValueKind GetValueKind(string name);
        void SetValue(string name, object value);
        void SetValue(string name, object value, RegistryValueKind kind);
        /// <summary>
        /// RegistryValues deletes with false, so an already missing value is not an error.
        /// </summary>
        void DeleteValue(string name, bool throwOnMissingValue);
    }
}

/*
 * Deletes a registry key and its subkeys under the local machine root through P/Invoke. Native key
 * handles are wrapped in a SafeHandle subclass, which closes owned handles with RegCloseKey.
 * RemoveRegKeyPath is the entry point. It asks whether the process runs under WOW64, and then
 * either walks and deletes the tree itself with RecursivelyDeleteKey64 or opens the key and hands
 * it to SHDeleteKey in RemoveRegKeyPath32. Both paths open keys with the 64-bit view flag and
 * return a Win32 code, where 0 means success, and they trace their progress and failures.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.Portica.Configuration
{
    #region Helper Class

    /// <summary>
    ///     A safe wrapper for native registry handles.
    /// </summary>
    internal class RegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// This is a shared root handle made from a predefined key value. It is created with
        /// ownsHandle false, so ReleaseHandle never runs for it and the root is never closed.
        /// </summary>
        internal static readonly RegistryHandle LocalMachine =
            new RegistryHandle((IntPtr)unchecked((int)0x80000002));

        /// <summary>
        ///     Initializes a new instance of the RegistryHandle class.
        /// </summary>
        internal RegistryHandle()
            : base(true)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the RegistryHandle class.
        /// </summary>
        private RegistryHandle(IntPtr handle)
            : base(false)
        {
            SetHandle(handle);
        }

        /// <inheritdoc />
        protected override bool ReleaseHandle()
        {
            // The SafeHandle machinery calls this once for an owned handle. RegCloseKey returns 0
            // on success, so any other code reports a failed release.
            return NativeRegistryMethods.RegCloseKey(handle) == 0;
        }
    }

    #endregion

    /// <summary>
    ///     Contains P/Invoke method declarations for Registry functions in advapi32.dll or shlwapi.dll.
    /// </summary>
    internal static class NativeRegistryMethods
    {
        #region Methods

        #region Shell Functions

        /// <summary>
        /// This shell helper removes a key together with its subkeys and values, and returns a
        /// Win32 error code.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int SHDeleteKey(RegistryHandle hKey, string subKey);

        #endregion

        #region General Registry Functions

        /// <summary>
        /// The marshaler creates the out handle through the parameterless constructor, so the new
        /// RegistryHandle owns the opened key and closes it when disposed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegOpenKeyEx(RegistryHandle hKey, string subKey, int options,
            RegistryAccess sam, out RegistryHandle hkResult);

        /// <summary>
        /// bufferSize holds the buffer capacity in characters on input and receives the name length
        /// on output. The class and last-write-time arguments are passed as zero because only the
        /// name is used.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegEnumKeyEx(RegistryHandle hkey, uint index, StringBuilder lpName,
            ref uint bufferSize, IntPtr reserved, IntPtr dummylpClass, IntPtr dummylpcClass, uint dummylpftLastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegCreateKeyEx(RegistryHandle hKey, string subKey,
            int reserved, string lpClass, int option, RegistryAccess samDesired,
            IntPtr lpSecurityAttributes, out RegistryHandle hkResult,
            out int disposition);

        /// <summary>
        /// samDesired selects the registry view. RecursivelyDeleteKey64 passes the same mask it
        /// opened with, which includes the 64-bit view flag.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegDeleteKeyEx(RegistryHandle hkey, string subKey, RegistryAccess samDesired,
            int reserved);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegDeleteKey(RegistryHandle hkey, string subKey);

        /// <summary>
        /// This reports the subkey count and the longest subkey name length, in characters without
        /// the terminator. RecursivelyDeleteKey64 sizes its name buffer from these values.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegQueryInfoKey(RegistryHandle hkey, StringBuilder lpClass,
            ref uint lpcbClass, IntPtr reserved, out uint lpcSubKeys, out uint lpcbMaxSubKeyLen,
            out uint lpcbMaxClassLen,
            out uint lpcValues, out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen,
            out uint lpcbSecurityDescriptor,
            IntPtr lpftLastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegQueryValueEx(RegistryHandle hKey, string valueName,
            IntPtr reserved, out RegistryValueKind lpType, byte[] data, ref uint lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegSetValueEx(RegistryHandle hKey, string valueName, int reserved,
            RegistryValueKind type, byte[] data, int cbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegDeleteValue(RegistryHandle hKey, string valueName);

        /// <summary>
        /// This takes the raw IntPtr, because it is called from ReleaseHandle while the SafeHandle
        /// itself is being released.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Returns 0 on success or a Win32 error code from whichever deletion path runs.
        /// </summary>
        public static int RemoveRegKeyPath(string path)
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), level: FunctionTraceLevel.Debug);
            var isWow64Process = false;
            //on 32bit and 64bit OS's
            var makeCall = Kernel32.IsWow64Process(Process.GetCurrentProcess().Handle, ref isWow64Process);
            f.Log("IsWow64Process returned {0}, wow64Process = {1}", makeCall, isWow64Process);
            // When the WOW64 query fails, makeCall is false and the SHDeleteKey path is used.
            if (makeCall)
                if (isWow64Process)
                    //32bit process on a 64bit OS: perform our own recursive deletion in the 64bit registry view
                    return RecursivelyDeleteKey64(path);

            return RemoveRegKeyPath32(path);
        }

        public static int RemoveRegKeyPath32(string path)
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), level: FunctionTraceLevel.Debug);
            f.Log("Removing key path: {0}", path);
            // Wow64_64Key makes the open target the 64-bit registry view.
            var regAccess = RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey |
                            RegistryAccess.Wow64_64Key;
            RegistryHandle regiHandle;
            // When the open fails, its error code is returned without any attempt to delete.
            var result = RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, regAccess, out regiHandle);
            if (result != 0)
            {
                f.Log("RegOpenKeyEx failed! result={0}; path={1}", result, path);
                return result;
            }

            // The already opened key is passed with a null subkey name.
            result = SHDeleteKey(regiHandle, null);

            //did we have an error
            if (result != 0) f.Log("SHDeleteKey failed! result={0}", result);
            // The handle is closed right away instead of waiting for finalization. The checks skip
            // a handle that is already closed or invalid.
            if (!regiHandle.IsInvalid && !regiHandle.IsClosed) regiHandle.Close();
            return result;
        }

        /// <summary>
        /// Deletes depth first: each subkey is removed by a recursive call before the key itself.
        /// This order is needed because RegDeleteKeyEx removes only keys that have no subkeys.
        /// </summary>
        public static int RecursivelyDeleteKey64(string path)
        {
            var f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), level: FunctionTraceLevel.Debug);
            f.Log("path = {0}", path);
            var regAccess = RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey |
                            RegistryAccess.Wow64_64Key;
            RegistryHandle regiHandle;
            var result = RegOpenKeyEx(RegistryHandle.LocalMachine, path, 0, regAccess, out regiHandle);
            if (result != 0)
            {
                f.Log("Reg Open Key Ex failed.  result={0}", result);
                // An open failure is logged and reported as 0. The parent level does not use the
                // return value anyway.
                return 0;
            }

            try
            {
                var lpClass = new StringBuilder();
                uint size = 0;

                // A zero class size and an empty builder are passed because only the counts are
                // needed. A failure here is only logged.
                result = RegQueryInfoKey(regiHandle, lpClass, ref size, IntPtr.Zero, out var numSubKeys,
                    out var maxSubKeyNameSize, out var maxClassLength, out var numValues, out var maxValueNameSize,
                    out var valuesMaxSize,
                    out var securityDescSize, IntPtr.Zero);
                if (result != 0) f.Log("RegQueryInfoKey error: " + result);
                f.Log("RegQueryInfoKey returned {0} subkeys", numSubKeys);
                if (numSubKeys > 0)
                {
                    // Room is added for the terminator. For example, a longest name of 10
                    // characters gives 12, which is the capacity passed on each enumeration.
                    maxSubKeyNameSize += 2;
                    var bufferSize = maxSubKeyNameSize + 255;
                    f.Log("max sub key size = {0}", bufferSize);
                    result = 0;
                    // Indices are walked downward so that deleting a child does not shift the
                    // indices still to be visited. An index that returns a nonzero code is only
                    // logged.
                    for (var i = (int)numSubKeys; i >= 0; i--)
                    {
                        f.Log("i={0}", i);
                        var sb = new StringBuilder(255);
                        // The value is reset on every pass because RegEnumKeyEx overwrites it with
                        // the length of the name it returned.
                        bufferSize = maxSubKeyNameSize;
                        result = RegEnumKeyEx(regiHandle, (uint)i, sb, ref bufferSize, IntPtr.Zero, IntPtr.Zero,
                            IntPtr.Zero, 0);
                        if (result == 0)
                        {
                            f.Log("Performing recursive delete on ={0}",
                                path + "\\" + sb.ToString());
                            // The child path is built from the parent path, so every level opens
                            // its key from the same local machine root.
                            RecursivelyDeleteKey64(path + "\\" + sb.ToString());
                        }
                        else
                        {
                            f.Log("RegEnumKeyEx returned {0}", result);
                        }
                    }
                }

                // This level's handle is closed before the key is deleted through the root handle.
                if (!regiHandle.IsInvalid && !regiHandle.IsClosed) regiHandle.Close();
                result = RegDeleteKeyEx(RegistryHandle.LocalMachine, path, regAccess, 0);

                if (result != 0)
                    f.Log("RegDeleteKeyEx failed on current key.  Result={0}", result);
            }
            catch (Exception ex)
            {
                f.Except(ex);
            }
            finally
            {
                // This also covers an exception thrown before the earlier close. The state checks
                // prevent closing the handle twice.
                if (!regiHandle.IsInvalid && !regiHandle.IsClosed) regiHandle.Close();

                f.Exit();
            }

            // The result is 0 when the key was deleted. Otherwise it is the last Win32 code
            // assigned before a failure or exception.
            return result;
        }

        #endregion

        #endregion
    }
}

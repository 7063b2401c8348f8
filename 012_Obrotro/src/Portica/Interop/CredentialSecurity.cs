/*
 * Exposes a native credential library through P/Invoke, importing each entry point twice under the
 * same native name: once from a 32-bit DLL and once from a 64-bit DLL. Each public wrapper checks
 * Is64BitProcess and forwards its arguments to the matching import, so callers use one name in
 * either process type. DllImport resolves a library only on the first call to one of its
 * functions. So when calls go through the wrappers, only the DLL that matches the process bitness
 * gets loaded.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Utils.HelperFunctions;
using System.ServiceProcess;
using Obrotro.Diagnostics;

namespace Obrotro.Portica.Interop
{
    static class CredentialSecurity
    {
        /// <summary>
        /// The two imports in each pair differ only in DLL name. EntryPoint keeps the native name
        /// identical, while the C# names carry the bitness suffix.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_QueryMaxVersion")]
        public extern static Int32 CredSec_QueryMaxVersion32Bit();

        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_QueryMaxVersion")]
        public extern static Int32 CredSec_QueryMaxVersion64Bit();

        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_SelectVersion")]
        public extern static Int32 CredSec_SelectVersion32Bit(Int32 maxVersion);

        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_SelectVersion")]
        public extern static Int32 CredSec_SelectVersion64Bit(Int32 maxVersion);

        /// <summary>
        /// CharSet.Unicode marshals ticket as a null-terminated UTF-16 string. The bool return is
        /// marshalled as a 4-byte Win32 BOOL, the default for bool.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_HashTicket", CharSet = CharSet.Unicode)]
        public extern static bool CredSec_HashTicket32Bit(
            Int32 version,
            string ticket,
            out IntPtr hash,
            out Int32 length);

        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_HashTicket", CharSet = CharSet.Unicode)]
        public extern static bool CredSec_HashTicket64Bit(
            Int32 version,
            string ticket,
            out IntPtr hash,
            out Int32 length);

        /// <summary>
        /// password is a raw IntPtr, so the marshaller copies nothing; the caller owns that memory
        /// and decides its contents.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_EncryptPassword", CharSet = CharSet.Unicode)]
        public extern static bool CredSec_EncryptPassword32Bit(
            Int32 version,
            IntPtr password,
            string ticket,
            out IntPtr encryptedData,
            out Int32 length);

        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_EncryptPassword", CharSet = CharSet.Unicode)]
        public extern static bool CredSec_EncryptPassword64Bit(
            Int32 version,
            IntPtr password,
            string ticket,
            out IntPtr encryptedData,
            out Int32 length);

        /// <summary>
        /// The marshaller passes encryptedData as a pointer to the array's contents. length is sent
        /// exactly as given, independent of the array's own Length.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_DecryptPassword", CharSet = CharSet.Unicode)]
        public extern static bool CredSec_DecryptPassword32Bit(
        Int32 version,
        [In] Byte[] encryptedData,
        Int32 length,
        string ticket,
        out IntPtr password);

        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_DecryptPassword", CharSet = CharSet.Unicode)]
        public extern static bool CredSec_DecryptPassword64Bit(
        Int32 version,
        [In] Byte[] encryptedData,
        Int32 length,
        string ticket,
        out IntPtr password);

        /// <summary>
        /// FreeMemory takes an address plus a length and FreePassword takes an address alone,
        /// matching the out results above: hash and encrypt return a pointer and a length, decrypt
        /// only a pointer. The marshaller never releases those addresses itself.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_FreeMemory")]
        public extern static bool CredSec_FreeMemory32Bit(IntPtr memory, Int32 length);

        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_FreeMemory")]
        public extern static bool CredSec_FreeMemory64Bit(IntPtr memory, Int32 length);

        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_FreePassword")]
        public extern static bool CredSec_FreePassword32Bit(IntPtr password);

        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_FreePassword")]
        public extern static bool CredSec_FreePassword64Bit(IntPtr password);

        /// <summary>
        /// The check runs on every call, but IntPtr.Size cannot change within a process, so every
        /// call from one process reaches the same DLL.
        /// </summary>
        private static bool Is64BitProcess
        {
            get
            {
                return IntPtr.Size == 8; // 4 32Bit Process : 8 64Bit Process
            }
        }

        /// <summary>
        /// Passes the native Int32 straight through. CredSec_SelectVersion takes a maxVersion of
        /// the same type.
        /// </summary>
        public static Int32 CredSec_QueryMaxVersion()
        {
            if (Is64BitProcess)
                return CredSec_QueryMaxVersion64Bit();
            else
                return CredSec_QueryMaxVersion32Bit();
        }

        public static Int32 CredSec_SelectVersion(Int32 maxVersion)
        {
            if (Is64BitProcess)
                return CredSec_SelectVersion64Bit(maxVersion);
            else
                return CredSec_SelectVersion32Bit(maxVersion);
        }

        /// <summary>
        /// The out parameters are forwarded directly, so hash and length hold whatever the selected
        /// import wrote, whether or not it returned true.
        /// </summary>
        public static bool CredSec_HashTicket(
            Int32 version,
            string ticket,
            out IntPtr hash,
            out Int32 length)
        {
            if (Is64BitProcess)
                return CredSec_HashTicket64Bit(version, ticket, out hash, out length);
            else
                return CredSec_HashTicket32Bit(version, ticket, out hash, out length);
        }

        public static bool CredSec_EncryptPassword(
            Int32 version,
            IntPtr password,
            string ticket,
            out IntPtr encryptedData,
            out Int32 length)
        {
            if (Is64BitProcess)
                return CredSec_EncryptPassword64Bit(version, password, ticket, out encryptedData, out length);
            else
                return CredSec_EncryptPassword32Bit(version, password, ticket, out encryptedData, out length);
        }

        public static bool CredSec_DecryptPassword(
            Int32 version,
            [In] Byte[] encryptedData,
            Int32 length,
            string ticket,
            out IntPtr password)
        {
            if (Is64BitProcess)
                return CredSec_DecryptPassword64Bit(version, encryptedData, length, ticket, out password);
            else
                return CredSec_DecryptPassword32Bit(version, encryptedData, length, ticket, out password);
        }

        public static bool CredSec_FreeMemory(IntPtr memory, Int32 length)
        {
            if (Is64BitProcess)
                return CredSec_FreeMemory64Bit(memory, length);
            else
                return CredSec_FreeMemory32Bit(memory, length);
        }

        public static bool CredSec_FreePassword(IntPtr password)
        {
            if (Is64BitProcess)
                return CredSec_FreePassword64Bit(password);
            else
                return CredSec_FreePassword32Bit(password);
        }
    }
}

/*
 * Opens a file through the native CreateFile wrapper and wraps the resulting handle in a
 * FileStream with the requested access. An invalid handle raises a Win32Exception that carries the
 * last Win32 error.
 */
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ComponentModel;
using System.Security.Principal;
using System;
using Microsoft.Win32.SafeHandles;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class NativeFileStreamFactory : INativeFileStreamFactory
    {
        readonly INativeMethods _nativeMethods;
        
        public NativeFileStreamFactory(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }
        
        public FileStream Create(string path, FileMode mode, FileAccess access, FileShare share)
        {
            SafeHandle handle = _nativeMethods.CreateFile(path, access, share, IntPtr.Zero, mode, FileAttributes.Normal, IntPtr.Zero);

            if (handle.IsInvalid)
            {
                // The error code is read straight after the failed call, before another native
                // call can replace it.
                throw new Win32Exception(_nativeMethods.GetLastWin32Error());
            }

            return CreateFileStream(access, handle);
        }

        /// <summary>
        /// Creating the handle and wrapping it are split so a subclass can override the wrapping;
        /// the handle must be a SafeFileHandle or the cast throws.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal virtual FileStream CreateFileStream(FileAccess access, SafeHandle handle)
        {
            return new FileStream((SafeFileHandle)handle, access);
        }
    }
}

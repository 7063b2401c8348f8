/*
 * Creates nested directories whose access control is copied from a matching template tree. It also
 * lists the entry names of a directory and checks for or opens files through handles from the
 * native CreateFile call. CreateDirectory walks the relative path one component at a time, keeping
 * a template path and a destination path in step. The injected file service does ordinary
 * directory work, and the native-method layer edits security descriptor control bits and opens
 * handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public class AdvancedFileService : IAdvancedFileService
    {
        /// <summary>
        /// Both separator characters are listed so that relative paths written with either '\' or
        /// '/' split into the same components.
        /// </summary>
        private static readonly char[] DirectorySeparators = {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar};
        private readonly IFileService _fileService;
        private readonly INativeMethods _nativeMethods;

        public AdvancedFileService(IFileService fileService,INativeMethods nativeMethods)
        {
            _fileService = fileService;
            _nativeMethods = nativeMethods;
        }

        /// <summary>
        /// Builds each level of the path in turn. For example, templateRoot "T", destRoot "D" and
        /// relativePath "a\b" create D\a and then D\a\b, and each new one takes the ACLs of T\a or
        /// T\a\b when that template exists. Directories that already exist keep their security
        /// unchanged. The full destination path is returned, and an empty relativePath returns
        /// destRoot as it is.
        /// </summary>
        public string CreateDirectory(string templateRoot, string destRoot, string relativePath)
        {
            var dest = destRoot;
            var template = templateRoot;

            // RemoveEmptyEntries drops the empty pieces left by leading, trailing or doubled
            // separators, so they never add an empty path level.
            foreach (var subDir in relativePath.Split(DirectorySeparators,StringSplitOptions.RemoveEmptyEntries))
            {
                template = Path.Combine(template, subDir);
                dest = Path.Combine(dest, subDir);

                if (!_fileService.DirectoryExists(dest))
                {
                    _fileService.CreateDirectory(dest);

                    // If the template dir exists, then set the destination ACLs to match.
                    if (_fileService.DirectoryExists(template))
                    {
                        unsafe
                        {
                            uint revision;
                            var dsa = _fileService.DirectoryGetAccessControl(template);
                            var securityDescriptor = dsa.GetSecurityDescriptorBinaryForm();
                            // Pinning the byte array lets the native calls edit the descriptor in
                            // place, so their changes show up in securityDescriptor afterwards.
                            fixed (byte* pSecurityDescriptor = securityDescriptor)
                            {
                                SecurityDescriptorControl control;
                                _nativeMethods.GetSecurityDescriptorControl((IntPtr)pSecurityDescriptor, out control, out revision);
                                // When the template's DACL was auto-inherited, the copy is marked
                                // as requesting DACL auto-inheritance. The SACL check below does
                                // the same for the system ACL.
                                if ((control & SecurityDescriptorControl.DaclAutoInherited) != 0)
                                    _nativeMethods.SetSecurityDescriptorControl((IntPtr)pSecurityDescriptor,
                                        SecurityDescriptorControl.DaclAutoInheritReq, SecurityDescriptorControl.DaclAutoInheritReq);

                                if ((control & SecurityDescriptorControl.SaclAutoInherited) != 0)
                                    _nativeMethods.SetSecurityDescriptorControl((IntPtr)pSecurityDescriptor,
                                        SecurityDescriptorControl.SaclAutoInheritReq, SecurityDescriptorControl.SaclAutoInheritReq);
                            }

                            // Writing the edited bytes back into the security object is what
                            // carries the control-bit changes to the destination; without it the
                            // pointer edits would be lost.
                            dsa.SetSecurityDescriptorBinaryForm(securityDescriptor);
                            _fileService.DirectorySetAccessControl(dest, dsa);
                        }
                    }
                }
            }

            return dest;
        }

        /// <summary>
        /// Yields bare names rather than full paths, and a missing directory gives an empty
        /// sequence instead of an exception.
        /// </summary>
        public IEnumerable<string> EnumerateFileSystemEntryNames(string dirPath)
        {
            return _fileService.DirectoryExists(dirPath)
                ? _fileService.DirectoryEnumerateFileSystemEntries(dirPath).Select(Path.GetFileName)
                : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Opening with zero access rights tests only whether a handle can be obtained. The using
        /// block closes the handle straight away.
        /// </summary>
        public bool FileExists(string path)
        {
            // FileShare.ReadWrite supports backup software and the UDS software to create a snap-shot of the file while we're holding it open to supply the drivers.
            using (var handle = _nativeMethods.CreateFile(path, (FileAccess)0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero))
                // Some files may be locked (like registry hives during VDI logon.  We'll assume the file exists, if we can open a handle with no read/write access.
                return !handle.IsInvalid;
        }

        /// <summary>
        /// The FileStream is built on the raw native handle, cast to SafeFileHandle, with the
        /// requested access. No security attributes or template handle are passed.
        /// </summary>
        public FileStream Open(string path,FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream((SafeFileHandle)_nativeMethods.CreateFile(path, access, share, IntPtr.Zero, mode, FileAttributes.Normal, IntPtr.Zero), access);
        }
    }
}

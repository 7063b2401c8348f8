namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class provides an AAL interface to the native methods.
    /// </summary>
    //// ReSharper disable once InconsistentNaming - this name is for AAL unit testing, it's not an abbreviation
    internal interface INtNativeMethods
    {
        /// <summary>
        /// Translate an NT status to a Win32 error.
        /// </summary>
        /// <param name="status">The NT status.</param>
        /// <returns>The Win32 error.</returns>
        int RtlNtStatusToDosError(int status);

        /// <summary>
        /// Opens an existing object directory.
        /// </summary>
        /// <param name="handle">On return, the object handle.</param>
        /// <param name="access">The access mask.</param>
        /// <param name="attributes">The object attributes.</param>
        [AllowedError((int)NtStatus.ObjectNameNotFound)]
        [AllowedError((int)NtStatus.ObjectPathNotFound)]
        void NtOpenDirectoryObject(out SafeHandle handle, int access, ref ObjectAttributes attributes);

        /// <summary>
        /// Open a symbolic link object.
        /// </summary>
        /// <param name="handle">On return, the handle. </param>
        /// <param name="access">The access mask.</param>
        /// <param name="attributes">The attributes.</param>
        void NtOpenSymbolicLinkObject(out SafeHandle handle, int access, ref ObjectAttributes attributes);

        /// <summary>
        /// Queries the specified information about the specified object.
        /// </summary>
        /// <param name="handle">An open handle to the object for which to obtain information.</param>
        /// <param name="infoClass">Specifies a member of the OBJECT_INFORMATION_CLASS enumeration.</param>
        /// <param name="buffer"> Buffer that receives the requested information. </param>
        /// <param name="bufferSize">Specifies the size, in bytes, of the buffer pointed to by the ObjectInformation parameter.</param>
        /// <param name="returnLength">Optional pointer to a location where the function writes the actual size of the information requested.</param>
        /// <returns>NT status code.</returns>
        int NtQueryObject(SafeHandle handle, ObjectInformationClass infoClass, IntPtr buffer, int bufferSize, out int returnLength);

        /// <summary>
        /// Enumerate an object directory.
        /// </summary>
        /// <param name="handle">The directory handle.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="bufferLength">Length of the buffer.</param>
        /// <param name="returnSingleEntry">If true, return just one entry. </param>
        /// <param name="restartScan">If true, start the scan from the beginning.</param>
        /// <param name="context">The context.</param>
        /// <param name="returnLength">On return, the required buffer length.</param>
        /// <returns>An NT status code.</returns>
        int NtQueryDirectoryObject(SafeHandle handle, IntPtr buffer, int bufferLength, bool returnSingleEntry, bool restartScan, ref int context, out int returnLength);

        /// <summary>
        /// Query the target of a symbolic link.
        /// </summary>
        /// <param name="link">The symbolic link object.</param>
        /// <param name="target">On return, the target name.</param>
        /// <param name="requiredLength">The required length.</param>
        /// <returns>An NT status code.</returns>
        [AllowedError((int)NtStatus.BufferTooSmall)]
        int NtQuerySymbolicLinkObject(SafeHandle link, ref UnicodeString target, out uint requiredLength);

        /// <summary>
        /// Queries information about the specified volume.
        /// </summary>
        /// <param name="handle">An open handle to the volume for which information is being requested.</param>
        /// <param name="statusBlock">An I/O status block pointer that receives the final completion status and information about the requested operation.</param>
        /// <param name="buffer">A pointer to a buffer that receives the requested information.</param>
        /// <param name="bufferLength">The length, in bytes, of the buffer, which should be large enough to contain the specified structure.</param>
        /// <param name="infoClass">Specifies a member of the FSINFOCLASS enumeration that defines the type of information being requested.</param>
        /// <returns>NT status code.</returns>
        int NtQueryVolumeInformationFile(SafeHandle handle, ref IoStatusBlock statusBlock, IntPtr buffer, int bufferLength, FsInformationClass infoClass);
    }
}

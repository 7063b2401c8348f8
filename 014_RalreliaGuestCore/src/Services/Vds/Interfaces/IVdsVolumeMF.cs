using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface for the file system and access paths of a volume; member order follows the
    /// native vtable up to the last member used.
    /// </summary>
    [ComImport, Guid("ee2d5ded-6236-4169-931d-b9778ce03dc6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolumeMF
    {
        /// <summary>
        /// Members sit in vtable slots, so inserting a member above shifts every call below it.
        /// </summary>
        FileSystemProperties GetFileSystemProperties();
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task>))]
        Task Format(FileSystemType type, [MarshalAs(UnmanagedType.LPWStr)] string label, uint unitAllocationSize, [MarshalAs(UnmanagedType.Bool)] bool force, [MarshalAs(UnmanagedType.Bool)] bool quickFormat, [MarshalAs(UnmanagedType.Bool)] bool enableCompression);
        void AddAccessPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        /// <summary>
        /// count is parameter 1, so SizeParamIndex 1 sizes the returned string array from it.
        /// </summary>
        void QueryAccessPaths([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 1)] out string[] paths, out int count);
        /// <summary>
        /// The reparse points come back as a raw pointer with a count. Their array is not
        /// marshalled here.
        /// </summary>
        void QueryReparsePoints(out IntPtr reparsePoints, out int count);
        void DeleteAccessPath([MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.Bool)] bool force);
        void Mount();
        void Dismount([MarshalAs(UnmanagedType.Bool)] bool force, [MarshalAs(UnmanagedType.Bool)] bool permanent);
    }
}

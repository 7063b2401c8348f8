using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of the VDS service; member order follows the native vtable up to the last member
    /// used. The queries that hand back an enumerator are read through VdsInterfaceExtensions.
    /// </summary>
    [ComImport, Guid("0818a8ef-9ba9-40d8-a6f9-e22833cc771e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsService
    {
        [PreserveSig]
        int IsServiceReady();
        void WaitForServiceReady();
        void GetProperties(IntPtr serviceProperties);
        void QueryProviders(ProviderType masks, out IEnumVdsObject providers);
        void QueryMaskedDisks(out IEnumVdsObject disks);
        void QueryUnallocatedDisks(out IEnumVdsObject disks);
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetObject(Guid objectId, ObjectType type);
        void QueryDriveLetters([MarshalAs(UnmanagedType.U2)] char firstLetter, int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] DriveLetterProperties[] properties);
        void QueryFileSystemTypes(out IntPtr fileSystemTypeProperties, out int count);
        void Reenumerate();
        void Refresh();
        void CleanupObsoleteMountPoints();
        /// <summary>
        /// The cookie returned is the one Unadvise takes.
        /// </summary>
        uint Advise(IVdsAdviseSink sink);
        void Unadvise(uint cookie);
    }
}
